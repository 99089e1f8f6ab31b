// Stand-in for AWS.Logger.Core.AWSLoggerCore from the AWS.Logger.Core library (not served by any registry).
// Instead of pushing to CloudWatch Logs it appends the messages to a local file in the temp folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace AWS.Logger.Core
{
    /// <summary>
    /// Queues log messages and writes them in batches to
    /// <c>%TEMP%/{LogGroup}.log</c>, one line per message: timestamp, stream name, message.
    /// </summary>
    public class AWSLoggerCore
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly Queue<string> _queue = new Queue<string>();
        private readonly object _queueLock = new object();
        private readonly object _writeLock = new object();
        private readonly int _maxQueued;
        private readonly int _batchSize;
        private readonly string _streamName;
        private readonly string _filePath;
        private readonly Timer _timer;

        /// <summary>
        /// Creates the logger and starts the background writer.
        /// </summary>
        public AWSLoggerCore(AWSLoggerConfig config, string logType)
        {
            _maxQueued = config.MaxQueuedMessages;
            _batchSize = config.BatchSizeInBytes;
            _streamName = logType + "_" + config.LogStreamNameSuffix;
            _filePath = Path.Combine(Path.GetTempPath(), config.LogGroup + ".log");
            _timer = new Timer(OnTimer, null, config.BatchPushInterval, config.BatchPushInterval);
        }

        /// <summary>
        /// Queues a message; when the queue is full the oldest message is dropped.
        /// </summary>
        public void AddMessage(string message)
        {
            string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\t" + _streamName + "\t" + message + Environment.NewLine;
            lock (_queueLock)
            {
                if (_maxQueued > 0 && _queue.Count >= _maxQueued)
                {
                    _queue.Dequeue();
                }
                _queue.Enqueue(line);
            }
        }

        /// <summary>
        /// Writes every queued message before returning.
        /// </summary>
        public void Flush()
        {
            WriteQueued();
        }

        private void OnTimer(object state)
        {
            try
            {
                WriteQueued();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("AWSLoggerCore: writing " + _filePath + " failed: " + ex.Message);
            }
        }

        private void WriteQueued()
        {
            lock (_writeLock)
            {
                string batch;
                while ((batch = TakeBatch()) != null)
                {
                    File.AppendAllText(_filePath, batch, Utf8);
                }
            }
        }

        /// <summary>
        /// Dequeues messages until the next one would exceed the batch size; null when empty.
        /// </summary>
        private string TakeBatch()
        {
            lock (_queueLock)
            {
                if (_queue.Count == 0)
                {
                    return null;
                }
                var batch = new StringBuilder();
                int bytes = 0;
                do
                {
                    int size = Utf8.GetByteCount(_queue.Peek());
                    if (batch.Length > 0 && _batchSize > 0 && bytes + size > _batchSize)
                    {
                        break;
                    }
                    batch.Append(_queue.Dequeue());
                    bytes += size;
                }
                while (_queue.Count > 0);
                return batch.ToString();
            }
        }
    }
}

// Stand-in for AWS.Logger.AWSLoggerConfig from the AWS.Logger.Core library (not served by any registry).
using System;
using Amazon.Runtime;

namespace AWS.Logger
{
    /// <summary>
    /// Settings for <see cref="Core.AWSLoggerCore"/>.
    /// </summary>
    public class AWSLoggerConfig
    {
        /// <summary>
        /// Log group name; the local log file is named after it.
        /// </summary>
        public string LogGroup { get; set; }

        /// <summary>
        /// AWS region. Kept for the callers; unused locally.
        /// </summary>
        public string Region { get; set; }

        /// <summary>
        /// AWS credentials. Kept for the callers; unused locally.
        /// </summary>
        public AWSCredentials Credentials { get; set; }

        /// <summary>
        /// How often the queued messages are written.
        /// </summary>
        public TimeSpan BatchPushInterval { get; set; } = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Largest size of one written batch, in UTF-8 bytes.
        /// </summary>
        public int BatchSizeInBytes { get; set; } = 102400;

        /// <summary>
        /// Most messages kept waiting; beyond it the oldest is dropped.
        /// </summary>
        public int MaxQueuedMessages { get; set; } = 10000;

        /// <summary>
        /// Appended to the log type to form the stream name.
        /// </summary>
        public string LogStreamNameSuffix { get; set; }
    }
}

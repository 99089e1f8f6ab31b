using AWS.Logger;
using AWS.Logger.Core;
using Amazon.Runtime;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace WelviRio.Common
{
    /// <summary>
    /// Centralized logging system for WelviRio plugin
    /// Provides application-level logging with AWS CloudWatch integration
    /// </summary>
    internal sealed class PluginLogger
    {
        // Static instance for application-level logging
        private static PluginLogger _instance;
        /// <summary>
        /// Guards both creation in Instance and teardown in Shutdown.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// These flags are static, so they outlive an instance cleared by Shutdown; the next
        /// construction sets them again.
        /// </summary>
        private static bool _isInitialized = false;
        private static string _initializationError;
        
        // AWS Logger Core instance - thread-safe logging to CloudWatch
        private readonly AWSLoggerCore _logger;
        
        // AWS CloudWatch configuration
        private const string LogGroupName = "itin-plugin-v15";
        
        /// <summary>
        /// Private constructor for singleton pattern
        /// </summary>
        private PluginLogger()
        {
            // The constructor never throws. On failure _logger stays null, every logging method
            // becomes a no-op, and InitializationError holds the reason.
            try
            {
                System.Diagnostics.Debug.WriteLine("PluginLogger: Starting initialization...");
                
                // Initialize AWS credentials
                var credentials = new BasicAWSCredentials("YOUR_AWS_ACCESS_KEY", "YOUR_AWS_SECRET_KEY");
                
                System.Diagnostics.Debug.WriteLine($"PluginLogger: Creating AWS Logger configuration...");
                
                // Generate unique log stream name with machine name and version info
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                string machineName = Environment.MachineName;
                string username = Environment.UserName;
                string logStreamSuffix = $"{machineName}_{username}_v{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
                
                // Create AWS Logger configuration
                var awsLoggerConfig = new AWSLoggerConfig
                {
                    LogGroup = LogGroupName,
                    Region = "eu-west-1",
                    Credentials = credentials,
                    BatchPushInterval = TimeSpan.FromSeconds(10), // Send logs every 10 seconds
                    BatchSizeInBytes = 102400, // 100 KB batches
                    MaxQueuedMessages = 1000, // Buffer up to 1000 messages
                    LogStreamNameSuffix = logStreamSuffix // Unique identifier for this installation
                };
                
                System.Diagnostics.Debug.WriteLine($"PluginLogger: Creating logger for log group: {LogGroupName}, stream suffix: {logStreamSuffix}");
                
                // Create logger instance for this plugin
                _logger = new AWSLoggerCore(awsLoggerConfig, "WelviRio");
                
                _isInitialized = true;
                System.Diagnostics.Debug.WriteLine("PluginLogger: Initialization SUCCESS!");
            }
            catch (Exception ex)
            {
                _logger = null;
                _isInitialized = false;
                _initializationError = $"Failed to initialize logger: {ex.Message}\nStack Trace: {ex.StackTrace}";
                System.Diagnostics.Debug.WriteLine($"PluginLogger INITIALIZATION FAILED: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"Exception Type: {ex.GetType().Name}");
                System.Diagnostics.Debug.WriteLine($"Stack Trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    System.Diagnostics.Debug.WriteLine($"Inner Exception: {ex.InnerException.Message}");
                }
            }
        }

        /// <summary>
        /// Gets the singleton instance of PluginLogger
        /// </summary>
        public static PluginLogger Instance
        {
            get
            {
                System.Diagnostics.Debug.WriteLine($"[SINGLETON] Instance getter called, _instance={(_instance == null ? "NULL" : _instance.GetHashCode().ToString())}");
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads from both constructing.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            System.Diagnostics.Debug.WriteLine($"[SINGLETON] Creating NEW instance inside lock");
                            _instance = new PluginLogger();
                            System.Diagnostics.Debug.WriteLine($"[SINGLETON] NEW instance created: {_instance.GetHashCode()}");
                        }
                    }
                }
                // Never null here, because the constructor cannot throw.
                System.Diagnostics.Debug.WriteLine($"[SINGLETON] Returning instance: {_instance.GetHashCode()}");
                return _instance;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the logger was successfully initialized
        /// </summary>
        public static bool IsInitialized => _isInitialized;

        /// <summary>
        /// Gets the initialization error message if initialization failed
        /// </summary>
        public static string InitializationError => _initializationError;

        #region Logging Methods

        /// <summary>
        /// Logs an informational message
        /// </summary>
        public void Information(string messageTemplate, params object[] propertyValues)
        {
            System.Diagnostics.Debug.WriteLine($"[LOG-INFO] Instance={GetHashCode()}, Logger={(_logger == null ? "NULL" : _logger.GetHashCode().ToString())}, Template={messageTemplate}");
            // Messages logged while initialization has failed are dropped, not queued.
            if (_logger == null) return;
            
            string message = FormatMessage("INFO", messageTemplate, propertyValues);
            // Math.Min keeps Substring from throwing on messages shorter than 50 characters.
            System.Diagnostics.Debug.WriteLine($"[LOG-INFO] Calling AddMessage: {message.Substring(0, Math.Min(50, message.Length))}...");
            _logger.AddMessage(message);
            System.Diagnostics.Debug.WriteLine($"[LOG-INFO] AddMessage completed");
        }

        /// <summary>
        /// Logs an error message with exception details
        /// </summary>
        public void Error(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            // exception must not be null; it is dereferenced whenever the logger exists.
            if (_logger == null) return;
            
            string message = FormatMessage("ERROR", messageTemplate, propertyValues);
            // Only the outer exception is written; inner exceptions are not included.
            message += $"\nException: {exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}";
            _logger.AddMessage(message);
        }

        /// <summary>
        /// Logs an error message without exception
        /// </summary>
        public void Error(string messageTemplate, params object[] propertyValues)
        {
            if (_logger == null) return;
            
            string message = FormatMessage("ERROR", messageTemplate, propertyValues);
            _logger.AddMessage(message);
        }

        /// <summary>
        /// Logs a warning message
        /// </summary>
        public void Warning(string messageTemplate, params object[] propertyValues)
        {
            if (_logger == null) return;
            
            string message = FormatMessage("WARNING", messageTemplate, propertyValues);
            _logger.AddMessage(message);
        }

        /// <summary>
        /// Logs a debug message
        /// </summary>
        public void Debug(string messageTemplate, params object[] propertyValues)
        {
            if (_logger == null) return;
            
            string message = FormatMessage("DEBUG", messageTemplate, propertyValues);
            _logger.AddMessage(message);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Placeholders are filled by position, not by name, and a format suffix is dropped.
        /// "{User} did {Act}" with ("a", "b") gives "[INFO] - a did b". Surplus values are ignored,
        /// surplus placeholders stay literal, and null renders as "null".
        /// </summary>
        private string FormatMessage(string level, string messageTemplate, params object[] propertyValues)
        {
            // Simple message formatting that replaces placeholders with values
            string formattedMessage = messageTemplate;
            // With no values, the template is kept as is, braces included.
            if (propertyValues != null && propertyValues.Length > 0)
            {
                // Replace placeholders in order they appear (use a different variable to avoid closure issues)
                int valueIndex = 0;
                // Regex pattern to match placeholders
                formattedMessage = Regex.Replace(messageTemplate, @"\{[^}]+\}", match =>
                {
                    // valueIndex is captured by the lambda and advances once per match, which is
                    // what keeps the positional order.
                    if (valueIndex < propertyValues.Length)
                    {
                        var value = propertyValues[valueIndex++];
                        return value?.ToString() ?? "null";
                    }
                    return match.Value;
                });
            }
            return $"[{level}] - {formattedMessage}";
        }

        /// <summary>
        /// Shuts down the logger and flushes any pending logs
        /// Called when the plugin is being unloaded/uninstalled
        /// </summary>
        internal static void Shutdown()
        {
            // Shares the creation lock, so it cannot interleave with a first Instance call. A
            // failed instance is left in place, and if Flush throws, the instance stays and the
            // error is recorded.
            lock (_lock)
            {
                if (_instance != null && _isInitialized)
                {
                    try
                    {
                        if (_instance._logger != null)
                        {
                            // Flush any pending log messages
                            _instance._logger.Flush();
                        }
                        _isInitialized = false;
                        _instance = null;
                    }
                    catch (Exception ex)
                    {
                        _initializationError = $"Error during logger shutdown: {ex.Message}";
                    }
                }
            }
        }

        #endregion
    }
}

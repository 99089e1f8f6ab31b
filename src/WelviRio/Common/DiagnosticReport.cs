using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelviRio.Common
{
    /// <summary>
    /// Represents a diagnostic report containing information about plugin state and issues
    /// </summary>
    internal class DiagnosticReport
    {
        /// <summary>
        /// List of warnings that were detected
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
        
        /// <summary>
        /// List of errors that were detected
        /// </summary>
        public List<string> Errors { get; } = new List<string>();
        
        /// <summary>
        /// List of informational messages
        /// </summary>
        public List<string> Info { get; } = new List<string>();
        
        /// <summary>
        /// Whether any warnings or errors were detected
        /// </summary>
        public bool HasIssues => Warnings.Any() || Errors.Any();
        
        /// <summary>
        /// Whether any errors were detected
        /// </summary>
        public bool HasErrors => Errors.Any();
        
        /// <summary>
        /// Add a warning message
        /// </summary>
        public void AddWarning(string message)
        {
            // Nothing deduplicates. Each list keeps messages in the order they were added.
            Warnings.Add(message);
        }
        
        /// <summary>
        /// Add an error message
        /// </summary>
        public void AddError(string message)
        {
            Errors.Add(message);
        }
        
        /// <summary>
        /// Add an informational message
        /// </summary>
        public void AddInfo(string message)
        {
            Info.Add(message);
        }
        
        /// <summary>
        /// Get a formatted report as a string
        /// </summary>
        public string GetFullReport()
        {
            // Sections are always written as errors, then warnings, then info; an empty section is
            // left out entirely.
            var sb = new StringBuilder();
            
            sb.AppendLine("=== SYTAVEL Itinerary Plugin - Assembly Diagnostics Report ===");
            // Local time without a zone offset.
            sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();
            
            if (Errors.Any())
            {
                sb.AppendLine("ERRORS:");
                foreach (var error in Errors)
                {
                    sb.AppendLine($"  [ERROR] {error}");
                }
                sb.AppendLine();
            }
            
            if (Warnings.Any())
            {
                sb.AppendLine("WARNINGS:");
                foreach (var warning in Warnings)
                {
                    sb.AppendLine($"  [WARN]  {warning}");
                }
                sb.AppendLine();
            }
            
            if (Info.Any())
            {
                sb.AppendLine("INFO:");
                foreach (var info in Info)
                {
                    sb.AppendLine($"  [INFO]  {info}");
                }
                sb.AppendLine();
            }
            
            // The "no issues" line appears only when all three lists are empty. With info messages
            // alone it is omitted, even though HasIssues is false.
            if (!HasIssues && !Info.Any())
            {
                sb.AppendLine("No issues detected - all assemblies loaded correctly.");
            }
            
            sb.AppendLine("=== End of Diagnostics Report ===");
            
            return sb.ToString();
        }
        
        /// <summary>
        /// Get a brief summary (one-line format)
        /// </summary>
        public string GetSummary()
        {
            // Example output: "Errors: 2, Warnings: 0, Info: 5".
            return $"Errors: {Errors.Count}, Warnings: {Warnings.Count}, Info: {Info.Count}";
        }
    }
}

using System;
using System.Runtime.CompilerServices;

namespace ZoomIntegration_Part.Utilities
{
    /// <summary>
    /// Utility class for consistent logging across the integration
    /// </summary>
    public static class LoggingHelper
    {
        private const string INTEGRATION_NAME = "Zoom";
        
        /// <summary>
        /// Builds the log prefix from the integration, class and member name.
        /// </summary>
        private static string GetCompleteLogPrefix(string className, [CallerMemberName] string memberName = "")
        {
            // Clean up member name
            string cleanMemberName = memberName.StartsWith(".") ? memberName.Substring(1) : memberName;
            // Prefix format is "Zoom: Class.Member", followed by " - message" when the message is
            // not empty.
            return $"{INTEGRATION_NAME}: {className}.{cleanMemberName}";
        }

        /// <summary>
        /// Debug logging; writes nothing.
        /// </summary>
        /// <param name="logger">The logger instance</param>
        /// <param name="message">The debug message</param>
        /// <param name="className">The class name (use nameof(YourClass))</param>
        /// <param name="memberName">The member name (auto-populated by compiler)</param>
        public static void LogDebug(ILogger logger, string message, string className, [CallerMemberName] string memberName = "")
        {
        }

        /// <summary>
        /// Logs a production message with the consistent format.
        /// </summary>
        /// <param name="logger">The logger instance</param>
        /// <param name="message">The production message</param>
        /// <param name="className">The class name (use nameof(YourClass))</param>
        /// <param name="memberName">The member name (auto-populated by compiler)</param>
        public static void Log(ILogger logger, string message, string className, [CallerMemberName] string memberName = "")
        {
            string details = string.IsNullOrEmpty(message) ? "" : $" - {message}";
            // A null logger is allowed and turns every log call into a no-op, so callers may pass
            // null.
            if (logger != null)
            {
                logger.Write(GetCompleteLogPrefix(className, memberName) + details);
            }
        }

        /// <summary>
        /// Logs a message prefixed only with the integration name.
        /// </summary>
        /// <param name="logger">The logger instance</param>
        /// <param name="message">The message</param>
        public static void Log(ILogger logger, string message)
        {
            if (logger != null)
            {
                logger.Write($"{INTEGRATION_NAME}: {message}");
            }
        }
    }
}

/*
 * Static logging front end: each call checks its flag in logLevel and then forwards the message to
 * the replaceable logger, which defaults to console output.
 */
using ApplicationUpdater.Shared.Logging;
namespace ApplicationUpdater.Shared
{
    public static class Logger
    {
        /// <summary>
        /// The logger to use
        /// </summary>
        public static ILogger logger { get; set; } = new ConsoleLogger();
        public static LogLevel logLevel = LogLevel.All;

        public static void Log(object message)
        {
            // Setting logger to null silences all output without an error; clearing one flag in
            // logLevel silences just that level.
            if (logLevel.HasFlag(LogLevel.Info))
                logger?.Log(message);
        }

        public static void LogWarning(object message)
        {
            if (logLevel.HasFlag(LogLevel.Warning))
                logger?.LogWarning(message);
        }

        public static void LogError(object message)
        {
            if (logLevel.HasFlag(LogLevel.Error))
                logger?.LogError(message);
        }
    }
}

/*
 * Logger whose methods discard every message.
 */
namespace ApplicationUpdater.Shared.Logging
{
    internal class NoLogger
    {
        public void Log(object message) { }

        public void LogError(object message) { }

        public void LogWarning(object message) { }
    }
}

/*
 * Logging contract with one method per severity, each taking any object.
 */
namespace ApplicationUpdater.Shared.Logging
{
    public interface ILogger
    {
        void Log(object message);

        void LogWarning(object message);

        void LogError(object message);
    }
}

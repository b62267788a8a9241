/*
 * Writes messages of every level to standard output in the same form, with nothing marking
 * warnings or errors apart.
 */
using System;
namespace ApplicationUpdater.Shared.Logging
{
    public class ConsoleLogger : ILogger
    {
        public void Log(object message)
        {
            Console.WriteLine(message);
        }

        public void LogWarning(object message)
        {
            Console.WriteLine(message);
        }

        public void LogError(object message)
        {
            Console.WriteLine(message);
        }
    }
}

namespace ApplicationUpdater.Shared
{
    /// <summary>
    /// Each level is a bit of its own, so Logger.logLevel can hide any of them.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        Info = 1 << 0,

        Warning = 1 << 1,

        Error = 1 << 2,

        All = Info | Warning | Error
    }
}

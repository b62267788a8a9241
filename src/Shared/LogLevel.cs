namespace ApplicationUpdater.Shared
{
    /// <summary>
    /// Info is zero, so a HasFlag(Info) test is always true; only Warning and Error are real bits.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        Info = 0,

        Warning = 1 << 0,

        Error = 1 << 1,

        All = Info | Warning | Error
    }
}

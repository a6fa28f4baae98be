namespace AlteBex
{
    /// <summary>
    /// Log levels passed to AddLog_static: a message is written when its level is at most the
    /// LogLevel setting (default 4).
    /// </summary>
    public static class Mod
    {
        public static class LogLevel
        {
            public const int INFORMATION = 3;
        }
    }
}

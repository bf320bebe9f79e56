/*
 * Declares the log event handler delegate and the LogType categories. Unknown is value 0, so it is
 * default(LogType).
 */
using System.Diagnostics;
using System.Security;

namespace VelneLio.CommonRuntime.Logging
{
    public delegate void LogCentralLogEventHandler(object sender, LogCentralLogEventArgs e);

    public enum LogType
    {
        Unknown,
        Info,
        Error,
        Debug,
        Warn,
        Fatal,
        Todo
    }
}

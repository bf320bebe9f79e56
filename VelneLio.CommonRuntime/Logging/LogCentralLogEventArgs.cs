using System;

namespace VelneLio.CommonRuntime.Logging
{
    /// <summary>
    /// Arguments of <see cref="LogCentralLogEventHandler"/>.
    /// </summary>
    public class LogCentralLogEventArgs : EventArgs
    {
    }
}

/*
 * Handler type for log requests that carry LoggingInformationNeedMoreInfoEventArgs.
 */
using System.Security;

namespace VelneLio.CommonRuntime.Logging
{
    public delegate void LogCentralRequestMoreInformationEventHandler(
        object sender, LoggingInformationNeedMoreInfoEventArgs e);
}

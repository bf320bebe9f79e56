/*
 * Event arguments that carry one settable string, MoreInformation, which handlers can fill in.
 */
using System;

namespace VelneLio.CommonRuntime.Logging
{
    public class LoggingInformationNeedMoreInfoEventArgs : EventArgs
    {
        #region Public Properties

        public string MoreInformation { get; set; }

        #endregion
    }
}

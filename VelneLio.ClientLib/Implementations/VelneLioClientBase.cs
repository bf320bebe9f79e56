/*
 * Gives upload clients a common base: the three public events, protected helpers that raise them,
 * and the abstract transfer, asynchronous transfer and cancel operations that subclasses
 * implement. Subclasses send messages to WantLog subscribers through DoLog. They raise progress
 * and completion through the On... methods, which log a failing handler and then rethrow its
 * exception.
 */
using System;
using VelneLio.ClientLib.Properties;

namespace VelneLio.ClientLib.Implementations
{
    public abstract class VelneLioClientBase : IVelneLioClient
    {
        #region Events

        public event TransferFileCompletedEventHandler TransferFileCompleted;

        public event TransferFileProgressChangedEventHandler TransferFileProgressChanged;

        public event WantLogEventHandler WantLog;

        #endregion


        #region Protected methods

        /// <summary>
        /// Adds a blank line and then the exception's full ToString text after the given text. A
        /// null text becomes an empty prefix, so the exception is still logged.
        /// </summary>
        protected void DoLog(Exception x, string text)
        {
            if (text == null)
            {
                text = string.Empty;
            }

            text = text + Environment.NewLine + Environment.NewLine + x;
            DoLog(text);
        }


        /// <summary>
        /// Does nothing when WantLog has no subscribers. Null text is sent as an empty string, so
        /// handlers never receive null.
        /// </summary>
        protected void DoLog(string text)
        {
            if (text == null)
            {
                text = string.Empty;
            }

            // ReSharper disable ExplicitCallerInfoArgument
            this.WantLog?.Invoke(this, new WantLogEventArgs(text));
            // ReSharper restore ExplicitCallerInfoArgument
        }


        /// <summary>
        /// If a subscriber throws, the exception is logged through WantLog and then rethrown, so it
        /// reaches whatever code raised the event.
        /// </summary>
        protected void OnTransferFileCompleted(TransferFileCompletedEventArgs e)
        {
            try
            {
                this.TransferFileCompleted?.Invoke(this, e);
            }
            catch (Exception x)
            {
                this.DoLog(x, x.Message);
                throw;
            }
        }


        /// <summary>
        /// Uses the same log-and-rethrow handling as OnTransferFileCompleted for a progress handler
        /// that throws.
        /// </summary>
        protected void OnTransferFileProgressChanged(TransferFileProgressChangedEventArgs e)
        {
            try
            {
                this.TransferFileProgressChanged?.Invoke(this, e);
            }
            catch (Exception x)
            {
                this.DoLog(x, x.Message);
                throw;
            }
        }

        #endregion

        #region IVelneLioClient Members

        public abstract VelneLioResult TransferFile(VelneLioInformation information);

        public abstract void TransferFileAsynchronously(VelneLioInformation information);

        public abstract void TransferFileAsynchronously(VelneLioInformation information, object userState);

        public abstract void CancelAsynchronous(object userState);

        public abstract bool IsRest { get; }

        #endregion
    }
}

/*
 * Carries the outcome of a finished file transfer to completion handlers, along with the error,
 * cancellation flag and caller state kept by the base AsyncCompletedEventArgs.
 */
using System;
using System.ComponentModel;

namespace VelneLio.ClientLib
{
    public sealed class TransferFileCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly VelneLioResult _result;

        /// <summary>
        /// Initializes the TransferFileCompletedEventArgs object.
        /// </summary>
        public TransferFileCompletedEventArgs(VelneLioResult result, Exception exception, bool canceled, Object userState)
            : base(exception, canceled, userState)
        {
            _result = result;
        }

        public VelneLioResult Result
        {
            get
            {
                // RaiseExceptionIfNecessary throws if the transfer failed or was canceled, so
                // handlers read the stored result only after a normal completion.
                RaiseExceptionIfNecessary();
                return _result;
            }
        }
    }
}

/*
 * Reports a transfer's progress percentage and caller state without adding anything to the base
 * ProgressChangedEventArgs.
 */
using System.ComponentModel;
namespace VelneLio.ClientLib
{
    public sealed class TransferFileProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public TransferFileProgressChangedEventArgs(int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {}
    }
}

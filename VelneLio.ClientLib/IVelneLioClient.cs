namespace VelneLio.ClientLib
{
    /// <summary>
    /// An upload client: blocking or asynchronous transfer of one file, with cancel by user state.
    /// </summary>
    public interface IVelneLioClient
    {
        VelneLioResult TransferFile(VelneLioInformation information);

        void TransferFileAsynchronously(VelneLioInformation information);

        void TransferFileAsynchronously(VelneLioInformation information, object userState);

        void CancelAsynchronous(object userState);

        bool IsRest { get; }
    }
}

/*
 * Mutable carrier of two string identifiers, a byte array and an integer packet number, with no
 * checks on any of them.
 */
namespace VelneLio.SharedClientRuntime.UploadModels
{
    public sealed class UploadTransferBytesInformation
    {
        public string UserUniqueID
        {
            get;
            set;
        }
        public string UniqueID
        {
            get;
            set;
        }
        public byte[] Bytes
        {
            get;
            set;
        }
        public int PacketNumber
        {
            get;
            set;
        }
    }
}

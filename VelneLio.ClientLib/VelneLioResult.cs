/*
 * Describes a finished upload: whether it succeeded, had errors or was canceled, plus the download
 * link, the upload identifier and the link's expiry.
 */
using System;

namespace VelneLio.ClientLib
{
    public sealed class VelneLioResult
    {
        public TransferResult Result { get; set; }

        public string DownloadUrl { get; set; }

        public string UploadUniqueID { get; set; }

        public DateTime DownloadUrlValidUntil { get; set; }

        public enum TransferResult
        {
            SuccessfullyUploaded,
            UploadedWithErrors,
            UserCanceled
        }
    }
}

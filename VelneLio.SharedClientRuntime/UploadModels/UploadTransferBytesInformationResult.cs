/*
 * Mutable carrier of an integer packet number, a completion flag, a string and a DateTime, none
 * checked or kept consistent with the others.
 */
using System;

namespace VelneLio.SharedClientRuntime.UploadModels
{
    public sealed class UploadTransferBytesInformationResult
    {
        public int WantPacketNumber
        {
            get;
            set;
        }

        public bool FinishedUploading
        {
            get;
            set;
        }

        public string DownloadUrl
        {
            get;
            set;
        }

        public DateTime DownloadUrlExpirationDate
        {
            get;
            set;
        }
    }
}

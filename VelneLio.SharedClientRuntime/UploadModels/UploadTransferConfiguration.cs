/*
 * Gathers the settings for one upload as independent settable properties: identity and client
 * version, file name and size, packet count, mail text and receivers, protection, expiry rules,
 * and extra key/value pairs held as UploadValue items. No member checks or couples another, so any
 * pairing such as a flag with its value is left to the code that fills it.
 */
using System;

namespace VelneLio.SharedClientRuntime.UploadModels
{
    public sealed class UploadTransferConfiguration
    {
        public string UserUniqueID
        {
            get;
            set;
        }
        public string ClientVersionNumber
        {
            get;
            set;
        }
        public DateTime ClientVersionDate
        {
            get;
            set;
        }
        public string FileName
        {
            get;
            set;
        }
        public long TotalFileSizeBytes
        {
            get;
            set;
        }
        /// <summary>
        /// Set separately from TotalFileSizeBytes; nothing here computes or checks one from the
        /// other.
        /// </summary>
        public int TotalNumberOfPackets
        {
            get;
            set;
        }
        public string EMailSubject
        {
            get;
            set;
        }
        public string EMailBody
        {
            get;
            set;
        }
        public string AdditionalRemarks
        {
            get;
            set;
        }
        /// <summary>
        /// Arrays default to null, so an unset list of receivers is null rather than empty.
        /// </summary>
        public string[] EMailReceiverAddresses
        {
            get;
            set;
        }
        public string Language
        {
            get;
            set;
        }
        public bool IsPasswordProtected
        {
            get;
            set;
        }
        public string Password
        {
            get;
            set;
        }
        public bool DoesExpire
        {
            get;
            set;
        }
        /// <summary>
        /// Defaults to DateTime.MinValue when unset, whatever DoesExpire holds.
        /// </summary>
        public DateTime ExpirationDate
        {
            get;
            set;
        }
        public bool DoesExpireAfterDownloads
        {
            get;
            set;
        }
        public int DoesExpireAfterNumberOfDownloads
        {
            get;
            set;
        }
        public string ReceiverLanguageCode
        {
            get;
            set;
        }
        public bool NotifyUponDownload
        {
            get;
            set;
        }
        public UploadValue[] UploadValues
        {
            get;
            set;
        }
        public string AlternativeEMailSenderFromName
        {
            get;
            set;
        }
        public string AlternativeEMailSenderFromAddress
        {
            get;
            set;
        }
        public string AlternativeEMailSenderReplyToName
        {
            get;
            set;
        }
        public string AlternativeEMailSenderReplyToAddress
        {
            get;
            set;
        }
    }
}

/*
 * Collects the settings for one upload as mutable properties: the local file path and chunk size,
 * server endpoints, mail text and recipients, password and expiry options, proxy and API
 * credentials. Most properties start unset. Initializers and the constructor supply the defaults:
 * one original file, 128 KiB chunks, the current thread's culture, password delivery in one mail,
 * and receivers addressed as Bcc.
 */
using System.Globalization;
using System.Threading;

namespace VelneLio.ClientLib
{
    public sealed class VelneLioInformation
    {
        public int OriginalFileCount { get; set; } = 1;

        /// <summary>
        /// Property initializers run before this body, so Culture captures the CurrentCulture of
        /// whichever thread constructs the object.
        /// </summary>
        public VelneLioInformation()
        {
            PasswordMode = PasswordMode.SendInOneMail;
            SendMailsToReceiversAsBcc = true;
        }

        public string UserUniqueID { get; set; }

        // File Information [REQ]
        public string ClientFilePath { get; set; }

        /// <summary>
        /// The default is 128 * 1024 = 131072 bytes per chunk.
        /// </summary>
        public int ChunkSizeBytes { get; set; } = 128 * 1024;

        /// <summary>
        /// Set this to CurrentUICulture to get the same UI language
        /// </summary>
        public CultureInfo Culture { get; set; } = Thread.CurrentThread.CurrentCulture;

        public string SuggestedFileName { get; set; }

        // Server Information [REQ]
        public bool SendMailsToReceiversAsBcc { get; set; }

        public PasswordMode PasswordMode { get; set; }

        public System.Uri ServerWebServiceUri { get; set; }
        public string ServerRestBaseUri { get; set; }

        // Mail Information [REQ]
        public string EMailSubject { get; set; }

        public string EMailBody { get; set; }
        public string AdditionalRemarks { get; set; }

        public string[] EMailReceiverAddresses { get; set; }

        // optional mail overrides
        public string AlternativeEMailSenderFromName { get; set; }
        public string AlternativeEMailSenderFromAddress { get; set; }
        public string AlternativeEMailSenderReplyToName { get; set; }
        public string AlternativeEMailSenderReplyToAddress { get; set; }

        //Custom Mail- and UploadInformation [OPTIONAL]
        public CustomValue[] CustomValues { get; set; }

        public System.Net.IWebProxy Proxy { get; set; }

        public bool IsPasswordProtected { get; set; }
        public string Password { get; set; }

        public bool DoesExpire { get; set; }
        /// <summary>
        /// Defaults to DateTime.MinValue until assigned, independent of the DoesExpire flag.
        /// </summary>
        public System.DateTime ExpirationDate { get; set; }

        public bool DoesExpireAfterDownloads { get; set; }
        /// <summary>
        /// Defaults to zero until assigned, whatever DoesExpireAfterDownloads holds.
        /// </summary>
        public int DoesExpireAfterNumberOfDownloads { get; set; }

        public string ReceiverLanguageCode { get; set; }

        public bool NotifyUponDownload { get; set; }

        // REST defaults
        public string[] ExcludeSubStrings { get; set; }

        public string ApiKey { get; set; }
        public string ApiSecret { get; set; }
    }
}

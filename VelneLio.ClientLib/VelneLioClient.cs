/*
 * Uploads a local file to a web service in fixed-size chunks, either synchronously through
 * TransferFile or on a background thread through TransferFileAsynchronously. Both routes run
 * doTransferFile, which announces the upload with InitializeTransfer4 and then reads the file
 * chunk by chunk, handing each chunk to safeTransferBytes, which retries failed web calls after a
 * pause. Asynchronous transfers are registered in _userStateToLifetime under the caller's user
 * state, and removing that entry is how cancellation is signalled to the worker. In asynchronous
 * mode, progress and completion reach subscribers through AsyncOperation posts; in synchronous
 * mode, progress events are raised directly and the result is returned or the exception thrown.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using ZetaLongPaths;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Specialized;
using VelneLio.ApplicationResources;
using VelneLio.ClientLib.Properties;
using VelneLio.ClientLib.VelneLioWindowsClientCommunication;

namespace VelneLio.ClientLib
{
    public sealed class VelneLioClient
    {
        public static string ApiKey => "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Runs the whole upload on the calling thread with no AsyncOperation, so cancellation is
        /// not possible and any exception, including a WebException that ran out of retries,
        /// reaches the caller.
        /// </summary>
        public VelneLioResult TransferFile(VelneLioInformation information)
        {
            return doTransferFile(information, null);
        }

        /// <summary>
        /// Maps each running asynchronous transfer's user state to its AsyncOperation; an absent
        /// key reads as null, which taskCanceled treats as cancelled.
        /// </summary>
        private readonly HybridDictionary _userStateToLifetime = new HybridDictionary();

        /// <summary>
        /// The SendOrPostCallback fields must be set before any transfer posts to them, so they are
        /// assigned here.
        /// </summary>
        public VelneLioClient()
        {
            initializeDelegates();
        }

        /// <summary>
        /// A fresh Guid as user state cannot collide with a registered one, so this overload does
        /// not hit the uniqueness check.
        /// </summary>
        public void TransferFileAsynchronously(VelneLioInformation information)
        {
            TransferFileAsynchronously(information, Guid.NewGuid());
        }

        /// <summary>
        /// Registers the operation under userState, then starts transferWorker on a thread-pool
        /// thread and returns at once; the outcome arrives only through TransferFileCompleted.
        /// </summary>
        public void TransferFileAsynchronously(VelneLioInformation information, object userState)
        {
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(userState);

            // Multiple threads will access the task dictionary,
            // so it must be locked to serialize access. 
            lock (_userStateToLifetime.SyncRoot)
            {
                // A second transfer with a state already in use would share one entry, so
                // cancelling or completing one would affect the other; it is rejected instead.
                if (_userStateToLifetime.Contains(userState))
                {
                    throw new ArgumentException(AppResInformation.ReplacePlaceholders(Resources.Str_VelneLioClient_TransferFileAsync_UserStateMustBeUnique), "userState");
                }

                // The entry must exist before the worker starts, because the worker reads a
                // missing entry as a cancellation.
                _userStateToLifetime[userState] = asyncOp;
            }

            // Start the asynchronous operation.
            WorkerEventHandler workerDelegate = transferWorker;
            workerDelegate.BeginInvoke(information, asyncOp, null, null);
        }

        /// <summary>
        /// Cancelling only removes the entry; the worker sees this at its next check, before
        /// starting or before the next chunk, and not in the middle of a web call. An unknown
        /// userState changes nothing.
        /// </summary>
        public void CancelAsynchronous(object userState)
        {
            lock (_userStateToLifetime.SyncRoot)
            {
                if (_userStateToLifetime[userState] is AsyncOperation)
                {
                    _userStateToLifetime.Remove(userState);
                }
            }
        }

        private delegate void WorkerEventHandler(VelneLioInformation information,
            AsyncOperation asyncOperation);

        public event TransferFileCompletedEventHandler TransferFileCompleted;
        public event TransferFileProgressChangedEventHandler TransferFileProgressChanged;

        /// <summary>
        /// Both callbacks run on the thread or context that AsyncOperationManager captured when the
        /// operation was created.
        /// </summary>
        private SendOrPostCallback _onCompletedDelegate;
        private SendOrPostCallback _onProgressChangedDelegate;

        private void initializeDelegates()
        {
            _onCompletedDelegate = transferCompleted;
            _onProgressChangedDelegate = reportProgress;
        }

        private void transferCompleted(object operationState)
        {
            TransferFileCompletedEventArgs e = operationState as TransferFileCompletedEventArgs;
            onTransferFileCompleted(e);
        }

        private void reportProgress(object state)
        {
            TransferFileProgressChangedEventArgs e = state as TransferFileProgressChangedEventArgs;
            onTransferFileProgressChanged(e);
        }

        private void onTransferFileCompleted(TransferFileCompletedEventArgs e)
        {
            TransferFileCompleted?.Invoke(this, e);
        }

        private void onTransferFileProgressChanged(TransferFileProgressChangedEventArgs e)
        {
            TransferFileProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// When the transfer was cancelled, the entry was already removed by CancelAsynchronous, so
        /// removal happens only for transfers that ran to the end.
        /// </summary>
        private void completionMethod(VelneLioResult result, Exception exception, bool canceled, AsyncOperation asyncOperation)
        {
            if (!canceled)
            {
                lock (_userStateToLifetime.SyncRoot)
                {
                    _userStateToLifetime.Remove(asyncOperation.UserSuppliedState);
                }
            }

            TransferFileCompletedEventArgs e = new TransferFileCompletedEventArgs(result, exception, canceled, asyncOperation.UserSuppliedState);

            // PostOperationCompleted ends the AsyncOperation's lifetime, so this must be the last
            // use of asyncOperation for the transfer.
            asyncOperation.PostOperationCompleted(_onCompletedDelegate, e);
        }

        private bool taskCanceled(object userState)
        {
            lock (_userStateToLifetime.SyncRoot)
            {
                // True both after CancelAsynchronous and after completionMethod has removed the
                // entry.
                return (_userStateToLifetime[userState] == null);
            }
        }

        /// <summary>
        /// Body of each asynchronous transfer: exceptions are caught here and passed on in the
        /// completion event arguments instead of being thrown on the worker thread.
        /// </summary>
        private  void transferWorker(VelneLioInformation information, AsyncOperation asyncOperation)
        {
            VelneLioResult result = null;
            Exception exception = null;

            if (!taskCanceled(asyncOperation.UserSuppliedState))
            {
                try
                {
                    result = doTransferFile(information, asyncOperation);
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }

            // Cancellation is checked again here, so a cancel during the transfer is reported as
            // canceled even if doTransferFile returned normally with UserCanceled.
            completionMethod(result, exception, taskCanceled(asyncOperation.UserSuppliedState), asyncOperation);
        }

        /// <summary>
        /// A chunk is tried at most five times: the first attempt plus four retries.
        /// </summary>
        private const int MaxRetriesPerChunckCount = 4;
        private const int MaxTotalRetriesCount = 40; // in total, including retries for single chunks

        // Counts the retries of the transfer running on this thread; doTransferFile starts it at 0.
        [ThreadStatic]
        private static int _totalRetryCount;

        /// <summary>
        /// Runs one complete upload; asyncOperation is null for synchronous calls, which turns off
        /// cancellation checks and sends progress events directly instead of posting them.
        /// </summary>
        private VelneLioResult doTransferFile(VelneLioInformation information, AsyncOperation asyncOperation)
        {
            _totalRetryCount = 0;

            // create a new proxy
            VelneLioWindowsClientCommunication.WindowsClientCommunicationService ws = new VelneLioWindowsClientCommunication.WindowsClientCommunicationService();
            // Without a URI the proxy keeps its default endpoint.
            if (information.ServerWebServiceUri != null)
            {
                ws.Url = information.ServerWebServiceUri.ToString();
            }
            
            // assign proxy information
            if (information.Proxy != null)
            {
                ws.Proxy = information.Proxy;
                ws.Credentials = information.Proxy.Credentials;
            }

            // retrieve corresponding client side assembly path
            Assembly entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            // The last write time and version of this assembly are sent to the server as the
            // client version.
            string clientExePath = entryAssembly.Location;

             //inform server about upcoming transfer
            
            var uploadValues = new List<UploadValue>();
            // These five fixed keys go first; booleans become "True" or "False" and the password
            // mode its invariant integer value.
            uploadValues.Add(new UploadValue { Key = "__passwordMode", Value = ((int)information.PasswordMode).ToString(CultureInfo.InvariantCulture) });
            uploadValues.Add(new UploadValue { Key = "__sendEMailsBcc", Value = information.SendMailsToReceiversAsBcc.ToString(CultureInfo.InvariantCulture) });
            uploadValues.Add(new UploadValue { Key = "__storeInDropbox", Value = information.StoreInDropbox.ToString(CultureInfo.InvariantCulture) });
            uploadValues.Add(new UploadValue { Key = "__dropboxUserSecret", Value = information.DropboxUserSecret });
            uploadValues.Add(new UploadValue { Key = "__dropboxUserToken", Value = information.DropboxUserToken });
            var uploadValuesList = uploadValues;
            
            // Custom values are appended after the fixed keys as given, with no check for
            // duplicate keys.
            if (information.CustomValues != null && information.CustomValues.Length > 0)
            {
                foreach (CustomValue customValue in information.CustomValues)
                {
                    uploadValuesList.Add(new UploadValue { Key = customValue.Key, Value = customValue.Value });
                }
            } 
            
            // FileName falls back to the file name part of ClientFilePath when no suggested name
            // is given, and TotalNumberOfPackets starts as the integer quotient of file size by
            // chunk size.
            WindowsClientTransferConfiguration4 settings = new WindowsClientTransferConfiguration4
            {
                UserUniqueID = information.UserUniqueID,
                TotalFileSizeBytes = FileLengthHelper.GetFileSize(information.ClientFilePath),
                ClientVersionDate = System.IO.File.GetLastWriteTime(clientExePath),
                ClientVersionNumber = entryAssembly.GetName().Version.ToString(),
                AdditionalRemarks = information.AdditionalRemarks,
                EMailBody = information.EMailBody,
                EMailSubject = information.EMailSubject,
                Language = information.Culture.TwoLetterISOLanguageName,
                EMailReceiverAddresses = information.EMailReceiverAddresses,
                FileName = string.IsNullOrEmpty(information.SuggestedFileName) ? ZlpPathHelper.GetFileNameFromFilePath(information.ClientFilePath) : information.SuggestedFileName,
                IsPasswordProtected = information.IsPasswordProtected,
                Password = information.Password,
                DoesExpire = information.DoesExpire,
                ExpirationDate = information.ExpirationDate,
                TotalNumberOfPackets = (int)(FileLengthHelper.GetFileSize(information.ClientFilePath) / information.ChunkSizeBytes),
                DoesExpireAfterDownloads = information.DoesExpireAfterDownloads,
                DoesExpireAfterNumberOfDownloads = information.DoesExpireAfterNumberOfDownloads,
                ReceiverLanguageCode = information.ReceiverLanguageCode,
                NotifyUponDownload = information.NotifyUponDownload,
                UploadValues = uploadValuesList.ToArray(),
                AlternativeEMailSenderFromName = information.AlternativeEMailSenderFromName,
                AlternativeEMailSenderFromAddress = information.AlternativeEMailSenderFromAddress,
                AlternativeEMailSenderReplyToName = information.AlternativeEMailSenderReplyToName,
                AlternativeEMailSenderReplyToAddress = information.AlternativeEMailSenderReplyToAddress
            };

            // if modulo is bigger than zero we need to add one packet for the rest
            if (Convert.ToUInt64(FileLengthHelper.GetFileSize(information.ClientFilePath)) % Convert.ToUInt64(information.ChunkSizeBytes) > 0)
            {
                // For a 10,500-byte file and 4,096-byte chunks, 10,500 / 4,096 gives 2 and the
                // remainder 2,308 is above zero, so this raises the count to 3 packets.
                settings.TotalNumberOfPackets++;
            }
            
            Trace.TraceWarning($"About to transfer file '{ZlpPathHelper.GetFileNameFromFilePath(information.ClientFilePath)}' with size = {StringHelper.FormatFileSize(FileLengthHelper.GetFileSize(information.ClientFilePath))}, total number of packets = {settings.TotalNumberOfPackets}.");
            
            // initialize transfer
            WindowsClientTransferInitializationResult initializationResult = ws.InitializeTransfer4(settings);

            // create a result information
            VelneLioResult result = new VelneLioResult();

            // open file for reading
            using (System.IO.FileStream fileStream = new System.IO.FileStream(
                ZlpIOHelper.CreateFileHandle(
                    information.ClientFilePath,
                    ZetaLongPaths.Native.CreationDisposition.OpenExisting,
                    ZetaLongPaths.Native.FileAccess.GenericRead,
                    ZetaLongPaths.Native.FileShare.Read,
                    false),
                System.IO.FileAccess.Read))
            {
                // initialize reading buffer
                byte[] fileChunk = new byte[information.ChunkSizeBytes];

                // Stays null for an empty file, because the loop never runs; then no download URL
                // is returned.
                WindowsClientTransferResult2 previousAnswer = null;
                int readBytes;
                int currentPacketNumber = 0;
                // Each pass sends the packet at currentPacketNumber; the stream position and this
                // counter have to stay in step, since the server addresses packets by number.
                while ((readBytes = fileStream.Read(fileChunk, 0, fileChunk.Length)) > 0)
                {
                    // Checked before each chunk; breaking here leaves the upload unfinished and
                    // marks the result as cancelled.
                    if (asyncOperation != null && taskCanceled(asyncOperation.UserSuppliedState))
                    {
                         result.Result = VelneLioResult.TransferResult.UserCanceled;
                        break;
                    }

                    // report the progress
                    if (asyncOperation == null)
                    {
                        // synchronous transfer
                        TransferFileProgressChangedEventArgs eventArgs = new TransferFileProgressChangedEventArgs((int)(((double)(currentPacketNumber + 1) / (double)settings.TotalNumberOfPackets) * 100), null);
                        // Progress is reported before the chunk is sent; with 3 packets, packet 0
                        // gives (1 / 3) * 100 = 33.3, which truncates to 33, and packet 2 gives
                        // 100.
                        onTransferFileProgressChanged(eventArgs);
                    }
                    else
                    {
                        // asynchronous transfer: use progress reporting
                        TransferFileProgressChangedEventArgs eventArgs = new TransferFileProgressChangedEventArgs(
                                (int) (((double) (currentPacketNumber + 1)/(double) settings.TotalNumberOfPackets)*100), asyncOperation.UserSuppliedState);
                        // Posting marshals the event to the context the operation was created in,
                        // rather than raising it on this worker thread.
                        asyncOperation.Post(_onProgressChangedDelegate, eventArgs);
                    }

                    // chunk might be smaller than packet size, send as much as we've read
                    byte[] partialBytes;
                    // A full read sends the reusable buffer itself; only the last chunk is
                    // shorter.
                    if (readBytes == fileChunk.Length)
                    {
                        partialBytes = fileChunk;
                    }
                    else
                    {
                        // For the 10,500-byte example, the final read returns 2,308 bytes, so only
                        // the first 2,308 bytes of the 4,096-byte buffer are copied and sent.
                        List<byte> byteList = new List<byte>(fileChunk);
                        partialBytes = byteList.GetRange(0, readBytes).ToArray();
                    }

                    // transfer file part
                    previousAnswer = safeTransferBytes(ws, initializationResult.UniqueID, partialBytes, settings.UserUniqueID, currentPacketNumber, settings.TotalNumberOfPackets);

                    // A non-negative WantPacketNumber asks the client to continue from that
                    // packet; a negative value means carry on in order.
                    if (previousAnswer.WantPacketNumber >= 0)
                    {
                        currentPacketNumber = previousAnswer.WantPacketNumber - 1;
                        // If the server wants packet 1, the stream moves to byte 4,096 and the
                        // counter is set to 0, so the increment below brings it to 1 and the next
                        // read sends packet 1.
                        fileStream.Seek((long)previousAnswer.WantPacketNumber * information.ChunkSizeBytes, System.IO.SeekOrigin.Begin);
                    }

                    // avoid server being too busy
                    if (asyncOperation != null)
                    {
                        // Yields the rest of the time slice between chunks; only asynchronous
                        // transfers do this.
                        Thread.Sleep(0);
                    }

                    // Advances to the next packet number, or to the requested one after a seek.
                    currentPacketNumber++;
                }

                // obtain download URL
                if (string.IsNullOrEmpty(previousAnswer?.DownloadUrl))
                {
                    // Without a URL in the last answer, the upload ID and expiry are left unset.
                    result.DownloadUrl = null;
                }
                else
                {
                    result.DownloadUrl = previousAnswer.DownloadUrl;
                    result.UploadUniqueID = initializationResult.UniqueID;
                    result.DownloadUrlValidUntil = previousAnswer.DownloadUrlExpirationDate;
                }
            }

            // done, success
            if (result.Result != VelneLioResult.TransferResult.UserCanceled)
            {
                // Any run that was not cancelled and did not throw counts as a successful upload.
                result.Result = VelneLioResult.TransferResult.SuccessfullyUploaded;
            }
            return result;
        }

        private static readonly TimeSpan RetryChunkErrorPauseTime = new TimeSpan(0, 0, 5);

        /// <summary>
        /// Sends one packet and returns the server's answer; only a WebException leads to a retry,
        /// and any other exception leaves at once. Each failure counts toward both the per-chunk
        /// limit and the transfer's running total.
        /// </summary>
        private WindowsClientTransferResult2 safeTransferBytes(WindowsClientCommunicationService ws, string token, byte[] bytesToTransfer, string userUniqueID, int currentPacketNumber, int totalNumberOfPackets)
        {
            int retryCount = 0;

            while (true)
            {
                try
                {
                    WindowsClientTransferBytesInformation information = new WindowsClientTransferBytesInformation
                    {
                        UserUniqueID = userUniqueID,
                        UniqueID = token,
                        Bytes = bytesToTransfer,
                        PacketNumber = currentPacketNumber
                    };

                    Trace.TraceWarning($"About to transfer chunk with {bytesToTransfer.Length} bytes, packet number {currentPacketNumber} of {totalNumberOfPackets}.");

                    // transfer next file chunk
                    WindowsClientTransferResult2 bytesTransferredAnswer = ws.TransferBytes2(information);

                    // A request for another packet is still a successful call; the caller performs
                    // the seek.
                    if (bytesTransferredAnswer.WantPacketNumber >= 0)
                    {
                        Trace.TraceWarning($"Transfered chunk with {bytesToTransfer.Length} bytes, packet number {currentPacketNumber} of {totalNumberOfPackets}, but wanted packet number {bytesTransferredAnswer.WantPacketNumber}.");
                    }
                    else
                    {
                        Trace.TraceWarning($"Successfully transfered chunk with {bytesToTransfer.Length} bytes, packet number {currentPacketNumber} of {totalNumberOfPackets}.");
                    }

                    return bytesTransferredAnswer;
                }
                catch (System.Net.WebException exception)
                {
                    Trace.TraceWarning($"Caught WebException during transfer chunk with {bytesToTransfer.Length} bytes, packet number {currentPacketNumber} of {totalNumberOfPackets}.", exception);
                    // retry

                    retryCount++;
                    // This counter is started at 0 by each transfer on its own thread, so it adds
                    // up the retries of this transfer only.
                    _totalRetryCount++;
                    // On the fifth failure of the same chunk the original exception is rethrown
                    // with its stack trace, which ends the transfer.
                    if (retryCount > MaxRetriesPerChunckCount)
                    {
                        Trace.TraceWarning("More than the allowed number of errors " + $"per chunk occurred ({MaxRetriesPerChunckCount}). Forwarding exception.");
                        throw;
                    }

                    // Once the total limit is passed, every later failed chunk of this transfer
                    // rethrows right away without retrying.
                    if (_totalRetryCount > MaxTotalRetriesCount)
                    {
                        Trace.TraceWarning("More than the allowed number of total errors " + $"occurred ({MaxTotalRetriesCount}). Forwarding exception.");
                        throw;
                    }

                    Trace.TraceWarning($"Sleeping for {RetryChunkErrorPauseTime} before retrying again to upload chunk.");
                    // Blocks this thread for five seconds before the next attempt, so one chunk
                    // can add up to about 20 seconds of waiting.
                    Thread.Sleep(RetryChunkErrorPauseTime);
                }
            }
        }
    }
}

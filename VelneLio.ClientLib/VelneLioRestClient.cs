/*
 * Uploads a local file to a REST server in fixed-size chunks, either blocking the caller or on a
 * worker thread that reports back through the event-based asynchronous pattern. doTransferFile
 * first posts a transfer configuration to the initialize endpoint. It then reads the file chunk by
 * chunk and hands each chunk to safeTransferBytes, which posts it and retries network failures
 * after a pause. The server's reply to a chunk may name a packet it wants next, and the read
 * position jumps there. Asynchronous transfers share _userStateToLifetime: an entry is added at
 * start and removed by a cancel or on completion, and its absence is what the worker reads as
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using ZetaLongPaths;
using VelneLio.ApplicationResources;
using VelneLio.ClientLib.Properties;
using VelneLio.SharedClientRuntime.UploadModels;
using Newtonsoft.Json;

namespace VelneLio.ClientLib
{
    /// <summary>
    /// One instance can run several asynchronous transfers at once, each keyed by its user state in
    /// _userStateToLifetime, while retry counting is kept per thread.
    /// </summary>
    public sealed class VelneLioRestClient
    {
        // This delegate is invoked asynchronously on a worker thread
        private delegate void WorkerEventHandler(VelneLioInformation information, AsyncOperation asyncOperation);

        // This delegate is invoked asynchronously on the GUI thread
        private SendOrPostCallback _onCompletedDelegate;

        // This delegate is invoked asynchronously on the GUI thread
        private SendOrPostCallback _onProgressChangedDelegate;

        // Collection of lifetime states for the asynchronous tasks.
        private readonly HybridDictionary _userStateToLifetime = new HybridDictionary();

        // Maximum number of retries per chunk.
        private const int MaxRetriesPerChunckCount = 4;

        // Maximum number of retries as a whole.
        private const int MaxTotalRetriesCount = 40;

        // Pause when retrying after a TCP error.
        private static readonly TimeSpan RetryChunkErrorPauseTime = new TimeSpan(0, 0, 5);

        // Count of retries of the transfer running on this thread; doTransferFile starts it at 0.
        [ThreadStatic]
        private static int _totalRetryCount;

        /// <summary>
        /// Runs the whole upload on the calling thread with no AsyncOperation, so progress events
        /// fire synchronously here and no cancel is possible; any exception from the transfer
        /// reaches the caller.
        /// </summary>
        public VelneLioResult TransferFile(VelneLioInformation information)
        {
            return doTransferFile(information, null);
        }

        public VelneLioRestClient()
        {
            // Both SendOrPostCallback fields must be set before any asynchronous transfer posts
            // progress or completion.
            initializeDelegates();
        }

        public void TransferFileAsynchronously(VelneLioInformation information)
        {
            // A fresh Guid as user state cannot collide with a running transfer, but the caller
            // then holds no key to pass to CancelAsynchronous.
            TransferFileAsynchronously(information, Guid.NewGuid());
        }

        public void TransferFileAsynchronously(VelneLioInformation information, object userState)
        {
            // CreateOperation captures the current SynchronizationContext, so later Post calls run
            // the event handlers on the thread that started the transfer, such as a GUI thread.
            var asyncOp = AsyncOperationManager.CreateOperation(userState);

            // Multiple threads will access the task dictionary,
            // so it must be locked to serialize access.
            lock (_userStateToLifetime.SyncRoot)
            {
                // A user state already present belongs to a running transfer; sharing it would let
                // a cancel or completion of one transfer act on the other.
                if (_userStateToLifetime.Contains(userState))
                {
                    throw new ArgumentException(AppResInformation.ReplacePlaceholders(Resources.Str_VelneLioClient_TransferFileAsync_UserStateMustBeUnique), "userState");
                }

                // The stored AsyncOperation is the marker taskCanceled looks for, so the entry
                // must exist before the worker starts or the transfer would read as canceled at
                // once.
                _userStateToLifetime[userState] = asyncOp;
            }

            var worker = new WorkerEventHandler(transferWorker);
            // BeginInvoke runs transferWorker on a thread pool thread and returns immediately; no
            // callback or EndInvoke is used, so transfer errors reach the caller only through the
            // completed event.
            worker.BeginInvoke(information, asyncOp, null, null);
        }

        /// <summary>
        /// Raised once per asynchronous transfer, from completionMethod; TransferFile never raises
        /// it.
        /// </summary>
        public event TransferFileCompletedEventHandler TransferFileCompleted;

        /// <summary>
        /// Raised before each chunk post, including a resend after the server asks for an earlier
        /// packet; synchronous transfers raise it on the calling thread.
        /// </summary>
        public event TransferFileProgressChangedEventHandler TransferFileProgressChanged;

        public void CancelAsynchronous(object userState)
        {
            // An unknown user state reads as null and is ignored. Removing the entry is the cancel
            // signal that taskCanceled polls.
            // Multiple threads will access the task dictionary,
            // so it must be locked to serialize access.
            lock (_userStateToLifetime.SyncRoot)
            {
                var obj = _userStateToLifetime[userState];
                if (obj is AsyncOperation)
                {
                    _userStateToLifetime.Remove(userState);
                }
            }
        }

        /// <summary>
        /// Builds a new client for each transfer; the caller disposes the client, which by default
        /// also disposes this handler.
        /// </summary>
        static HttpClient getClient(VelneLioInformation information)
        {
            HttpClientHandler handler = new HttpClientHandler();
            if (information.Proxy != null)
            {
                handler.Proxy = information.Proxy;
                handler.Credentials = information.Proxy.Credentials;
                handler.UseProxy = true;
            }
            var client = new HttpClient(handler);
            // The base URI is lowercased and the relative request paths are lowercased too, so
            // every request URL is sent in lowercase; a base that is not an absolute URI makes the
            // Uri constructor throw.
            client.BaseAddress = new Uri(information.ServerRestBaseUri.ToLowerInvariant());

            // Add an Accept header for JSON format.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        /// <summary>
        /// asyncOperation is null on the synchronous path, which decides how progress is reported
        /// and whether cancellation is checked. A failure of the initialize call or of any chunk
        /// propagates as an exception.
        /// </summary>
        VelneLioResult doTransferFile(VelneLioInformation information, AsyncOperation asyncOperation)
        {
            // If the caller did not define which server to upload to, the transfer cannot be done.
            if (string.IsNullOrEmpty(information.ServerRestBaseUri))
            {
                throw new ArgumentOutOfRangeException("ServerRestBaseUri", information.ServerRestBaseUri, null);
            }

            _totalRetryCount = 0;

            using (var client = getClient(information))
            {
                // Initialize the transfer.
                var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                // The entry assembly's file write time and version number are sent below as the
                // client's version date and number.
                var codeLocation = entryAssembly.Location;

                List<UploadValue> uploadValues = new List<UploadValue>
                {
                    new UploadValue
                    {
                        // Keys starting with a double underscore carry option flags and stored
                        // credentials as strings next to the caller's values; the mode is sent as
                        // its integer value and booleans as True or False.
                        Key = "__passwordMode",
                        Value = ((int)information.PasswordMode).ToString(CultureInfo.InvariantCulture)
                    },
                    new UploadValue
                    {
                        Key = "__sendEMailsBcc",
                        Value = information.SendMailsToReceiversAsBcc.ToString(CultureInfo.InvariantCulture)
                    },
                    new UploadValue
                    {
                        Key = "__storeInDropbox",
                        Value = information.StoreInDropbox.ToString(CultureInfo.InvariantCulture)
                    },
                    new UploadValue
                    {
                        Key = "__dropboxUserSecret",
                        Value = information.DropboxUserSecret
                    },
                    new UploadValue
                    {
                        Key = "__dropboxUserToken",
                        Value = information.DropboxUserToken
                    }
                };
                // Custom values are appended after the built-in keys in their array order;
                // duplicate keys are not checked here.
                if (information.CustomValues != null)
                {
                    if (information.CustomValues.Length > 0)
                    {
                        foreach (var customValue in information.CustomValues)
                        {
                            uploadValues.Add(new UploadValue
                            {
                                Key = customValue.Key,
                                Value =customValue.Value
                            });
                        }
                    }
                }

                // TotalNumberOfPackets starts as the count of whole chunks by integer division and
                // is rounded up below; Convert.ToInt32 throws OverflowException if that count
                // exceeds the int range.
                var transferConfiguration = new UploadTransferConfiguration
                {
                    UserUniqueID = information.UserUniqueID,
                    TotalFileSizeBytes = FileLengthHelper.GetFileSize(information.ClientFilePath),
                    ClientVersionDate = File.GetLastWriteTime(codeLocation),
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
                    TotalNumberOfPackets = Convert.ToInt32(FileLengthHelper.GetFileSize(information.ClientFilePath) / information.ChunkSizeBytes),
                    DoesExpireAfterDownloads = information.DoesExpireAfterDownloads,
                    DoesExpireAfterNumberOfDownloads = information.DoesExpireAfterNumberOfDownloads,
                    ReceiverLanguageCode = information.ReceiverLanguageCode,
                    NotifyUponDownload = information.NotifyUponDownload,
                    UploadValues =uploadValues.ToArray(),
                    AlternativeEMailSenderFromName = information.AlternativeEMailSenderFromName,
                    AlternativeEMailSenderFromAddress = information.AlternativeEMailSenderFromAddress,
                    AlternativeEMailSenderReplyToName = information.AlternativeEMailSenderReplyToName,
                    AlternativeEMailSenderReplyToAddress = information.AlternativeEMailSenderReplyToAddress
                };

                // Correct total packet size if needed.
                if (Convert.ToUInt64(FileLengthHelper.GetFileSize(information.ClientFilePath)) %
                    Convert.ToUInt64(information.ChunkSizeBytes) > 0)
                {
                    // Example: a 10-byte file with 4-byte chunks gives 10 / 4 = 2 whole packets
                    // with a remainder of 2, so the count becomes 3.
                    transferConfiguration.TotalNumberOfPackets++;
                }

                Trace.TraceWarning(string.Format("About to transfer file '{0}' with size = {1}, total number of packets = {2}.", ZlpPathHelper.GetFileNameFromFilePath(information.ClientFilePath), StringHelper.FormatFileSize(FileLengthHelper.GetFileSize(information.ClientFilePath)), transferConfiguration.TotalNumberOfPackets));
                // .Result blocks this thread until the response arrives; a network failure here
                // surfaces as an AggregateException and, unlike a chunk post, is not retried.
                var response = client.PostAsJsonAsync("api/upload/InitializeTransfer".ToLowerInvariant(), transferConfiguration).Result;
                checkHandleResponse(response);
                // The UniqueID returned here identifies this upload in every chunk request and in
                // the final result.
                var transferConfigurationResult = JsonConvert.DeserializeObject<UploadTransferConfigurationResult>(response.Content.ReadAsStringAsync().Result);

                var result = new VelneLioResult();

                // Open file for reading.
                using (var fsSource = new FileStream(ZlpIOHelper.CreateFileHandle(information.ClientFilePath, ZetaLongPaths.Native.CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read), FileAccess.Read))
                {
                    // One buffer is reused for every read, and a full read sends the buffer
                    // itself; this holds only because each chunk post blocks until it returns
                    // before the next read.
                    var chunkBuffer = new byte[information.ChunkSizeBytes];
                    int bytesRead;

                    UploadTransferBytesInformationResult bytesResult = null;
                    // Zero-based index of the chunk at the current file position; it stays in step
                    // with the stream because both change together on a jump.
                    int packetNumber = 0;
                    // Read returns 0 at end of file, so an empty file skips the loop entirely,
                    // posts no chunk and leaves bytesResult null.
                    while ((bytesRead = fsSource.Read(chunkBuffer, 0, chunkBuffer.Length)) > 0)
                    {
                        // Cancellation is checked only between chunks; a chunk already being
                        // posted, including its retries, finishes first.
                        if (asyncOperation != null && taskCanceled(asyncOperation.UserSuppliedState))
                        {
                            result.Result = VelneLioResult.TransferResult.UserCanceled;
                            break;
                        }

                        // Report progress.
                        if (asyncOperation == null)
                        {
                            // Example: packet 0 of 4 reports (0 + 1) / 4 * 100 = 25 and the last
                            // packet reports 100, each before its chunk is sent.
                            var progressChangedEventArgs = new TransferFileProgressChangedEventArgs(((int)(((double)(packetNumber + 1) / (double)transferConfiguration.TotalNumberOfPackets) * 100)), null);
                            onTransferFileProgressChanged(progressChangedEventArgs);
                        }
                        else
                        {
                            var progressChangedEventArgs = new TransferFileProgressChangedEventArgs(((int)(((double)(packetNumber + 1) / (double)transferConfiguration.TotalNumberOfPackets) * 100)), asyncOperation.UserSuppliedState);
                            // Post queues the handler on the captured context without waiting, so
                            // this thread keeps uploading while the handler runs.
                            asyncOperation.Post(_onProgressChangedDelegate, progressChangedEventArgs);
                        }

                        byte[] bytesForTransfer;
                        if (bytesRead == chunkBuffer.Length)
                        {
                            bytesForTransfer = chunkBuffer;
                        }
                        else
                        {
                            // On a short read, such as the last chunk of a file, only the first
                            // bytesRead bytes are copied, keeping stale bytes from the previous
                            // chunk out of the post; 2 bytes read into a 4-byte buffer send a
                            // 2-byte array.
                            var newChunkBuffer = new List<byte>(chunkBuffer);
                            bytesForTransfer = newChunkBuffer.GetRange(0, bytesRead).ToArray();
                        }

                        bytesResult = safeTransferBytes(client, transferConfigurationResult.UniqueID, bytesForTransfer, transferConfiguration.UserUniqueID, packetNumber, transferConfiguration.TotalNumberOfPackets);
                        // A non-negative WantPacketNumber asks for that packet next; a negative
                        // one means continue in order.
                        if (bytesResult.WantPacketNumber >= 0)
                        {
                            // Set one lower because packetNumber++ at the loop end brings it to
                            // the wanted number. Example: with 4-byte chunks and WantPacketNumber
                            // 2, the stream seeks to byte 8 and the next iteration sends packet 2.
                            packetNumber = bytesResult.WantPacketNumber - 1;
                            // The cast to long keeps the byte offset from overflowing int on large
                            // files.
                            fsSource.Seek((long)bytesResult.WantPacketNumber * information.ChunkSizeBytes, SeekOrigin.Begin);
                        }

                        // Yield.
                        if (asyncOperation != null)
                        {
                            // Sleep(0) gives up the rest of the time slice so other ready threads
                            // can run; the synchronous path does not yield.
                            Thread.Sleep(0);
                        }
                        packetNumber++;
                    }

                    // Only the reply to the last posted chunk is read; without a download URL,
                    // UploadUniqueID and the expiry keep their default values.
                    if (string.IsNullOrEmpty(bytesResult?.DownloadUrl))
                    {
                        result.DownloadUrl = null;
                    }
                    else
                    {
                        result.DownloadUrl = bytesResult.DownloadUrl;
                        result.UploadUniqueID = transferConfigurationResult.UniqueID;
                        result.DownloadUrlValidUntil = bytesResult.DownloadUrlExpirationDate;
                    }
                }

                // A cancel keeps the UserCanceled value set when the loop broke off.
                if (result.Result != VelneLioResult.TransferResult.UserCanceled)
                {
                    // Finishing the loop without an exception counts as success even when the
                    // server returned no download URL.
                    result.Result = VelneLioResult.TransferResult.SuccessfullyUploaded;
                }
                return result;
            }
        }

        /// <summary>
        /// Turns any non-success status into a plain Exception whose message is the response body,
        /// or the reason phrase if reading the body throws; successful responses pass through
        /// unchanged.
        /// </summary>
        static void checkHandleResponse(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string result;
                try
                {
                    result = response.Content.ReadAsStringAsync().Result;
                }
                catch (Exception)
                {
                    result = response.ReasonPhrase;
                }
                throw new Exception(result);
            }
        }

        /// <summary>
        /// Posts one chunk and returns the server's reply; failures are counted per chunk in
        /// currentRetry and for the whole transfer in _totalRetryCount.
        /// </summary>
        UploadTransferBytesInformationResult safeTransferBytes(HttpClient client, string token, byte[] bytesToTransfer, string userUniqueID, int currentPacketNumber, int totalNumberOfPackets)
        {
            // Retries only on a network failure or timeout, which .Result wraps in an
            // AggregateException; any other exception, including a non-success status raised by
            // checkHandleResponse, leaves at once.
            for (int currentRetry = 0; ;)
            {
                try
                {
                    // The request is rebuilt on each attempt from the same bytes and packet
                    // number, so a retry resends the identical chunk.
                    var transferBytesInformation = new UploadTransferBytesInformation
                    {
                        UserUniqueID = userUniqueID,
                        UniqueID = token,
                        Bytes = bytesToTransfer,
                        PacketNumber = currentPacketNumber
                    };
                    Trace.TraceWarning(string.Format("About to transfer chunk with {0} bytes, packet number {1} of {2}.", bytesToTransfer.Length, currentPacketNumber, totalNumberOfPackets));
                    var response = client.PostAsJsonAsync("api/upload/TransferBytes".ToLowerInvariant(), transferBytesInformation).Result;
                    checkHandleResponse(response);
                    var bytesResult = JsonConvert.DeserializeObject<UploadTransferBytesInformationResult>(response.Content.ReadAsStringAsync().Result);
                    if (bytesResult.WantPacketNumber >= 0)
                    {
                        Trace.TraceWarning(string.Format("Transfered chunk with {0} bytes, packet number {1} of {2}, but wanted packet number {3}.", bytesToTransfer.Length, currentPacketNumber, totalNumberOfPackets, bytesResult.WantPacketNumber));
                    }
                    else
                    {
                        Trace.TraceWarning(string.Format("Successfully transfered chunk with {0} bytes, packet number {1} of {2}.", bytesToTransfer.Length, currentPacketNumber, totalNumberOfPackets));
                    }
                    return bytesResult;
                }
                catch (AggregateException ex) when (ex.InnerException is HttpRequestException || ex.InnerException is TaskCanceledException)
                {
                    Trace.TraceWarning(string.Format("Caught WebException during transfer chunk with {0} bytes, packet number {1} of {2}.", bytesToTransfer.Length, currentPacketNumber, totalNumberOfPackets), ex);

                    currentRetry++;
                    // This counter belongs to the current transfer, so the total limit covers this
                    // file only, not earlier or concurrent transfers.
                    _totalRetryCount++;
                    // Example: the fifth failure of one chunk makes currentRetry 5, which exceeds
                    // 4, so a chunk gets at most five attempts before the exception is rethrown.
                    if (currentRetry > MaxRetriesPerChunckCount)
                    {
                        Trace.TraceWarning("More than the allowed number of errors " +
                                           string.Format("per chunk occurred ({0}). Forwarding exception.", MaxRetriesPerChunckCount));
                        throw;
                    }
                    // Checked after the per-chunk limit; across one file the 41st failure ends the
                    // transfer even if every chunk stayed within its own limit.
                    if (_totalRetryCount > MaxTotalRetriesCount)
                    {
                        Trace.TraceWarning("More than the allowed number of total errors " +
                                              string.Format("occurred ({0}). Forwarding exception.", MaxTotalRetriesCount));
                        throw;
                    }

                    Trace.TraceWarning(string.Format("Sleeping for {0} before retrying again to upload chunk.", RetryChunkErrorPauseTime));
                    // Blocks this thread for five seconds, during which a cancel of an
                    // asynchronous transfer is not seen.
                    Thread.Sleep(RetryChunkErrorPauseTime);
                }
            }
        }

        // This method is invoked via the AsyncOperation object,
        // so it is guaranteed to be executed on the correct thread.
        private void transferCompleted(object operationState)
        {
            // The as cast yields null for any other posted type, and the event is still raised
            // with that null.
            var e = operationState as TransferFileCompletedEventArgs;
            onTransferFileCompleted(e);
        }

        // This method is invoked via the AsyncOperation object,
        // so it is guaranteed to be executed on the correct thread.
        private void reportProgress(object state)
        {
            var e = state as TransferFileProgressChangedEventArgs;
            onTransferFileProgressChanged(e);
        }

        private void initializeDelegates()
        {
            _onCompletedDelegate = transferCompleted;
            _onProgressChangedDelegate = reportProgress;
        }

        private void onTransferFileCompleted(TransferFileCompletedEventArgs e)
        {
            TransferFileCompleted?.Invoke(this, e);
        }

        private void onTransferFileProgressChanged(TransferFileProgressChangedEventArgs e)
        {
            TransferFileProgressChanged?.Invoke(this, e);
        }

        // This method is invoked from our asynchronous worker method.
        // It removes the AsyncOperation from our dictionary
        // and raises the completed event.
        private void completionMethod(VelneLioResult result, Exception exception, bool canceled, AsyncOperation asyncOperation)
        {
            // A canceled transfer already lost its entry in CancelAsynchronous, so only a finished
            // or failed transfer is removed here.
            if (!canceled)
            {
                // Multiple threads will access the task dictionary,
                // so it must be locked to serialize access.
                lock (_userStateToLifetime.SyncRoot)
                {
                    _userStateToLifetime.Remove(asyncOperation.UserSuppliedState);
                }
            }

            // The EventArgs property value that is passed here is an instance
            // of AsyncCompletedEventArgs or a derived class.
            var e = new TransferFileCompletedEventArgs(result, exception, canceled, asyncOperation.UserSuppliedState);
            // PostOperationCompleted ends the AsyncOperation, so it must not be used for any
            // further Post after this call.
            asyncOperation.PostOperationCompleted(_onCompletedDelegate, e);
        }

        bool taskCanceled(object userState)
        {
            lock (_userStateToLifetime.SyncRoot)
            {
                // True for any user state without an entry, including one that was never
                // registered.
                return _userStateToLifetime[userState] == null;
            }
        }

        // This is the worker method that performs the task on a separate thread.
        private void transferWorker(VelneLioInformation information, AsyncOperation asyncOperation)
        {
            // result stays null when the transfer was canceled before starting or threw.
            VelneLioResult result = null;
            Exception exception = null;

            // Check that the task hasn't been canceled before attempting the time-consuming operation.
            if (!taskCanceled(asyncOperation.UserSuppliedState))
            {
                try
                {
                    result = doTransferFile(information, asyncOperation);
                }
                catch (Exception ex)
                {
                    // Any exception, including a chunk that ran out of retries, is caught here and
                    // handed to the completed event's arguments instead of escaping the worker
                    // thread.
                    exception = ex;
                }
            }

            // Cancellation is read again after the work, so a cancel that arrives after the last
            // chunk marks the completion as canceled even though the upload finished.
            completionMethod(result, exception, taskCanceled(asyncOperation.UserSuppliedState), asyncOperation);
        }

        /// <summary>
        /// Gets the api key to use.
        /// </summary>
        public static string ApiKey
        {
            get { return "00000000-0000-0000-0000-000000000000"; }
        }
    }
}

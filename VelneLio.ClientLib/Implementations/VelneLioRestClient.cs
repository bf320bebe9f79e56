/*
 * Uploads a local file to a REST server in fixed-size chunks, either blocking the caller or on a
 * background worker that reports progress and completion through an AsyncOperation. A transfer
 * first posts a configuration to the initialize endpoint and gets back an upload token. It then
 * reads the file chunk by chunk and posts each chunk with its packet number. The server may answer
 * with the packet number it wants next, which moves the read position. Network failures on a chunk
 * are retried after a pause, up to a limit per chunk and per transfer. Asynchronous transfers are
 * keyed by a caller-supplied user state in a shared dictionary, and removing that key is how
 * cancellation is signalled and detected.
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
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using ZetaLongPaths;
using VelneLio.ApplicationResources;
using VelneLio.ClientLib.Properties;
using VelneLio.SharedClientRuntime.UploadModels;

namespace VelneLio.ClientLib.Implementations
{
    public sealed class VelneLioRestClient :
        VelneLioClientBase
    {
        /// <summary>
        /// Signature of transferWorker, so that it can be started with BeginInvoke from
        /// TransferFileAsynchronously.
        /// </summary>
        private delegate void WorkerEventHandler(
            VelneLioInformation information,
            AsyncOperation asyncOperation);

        /// <summary>
        /// Set once in the constructor; posted through the AsyncOperation so the completed event is
        /// raised on the context that created the operation.
        /// </summary>
        private SendOrPostCallback _onCompletedDelegate;
        private SendOrPostCallback _onProgressChangedDelegate;
        /// <summary>
        /// Maps each running asynchronous transfer's user state to its AsyncOperation. A missing or
        /// null entry is read as cancelled, so every access is done under SyncRoot.
        /// </summary>
        private readonly HybridDictionary _userStateToLifetime =
            new HybridDictionary();

        /// <summary>
        /// A chunk is tried at most five times: the first try plus four retries, because the check
        /// is "greater than".
        /// </summary>
        private const int MaxRetriesPerChunckCount = 4;
        /// <summary>
        /// Counts every retry of every chunk in one transfer; the 41st failure ends the transfer
        /// even if each chunk stayed under its own limit.
        /// </summary>
        private const int MaxTotalRetriesCount = 40;
        private static readonly TimeSpan RetryChunkErrorPauseTime = new TimeSpan(0, 0, 5);
        // Counts the retries of the transfer running on this thread; doTransferFile starts it at 0.
        [ThreadStatic]
        private static int _totalRetryCount;

        /// <summary>
        /// Inserted into every endpoint path, which gives "api/v1/upload/..." before lowercasing.
        /// </summary>
        public static string ApiVersion => "v1";

        public VelneLioRestClient()
        {
            // The callback fields must be set before any asynchronous transfer can post to them.
            initializeDelegates();
        }

        public override VelneLioResult TransferFile(
            VelneLioInformation information)
        {
            // A null AsyncOperation signals the synchronous path.
            return doTransferFile(information, null);
        }

        public override void TransferFileAsynchronously(
            VelneLioInformation information)
        {
            // A fresh Guid serves as the user state, so this overload cannot hit the
            // duplicate-state check.
            TransferFileAsynchronously(information,
                Guid.NewGuid());
        }

        public override void TransferFileAsynchronously(
            VelneLioInformation information,
            object userState)
        {
            // Create an AsyncOperation to track the task's lifetime.
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(userState);

            // Register the user state with the operation.
            // Attempts to complete or post to the returned instance
            // after it is completed result in an exception being thrown.
            lock (_userStateToLifetime.SyncRoot)
            {
                // The user state is the lookup key for cancellation, so two live transfers with
                // equal user states would be indistinguishable.
                if (_userStateToLifetime.Contains(userState))
                {
                    throw new ArgumentException(AppResInformation.ReplacePlaceholders(
                        Resources.Str_VelneLioClient_TransferFileAsync_UserStateMustBeUnique),
                        nameof(userState));
                }
                _userStateToLifetime[userState] = asyncOp;
            }

            // The worker runs transferWorker, which calls doTransferFile with this operation and
            // then completionMethod.
            WorkerEventHandler workerDelegate = transferWorker;

            // Returns at once; errors inside the worker are not thrown here but delivered through
            // the completed event.
            workerDelegate.BeginInvoke(
                information,
                asyncOp,
                null, // Use null if there is no callback method.
                null);
        }

        public override void CancelAsynchronous(object userState)
        {
            lock (_userStateToLifetime.SyncRoot)
            {
                // An unknown user state reads as null here, so cancelling it does nothing. Once
                // removed, taskCanceled reports true for it, and the worker stops before its next
                // chunk.
                if (_userStateToLifetime[userState] is AsyncOperation)
                {
                    _userStateToLifetime.Remove(userState);
                }
            }
        }

        public override bool IsRest => true;

        /// <summary>
        /// Builds a new HttpClient for each transfer; doTransferFile disposes it when the transfer
        /// ends.
        /// </summary>
        private static HttpClient getClient(VelneLioInformation information)
        {
            HttpClientHandler handler = new HttpClientHandler();
            if (information.Proxy != null)
            {
                handler.Proxy = information.Proxy;
                // The proxy's own credentials are handed to the handler so an authenticating proxy
                // receives them.
                handler.Credentials = information.Proxy.Credentials;
                handler.UseProxy = true;
            }

            // The whole base URI is lowercased before use.
            HttpClient client = new HttpClient(handler)
            {
                BaseAddress = new Uri(information.ServerRestBaseUri.ToLowerInvariant())
            };

            client.DefaultRequestHeaders.Accept.Clear();
            // The server is asked for JSON, which the callers deserialize with Json.NET.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return client;
        }

        /// <summary>
        /// Runs one complete upload. A null asyncOperation means the synchronous path: progress
        /// goes straight to OnTransferFileProgressChanged, and cancellation is never checked.
        /// </summary>
        private VelneLioResult doTransferFile(
            VelneLioInformation information,
            AsyncOperation asyncOperation)
        {
            if (string.IsNullOrEmpty(information.ServerRestBaseUri))
                throw new ArgumentOutOfRangeException(
                    nameof(information.ServerRestBaseUri),
                    information.ServerRestBaseUri,
                    null);

            _totalRetryCount = 0;

            using (HttpClient client = getClient(information))
            {
                // The entry assembly can be null, for example when hosted from unmanaged code,
                // hence the fallback; its file time and version are reported as the client
                // version.
                Assembly asmEntry = Assembly.GetEntryAssembly() ??
                                    Assembly.GetExecutingAssembly();

                string fileLocation = asmEntry.Location;

                List<UploadValue> lstUploadValues = new List<UploadValue>();
                // Reserved keys with a double-underscore prefix go first; custom values follow
                // unchanged, and null or empty CustomValues adds nothing.
                lstUploadValues.Add(new UploadValue
                {
                    Key = "__originalFileCount",
                    Value = information.OriginalFileCount.ToString(CultureInfo.InvariantCulture)
                });

                lstUploadValues.Add(new UploadValue
                {
                    Key = "__passwordMode",
                    Value = ((int)information.PasswordMode).ToString(CultureInfo.InvariantCulture)
                });

                // A bool formatted with the invariant culture becomes "True" or "False".
                lstUploadValues.Add(new UploadValue
                {
                    Key = "__sendEMailsBcc",
                    Value = information.SendMailsToReceiversAsBcc.ToString(CultureInfo.InvariantCulture)
                });

                if (information.CustomValues != null && information.CustomValues.Length > 0)
                {
                    foreach (CustomValue cv in information.CustomValues)
                    {
                        lstUploadValues.Add(new UploadValue
                        {
                            Key = cv.Key,
                            Value = cv.Value
                        });
                    }
                }

                // TotalNumberOfPackets starts as the whole-chunk count; the remainder check below
                // adds one for a partial chunk.
                UploadTransferConfiguration config = new UploadTransferConfiguration
                {
                    UserUniqueID = information.UserUniqueID,
                    TotalFileSizeBytes = FileLengthHelper.GetFileSize(information.ClientFilePath),
                    ClientVersionDate = File.GetLastWriteTime(fileLocation),
                    ClientVersionNumber = asmEntry.GetName().Version.ToString(),
                    AdditionalRemarks = information.AdditionalRemarks,
                    EMailBody = information.EMailBody,
                    EMailSubject = information.EMailSubject,
                    Language = information.Culture.TwoLetterISOLanguageName, // Sprache des absendenden Benutzers.
                    EMailReceiverAddresses = information.EMailReceiverAddresses,
                    FileName = string.IsNullOrEmpty(information.SuggestedFileName) ?
                        ZlpPathHelper.GetFileNameFromFilePath(information.ClientFilePath) : information.SuggestedFileName,
                    IsPasswordProtected = information.IsPasswordProtected,
                    Password = information.Password,
                    DoesExpire = information.DoesExpire,
                    ExpirationDate = information.ExpirationDate,
                    TotalNumberOfPackets =
                        Convert.ToInt32(FileLengthHelper.GetFileSize(information.ClientFilePath) / information.ChunkSizeBytes),
                    DoesExpireAfterDownloads = information.DoesExpireAfterDownloads,
                    DoesExpireAfterNumberOfDownloads = information.DoesExpireAfterNumberOfDownloads,
                    ReceiverLanguageCode = information.ReceiverLanguageCode,
                    NotifyUponDownload = information.NotifyUponDownload,
                    UploadValues = lstUploadValues.ToArray(),
                    AlternativeEMailSenderFromName = information.AlternativeEMailSenderFromName,
                    AlternativeEMailSenderFromAddress = information.AlternativeEMailSenderFromAddress,
                    AlternativeEMailSenderReplyToName = information.AlternativeEMailSenderReplyToName,
                    AlternativeEMailSenderReplyToAddress = information.AlternativeEMailSenderReplyToAddress
                };

                // For example, a 10,000,000-byte file with 4,000,000-byte chunks gives 2 from the
                // division and a remainder of 2,000,000, so 3 packets are sent.
                if (Convert.ToUInt64(FileLengthHelper.GetFileSize(information.ClientFilePath)) % (
                        Convert.ToUInt64(information.ChunkSizeBytes)) > 0)
                {
                    config.TotalNumberOfPackets++;
                }

                DoLog(string.Format(@"About to transfer file '{0}' with size = {1}, total number of packets = {2}.",
                    ZlpPathHelper.GetFileNameFromFilePath(information.ClientFilePath),
                    StringHelper.FormatFileSize(FileLengthHelper.GetFileSize(information.ClientFilePath)),
                    config.TotalNumberOfPackets));

                // Blocks on the Task's Result; a transport failure surfaces as an
                // AggregateException and is not retried at this step.
                HttpResponseMessage response = client.PostAsJsonAsync(
                    ("api/" + ApiVersion + @"/upload/InitializeTransfer").ToLowerInvariant(),
                    config).Result;

                // A non-success status throws a plain Exception carrying the response body, or the
                // reason phrase if the body cannot be read.
                checkHandleResponse(response);

                // The returned UniqueID is the token that identifies this upload in every chunk
                // request and in the final result.
                UploadTransferConfigurationResult configResult = JsonConvert.DeserializeObject<UploadTransferConfigurationResult>(response.Content.ReadAsStringAsync().Result);

                VelneLioResult uploadResult = new VelneLioResult();

                // Opened read-only with read sharing, so other readers may keep the file open
                // during the upload.
                using (SafeFileHandle fileHandle = ZlpIOHelper.CreateFileHandle(information.ClientFilePath,
                           Native.CreationDisposition.OpenExisting,
                           Native.FileAccess.GenericRead,
                           Native.FileShare.Read,
                           false))
                using (FileStream fileStream = new FileStream(fileHandle, FileAccess.Read))
                {
                    // One buffer is reused for every chunk; a short final read is copied out below
                    // so that stale bytes are not sent.
                    byte[] buffer = new byte[information.ChunkSizeBytes];

                    UploadTransferBytesInformationResult safeTransferBytesResult = null;

                    int readBytesCount;
                    int currentPacketNumber = 0;
                    // For an empty file the loop never runs: no chunk is posted, the result keeps
                    // a null DownloadUrl, and it is still marked successfully uploaded.
                    while ((readBytesCount = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked before each chunk, so a cancel takes effect between chunks,
                        // never in the middle of one.
                        if (asyncOperation != null &&
                            taskCanceled(asyncOperation.UserSuppliedState))
                        {
                            uploadResult.Result = VelneLioResult.TransferResult.UserCanceled;
                            break;
                        }

                        // Calculate current progress in % (0 - 100).
                        int progressPercentage =
                            (int)(((double)(currentPacketNumber + 1) / (double)config.TotalNumberOfPackets) * 100);

                        // Report progress if the transfer is in asynchronous mode.
                        if (asyncOperation == null)
                        {
                            TransferFileProgressChangedEventArgs args =
                                new TransferFileProgressChangedEventArgs(progressPercentage, null);
                            OnTransferFileProgressChanged(args);
                        }
                        else
                        {
                            TransferFileProgressChangedEventArgs args =
                                new TransferFileProgressChangedEventArgs(progressPercentage, asyncOperation.UserSuppliedState);
                            // Post marshals the event to the operation's synchronization context
                            // instead of raising it on the worker thread.
                            asyncOperation.Post(_onProgressChangedDelegate, args);
                        }

                        byte[] bytesToTransfer;
                        // Determine if it's the last package or not.
                        if (readBytesCount == buffer.Length)
                        {
                            // Pass all bytes.
                            bytesToTransfer = buffer;
                        }
                        else
                        {
                            // Pass only the remaining bytes.
                            List<byte> bufferList = new List<byte>(buffer);
                            // Only the bytes actually read are sent, for example 2,000,000 of a
                            // 4,000,000-byte buffer on the last chunk.
                            bytesToTransfer = bufferList.GetRange(0, readBytesCount).ToArray();
                        }

                        // Blocks through the retries; when the limits are exceeded the exception
                        // escapes and ends the whole transfer.
                        safeTransferBytesResult = safeTransferBytes(client, configResult.UniqueID,
                            bytesToTransfer, config.UserUniqueID,
                            currentPacketNumber,
                            config.TotalNumberOfPackets);
                        
                        // A non-negative WantPacketNumber means the server wants that packet next
                        // instead of the following one.
                        if (safeTransferBytesResult.WantPacketNumber >= 0)
                        {
                            // Set one lower because the increment at the end of the loop brings it
                            // back to WantPacketNumber.
                            currentPacketNumber = safeTransferBytesResult.WantPacketNumber - 1;

                            // Moves the stream to the wanted chunk's start, e.g. packet 2 with
                            // 4,000,000-byte chunks seeks to byte 8,000,000.
                            fileStream.Seek(safeTransferBytesResult.WantPacketNumber * information.ChunkSizeBytes,
                                SeekOrigin.Begin);
                        }
                        
                        // Pause the loop a bit so the worker can respond to a cancel.
                        if (asyncOperation != null)
                            Thread.Sleep(0);

                        currentPacketNumber++;
                    }

                    // Only the last chunk's response decides the download data; a cancelled or
                    // empty transfer leaves DownloadUrl null.
                    if (string.IsNullOrEmpty(safeTransferBytesResult?.DownloadUrl))
                    {
                        uploadResult.DownloadUrl = null;
                    }
                    else
                    {
                        uploadResult.DownloadUrl = safeTransferBytesResult.DownloadUrl;
                        // The upload ID and expiry are set only when a download URL was returned.
                        uploadResult.UploadUniqueID = configResult.UniqueID;
                        uploadResult.DownloadUrlValidUntil = safeTransferBytesResult.DownloadUrlExpirationDate;
                    }
                }

                // Set result to success.
                if (uploadResult.Result != VelneLioResult.TransferResult.UserCanceled)
                {
                    // Any outcome that is not a user cancel, including a missing download URL, is
                    // reported as uploaded; failures reach the caller only as exceptions.
                    uploadResult.Result = VelneLioResult.TransferResult.SuccessfullyUploaded;
                }

                return uploadResult;
            }
        }

        /// <summary>
        /// Turns a non-success HTTP status into an exception; a successful response passes through
        /// untouched.
        /// </summary>
        private static void checkHandleResponse(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string message;
                try
                {
                    message = response.Content.ReadAsStringAsync().Result;
                }
                catch (Exception)
                {
                    message = response.ReasonPhrase;
                }

                throw new Exception(message);
            }
        }

        /// <summary>
        /// Posts one chunk and returns the server's answer, retrying only transport failures and
        /// timeouts. A non-success status from checkHandleResponse is not matched by the catch
        /// filter, so it propagates on the first attempt.
        /// </summary>
        private UploadTransferBytesInformationResult safeTransferBytes(HttpClient client,
            string token,
            byte[] bytesToTransfer, string userUniqueID,
            int currentPacketNumber, int totalNumberOfPackets)
        {
            int chunkRetryCount = 0;
            while (true)
            {
                try
                {
                    // A new request object is built on each attempt with the same bytes and packet
                    // number, so a retry resends the same chunk.
                    UploadTransferBytesInformation info = new UploadTransferBytesInformation
                    {
                        UserUniqueID = userUniqueID,
                        UniqueID = token,
                        Bytes = bytesToTransfer,
                        PacketNumber = currentPacketNumber
                    };

                    DoLog(string.Format(
                        @"About to transfer chunk with {0} bytes, packet number {1} of {2}.",
                        bytesToTransfer.Length, currentPacketNumber, totalNumberOfPackets));

                    // Blocking on Result wraps failures in an AggregateException, which is what
                    // the catch filter below inspects.
                    HttpResponseMessage response = client.PostAsJsonAsync(
                        ("api/" + ApiVersion + @"/upload/TransferBytes").ToLowerInvariant(),
                        info).Result;

                    checkHandleResponse(response);

                    UploadTransferBytesInformationResult result =
                        JsonConvert.DeserializeObject<UploadTransferBytesInformationResult>(response.Content.ReadAsStringAsync().Result);

                    if (result.WantPacketNumber >= 0)
                    {
                        DoLog(string.Format(
                            @"Transfered chunk with {0} bytes, packet number {1} of {2}, " +
                            @"but wanted packet number {3}.",
                            bytesToTransfer.Length, currentPacketNumber, totalNumberOfPackets,
                            result.WantPacketNumber));
                    }
                    else
                    {
                        DoLog(string.Format(
                            @"Successfully transfered chunk with {0} bytes, packet number {1} of {2}.",
                            bytesToTransfer.Length, currentPacketNumber, totalNumberOfPackets));
                    }

                    return result;
                }
                catch (AggregateException ex) when (ex.InnerException is HttpRequestException ||
                                                    ex.InnerException is TaskCanceledException)
                {
                    DoLog(ex, string.Format(
                        @"Caught WebException during transfer chunk with {0} bytes, packet number {1} of {2}.",
                        bytesToTransfer.Length, currentPacketNumber, totalNumberOfPackets));

                    // Both counters are raised before either limit is checked, so the attempt that
                    // crosses a limit is counted too.
                    chunkRetryCount++;
                    // Per transfer: neither earlier nor concurrent transfers count toward the
                    // total limit.
                    _totalRetryCount++;

                    if (chunkRetryCount > MaxRetriesPerChunckCount)
                    {
                        DoLog(@"More than the allowed number of errors " +
                              string.Format(
                                  @"per chunk occurred ({0}). Forwarding exception.",
                                  MaxRetriesPerChunckCount));
                        // Rethrows the original AggregateException with its stack trace intact.
                        throw;
                    }

                    if (_totalRetryCount > MaxTotalRetriesCount)
                    {
                        DoLog(@"More than the allowed number of total errors " +
                              string.Format(
                                  @"occurred ({0}). Forwarding exception.",
                                  MaxTotalRetriesCount));
                        throw;
                    }

                    DoLog(string.Format(@"Sleeping for {0} before retrying again to upload chunk.",
                        RetryChunkErrorPauseTime));
                    // Blocks the worker for five seconds; a user cancel during this pause is only
                    // seen after the current chunk ends.
                    Thread.Sleep(RetryChunkErrorPauseTime);
                }
            }
        }

        private void initializeDelegates()
        {
            _onCompletedDelegate = transferCompleted;
            _onProgressChangedDelegate = reportProgress;
        }

        /// <summary>
        /// Runs on the operation's context via PostOperationCompleted; a state of another type
        /// becomes null.
        /// </summary>
        private void transferCompleted(object operationState)
        {
            TransferFileCompletedEventArgs e =
                operationState as TransferFileCompletedEventArgs;

            OnTransferFileCompleted(e);
        }

        private void reportProgress(object state)
        {
            TransferFileProgressChangedEventArgs e =
                state as TransferFileProgressChangedEventArgs;

            OnTransferFileProgressChanged(e);
        }

        /// <summary>
        /// Delivers the final outcome of an asynchronous transfer. A cancelled transfer's entry was
        /// already removed by CancelAsynchronous, so only the non-cancelled entry is removed here.
        /// </summary>
        private void completionMethod(
            VelneLioResult result,
            Exception exception,
            bool canceled,
            AsyncOperation asyncOperation)
        {
            if (!canceled)
            {
                lock (_userStateToLifetime.SyncRoot)
                {
                    _userStateToLifetime.Remove(asyncOperation.UserSuppliedState);
                }
            }

            TransferFileCompletedEventArgs e = new TransferFileCompletedEventArgs(
                result, exception, canceled, asyncOperation.UserSuppliedState);

            // Ends the AsyncOperation; posting to it afterwards throws, so this must be the last
            // call made on it.
            asyncOperation.PostOperationCompleted(_onCompletedDelegate, e);
        }

        /// <summary>
        /// True when the user state has no live entry, which also covers one already removed by
        /// completionMethod.
        /// </summary>
        private bool taskCanceled(object userState)
        {
            lock (_userStateToLifetime.SyncRoot)
            {
                // HybridDictionary's indexer returns null for a missing key instead of throwing.
                return (_userStateToLifetime[userState] == null);
            }
        }

        /// <summary>
        /// Worker body started by BeginInvoke; it never lets an exception escape and always ends
        /// with completionMethod, so each started operation is completed once.
        /// </summary>
        private void transferWorker(
            VelneLioInformation information,
            AsyncOperation asyncOperation)
        {
            // Check that the task is still active.
            // The operation may have been canceled before
            // the thread was scheduled.
            VelneLioResult result = null;
            Exception exception = null;
            // Skips the transfer entirely if it was cancelled before the worker got to run.
            if (!taskCanceled(asyncOperation.UserSuppliedState))
            {
                try
                {
                    result = doTransferFile(information, asyncOperation);
                }
                catch (Exception ex)
                {
                    // The exception is passed to the completed event's arguments instead of being
                    // thrown on the worker thread.
                    exception = ex;
                }
            }

            // Cancellation is checked again here, so a cancel that arrives during or after the
            // upload marks the completion as cancelled even if a result exists.
            this.completionMethod(
                result,
                exception,
                taskCanceled(asyncOperation.UserSuppliedState),
                asyncOperation);
        }
    }
}

/*
 * Uploads a local file to a REST server in fixed-size chunks, either blocking on the caller's
 * thread or on a delegate-invoked worker with progress and completion events. doTransferFile first
 * posts a BSON-encoded transfer configuration, then reads the file chunk by chunk and sends each
 * chunk through safeTransferBytes. safeTransferBytes retries network failures under a per-chunk
 * and a per-transfer limit. The server can ask for a different packet, which makes the reader seek
 * back or forward. For asynchronous runs, a shared user-state table records which transfers are
 * live; removing an entry is how cancellation is signalled to the worker.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ZetaLongPaths;
using VelneLio.ApplicationResources;
using VelneLio.ClientLib.Properties;
using VelneLio.SharedClientRuntime.UploadModels;

namespace VelneLio.ClientLib
{
    /// <summary>
    /// Has no shared state beyond the lifetime table and the per-thread retry counter, so one
    /// instance can run several asynchronous transfers, each keyed by its own user state.
    /// </summary>
    public sealed class VelneLioRestClientFast
    {
        /// <summary>
        /// Passes no AsyncOperation, so progress events are raised directly on the calling thread,
        /// cancellation is never checked, and failures surface as exceptions instead of through
        /// TransferFileCompleted.
        /// </summary>
        public VelneLioResult TransferFile(VelneLioInformation information)
        {
            return doTransferFile(information, null);
        }
        /// <summary>
        /// The callbacks must be bound before any transfer starts, because the asynchronous path
        /// posts progress and completion through them.
        /// </summary>
        public VelneLioRestClientFast()
        {
            initializeDelegates();
        }
        private delegate void WorkerEventHandler(VelneLioInformation information, AsyncOperation asyncOperation);
        /// <summary>
        /// Maps each running asynchronous transfer's user state to its AsyncOperation. An entry
        /// that is missing is read as canceled by taskCanceled, so CancelAsynchronous only has to
        /// remove it.
        /// </summary>
        private readonly HybridDictionary _userStateToLifetime = new HybridDictionary();
        /// <summary>
        /// A fresh Guid is used as the user state, so the uniqueness check in the overload cannot
        /// fail and the caller has no key to cancel with.
        /// </summary>
        public void TransferFileAsynchronously(VelneLioInformation information)
        {
            TransferFileAsynchronously(information, Guid.NewGuid());
        }
        public void TransferFileAsynchronously(VelneLioInformation information, object userState)
        {
            // CreateOperation captures the current synchronization context, so later Post and
            // PostOperationCompleted calls run the event handlers on the starting thread's
            // context, such as a UI thread.
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(userState);

            lock (_userStateToLifetime.SyncRoot)
            {
                // Duplicate states are rejected because the table holds one AsyncOperation per
                // key, and a second transfer would share the first one's cancel flag.
                if (_userStateToLifetime.Contains(userState))
                    throw new ArgumentException(
                        AppResInformation.ReplacePlaceholders(
                            Resources.Str_VelneLioClient_TransferFileAsync_UserStateMustBeUnique), nameof(userState));
                // The entry is registered before the worker starts; otherwise transferWorker would
                // find no entry and treat the transfer as already canceled.
                _userStateToLifetime[userState] = asyncOp;
            }
            WorkerEventHandler workerDelegate = transferWorker;
            workerDelegate.BeginInvoke(information, asyncOp, null, null);
        }
        /// <summary>
        /// Raised only for asynchronous transfers, through PostOperationCompleted on the context
        /// captured when the transfer started.
        /// </summary>
        public event TransferFileCompletedEventHandler TransferFileCompleted;
        private void initializeDelegates()
        {
            _onCompletedDelegate = transferCompleted;
            _onProgressChangedDelegate = reportProgress;
        }
        private SendOrPostCallback _onCompletedDelegate;
        private SendOrPostCallback _onProgressChangedDelegate;
        private void transferCompleted(object operationState)
        {
            TransferFileCompletedEventArgs e = operationState as TransferFileCompletedEventArgs;
            onTransferFileCompleted(e);
        }
        /// <summary>
        /// Raised synchronously on the uploading thread for TransferFile, and posted to the
        /// captured context for asynchronous transfers.
        /// </summary>
        public event TransferFileProgressChangedEventHandler TransferFileProgressChanged;
        private void onTransferFileCompleted(TransferFileCompletedEventArgs e)
        {
            TransferFileCompleted?.Invoke(this, e);
        }
        private void reportProgress(object state)
        {
            var e = state as TransferFileProgressChangedEventArgs;
            onTransferFileProgressChanged(e);
        }

        private void onTransferFileProgressChanged(TransferFileProgressChangedEventArgs e)
        {
            TransferFileProgressChanged?.Invoke(this, e);
        }
        /// <summary>
        /// Removes the entry only when it holds an AsyncOperation; an unknown state is ignored. The
        /// worker sees the removal at its next check, before the next chunk, so a chunk upload or
        /// retry pause already running is not interrupted.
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
        /// <summary>
        /// A canceled transfer's entry was already removed by CancelAsynchronous, so only finished
        /// or failed runs remove it here. PostOperationCompleted ends the AsyncOperation and raises
        /// TransferFileCompleted on the captured context.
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
            var e = new TransferFileCompletedEventArgs(result, exception, canceled, asyncOperation.UserSuppliedState);
            asyncOperation.PostOperationCompleted(_onCompletedDelegate, e);
        }
        /// <summary>
        /// HybridDictionary's indexer returns null for a missing key, so any state that is absent,
        /// whether canceled or already completed, counts as canceled.
        /// </summary>
        private bool taskCanceled(object userState)
        {
            lock (_userStateToLifetime.SyncRoot)
            {
                return _userStateToLifetime[userState] == null;
            }
        }
        /// <summary>
        /// Runs on the worker thread. Any exception is caught and handed to the completion event
        /// instead of escaping the worker.
        /// </summary>
        private void transferWorker(VelneLioInformation information, AsyncOperation asyncOperation)
        {
            VelneLioResult result = null;
            Exception exception = null;
            if (!taskCanceled(asyncOperation.UserSuppliedState))
            {
                try
                {
                    result = doTransferFile(information, asyncOperation);
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            }
            // The cancel flag is read again after the transfer, before completionMethod removes
            // the entry, so a cancel that arrives at any point up to here is reported as canceled.
            completionMethod(result, exception, taskCanceled(asyncOperation.UserSuppliedState), asyncOperation);
        }
        /// <summary>
        /// Checked after the counter is incremented, so a single chunk gets at most five attempts:
        /// the fifth failure makes the count 5, which exceeds 4, and the exception is rethrown.
        /// </summary>
        private const int MaxRetriesPerChunckCount = 4;
        /// <summary>
        /// The 41st failed attempt within one transfer ends it, however the failures are spread
        /// across chunks.
        /// </summary>
        private const int MaxTotalRetriesCount = 40;
        // Counts the retries of the transfer running on this thread; doTransferFile starts it at 0.
        [ThreadStatic]
        private static int _totalRetryCount;
        /// <summary>
        /// Five seconds, slept on the uploading thread between attempts at the same chunk.
        /// </summary>
        private static readonly TimeSpan RetryChunkErrorPauseTime = new TimeSpan(0, 0, 5);
        /// <summary>
        /// Proxy credentials are copied onto the handler only when a proxy is given. The whole base
        /// URI is lower-cased, and Accept is reset to BSON alone.
        /// </summary>
        private static HttpClient getClient(VelneLioInformation information)
        {
            var handler = new HttpClientHandler();
            if (information.Proxy != null)
            {
                handler.Proxy = information.Proxy;

                handler.Credentials = information.Proxy.Credentials;
                handler.UseProxy = true;
            }

            var client = new HttpClient(handler)
            {
                BaseAddress = new Uri(information.ServerRestBaseUri.ToLowerInvariant())
            };

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/bson"));
            return client;
        }
        private VelneLioResult doTransferFile(VelneLioInformation information, AsyncOperation asyncOperation)
        {
            if (string.IsNullOrEmpty(information.ServerRestBaseUri))
            {
                throw new ArgumentOutOfRangeException(nameof(information.ServerRestBaseUri), information.ServerRestBaseUri, null);
            }
            // Reset here because the counter is per thread, and a reused thread-pool thread would
            // otherwise carry over an earlier transfer's count.
            _totalRetryCount = 0;
            using (HttpClient client = getClient(information))
            {
                var bsonFormatter = new BsonMediaTypeFormatter();

                // GetEntryAssembly can be null, for example when called from unmanaged code. The
                // executing assembly's file time and version then describe the client.
                Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                string sAssemblyName = assembly.Location;
                
                // The reserved settings use double-underscore keys and come first; caller-supplied
                // custom values are appended after them in their given order.
                var list = new List<UploadValue>
                {
                    new UploadValue {Key= "__passwordMode", Value = ((int)information.PasswordMode).ToString(CultureInfo.InvariantCulture)},
                    new UploadValue {Key = "__sendEMailsBcc", Value = information.SendMailsToReceiversAsBcc.ToString(CultureInfo.InvariantCulture)},
                    new UploadValue {Key = "__storeInDropbox", Value = information.StoreInDropbox.ToString(CultureInfo.InvariantCulture)},
                    new UploadValue {Key = "__dropboxUserSecret", Value = information.DropboxUserSecret},
                    new UploadValue {Key = "__dropboxUserToken", Value = information.DropboxUserToken}
                };
                if (information.CustomValues != null && information.CustomValues.Length != 0)
                {
                    foreach (CustomValue customValue in information.CustomValues)
                    {
                        list.Add(new UploadValue {Key = customValue.Key, Value = customValue.Value});
                    }
                }

                var initializationInformation = new UploadTransferConfiguration
                {
                    UserUniqueID = information.UserUniqueID,
                    TotalFileSizeBytes = FileLengthHelper.GetFileSize(information.ClientFilePath),

                    ClientVersionDate = File.GetLastWriteTime(sAssemblyName),
                    ClientVersionNumber = assembly.GetName().Version.ToString(),

                    AdditionalRemarks = information.AdditionalRemarks,

                    EMailBody = information.EMailBody,
                    EMailSubject = information.EMailSubject,
                    Language = information.Culture.TwoLetterISOLanguageName,
                    EMailReceiverAddresses = information.EMailReceiverAddresses,

                    FileName =
                        string.IsNullOrEmpty(information.SuggestedFileName)
                            ? ZlpPathHelper.GetFileNameFromFilePath(information.ClientFilePath)
                            : information.SuggestedFileName,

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

                    UploadValues = list.ToArray(),

                    AlternativeEMailSenderFromName = information.AlternativeEMailSenderFromName,
                    AlternativeEMailSenderFromAddress = information.AlternativeEMailSenderFromAddress,
                    AlternativeEMailSenderReplyToName = information.AlternativeEMailSenderReplyToName,
                    AlternativeEMailSenderReplyToAddress = information.AlternativeEMailSenderReplyToAddress
                };

                // Example: a 10,500-byte file with 4,096-byte chunks gives 10,500 / 4,096 = 2
                // packets, and the remainder 2,308 adds a third.
                if ((Convert.ToUInt64(FileLengthHelper.GetFileSize(information.ClientFilePath)) %
                     Convert.ToUInt64(information.ChunkSizeBytes)) > 0)
                {
                    // One last packet with the remaining bytes...
                    initializationInformation.TotalNumberOfPackets++;
                }

                Trace.TraceWarning(
                    $"About to transfer file '{ZlpPathHelper.GetFileNameFromFilePath(information.ClientFilePath)}' with size = {StringHelper.FormatFileSize(FileLengthHelper.GetFileSize(information.ClientFilePath))}, total number of packets = {initializationInformation.TotalNumberOfPackets}.");
                // Blocks on the task. A network failure here is not retried and surfaces as an
                // AggregateException; an error status is turned into an exception by
                // checkHandleResponse.
                HttpResponseMessage response =
                    client.PostAsync(("api/upload/InitializeTransfer").ToLowerInvariant(), initializationInformation, bsonFormatter)
                        .Result;

                checkHandleResponse(response);

                // The body is parsed as JSON text. Its UniqueID identifies this upload in every
                // chunk request and in the final result.
                string sJSONResult = response.Content.ReadAsStringAsync().Result;
                var transferConfigurationResult = Newtonsoft.Json.JsonConvert.DeserializeObject<UploadTransferConfigurationResult>(sJSONResult);

                var result = new VelneLioResult();
                var canceled = false;

                // The handle is opened with read sharing, so other processes can read the file
                // during the upload but cannot open it for writing.
                using (
                    FileStream sourceInputStream =
                        new FileStream(
                            ZlpIOHelper.CreateFileHandle(information.ClientFilePath, Native.CreationDisposition.OpenExisting,
                                Native.FileAccess.GenericRead, Native.FileShare.Read, false), System.IO.FileAccess.Read)
                    )
                {
                    // One buffer is reused for every read. This works because safeTransferBytes
                    // finishes sending a chunk before the next Read overwrites the buffer.
                    var buffer = new byte[information.ChunkSizeBytes];

                    UploadTransferBytesInformationResult transferBytesResult = null;

                    int intReadNow;
                    int packetNumber = 0;
                    while ((intReadNow = sourceInputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {

                        // Only asynchronous transfers can be canceled, and only between chunks.
                        if (asyncOperation != null && taskCanceled(asyncOperation.UserSuppliedState))
                        {
                            result.Result = VelneLioResult.TransferResult.UserCanceled;
                            canceled = true;
                            break;
                        }

                        // Percent is computed from the packet about to be sent. Example: with 3
                        // packets, packet 0 reports 1/3*100 = 33 and packet 2 reports 100. A
                        // resent packet can report a lower value than before.
                        if (asyncOperation == null)
                        {
                            var progress = new TransferFileProgressChangedEventArgs(
                                (int)((double)(packetNumber + 1) / initializationInformation.TotalNumberOfPackets * 100), null);
                            onTransferFileProgressChanged(progress);
                        }
                        else
                        {
                            var progress = new TransferFileProgressChangedEventArgs(
                                (int)((double)(packetNumber + 1) / initializationInformation.TotalNumberOfPackets * 100),
                                asyncOperation.UserSuppliedState);
                            asyncOperation.Post(_onProgressChangedDelegate, progress);
                        }

                        byte[] chunck;
                        // A full read sends the buffer itself. A short read, normally the last
                        // one, copies only the bytes actually read so no stale data from a
                        // previous chunk is sent.
                        if (intReadNow == buffer.Length)
                        {
                            chunck = buffer;
                        }
                        else
                        {
                            var bufferList = new List<byte>(buffer);
                            chunck = bufferList.GetRange(0, intReadNow).ToArray();
                        }


                        transferBytesResult = safeTransferBytes(
                            client, transferConfigurationResult.UniqueID,
                            chunck, initializationInformation.UserUniqueID, packetNumber,
                            initializationInformation.TotalNumberOfPackets, bsonFormatter);

                        // A negative WantPacketNumber means continue in order. Otherwise the
                        // stream seeks to that packet's offset, computed in long so large files do
                        // not overflow int. packetNumber is set one lower because the loop
                        // increments it. Example: with 4,096-byte chunks, want 1 seeks to byte
                        // 4,096 and packet 1 is sent next.
                        if (transferBytesResult.WantPacketNumber >= 0)
                        {
                            packetNumber = (transferBytesResult.WantPacketNumber - 1);
                            sourceInputStream.Seek((long)transferBytesResult.WantPacketNumber * information.ChunkSizeBytes,
                                SeekOrigin.Begin);
                        }

                        // Yields the rest of the worker's time slice to other ready threads
                        // between chunks.
                        if (asyncOperation != null) Thread.Sleep(0);

                        packetNumber++;
                    }
                    // The download URL comes from the response to the last chunk sent. It stays
                    // null when nothing was sent, as for an empty file, or when the last response
                    // carried none. The upload ID and expiry are filled in only together with a
                    // URL.
                    if (string.IsNullOrEmpty(transferBytesResult?.DownloadUrl))
                    {
                        result.DownloadUrl = null;
                    }
                    else
                    {
                        result.DownloadUrl = transferBytesResult.DownloadUrl;
                        result.UploadUniqueID = transferConfigurationResult.UniqueID;
                        result.DownloadUrlValidUntil = transferBytesResult.DownloadUrlExpirationDate;
                    }
                }

                // Success is reported whenever the loop was not canceled, even if no download URL
                // was returned.
                if (!canceled)
                {
                    result.Result = VelneLioResult.TransferResult.SuccessfullyUploaded;
                }

                return result;
            }
        }
        public static string ApiKey => "YOUR_API_KEY";
        /// <summary>
        /// Any non-success status becomes a plain Exception carrying the response body, or the
        /// reason phrase if the body cannot be read. Because it is not an AggregateException,
        /// safeTransferBytes does not retry it.
        /// </summary>
        private static void checkHandleResponse(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string body;
                try
                {
                    body = response.Content.ReadAsStringAsync().Result;
                }
                catch (Exception)
                {
                    body = response.ReasonPhrase;
                }
                throw new Exception(body);
            }
        }
        /// <summary>
        /// Rebuilds and resends the same chunk until a response arrives. Only AggregateExceptions
        /// from .Result that wrap an HttpRequestException or a TaskCanceledException, which
        /// includes client timeouts, are retried; every other exception, including server error
        /// statuses, propagates on the first failure.
        /// </summary>
        private UploadTransferBytesInformationResult safeTransferBytes(HttpClient client, string token, byte[] bytesToTransfer, string userUniqueID,
                                                                       int currentPacketNumber, int totalNumberOfPackets,
                                                                       BsonMediaTypeFormatter bsonFormatter)
        {
            var retryChunkErrorCount = 0;
            while (true)
            {
                try
                {
                    var packetInformation = new UploadTransferBytesInformation
                    {
                        UserUniqueID = userUniqueID,
                        UniqueID = token,
                        Bytes = bytesToTransfer,
                        PacketNumber = currentPacketNumber
                    };

                    Trace.TraceWarning(
                        $"About to transfer chunk with {bytesToTransfer.Length} bytes, packet number {currentPacketNumber} of {totalNumberOfPackets}.");
                    HttpResponseMessage response = client.PostAsync(("api/upload/TransferBytes").ToLowerInvariant(),
                        packetInformation, bsonFormatter).Result;
                    checkHandleResponse(response);

                    string sJSONResult = response.Content.ReadAsStringAsync().Result;
                    UploadTransferBytesInformationResult transferResult = Newtonsoft.Json.JsonConvert.DeserializeObject<UploadTransferBytesInformationResult>(sJSONResult);

                    if (transferResult.WantPacketNumber >= 0)
                    {
                        Trace.TraceWarning(
                            $"Transfered chunk with {bytesToTransfer.Length} bytes, packet number {currentPacketNumber} of {totalNumberOfPackets}, but wanted packet number {transferResult.WantPacketNumber}.");
                    }
                    else
                    {
                        Trace.TraceWarning(
                        $"Successfully transfered chunk with {bytesToTransfer.Length} bytes, packet number {currentPacketNumber} of {totalNumberOfPackets}.");
                    }

                    return transferResult;
                }
                catch (AggregateException ex) when (ex.InnerException is HttpRequestException || ex.InnerException is TaskCanceledException)
                {
                    Trace.TraceWarning(
                        $"Caught WebException during transfer chunk with {bytesToTransfer.Length} bytes, packet number {currentPacketNumber} of {totalNumberOfPackets}.", ex);

                    // The per-chunk counter starts again for every chunk. The total counter starts
                    // again for every transfer, so it covers every chunk of this transfer only.
                    retryChunkErrorCount++;
                    _totalRetryCount++;
                    if (retryChunkErrorCount > MaxRetriesPerChunckCount)
                    {
                        Trace.TraceWarning("More than the allowed number of errors " +
                                           $"per chunk occurred ({MaxRetriesPerChunckCount}). Forwarding exception.");
                        // throw without an operand rethrows the original AggregateException with
                        // its stack, so callers see the underlying network error.
                        throw;
                    }

                    if (_totalRetryCount > MaxTotalRetriesCount)
                    {
                        Trace.TraceWarning("More than the allowed number of total errors " +
                                           $"occurred ({MaxTotalRetriesCount}). Forwarding exception.");
                        throw;
                    }

                    Trace.TraceWarning($"Sleeping for {RetryChunkErrorPauseTime} before retrying again to upload chunk.");
                    // The cancel flag is not consulted while sleeping or retrying, so a canceled
                    // transfer can still spend up to five pauses on its current chunk.
                    Thread.Sleep(RetryChunkErrorPauseTime);
                }
            }
        }
    }
}

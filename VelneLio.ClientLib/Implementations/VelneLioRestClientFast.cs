/*
 * Uploads a file to a REST server in fixed-size chunks, either blocking the caller or on a worker
 * thread. doTransferFile posts an upload configuration to InitializeTransfer, then reads the file
 * chunk by chunk and sends each one through safeTransferBytes to TransferBytes. safeTransferBytes
 * retries network failures, and the server may ask for an earlier packet to be sent again.
 * Asynchronous uploads are tracked in _userStateToLifetime by their user state; removing an entry
 * is how cancellation is signalled, and the worker checks for it before each chunk. Progress and
 * completion are marshalled through AsyncOperation to the context that started the upload.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AsyncBridge.AsyncHelper;
using Newtonsoft.Json;
using ZetaLongPaths;
using VelneLio.ClientLib.Properties;
using VelneLio.SharedClientRuntime.UploadModels;

namespace VelneLio.ClientLib.Implementations
{
    public sealed class VelneLioRestClientFast : VelneLioClientBase
    {
        #region Construction / destruction

        /// <summary>
        /// Creates the callbacks once, so every post to an AsyncOperation reuses the same
        /// delegates.
        /// </summary>
        public VelneLioRestClientFast()
        {
            this.initializeDelegates();
        }

        #endregion


        #region Fields

        /// <summary>
        /// These callbacks are handed to AsyncOperation and run on the context it captured, not on
        /// the worker thread.
        /// </summary>
        private SendOrPostCallback _onCompletedDelegate;
        private SendOrPostCallback _onProgressChangedDelegate;

        /// <summary>
        /// Maps the user state of each pending asynchronous upload to its AsyncOperation. Every
        /// access locks SyncRoot, because the worker thread reads the map while the caller adds or
        /// removes entries. A missing entry is treated as canceled by taskCanceled.
        /// </summary>
        private readonly HybridDictionary _userStateToLifetime = new HybridDictionary();
        /// <summary>
        /// A single chunk may fail and be retried up to 4 times; the fifth network failure for that
        /// chunk is rethrown.
        /// </summary>
        private const int MaxRetriesPerChunckCount = 4;

        /// <summary>
        /// With this fixed pause and the per-chunk limit, one chunk waits at most 4 × 5 = 20
        /// seconds before its fifth failure is rethrown.
        /// </summary>
        private static readonly TimeSpan RetryChunkErrorPauseTime = new TimeSpan(0, 0, 5);

        /// <summary>
        /// Shared across all chunks of one upload, and started at 0 by doTransferFile on the
        /// upload's own thread, so after 40 retries in that upload every further network failure is
        /// rethrown at once.
        /// </summary>
        private const int MaxTotalRetriesCount = 40;
        /// <summary>
        /// Being ThreadStatic, each thread keeps its own count, so uploads running on separate
        /// threads do not use up each other's retry budget.
        /// </summary>
        [ThreadStatic]
        private static int _totalRetryCount;
        #endregion

        #region Private delegates

        /// <summary>
        /// Matches transferWorker's signature so it can be started with BeginInvoke on a
        /// thread-pool thread.
        /// </summary>
        private delegate void WorkerEventHandler(VelneLioInformation information, AsyncOperation asyncOperation);
        #endregion


        #region Public properties

        /// <summary>
        /// Forwards to the other REST client's ApiVersion, so both clients build the same versioned
        /// api paths.
        /// </summary>
        public static string ApiVersion
        {
            get { return VelneLioRestClient.ApiVersion; }
        }


        public static string ApiKey
        {
            get { return "YOUR-API-KEY"; }
        }

        #endregion


        #region Private methods

        private void initializeDelegates()
        {
            this._onCompletedDelegate = transferCompleted;
            this._onProgressChangedDelegate = reportProgress;
        }


        /// <summary>
        /// Runs on the captured context when PostOperationCompleted delivers the args built in
        /// completionMethod.
        /// </summary>
        private void transferCompleted(object operationState)
        {
            // ReSharper disable UseNullPropagation
            TransferFileCompletedEventArgs e = operationState as TransferFileCompletedEventArgs;
            // ReSharper restore UseNullPropagation
            this.OnTransferFileCompleted(e);
        }


        /// <summary>
        /// Receives progress posted from the worker; the synchronous path calls
        /// OnTransferFileProgressChanged directly instead.
        /// </summary>
        private void reportProgress(object state)
        {
            // ReSharper disable UseNullPropagation
            TransferFileProgressChangedEventArgs e = state as TransferFileProgressChangedEventArgs;
            // ReSharper restore UseNullPropagation
            this.OnTransferFileProgressChanged(e);
        }


        /// <summary>
        /// Removes the entry only when the upload was not canceled, because CancelAsynchronous has
        /// already removed a canceled one. PostOperationCompleted ends the AsyncOperation, so it
        /// must be the last call made on it.
        /// </summary>
        private void completionMethod(VelneLioResult result, Exception exception, bool canceled, AsyncOperation asyncOperation)
        {
            if (!canceled)
            {
                lock (this._userStateToLifetime.SyncRoot)
                {
                    this._userStateToLifetime.Remove(asyncOperation.UserSuppliedState);
                }
            }

            TransferFileCompletedEventArgs e = new TransferFileCompletedEventArgs(result, exception, canceled, asyncOperation.UserSuppliedState);
            asyncOperation.PostOperationCompleted(this._onCompletedDelegate, e);
        }


        /// <summary>
        /// Reports canceled whenever no entry exists for the state. This covers both a
        /// CancelAsynchronous call and an operation that has already completed.
        /// </summary>
        private bool taskCanceled(object userState)
        {
            lock (this._userStateToLifetime.SyncRoot)
            {
                return this._userStateToLifetime[userState] == null;
            }
        }


        /// <summary>
        /// Runs on the worker thread. If the upload was canceled before it started, no transfer is
        /// attempted and only a canceled completion is posted. Any exception from doTransferFile is
        /// captured and delivered in the completion args instead of escaping the thread.
        /// </summary>
        private void transferWorker(VelneLioInformation information, AsyncOperation asyncOperation)
        {
            VelneLioResult result = null;
            Exception exception = null;

            if (!this.taskCanceled(asyncOperation.UserSuppliedState))
            {
                try
                {
                    result = this.doTransferFile(information, asyncOperation);
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }

            // Cancellation is checked again after the transfer. A cancel that arrives after the
            // last chunk is still reported as canceled, alongside whatever result was produced.
            this.completionMethod(result, exception, this.taskCanceled(asyncOperation.UserSuppliedState), asyncOperation);
        }

        #endregion

        #region Implementation of VelneLioClientBase

        /// <summary>
        /// Passing a null AsyncOperation makes doTransferFile skip cancellation checks and raise
        /// progress directly on the caller's thread. Exceptions reach the caller unchanged.
        /// </summary>
        public override VelneLioResult TransferFile(VelneLioInformation information)
        {
            return this.doTransferFile(information, null);
        }

        #endregion

        #region IVelneLioClient Members

        /// <summary>
        /// A fresh Guid gives a user state that cannot match one already pending.
        /// </summary>
        public override void TransferFileAsynchronously(VelneLioInformation information)
        {
            this.TransferFileAsynchronously(information, Guid.NewGuid());
        }


        /// <summary>
        /// The AsyncOperation is created on the calling thread, so it captures that thread's
        /// SynchronizationContext, and all events are later posted there. A user state that is
        /// already pending raises ArgumentException before it is registered or a worker is started.
        /// Registration happens under the lock before the worker starts, so the worker's first
        /// taskCanceled check finds the entry.
        /// </summary>
        public override void TransferFileAsynchronously(VelneLioInformation information, object userState)
        {
            AsyncOperation asyncOperation = AsyncOperationManager.CreateOperation(userState);

            lock (this._userStateToLifetime.SyncRoot)
            {
                if (this._userStateToLifetime.Contains(userState))
                {
                    throw new ArgumentException(ApplicationResources.AppResInformation.ReplacePlaceholders(Resources.Str_VelneLioClient_TransferFileAsync_UserStateMustBeUnique), nameof(userState));
                }

                this._userStateToLifetime[userState] = asyncOperation;
            }

            // BeginInvoke runs transferWorker on a thread-pool thread and its IAsyncResult is
            // dropped, so results arrive only through the completion event.
            WorkerEventHandler workerDelegate = this.transferWorker;
            workerDelegate.BeginInvoke(information, asyncOperation, null, null);
        }


        /// <summary>
        /// Cancels by removing the map entry. The worker notices this only at its next chunk
        /// boundary, so a chunk being sent or retried finishes first. An unknown or already
        /// completed state is ignored.
        /// </summary>
        public override void CancelAsynchronous(object userState)
        {
            AsyncOperation asyncOp;
            lock (this._userStateToLifetime.SyncRoot)
            {
                // ReSharper disable UseNullPropagation
                asyncOp = this._userStateToLifetime[userState] as AsyncOperation;
                // ReSharper restore UseNullPropagation
            }

            if (asyncOp != null)
            {
                lock (this._userStateToLifetime.SyncRoot)
                {
                    this._userStateToLifetime.Remove(userState);
                }
            }
        }


        public override bool IsRest
        {
            get { return true; }
        }
        #endregion


        /// <summary>
        /// Builds a new HttpClient for each upload. A configured proxy also supplies its own
        /// credentials. Every request carries Basic authentication made from ApiKey and ApiSecret
        /// joined by a colon and Base64-encoded, and asks for BSON through the Accept header. The
        /// base URI is lowercased, as are the relative paths built later.
        /// </summary>
        private static HttpClient getClient(VelneLioInformation information)
        {
            HttpClientHandler clientHandler = new HttpClientHandler();

            if (information.Proxy != null)
            {
                clientHandler.Proxy = information.Proxy;
                clientHandler.Credentials = information.Proxy.Credentials;
                clientHandler.UseProxy = true;
            }

            var byteArray = System.Text.Encoding.ASCII.GetBytes(information.ApiKey + ":" + information.ApiSecret);

            HttpClient client = new HttpClient(clientHandler)
            {
                BaseAddress = new Uri(information.ServerRestBaseUri.ToLowerInvariant()),
                DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray)) }
            };

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/bson"));

            return client;
        }


        /// <summary>
        /// Serves both paths; asyncOperation is null for synchronous calls. An empty
        /// ServerRestBaseUri is rejected before any network or file access.
        /// </summary>
        private VelneLioResult doTransferFile(VelneLioInformation information, AsyncOperation asyncOperation)
        {
            if (string.IsNullOrEmpty(information.ServerRestBaseUri))
            {
                throw new ArgumentOutOfRangeException("ServerRestBaseUri", information.ServerRestBaseUri, null);
            }

            _totalRetryCount = 0;

            using (HttpClient client = getClient(information))
            {
                #region Prepare configuration step

                BsonMediaTypeFormatter formatter = new BsonMediaTypeFormatter();

                // Falls back to this library's assembly when there is no entry assembly, as when
                // hosted from unmanaged code. That assembly's file date and version become the
                // client version fields.
                Assembly uploaderAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                string assemblyPath = uploaderAssembly.Location;

                // Reserved entries, whose keys start with a double underscore, come first,
                // followed by any custom values in their given order. Numbers and flags are
                // written with the invariant culture, so the text does not depend on the client's
                // locale.
                List<UploadValue> values = new List<UploadValue>();
                values.Add(new UploadValue { Key = "__originalFileCount", Value = information.OriginalFileCount.ToString(CultureInfo.InvariantCulture) });
                values.Add(new UploadValue { Key = "__passwordMode", Value = ((int)information.PasswordMode).ToString(CultureInfo.InvariantCulture) });
                values.Add(new UploadValue { Key = "__sendEMailsBcc", Value = information.SendMailsToReceiversAsBcc.ToString(CultureInfo.InvariantCulture) });

                CustomValue[] customValues = information.CustomValues;
                if (customValues != null && customValues.Length > 0)
                {
                    for (int i = 0; i < customValues.Length; i++)
                    {
                        CustomValue cv = customValues[i];
                        values.Add(new UploadValue { Key = cv.Key, Value = cv.Value });
                    }
                }

                // TotalNumberOfPackets here counts only full chunks, and the remainder check below
                // adds one packet for a partial tail. For example, 10,500 bytes in 1,000-byte
                // chunks gives 10, and the 500-byte remainder makes it 11. FileName falls back to
                // the name part of ClientFilePath when no suggested name is given.
                UploadTransferConfiguration configuration = new UploadTransferConfiguration
                {
                    UserUniqueID = information.UserUniqueID,
                    TotalFileSizeBytes = FileLengthHelper.GetFileSize(information.ClientFilePath),
                    ClientVersionDate = File.GetLastWriteTime(assemblyPath),
                    ClientVersionNumber = uploaderAssembly.GetName().Version.ToString(),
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
                    UploadValues = values.ToArray(),
                    AlternativeEMailSenderFromName = information.AlternativeEMailSenderFromName,
                    AlternativeEMailSenderFromAddress = information.AlternativeEMailSenderFromAddress,
                    AlternativeEMailSenderReplyToName = information.AlternativeEMailSenderReplyToName,
                    AlternativeEMailSenderReplyToAddress = information.AlternativeEMailSenderReplyToAddress
                };

                // Adds the packet for the final partial chunk; a file that is an exact multiple of
                // ChunkSizeBytes gets no extra packet.
                if (Convert.ToUInt64(FileLengthHelper.GetFileSize(information.ClientFilePath)) % Convert.ToUInt64(information.ChunkSizeBytes) > 0)
                {
                    ++configuration.TotalNumberOfPackets;
                }

                this.DoLog(string.Format("About to transfer file '{0}' with size = {1}, total number of packets = {2}.",
                    ZlpPathHelper.GetFileNameFromFilePath(information.ClientFilePath),
                    StringHelper.FormatFileSize(FileLengthHelper.GetFileSize(information.ClientFilePath)),
                    configuration.TotalNumberOfPackets));

                #endregion

                #region Create Upload

                // InitializeTransfer receives the configuration as BSON. Its reply body is read as
                // text and parsed as JSON, and the returned UniqueID identifies this upload in
                // every TransferBytes call.
                String url = ("api/" + ApiVersion + "/upload/InitializeTransfer").ToLowerInvariant();
                HttpResponseMessage response = null;
                string responseBody = null;
                // The Wait helper blocks this thread until the request task finishes, then stores
                // its result through the callback.
                using (var wait = AsyncHelper.Wait)
                {
                    wait.Run(client.PostAsync(url, configuration, formatter), r => response = r);
                }
                // A non-success status throws here, with request details attached, before the body
                // is parsed.
                checkHandleResponse(response);

                using (var wait = AsyncHelper.Wait)
                {
                    wait.Run(response?.Content.ReadAsStringAsync(), r => responseBody = r);
                }
                UploadTransferConfigurationResult createUploadResult =
                        JsonConvert.DeserializeObject<UploadTransferConfigurationResult>(responseBody);

                VelneLioResult result = new VelneLioResult();
                bool wasCanceled = false;

                #endregion

                #region Transfer Bytes

                // Opens the file read-only through a native handle that lets other processes read
                // but not write. The stream is disposed after the last chunk.
                using (FileStream fileStream = new FileStream(ZlpIOHelper.CreateFileHandle(information.ClientFilePath, Native.CreationDisposition.OpenExisting, Native.FileAccess.GenericRead, Native.FileShare.Read, false), FileAccess.Read))
                {
                    // One buffer of ChunkSizeBytes is reused for every chunk.
                    byte[] buffer = new byte[information.ChunkSizeBytes];
                    int bytesRead;
                    UploadTransferBytesInformationResult informationResult = null;

                    int packetCounter = 0;
                    // For an empty file the loop body never runs, so the upload is reported as
                    // successful with no download URL.
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Cancellation is checked only in asynchronous mode and only before a
                        // chunk is sent. Breaking here skips the success result set below.
                        if (asyncOperation != null && this.taskCanceled(asyncOperation.UserSuppliedState))
                        {
                            result.Result = VelneLioResult.TransferResult.UserCanceled;
                            wasCanceled = true;
                            break;
                        }

                        //Report progress
                        // ReSharper disable PossibleNullReferenceException
                        if (asyncOperation == null)
                        {
                            // The percentage is computed before sending, from the packet about to
                            // be sent. Packet 0 of 11 gives (1/11)*100 = 9.09, truncated to 9, and
                            // packet 10 gives 100. After a resend request the value can go back
                            // down.
                            TransferFileProgressChangedEventArgs args = new TransferFileProgressChangedEventArgs((int)(((double)(packetCounter + 1)) / (double)configuration.TotalNumberOfPackets * 100), null);
                            this.OnTransferFileProgressChanged(args);
                        }
                        else
                        {
                            TransferFileProgressChangedEventArgs args = new TransferFileProgressChangedEventArgs((int)(((double)(packetCounter + 1)) / (double)configuration.TotalNumberOfPackets * 100), asyncOperation.UserSuppliedState);
                            // Posting to the captured context makes progress handlers run there
                            // rather than on the worker thread.
                            asyncOperation.Post(this._onProgressChangedDelegate, args);
                        }
                        // ReSharper restore PossibleNullReferenceException

                        //Process bytes
                        byte[] bytesToTransfer;
                        // A full read sends the buffer itself. A short read is copied into an
                        // array of exactly bytesRead bytes, so stale bytes from the previous chunk
                        // are not sent.
                        if (bytesRead == buffer.Length)
                        {
                            bytesToTransfer = buffer;
                        }
                        else
                        {
                            List<byte> list = new List<byte>(buffer);
                            bytesToTransfer = list.GetRange(0, bytesRead).ToArray();
                        }

                        #region Transfer Bytes

                        // Throws if the server returns an error status or retries run out, and
                        // that exception ends the upload.
                        informationResult = safeTransferBytes(client, createUploadResult.UniqueID, bytesToTransfer, configuration.UserUniqueID, packetCounter, configuration.TotalNumberOfPackets, formatter);
                        #endregion

                        #region Check server received bytes properly. If not reset transfer
                        // A non-negative WantPacketNumber means the server wants to continue from
                        // that packet. The counter is set one lower so the increment below lands
                        // on it, and the stream seeks to that packet's start. For example, a
                        // request for packet 3 with 1,000-byte chunks seeks to byte 3,000 and
                        // sends packet 3 next. A negative value means the chunk was accepted.
                        if (informationResult.WantPacketNumber >= 0)
                        {
                            packetCounter = informationResult.WantPacketNumber - 1;
                            fileStream.Seek(informationResult.WantPacketNumber * information.ChunkSizeBytes, SeekOrigin.Begin);
                        }
                        #endregion

                        if (asyncOperation != null)
                        {
                            // Yields the rest of the worker's time slice between chunks; the
                            // synchronous path does not.
                            Thread.Sleep(0);
                        }
                        ++packetCounter;
                    } // end of while

                    #region Complete transfer
                    // The download URL comes only from the response to the last chunk sent. If it
                    // is empty, UploadUniqueID and DownloadUrlValidUntil also stay unset.
                    if (string.IsNullOrEmpty(informationResult?.DownloadUrl))
                    {
                        result.DownloadUrl = null;
                    }
                    else
                    {
                        result.DownloadUrl = informationResult.DownloadUrl;
                        result.UploadUniqueID = createUploadResult.UniqueID;
                        result.DownloadUrlValidUntil = informationResult.DownloadUrlExpirationDate;
                    }
                    #endregion
                }
                #endregion

                //All bytes transferred, you are home free!
                if (!wasCanceled)
                {
                    // Set whenever no cancel occurred, even when no download URL was returned.
                    result.Result = VelneLioResult.TransferResult.SuccessfullyUploaded;
                }
                return result;
            } // end of client
        }

        /// <summary>
        /// Throws only for non-success statuses. The message is the response's text form followed
        /// by the body decoded as UTF-8, with NUL characters trimmed from both ends. If reading the
        /// body fails, the message becomes the reason phrase followed by that error's message. The
        /// request URL, method, headers and both texts are put into Exception.Data for logging.
        /// </summary>
        private static void checkHandleResponse(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string responseAsString = response.ToString();
                try
                {
                    byte[] responseBytes = null;
                    using (var wait = AsyncHelper.Wait)
                    {
                        wait.Run(response.Content.ReadAsByteArrayAsync(), r => responseBytes = r);
                    }
                    responseAsString += Environment.NewLine + Environment.NewLine + System.Text.Encoding.UTF8.GetString(responseBytes).Trim('\0');
                }
                catch (Exception x)
                {
                    responseAsString = response.ReasonPhrase + x.Message;
                }

                throw new Exception(responseAsString)
                {
                    Data =
                    {
                        ["Request URL"] = response.RequestMessage.RequestUri.ToString(),
                        ["Request"] = response.RequestMessage.ToString(),
                        ["Response"] = response.ToString(),
                        ["HTTP Method"] = response.RequestMessage.Method.Method,
                        ["Request headers"] = JsonConvert.SerializeObject(response.RequestMessage.Headers)
                    }
                };
            }
        }


        /// <summary>
        /// Retries only on a network failure or timeout (HttpRequestException or
        /// TaskCanceledException), waiting 5 seconds each time. HTTP error statuses raise a
        /// plain Exception from checkHandleResponse, which is not retried and goes straight to the
        /// caller.
        /// </summary>
        private UploadTransferBytesInformationResult safeTransferBytes(HttpClient client, string token, byte[] bytesToTransfer, string userUniqueID, int currentPacketNumber, int totalNumberOfPackets, MediaTypeFormatter formatter)
        {
            int retryCount = 0;

            while (true)
            {
                try
                {
                    // Rebuilt on each attempt with the same bytes and packet number, so a retry
                    // repeats the chunk exactly.
                    UploadTransferBytesInformation information = new UploadTransferBytesInformation
                    {
                        UserUniqueID = userUniqueID,
                        UniqueID = token,
                        Bytes = bytesToTransfer,
                        PacketNumber = currentPacketNumber
                    };

                    this.DoLog(string.Format("About to transfer chunk with {0} bytes, packet number {1} of {2}.",
                        bytesToTransfer.Length,
                        currentPacketNumber,
                        totalNumberOfPackets));

                    String url = ("api/" + ApiVersion + "/upload/TransferBytes").ToLowerInvariant();

                    HttpResponseMessage response = null;
                    string responseBody = null;
                    using (var wait = AsyncHelper.Wait)
                    {
                        wait.Run(client.PostAsync(url, information, formatter), r => response = r);
                    }

                    checkHandleResponse(response);
                    using (var wait = AsyncHelper.Wait)
                    {
                        wait.Run(response?.Content.ReadAsStringAsync(), r => responseBody = r);
                    }
                    // WantPacketNumber is only logged here; doTransferFile acts on it.
                    UploadTransferBytesInformationResult informationResult =
                        JsonConvert.DeserializeObject<UploadTransferBytesInformationResult>(responseBody);

                    if (informationResult.WantPacketNumber >= 0)
                    {
                        this.DoLog(string.Format("Transfered chunk with {0} bytes, packet number {1} of {2}, but wanted packet number {3}.",
                            bytesToTransfer.Length,
                            currentPacketNumber,
                            totalNumberOfPackets,
                            informationResult.WantPacketNumber));
                    }
                    else
                    {
                        this.DoLog(string.Format("Successfully transfered chunk with {0} bytes, packet number {1} of {2}.",
                            bytesToTransfer.Length,
                            currentPacketNumber,
                            totalNumberOfPackets));
                    }
                    return informationResult;
                }
                catch (Exception x) when (x is HttpRequestException || x is TaskCanceledException)
                {
                    // The failure is logged before the counters change, so every failure appears
                    // in the log, including the one that ends the upload.
                    this.DoLog(x, string.Format("Caught WebException during transfer chunk with {0} bytes, packet number {1} of {2}.",
                        bytesToTransfer.Length,
                        currentPacketNumber,
                        totalNumberOfPackets));

                    // Both counters go up before either limit is checked, so the failure that
                    // crosses a limit is counted; the per-chunk limit is checked first. The bare
                    // throw keeps the original exception and its stack trace.
                    ++retryCount;
                    ++_totalRetryCount;
                    if (retryCount > MaxRetriesPerChunckCount)
                    {
                        this.DoLog("More than the allowed number of errors " + $"per chunk occurred ({MaxRetriesPerChunckCount}). Forwarding exception.");
                        throw;
                    }

                    if (_totalRetryCount > MaxTotalRetriesCount)
                    {
                        this.DoLog("More than the allowed number of total errors " + $"occurred ({MaxTotalRetriesCount}). Forwarding exception.");
                        throw;
                    }

                    this.DoLog($"Sleeping for {RetryChunkErrorPauseTime} before retrying again to upload chunk.");
                    // Blocks the worker thread, or the synchronous caller, for the full pause.
                    // Cancellation is not checked during the wait or the retry.
                    Thread.Sleep(RetryChunkErrorPauseTime);
                }
            }
        }
    }
}

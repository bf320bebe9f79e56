using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UploadServerStandIn;
using VelneLio.ApplicationResources;
using VelneLio.ClientLib;
using VelneLio.ClientLib.Implementations;
using VelneLio.SharedClientRuntime.UploadModels;
using Xunit;

namespace VelneLio.Tests
{
    /// <summary>
    /// Shared by all tests of UploadTests through IClassFixture: one server started on a free port
    /// for the class.
    /// </summary>
    public sealed class UploadServerFixture : IDisposable
    {
        public UploadServerFixture()
        {
            Server = new UploadServer(FreePort());
            Server.Start();
        }

        public UploadServer Server { get; }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is freed again for the server to
            // take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class UploadTests : IClassFixture<UploadServerFixture>, IDisposable
    {
        private const int ChunkSize = 1024;
        private static readonly DateTime Expires = new DateTime(2030, 1, 2, 3, 4, 5);
        /// <summary>
        /// Bounds every wait, so a stalled transfer fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        private readonly UploadServer _server;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "upload-tests-" + Guid.NewGuid().ToString("N"));

        public UploadTests(UploadServerFixture fixture)
        {
            _server = fixture.Server;
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string file(int length)
        {
            var bytes = new byte[length];
            // Seeded by length, so the same length always gives the same bytes.
            new Random(length).NextBytes(bytes);
            var path = Path.Combine(_folder, "file-" + length + ".bin");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private VelneLioInformation information(string path, string baseUri = null)
        {
            return new VelneLioInformation
            {
                ClientFilePath = path,
                ServerRestBaseUri = baseUri ?? _server.BaseUrl,
                ChunkSizeBytes = ChunkSize,
                // A fixed culture, so the language sent does not depend on this machine's settings.
                Culture = new CultureInfo("en-US"),
                ApiKey = "key",
                ApiSecret = "secret",
                DoesExpire = true,
                ExpirationDate = Expires
            };
        }

        private static VelneLioClientBase client(bool fast)
        {
            return fast ? new VelneLioRestClientFast() : (VelneLioClientBase)new VelneLioRestClient();
        }

        /// <summary>
        /// Starts as a console program does, with no synchronization context, so the client posts
        /// its events to the thread pool; xunit's own context would hold them while a test waits.
        /// </summary>
        private static void asConsoleCaller(Action start)
        {
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                start();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        private static byte[] download(string url)
        {
            using (var http = new HttpClient())
            {
                return http.GetByteArrayAsync(url).Result;
            }
        }

        [Theory]
        [InlineData(false, 700)]
        [InlineData(false, 2500)]
        [InlineData(true, 700)]
        [InlineData(true, 2500)]
        public void BlockingUploadArrivesWholeWithProgressAndLog(bool fast, int length)
        {
            var uploader = client(fast);
            var progress = new List<int>();
            var log = new List<string>();
            uploader.TransferFileProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);
            uploader.WantLog += (sender, e) => log.Add(e.Text);
            var path = file(length);

            VelneLioResult result = ((IVelneLioClient)uploader).TransferFile(information(path));

            Assert.Equal(VelneLioResult.TransferResult.SuccessfullyUploaded, result.Result);
            Assert.Equal(File.ReadAllBytes(path), download(result.DownloadUrl));
            Assert.False(string.IsNullOrEmpty(result.UploadUniqueID));
            Assert.Equal(Expires, result.DownloadUrlValidUntil);
            // Rounds up: (2500 + 1023) / 1024 = 3, and (700 + 1023) / 1024 = 1.
            int packets = (length + ChunkSize - 1) / ChunkSize;
            // One progress report per packet: with three packets, 33, 66 and 100.
            Assert.Equal(Enumerable.Range(1, packets).Select(p => p * 100 / packets), progress);
            Assert.Contains($"About to transfer file '{Path.GetFileName(path)}' with size = " +
                            $"{StringHelper.FormatFileSize(length)}, total number of packets = {packets}.", log);
            if (fast)
            {
                // The fast client disposes only its FileStream, which under Mono leaves a handle it
                // was given open; that handle owns the file and closes it when it is finalized.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            // Writing and deleting the file fails if the client still holds it open.
            File.WriteAllText(path, "changed");
            File.Delete(path);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void AsynchronousUploadReportsWithItsUserState(bool fast, bool withUserState)
        {
            var uploader = client(fast);
            var progress = new ConcurrentQueue<TransferFileProgressChangedEventArgs>();
            TransferFileCompletedEventArgs completed = null;
            var done = new ManualResetEventSlim();
            uploader.TransferFileProgressChanged += (sender, e) => progress.Enqueue(e);
            uploader.TransferFileCompleted += (sender, e) =>
            {
                completed = e;
                done.Set();
            };
            var path = file(2500);

            asConsoleCaller(() =>
            {
                if (withUserState)
                {
                    uploader.TransferFileAsynchronously(information(path), "upload-1");
                    // A second transfer with the same user state throws while the first one is
                    // still running.
                    var x = Assert.Throws<ArgumentException>(() => uploader.TransferFileAsynchronously(information(path), "upload-1"));
                    Assert.StartsWith(AppResInformation.ReplacePlaceholders(
                        "The user state must be unique: a transfer of {AppName} with this user state is still running."), x.Message);
                }
                else
                {
                    uploader.TransferFileAsynchronously(information(path));
                }
            });

            Assert.True(done.Wait(Patience));
            Assert.Null(completed.Error);
            Assert.False(completed.Cancelled);
            if (withUserState)
                Assert.Equal("upload-1", completed.UserState);
            else
                Assert.IsType<Guid>(completed.UserState);
            Assert.Equal(File.ReadAllBytes(path), download(completed.Result.DownloadUrl));
            // Progress events go through the thread pool and may still arrive after the completed
            // event.
            Assert.True(SpinWait.SpinUntil(() => progress.Count == 3, Patience));
            Assert.All(progress, e => Assert.Equal(completed.UserState, e.UserState));
            Assert.Contains(progress, e => e.ProgressPercentage == 100);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CancelStopsTheUploadBetweenChunks(bool fast)
        {
            var uploader = client(fast);
            var log = new ConcurrentQueue<string>();
            TransferFileCompletedEventArgs completed = null;
            var done = new ManualResetEventSlim();
            uploader.WantLog += (sender, e) =>
            {
                log.Enqueue(e.Text);
                // The log is raised on the worker, so the cancel lands right after packet 2.
                if (e.Text.StartsWith("Successfully transfered chunk") && e.Text.Contains("packet number 2 of"))
                    uploader.CancelAsynchronous("upload-2");
            };
            uploader.TransferFileCompleted += (sender, e) =>
            {
                completed = e;
                done.Set();
            };

            asConsoleCaller(() => uploader.TransferFileAsynchronously(information(file(10 * ChunkSize)), "upload-2"));

            Assert.True(done.Wait(Patience));
            Assert.True(completed.Cancelled);
            Assert.Equal("upload-2", completed.UserState);
            // The result of a cancelled transfer throws when read.
            Assert.Throws<InvalidOperationException>(() => completed.Result);
            // No packet after 2 was sent.
            Assert.DoesNotContain(log, text => text.Contains("packet number 3 of"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClientSendsAgainFromThePacketTheServerWants(bool fast)
        {
            var received = new List<UploadTransferBytesInformation>();
            bool dropped = false;
            var listener = new HttpListener();
            string baseUri = "http://127.0.0.1:" + UploadServerFixture.FreePort() + "/";
            listener.Prefixes.Add(baseUri);
            listener.Start();
            // Asks once for packet 1 again when packet 2 first arrives, then takes the rest.
            var serving = new Thread(() =>
            {
                // Serves until packet 2 is accepted on its second arrival.
                for (bool last = false; !last;)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception x) when (x is HttpListenerException || x is InvalidOperationException)
                    {
                        // Stopped below while packet 0 was about to go: listens again before the
                        // client tries once more.
                        Thread.Sleep(1000);
                        listener.Start();
                        continue;
                    }
                    object answer;
                    if (!context.Request.Url.AbsolutePath.EndsWith("/transferbytes"))
                    {
                        // The body is read even though it is ignored, so the kept-alive connection
                        // is not dropped.
                        UploadServer.Read<UploadTransferConfiguration>(context.Request);
                        answer = new UploadTransferConfigurationResult { UniqueID = "upload-3" };
                    }
                    else
                    {
                        var packet = UploadServer.Read<UploadTransferBytesInformation>(context.Request);
                        received.Add(packet);
                        // Only the first arrival of packet 2 asks for packet 1 again.
                        bool again = packet.PacketNumber == 2 && received.Count(p => p.PacketNumber == 2) == 1;
                        last = packet.PacketNumber == 2 && !again;
                        answer = new UploadTransferBytesInformationResult
                        {
                            WantPacketNumber = again ? 1 : -1,
                            DownloadUrl = last ? baseUri + "done" : null
                        };
                    }
                    var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                    context.Response.OutputStream.Write(json, 0, json.Length);
                    context.Response.Close();
                }
            });
            serving.Start();
            var path = file(2500);

            try
            {
                var uploader = client(fast);
                // The first post of packet 0 finds no server, as when the network fails.
                uploader.WantLog += (sender, e) =>
                {
                    if (!dropped && e.Text.StartsWith("About to transfer chunk") && e.Text.Contains("packet number 0 of"))
                    {
                        dropped = true;
                        // Stopping the listener makes this post of packet 0 fail. The serving
                        // thread starts listening again after a second, and the client's next
                        // attempt gets through.
                        listener.Stop();
                    }
                };
                var result = uploader.TransferFile(information(path, baseUri));

                Assert.Equal(baseUri + "done", result.DownloadUrl);
            }
            finally
            {
                // Bounded, so a serving thread that never sees the last packet cannot block the
                // test.
                serving.Join(Patience);
                listener.Close();
            }
            // Packet 0 arrives once, after the failed post. Then come 1 and 2, then 1 and 2 again
            // after the server asks for 1.
            Assert.Equal(new[] { 0, 1, 2, 1, 2 }, received.Select(p => p.PacketNumber));
            Assert.Equal(received[1].Bytes, received[3].Bytes);
            // The file is rebuilt from packet 0 and the resent 1 and 2: 1024 + 1024 + 452 = 2500
            // bytes.
            Assert.Equal(File.ReadAllBytes(path), received[0].Bytes.Concat(received[3].Bytes).Concat(received[4].Bytes));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ErrorsReachTheCaller(bool fast)
        {
            IVelneLioClient uploader = client(fast);
            var noServer = information(file(10));
            // A null base URI is refused with ArgumentOutOfRangeException before any request is
            // made.
            noServer.ServerRestBaseUri = null;

            Assert.Throws<ArgumentOutOfRangeException>(() => uploader.TransferFile(noServer));
            Assert.Throws<FileNotFoundException>(() => uploader.TransferFile(information(Path.Combine(_folder, "missing.bin"))));
            var x = Assert.Throws<Exception>(() => uploader.TransferFile(information(file(10), _server.BaseUrl + "nothere/")));
            Assert.Contains("No such resource: POST /nothere/api/v1/upload/initializetransfer", x.Message);
        }
    }
}

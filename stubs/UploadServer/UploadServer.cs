// Stand-in for the upload server, which cannot be had here. It listens on 127.0.0.1 only and
// serves what the REST clients of VelneLio.ClientLib call: initialize an upload, take its packets in
// order, write the file when all are in, and return its bytes on the download URL. Bodies come as
// JSON or BSON; answers are always JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using VelneLio.SharedClientRuntime.UploadModels;

namespace UploadServerStandIn
{
    public sealed class UploadServer : IDisposable
    {
        private static readonly MediaTypeFormatter[] Formatters = { new JsonMediaTypeFormatter(), new BsonMediaTypeFormatter() };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "upload-server-" + Guid.NewGuid().ToString("N"));
        private readonly object _lock = new object();
        private readonly Dictionary<string, Upload> _uploads = new Dictionary<string, Upload>();
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>();

        public UploadServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            // Same loopback address under the name that the built-in DefaultBaseUrl uses.
            _listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public string BaseUrl { get; }

        public static void Main(string[] args)
        {
            using (var server = new UploadServer(args.Length > 0 ? int.Parse(args[0]) : 5080))
            {
                server.Start();
                Console.WriteLine("Upload server stand-in listening on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            Directory.CreateDirectory(_folder);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        private void handle(HttpListenerContext context)
        {
            var request = context.Request;
            Console.WriteLine("{0} {1} {2} authorization={3}", request.HttpMethod, request.Url.AbsolutePath,
                request.ContentType, request.Headers["Authorization"] != null);

            int status = 200;
            string contentType = "application/json";
            byte[] body;
            try
            {
                string path = request.Url.AbsolutePath.ToLowerInvariant();
                if (request.HttpMethod == "POST" && path == "/api/v1/upload/initializetransfer")
                    body = json(initialize(Read<UploadTransferConfiguration>(request)));
                else if (request.HttpMethod == "POST" && path == "/api/v1/upload/transferbytes")
                    body = json(transferBytes(Read<UploadTransferBytesInformation>(request),
                        request.Url.GetLeftPart(UriPartial.Authority)));
                else if (request.HttpMethod == "GET" && path.StartsWith("/download/"))
                {
                    body = File.ReadAllBytes(filePath(path.Substring("/download/".Length)));
                    contentType = "application/octet-stream";
                }
                else
                    throw new HttpError(404, "No such resource: " + request.HttpMethod + " " + path);
            }
            catch (Exception x)
            {
                status = x is HttpError error ? error.Status : 500;
                contentType = "text/plain; charset=utf-8";
                body = Encoding.UTF8.GetBytes(x.Message);
            }

            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Reads a JSON or BSON request body; anything unreadable becomes a 400 with its reason.
        /// </summary>
        public static T Read<T>(HttpListenerRequest request) where T : class
        {
            try
            {
                // The whole body is read first: Mono's listener drops a kept-alive connection
                // whose body was not read to its end, which the client learns only on reuse.
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var content = new ByteArrayContent(body.ToArray());
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType ?? string.Empty);
                return content.ReadAsAsync<T>(Formatters).GetAwaiter().GetResult()
                       ?? throw new InvalidDataException("The body is empty.");
            }
            catch (Exception x)
            {
                throw new HttpError(400, "Cannot read the body as " + typeof(T).Name + ": " + x.Message);
            }
        }

        private static byte[] json(object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }

        private UploadTransferConfigurationResult initialize(UploadTransferConfiguration configuration)
        {
            var uniqueId = Guid.NewGuid().ToString("N");
            lock (_lock)
            {
                _uploads[uniqueId] = new Upload { Configuration = configuration };
            }
            return new UploadTransferConfigurationResult { UniqueID = uniqueId };
        }

        /// <summary>
        /// Stores a packet only when it is the next one the upload expects; otherwise it names that
        /// one in WantPacketNumber. The last packet writes the file and ends the upload.
        /// </summary>
        private UploadTransferBytesInformationResult transferBytes(UploadTransferBytesInformation information, string authority)
        {
            lock (_lock)
            {
                if (information.UniqueID == null || !_uploads.TryGetValue(information.UniqueID, out var upload))
                    throw new HttpError(404, "Unknown upload '" + information.UniqueID + "'.");

                var result = new UploadTransferBytesInformationResult { WantPacketNumber = -1 };
                if (information.PacketNumber != upload.NextPacketNumber)
                {
                    result.WantPacketNumber = upload.NextPacketNumber;
                    return result;
                }

                var bytes = information.Bytes ?? new byte[0];
                upload.Bytes.Write(bytes, 0, bytes.Length);
                if (++upload.NextPacketNumber < upload.Configuration.TotalNumberOfPackets)
                    return result;

                var path = Path.Combine(_folder, information.UniqueID);
                File.WriteAllBytes(path, upload.Bytes.ToArray());
                _files[information.UniqueID] = path;
                _uploads.Remove(information.UniqueID);

                result.FinishedUploading = true;
                result.DownloadUrl = authority + "/download/" + information.UniqueID;
                result.DownloadUrlExpirationDate = upload.Configuration.DoesExpire
                    ? upload.Configuration.ExpirationDate
                    : DateTime.Now.AddDays(7);
                return result;
            }
        }

        private string filePath(string uniqueId)
        {
            lock (_lock)
            {
                return _files.TryGetValue(uniqueId, out var path)
                    ? path
                    : throw new HttpError(404, "Unknown download '" + uniqueId + "'.");
            }
        }

        private sealed class Upload
        {
            public UploadTransferConfiguration Configuration;
            public readonly MemoryStream Bytes = new MemoryStream();
            public int NextPacketNumber;
        }

        private sealed class HttpError : Exception
        {
            public HttpError(int status, string message) : base(message)
            {
                Status = status;
            }

            public int Status { get; }
        }
    }
}

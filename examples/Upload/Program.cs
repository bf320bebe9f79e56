using System;
using System.Globalization;
using VelneLio.ApplicationResources;
using VelneLio.ClientLib;
using VelneLio.ClientLib.Implementations;

namespace Upload
{
    /// <summary>
    /// Uploads the file named on the command line to AppResInformation.DefaultBaseUrl (the app
    /// setting baseUrl overrides it): Upload.exe file [--fast]. --fast sends BSON with Basic auth.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Upload.exe <file> [--fast]");
                return 2;
            }

            bool fast = Array.IndexOf(args, "--fast") > 0;
            VelneLioClientBase client = fast ? new VelneLioRestClientFast() : (VelneLioClientBase)new VelneLioRestClient();
            client.WantLog += (sender, e) => Console.WriteLine(e.Text);
            client.TransferFileProgressChanged += (sender, e) => Console.WriteLine("Progress: {0} %", e.ProgressPercentage);

            // The server is told the culture's two-letter language code; Mono under LANG=C gives the
            // invariant culture, whose code "iv" names no language.
            CultureInfo culture = CultureInfo.CurrentUICulture.Name.Length >= 2 ? CultureInfo.CurrentUICulture : new CultureInfo("en-US");

            IVelneLioClient uploader = client;
            VelneLioResult result = uploader.TransferFile(new VelneLioInformation
            {
                ClientFilePath = args[0],
                ServerRestBaseUri = AppResInformation.DefaultBaseUrl + "/",
                Culture = culture,
                ApiKey = VelneLioRestClientFast.ApiKey
            });

            Console.WriteLine("{0}: {1}", result.Result, result.DownloadUrl);
            return result.DownloadUrl == null ? 1 : 0;
        }
    }
}

using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using VelneLio.ApplicationResources;
using Xunit;

// The settings of AppResInformation are global to the process, and the Windows Forms tests want
// one window at a time: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelneLio.Tests
{
    /// <summary>
    /// AppResInformation caches a value found in a setting for the rest of the process, so each
    /// key is read from one kind of source only: vendorName and vendorUrl here without a
    /// zul.config, the others with one.
    /// </summary>
    public class ApplicationResourcesTests
    {
        /// <summary>
        /// vendorUrl is set in App.config, so the alternative leaves it unchanged. vendorName has
        /// no setting, so the alternative replaces its resource value.
        /// </summary>
        [Fact]
        public void StringsComeFromTheAppSettingsThenTheAlternativeThenTheResource()
        {
            Assert.Equal("VelneLio", AppResInformation.VendorName);
            try
            {
                AppResInformation.NeedAlternativeString = key => "alternative " + key;

                Assert.Equal("alternative vendorName", AppResInformation.VendorName);
                Assert.Equal("https://app-config.example", AppResInformation.VendorUrl);
            }
            finally
            {
                // Reset in finally, so the assertion below and later tests see the resource value
                // again.
                AppResInformation.NeedAlternativeString = null;
            }
            Assert.Equal("VelneLio", AppResInformation.VendorName);
        }

        [Fact]
        public void ZulConfigBesideTheAssemblyComesFirst()
        {
            // zul.config and the logo are looked for in the folder of the assembly that holds
            // AppResInformation.
            var folder = Path.GetDirectoryName(typeof(AppResInformation).Assembly.Location);
            var zul = Path.Combine(folder, "zul.config");
            var logo = Path.Combine(folder, "logo-20.png");
            using (var bitmap = new Bitmap(20, 20))
            {
                bitmap.Save(logo, ImageFormat.Png);
            }
            File.WriteAllText(zul, "<configuration><appSettings>" +
                                   "<add key='appName' value='Zul App' />" +
                                   "<add key='baseUrl' value='http://zul.example/upload/' />" +
                                   "<add key='proxyAddress' value='http://proxy.zul.example:3128' />" +
                                   "<add key='allUsers' value='True' />" +
                                   "<add key='logo16x16' value='logo-20.png' />" +
                                   "</appSettings></configuration>");
            try
            {
                Assert.Equal("Zul App", AppResInformation.AppName);
                Assert.Equal("http://zul.example/upload", AppResInformation.DefaultBaseUrl);
                Assert.Equal("http://proxy.zul.example:3128", AppResInformation.ProxyAddress);
                Assert.True(AppResInformation.RegisterForAllUsers);
                // The logo file is named relative to zul.config, and a 20×20 image keeps its size
                // rather than being scaled to 16×16.
                Assert.Equal(new Size(20, 20), AppResInformation.Logo16X16.Size);
            }
            finally
            {
                File.Delete(zul);
                File.Delete(logo);
            }
        }

        [Fact]
        public void LogosAreThePlaceholdersOfTheirSizes()
        {
            Assert.Equal(new Size(24, 24), AppResInformation.Logo24X24.Size);
            Assert.Equal(new Size(32, 32), AppResInformation.Logo32X32.Size);
        }

        [Fact]
        public void ReplacePlaceholdersFillsEveryTokenAndLeavesOtherInputAsItIs()
        {
            Assert.Equal(
                $"{AppResInformation.AppName} by VelneLio at https://app-config.example via " +
                $"{AppResInformation.ProxyAddress} to {AppResInformation.DefaultBaseUrl}",
                AppResInformation.ReplacePlaceholders("{AppName} by {VendorName} at {VendorUrl} via {ProxyAddress} to {DefaultBaseUrl}"));
            Assert.Equal("VelneLio", AppResInformation.ReplacePlaceholders((object)"{VendorName}"));
            // Null stays null and empty stays empty. A value that is not a string comes back as
            // the same instance.
            Assert.Null(AppResInformation.ReplacePlaceholders((string)null));
            Assert.Equal(string.Empty, AppResInformation.ReplacePlaceholders(string.Empty));
            object number = 42;
            Assert.Same(number, AppResInformation.ReplacePlaceholders(number));
        }
    }
}

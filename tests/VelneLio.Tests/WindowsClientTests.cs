/*
 * Checks the Windows client's language table, the proxy settings wrapper, runtime font application
 * and the self-hiding scrollbar text box with xUnit. Language and proxy tests call static helpers
 * and compare their results. The WinForms tests build real forms and show them before asserting,
 * so that handles and layout exist when the helpers and controls act.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows.Forms;
using VelneLio.WindowsClient.Code;
using VelneLio.WindowsClient.Code.Language;
using VelneLio.WindowsClient.UI.Helper;
using Xunit;

namespace VelneLio.Tests
{
    public class WindowsClientTests
    {
        /// <summary>
        /// The cases show that a region code ("de-AT") and a word starting with a known code
        /// ("deutsch") both reduce to "de". Padded or unknown input falls back to "en", and "zh-CN"
        /// keeps its region in lower case.
        /// </summary>
        [Theory]
        [InlineData("de-AT", "de")]
        [InlineData("deutsch", "de")]
        [InlineData(" d ", "en")]
        [InlineData("zh-CN", "zh-cn")]
        [InlineData("xx-YY", "en")]
        public void MapLanguageCodeGivesTheCodeOfTheTable(string input, string expected)
        {
            Assert.Equal(expected, LanguageHelper.MapLanguageCode(input));
        }

        [Fact]
        public void CreateSpecificCultureGivesTheCultureOfTheMappedCode()
        {
            // The culture follows the mapped code rather than the input, so "de-AT" yields de-DE,
            // not de-AT, and unknown "xx" yields en-US.
            Assert.Equal("de-DE", LanguageHelper.CreateSpecificCulture("de-AT").Name);
            Assert.Equal("zh-CN", LanguageHelper.CreateSpecificCulture("zh-CN").Name);
            Assert.Equal("en-US", LanguageHelper.CreateSpecificCulture("xx").Name);
        }

        [Fact]
        public void GetLanguageInfoTriesTwoLettersAgainAndGivesNullWhenUnknown()
        {
            Assert.Equal("de-DE", LanguageHelper.GetLanguageInfo("de").LanguageCode4);
            // "de-AT" is not a table code itself, yet it still resolves to the de-DE entry.
            Assert.Equal("de-DE", LanguageHelper.GetLanguageInfo("de-AT").LanguageCode4);
            Assert.Equal("zh-CN", LanguageHelper.GetLanguageInfo("zh-cn").LanguageCode4);
            // Null rather than the English fallback, unlike MapLanguageCode above.
            Assert.Null(LanguageHelper.GetLanguageInfo("xx-YY"));
            Assert.Null(LanguageHelper.GetLanguageInfo("xx"));
        }

        [Fact]
        public void EveryCodeOfTheTableIsACultureSortedByItsLanguage()
        {
            var all = LanguageHelper.AllEndUserCultures;

            // Pins the table size, so adding or removing a culture requires updating this count.
            Assert.Equal(34, all.Length);
            var languages = all.Select(info => info.CultureInfo.Parent.DisplayName).ToList();
            // Ordinal comparison of the parent culture names fixes the order exactly, not just
            // roughly alphabetically.
            Assert.Equal(languages.OrderBy(name => name, StringComparer.Ordinal), languages);
            var german = all.Single(info => info.LanguageCode4 == "de-DE");
            Assert.Equal("de", german.LanguageCode2);
            // The expected format is the culture's display name followed by its two-letter code in
            // parentheses.
            Assert.Equal("German (Germany) (de)", german.NameIntelligent);
            Assert.False(german.IsLanguageRtl);
            // Both sides are sorted, so only the set of three right-to-left cultures matters, not
            // their table position.
            Assert.Equal(new[] { "ar-AE", "he-IL", "fa-IR" }.OrderBy(c => c),
                all.Where(info => info.IsLanguageRtl).Select(info => info.LanguageCode4).OrderBy(c => c));
        }

        [Fact]
        public void ProxyCredentialsSurviveSerializationWithTheirPasswordEncrypted()
        {
            var proxy = new WebProxy("http://proxy.test:3128") { Credentials = new NetworkCredential("alice", "s3cret-pw", "corp") };
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();

            formatter.Serialize(stream, new WebProxySerializator(proxy));
            // Only proves that no UTF-8 copy of the password appears in the bytes, not how it is
            // stored.
            Assert.DoesNotContain("s3cret-pw", Encoding.UTF8.GetString(stream.ToArray()));
            // Rewinding is needed because Serialize leaves the position at the end of the stream.
            stream.Position = 0;
            var restored = ((WebProxySerializator)formatter.Deserialize(stream)).WebProxy;

            // The restored proxy has the system proxy's type rather than a WebProxy with the
            // original address; only the credentials are compared field by field.
            Assert.Equal(WebProxyHelper.SafeGetSystemWebProxy().GetType(), restored.GetType());
            var credential = (NetworkCredential)restored.Credentials;
            Assert.Equal("alice", credential.UserName);
            Assert.Equal("s3cret-pw", credential.Password);
            Assert.Equal("corp", credential.Domain);
        }

        [Fact]
        public void WithoutCredentialsTheSystemProxyComesAsItIs()
        {
            var system = WebProxyHelper.SafeGetSystemWebProxy();

            // Without credentials the wrapper still returns a proxy of the system proxy's type
            // with the same Credentials value.
            var proxy = new WebProxySerializator(new WebProxy("http://proxy.test:3128")).WebProxy;

            Assert.Equal(system.GetType(), proxy.GetType());
            Assert.Equal(system.Credentials, proxy.Credentials);
        }

        [Fact]
        public void RuntimeFontReachesEveryControlOfAFormAtAnyDepth()
        {
            using (var form = new Form())
            {
                var button = new ButtonWithoutFocusCues { Text = "OK" };
                var group = new GroupBox();
                group.Controls.Add(button);
                var panel = new Panel();
                panel.Controls.Add(group);
                var strip = new ToolStrip();
                strip.Items.Add("File");
                form.Controls.AddRange(new Control[] { panel, strip });
                form.Show();

                HighDpiHelper.ApplyRuntimeFont(form);
                // Processes pending window messages so the font and layout changes settle before
                // the assertions.
                Application.DoEvents();

                Assert.Equal(10f, form.Font.SizeInPoints);
                // Assert.Same requires the very same Font instance on every nested control, not
                // just an equal size.
                Assert.All(new Control[] { panel, group, button, strip }, c => Assert.Same(form.Font, c.Font));
                Assert.Same(form.Font, strip.Items[0].Font);
                Assert.True(panel.AutoSize);
                // The group box is the one container that is expected to stay without AutoSize.
                Assert.False(group.AutoSize);
                Assert.True(form.AutoSize);
                Assert.Equal(AutoScaleMode.Font, form.AutoScaleMode);
            }

            var label = new Label();
            // A lone control with no form or parent also receives the 10-point font and AutoSize.
            HighDpiHelper.ApplyRuntimeFont(label);
            Assert.Equal(10f, label.Font.SizeInPoints);
            Assert.True(label.AutoSize);
        }

        [Fact]
        public void ReadOnlyMultiLineTextBoxShowsItsScrollbarOnlyWhenTheTextOverflows()
        {
            // Thirty lines far exceed a 60-pixel-high box, so they overflow it.
            var longText = string.Join(Environment.NewLine, Enumerable.Range(1, 30).Select(i => "line " + i));
            using (var form = new Form { ClientSize = new Size(300, 700) })
            {
                var box = new HideScrollbarsTextBox { Multiline = true, ReadOnly = true, Size = new Size(200, 60) };
                var editable = new HideScrollbarsTextBox { Multiline = true, ScrollBars = ScrollBars.Both, Size = new Size(200, 60) };
                form.Controls.AddRange(new Control[] { box, editable });
                form.Show();

                box.Text = longText;
                Assert.Equal(ScrollBars.Vertical, box.ScrollBars);
                box.Text = "short";
                Assert.Equal(ScrollBars.None, box.ScrollBars);
                box.Text = longText;
                // At 650 pixels inside a 700-pixel client area all thirty lines fit. Resizing
                // alone must therefore re-check the scrollbar, as must changing the text.
                box.Height = 650;
                Assert.Equal(ScrollBars.None, box.ScrollBars);
                box.Height = 60;
                Assert.Equal(ScrollBars.Vertical, box.ScrollBars);

                // An editable box keeps the scrollbars it was given, even for short text.
                editable.Text = "short";
                Assert.Equal(ScrollBars.Both, editable.ScrollBars);
            }
        }
    }
}

/*
 * Checks, through one settings file per test, that XmlConfigurationManager loads and reloads the
 * file, that PrintSettings masks passwords, that SimplerAES round-trips a password and accepts
 * plain text, and that ConfigForm saves an encrypted password on accept and writes nothing on
 * cancel. xUnit makes a new instance for each test, so the constructor writes a fresh file and
 * points the static XmlConfigurationManager at it before the test runs. Dispose then removes the
 * folder. Because the manager is static, each test starts from whatever file the latest
 * constructor loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace PresenceService.Tests
{
    /// <summary>
    /// Each test has its own settings file, loaded as Program loads ./settings.xml.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// A random folder under the temp path keeps each test's file apart from other tests and
        /// runs.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private string SettingsFile => Path.Combine(_folder, "settings.xml");

        public SettingsTests()
        {
            Directory.CreateDirectory(_folder);
            // The file has to exist before Initialize, which loads it straight away.
            WriteSettings("presence", "Server=db;Password=abc;Timeout=5");
            XmlConfigurationManager.Initialize(SettingsFile);
        }

        /// <summary>
        /// The recursive delete also removes the settings file and anything else a test left in the
        /// folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_folder, true);

        private void WriteSettings(string userName, string connectionString)
        {
            // The note entry has no value attribute, so every load also meets a key without a
            // value.
            File.WriteAllText(SettingsFile, $@"<appSettings>
  <add key=""presenceUserSip"" value=""sip:presence@example.com"" />
  <add key=""presenceUserName"" value=""{userName}"" />
  <add key=""presenceUserPW"" value=""Presence1!"" />
  <add key=""connectionstring"" value=""{connectionString}"" />
  <add key=""note"" />
</appSettings>");
        }

        [Fact]
        public void SettingsAreLoadedAndReloadedWhenTheFileChanges()
        {
            Assert.Equal("presence", XmlConfigurationManager.AppSettings["presenceUserName"]);
            // An empty connection string is written, so the reload must handle an empty value too.
            WriteSettings("changed", "");
            // Wait.Until does not fail on timeout; the Assert that follows does.
            Wait.Until(() => XmlConfigurationManager.AppSettings["presenceUserName"] == "changed", 10);
            Assert.Equal("changed", XmlConfigurationManager.AppSettings["presenceUserName"]);

            // While the file keeps changing, readers never see the settings half reloaded.
            var many = "<appSettings>" + string.Concat(Enumerable.Range(0, 50).Select(i => $"<add key=\"k{i}\" value=\"v{i}\" />")) + "</appSettings>";
            File.WriteAllText(SettingsFile, many);
            // k49 is the last of the 50 keys, so seeing it shows the whole new file has been
            // loaded.
            Wait.Until(() => XmlConfigurationManager.PrintSettings().Contains("k49 :"), 10);
            // The writer rewrites the same content 100 times about 5 ms apart, starting reload
            // after reload while the loop below reads.
            var writer = Task.Run(() => { for (var i = 0; i < 100; i++) { File.WriteAllText(SettingsFile, many); Thread.Sleep(5); } });
            while (!writer.IsCompleted)
            {
                // Every write has the same content, so any read that lacks k49 can only have come
                // from a partly applied reload.
                Assert.Contains("k49 :", XmlConfigurationManager.PrintSettings());
            }
        }

        [Fact]
        public void PrintSettingsMasksSecrets()
        {
            var printed = XmlConfigurationManager.PrintSettings();
            // Keys are printed in lower case, as "key : value".
            Assert.Contains("presenceuserpw : *****", printed);
            // Inside the connection string only the password part is masked; the server part is
            // kept.
            Assert.Contains("connectionstring : Server=db;Password=*****", printed);
            Assert.Contains("presenceusername : presence", printed);
            Assert.DoesNotContain("Presence1!", printed);
            Assert.DoesNotContain("abc", printed);
            // AppSettings can be set in memory, and PrintSettings shows the new value; a
            // lower-case "password=" at the start is still found and printed as "Password=*****".
            XmlConfigurationManager.AppSettings["connectionstring"] = "password=abc;Server=db";
            Assert.Contains("connectionstring : Password=*****", XmlConfigurationManager.PrintSettings());
        }

        [Fact]
        public void PasswordsAreReadEncryptedOrPlain()
        {
            var aes = new SimplerAES();
            var encrypted = aes.Encrypt("Presence1!");
            Assert.NotEqual("Presence1!", encrypted);
            Assert.Equal("Presence1!", aes.TryDecrypt(encrypted));
            // A value that is not Base64 is taken as plain text.
            Assert.Equal("Presence1!", aes.TryDecrypt("Presence1!"));
        }

        [Fact]
        public void SettingsWindowSavesThePasswordEncryptedAndCancelLeavesTheFile()
        {
            // The file is saved first, so the test can show that cancel writes nothing.
            var before = File.ReadAllText(SettingsFile);
            using (var form = new ConfigForm())
            {
                form.Show();
                // The file holds the password in plain text, so the form shows it through
                // TryDecrypt's fallback to plain text.
                Assert.Equal("Presence1!", form.Controls.Find("presenceUserPW", true).Single().Text);
                form.Controls.Find("presenceUserName", true).Single().Text = "cancelled";
                form.CancelButton.PerformClick();
            }
            Assert.Equal(before, File.ReadAllText(SettingsFile));

            using (var form = new ConfigForm())
            {
                form.Show();
                form.Controls.Find("presenceUserPW", true).Single().Text = "NewSecret1!";
                form.AcceptButton.PerformClick();
                // Accept saves, then closes and disposes the form.
                Assert.True(form.IsDisposed);
            }
            // The saved keys are read in lower case, as the lookups below expect.
            var saved = XDocument.Load(SettingsFile).Descendants("add").ToDictionary(a => (string)a.Attribute("key"), a => (string)a.Attribute("value"));
            Assert.NotEqual("NewSecret1!", saved["presenceuserpw"]);
            Assert.Equal("NewSecret1!", new SimplerAES().TryDecrypt(saved["presenceuserpw"]));
            // Fields the user left alone keep their values.
            Assert.Equal("sip:presence@example.com", saved["presenceusersip"]);
        }
    }
}

/*
 * Tests the MelveFen upload probe against real servers that Service starts on loopback. The cases
 * cover a direct FTP run, an abort, failure from a wrong login or a closed port, a SOCKS5 proxy
 * taken from stored settings, and an HTTP CONNECT proxy whose login dialog must be answered. Each
 * test starts from fresh global settings, and UseFtpProxy writes proxy values into that shared
 * instance before the probe runs. Tests that expect a dialog run TestUpload through
 * Service.WithOwner, whose callback fills in or dismisses each dialog that appears.
 */
using ComponentPro.Net;
using MekmGlobals;
using MekmTranslator;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RENVATIX.Tests
{
    public class ProbeTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Deleting the
        /// file first means settings saved by an earlier test cannot be loaded back, and
        /// CancelInTheProxyDialogEndsAsFalse relies on the file being absent.
        /// </summary>
        public ProbeTests()
        {
            File.Delete(MekmGlobalSettings.FileName);
            MekmGlobalSettings.GlobalSettings = new MekmGlobalSettings();
        }

        /// <summary>
        /// Points the shared settings at proxy on loopback and stores the enum as its int value. In
        /// the HttpConnect tests, where user name and password are null, a dialog then asks for the
        /// login.
        /// </summary>
        static void UseFtpProxy(Service proxy, FtpProxyType type, string userName, string password)
        {
            MekmGlobalSettings settings = MekmGlobalSettings.GlobalSettings;
            settings.FtpProxyUse = true;
            settings.FtpProxyAddress = "127.0.0.1";
            settings.FtpProxyPort = proxy.Port;
            settings.FtpProxyType = (int)type;
            settings.FtpProxyUsername = userName;
            settings.FtpProxyPassword = password;
        }

        [Fact]
        public async Task TestUploadSucceedsDirectlyAndCleansUp()
        {
            using (Service server = Service.Ftp())
            {
                MelveFen fen = server.Fen();
                // With no proxy configured the probe succeeds, keeps ProxyType None and leaves the
                // server root empty, so whatever it uploaded was removed again.
                Assert.True(await fen.TestUpload(null, false));
                Assert.Equal(FtpProxyType.None, fen.Proxy.ProxyType);
                Assert.Empty(server.Names(""));
            }
        }

        [Fact]
        public async Task TestAbortMakesTestUploadReturnFalse()
        {
            using (Service server = Service.Ftp())
            {
                MelveFen fen = server.Fen();
                // The task is not awaited before TestAbort, so the abort arrives while the probe
                // is still running, and the result must come back false rather than as an
                // exception.
                Task<bool> test = fen.TestUpload(null, false);
                fen.TestAbort();
                Assert.False(await test);
            }
        }

        [Fact]
        public async Task FailuresEndAsFalse()
        {
            using (Service server = Service.Ftp())
            {
                List<string> messages = new List<string>();
                // The wrong password makes the FTP login fail. With an owner and true as second
                // argument, one error dialog opens, and the callback records its title and message
                // and closes it with the accept button.
                Assert.False(Service.WithOwner(owner => server.Fen("wrong").TestUpload(owner, true), dialog =>
                {
                    messages.Add(dialog.Text + ": " + Service.Find<Label>(dialog, "lblMessage").Text);
                    dialog.AcceptButton.PerformClick();
                }));
                Assert.Single(messages);
                // The recorded text is the dialog title, then ": ", then the label text, so this
                // checks how that combined string begins.
                Assert.StartsWith("Owner: Error 1", messages[0]);
                Assert.Contains(CommonTranslations.FtpLoginError, messages[0]);
            }
            // FreePort stops its listener before returning, so nothing is listening on that port
            // and the connection fails.
            Assert.False(await new MelveFen("127.0.0.1", Service.FreePort(), "user", "secret").TestUpload(null, false));
        }

        [Fact]
        public async Task StoredFtpProxyTypeIsTheProxyKept()
        {
            using (Service server = Service.Ftp())
            using (Service proxy = Service.Socks5())
            {
                // These credentials match the ones microsocks was started with in Service.Socks5,
                // so no dialog is needed and a null owner is enough.
                UseFtpProxy(proxy, FtpProxyType.Socks5, "suser", "spass");
                MelveFen fen = server.Fen();
                Assert.True(await fen.TestUpload(null, false));
                Assert.Equal(FtpProxyType.Socks5, fen.Proxy.ProxyType);
                Assert.Equal(proxy.Port, fen.Proxy.Port);
                // A connection taken from the same MelveFen after the probe also works and finds
                // the server root empty.
                using (MelveFenConnection connection = fen.GetFtpConnection())
                {
                    connection.Connect();
                    Assert.Empty(await connection.List(""));
                }
            }
        }

        [Fact]
        public void ProxyDialogRepeatsUntilTheLoginPassesAndSavesIt()
        {
            using (Service server = Service.Ftp())
            using (Service proxy = Service.HttpProxy())
            {
                // No credentials are stored, so tinyproxy demands a login and the proxy dialog
                // opens. notices.Count is 1 after the first Add, so the first dialog gets "wrong"
                // and the second gets "ppass".
                UseFtpProxy(proxy, FtpProxyType.HttpConnect, null, null);
                List<bool> notices = new List<bool>();
                Assert.True(Service.WithOwner(owner => server.Fen().TestUpload(owner, false), dialog =>
                {
                    notices.Add(Service.Find<Label>(dialog, "lblWrongPassword").Visible);
                    Service.Find<TextBox>(dialog, "txtUserName").Text = "puser";
                    Service.Find<TextBox>(dialog, "txtPassword").Text = notices.Count == 1 ? "wrong" : "ppass";
                    Service.Find<Button>(dialog, "btnOK").PerformClick();
                }));
                // Exactly two dialogs appeared: the wrong-password label was hidden on the first
                // and shown on the second.
                Assert.Equal(new[] { false, true }, notices);
                // Load reads the settings file back, so this proves the accepted login was written
                // to disk and not only kept in memory.
                MekmGlobalSettings saved = MekmGlobalSettings.Load();
                Assert.Equal(new object[] { true, "127.0.0.1", proxy.Port, (int)FtpProxyType.HttpConnect, "puser", "ppass" },
                    new object[] { saved.FtpProxyUse, saved.FtpProxyAddress, saved.FtpProxyPort, saved.FtpProxyType, saved.FtpProxyUsername, saved.FtpProxyPassword });
            }
        }

        [Fact]
        public void CancelInTheProxyDialogEndsAsFalse()
        {
            using (Service server = Service.Ftp())
            using (Service proxy = Service.HttpProxy())
            {
                UseFtpProxy(proxy, FtpProxyType.HttpConnect, null, null);
                int dialogs = 0;
                Assert.False(Service.WithOwner(owner => server.Fen().TestUpload(owner, false), dialog =>
                {
                    dialogs++;
                    // Cancelling the first proxy dialog ends the probe with no further dialog.
                    // Since the constructor removed the file, its absence shows nothing was saved.
                    Assert.IsType<frmFtpProxy>(dialog);
                    dialog.CancelButton.PerformClick();
                }));
                Assert.Equal(1, dialogs);
                Assert.False(File.Exists(MekmGlobalSettings.FileName));
            }
        }
    }
}

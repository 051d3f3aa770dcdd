/*
 * Finds a working FTP route to one server by racing trial uploads through several proxy
 * configurations, and keeps the winning FtpProxy for later connections. The public TestUpload
 * tries proxy sources in turn. It starts with the FTP or HTTP proxy from global settings, then the
 * system default proxy. If a proxy asked for authentication and an owner control is given, it then
 * shows a dialog that repeats until a test passes or the user cancels. Each source goes to the
 * private TestUpload overload, which runs one task per proxy type and returns on the first
 * success, 407 or 530. TestAbort sets a shared flag and cancels the current token source, and
 * GetFtpConnection builds a connection from whatever Proxy the last successful race stored.
 */
using ComponentPro;
using ComponentPro.Compression;
using ComponentPro.IO;
using ComponentPro.Net;
using ICSharpCode.SharpZipLib.Zip;
using MekmGlobals;
using MekmTranslator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RENVATIX
{
    public class MelveFen
    {
        /// <summary>
        /// Outcomes of one proxy-source race: ProxyAuthRequired comes from a proxy error code 407
        /// and FtpLoginRequired from an FTP reply 530. Failure means no task succeeded and neither
        /// code was seen.
        /// </summary>
        public enum TestResults { OK, ProxyAuthRequired, FtpLoginRequired, Failure }

        /// <summary>
        /// Set by the private TestUpload to the first proxy whose trial upload succeeded. It stays
        /// null until then, and is read by GetFtpConnection and by the HTTP-proxy branch.
        /// </summary>
        public FtpProxy Proxy;

        /// <summary>
        /// Last error kept for the error dialogs. It is written by trial tasks using proxy type
        /// None, and by the race when only a single route was tried.
        /// </summary>
        Exception exception;
        public Exception Exception { get { return exception; } }

        /// <summary>
        /// Trailing slashes are removed here, so the stored server address never ends in "/".
        /// </summary>
        public readonly string FtpUrl;
        int ftpPort;
        string userName;
        string password;

        /// <summary>
        /// The abort flag is checked after each awaited source race, so TestAbort makes the public
        /// method return false at the next such check.
        /// </summary>
        bool abort = false;
        /// <summary>
        /// Replaced by every race, so TestAbort always cancels the most recent one; volatile so the
        /// newest source is seen.
        /// </summary>
        volatile CancellationTokenSource ts;

        public MelveFen(string mainUrl, int ftpPort, string userName, string password)
        {
            FtpUrl = mainUrl.TrimEnd('/');
            this.ftpPort = ftpPort;
            this.userName = userName;
            this.password = password;
        }

        void GetHostPort(string url, ref string host, ref int port)
        {
            try
            {
                string[] parts;
                int s = url.LastIndexOf("://");
                if (s > 0)
                {
                    parts = url.Substring(s + 3).Split(':');
                }
                else
                {
                    parts = url.Split(':');
                }
                host = parts[0].TrimEnd('/');
                port = int.Parse(parts[1].TrimEnd('/'));
            }
            catch
            {
                host = null;
                port = 0;
            }
        }

        /// <summary>
        /// Any error from Cancel is swallowed. Running trial tasks stop at their next
        /// ThrowIfCancellationRequested.
        /// </summary>
        public void TestAbort()
        {
            abort = true;
            try
            {
                if (ts != null) ts.Cancel();
            }
            catch { }

        }

        /// <summary>
        /// Returns true only when some route reaches TestResults.OK. On other outcomes with an
        /// owner, it shows an error box, hiding the owner first when invisibleOwner is set. The
        /// short delay makes the method yield before its first synchronous step.
        /// </summary>
        public async Task<bool> TestUpload(Control owner, bool invisibleOwner)
        {
            abort = false;
            await Task.Delay(1);

            string DefaultProxyUrl = null;
            string DefaultProxyHost = null;
            int DefaultProxyPort = 21;
            try
            {
                // Asks the system proxy which proxy it would use for a sample FTP address. If the
                // answer is that same address, no proxy applies and the default stays null.
                DefaultProxyUrl = WebRequest.DefaultWebProxy.GetProxy(new Uri("ftp://www.proxycheck.example/Test")).AbsoluteUri;
                if (DefaultProxyUrl.ToLower().Contains("proxycheck.example"))
                {
                    DefaultProxyUrl = null;
                }
                else
                {
                    // On a parse failure GetHostPort leaves host null and port 0, which later
                    // means only the direct route is raced.
                    GetHostPort(DefaultProxyUrl, ref DefaultProxyHost, ref DefaultProxyPort);
                }
            }
            catch
            {
                DefaultProxyUrl = null;
                DefaultProxyHost = null;
                DefaultProxyPort = 21;
            }

            string proxyHost = null;
            int proxyPort = 0;
            FtpProxyType? proxyType = null;
            string proxyUsername = null;
            bool wrongPassword = false;

            // test proxy from MekmGlobalSettings

            TestResults testResult = TestResults.Failure;

            // The FTP proxy setting wins over the HTTP one. Each needs its use flag and an
            // address, and the FTP proxy also needs a non-zero port. With a configured type, only
            // that single proxy type is raced.
            if (MekmGlobalSettings.GlobalSettings.FtpProxyUse && !String.IsNullOrWhiteSpace(MekmGlobalSettings.GlobalSettings.FtpProxyAddress) && MekmGlobalSettings.GlobalSettings.FtpProxyPort != 0)
            {
                testResult = await TestUpload(MekmGlobalSettings.GlobalSettings.FtpProxyAddress, MekmGlobalSettings.GlobalSettings.FtpProxyPort, (FtpProxyType?)MekmGlobalSettings.GlobalSettings.FtpProxyType, MekmGlobalSettings.GlobalSettings.FtpProxyGet(longkey, 1474676830L));
                if (abort) return false;
                // Remembers the tried settings so the dialog can be prefilled; they are unused on
                // any other outcome.
                if (testResult == TestResults.ProxyAuthRequired)
                {
                    proxyHost = MekmGlobalSettings.GlobalSettings.FtpProxyAddress;
                    proxyPort = MekmGlobalSettings.GlobalSettings.FtpProxyPort;
                    proxyType = (FtpProxyType?)MekmGlobalSettings.GlobalSettings.FtpProxyType;
                    proxyUsername = MekmGlobalSettings.GlobalSettings.FtpProxyUsername;
                }
            }
            else if (MekmGlobalSettings.GlobalSettings.HttpProxyUse && !String.IsNullOrWhiteSpace(MekmGlobalSettings.GlobalSettings.HttpProxyAddress))
            {
                string tempHost = null;
                int tempPort = 0;
                GetHostPort(MekmGlobalSettings.GlobalSettings.HttpProxyAddress, ref tempHost, ref tempPort);
                // A null type makes the race try a direct connection plus every proxy type against
                // the HTTP proxy's host and port.
                testResult = await TestUpload(tempHost, tempPort, null, MekmGlobalSettings.GlobalSettings.FtpProxyGetHttp(longkey, 1474676830L));
                if (abort) return false;
                if (testResult == TestResults.ProxyAuthRequired)
                {
                    proxyHost = tempHost;
                    proxyPort = tempPort;
                    // Proxy holds the route from an earlier successful test, if one ran; otherwise
                    // the dialog opens without a type.
                    if (Proxy != null) proxyType = Proxy.ProxyType;
                    proxyUsername = MekmGlobalSettings.GlobalSettings.HttpProxyUsername;
                }
            }

            // test default proxy
            if (testResult == TestResults.Failure)
            {
                // Runs when no proxy is configured, or when the configured one gave neither
                // success nor a 407 nor a 530. The default proxy is tried with the process's
                // default credentials.
                testResult = await TestUpload(DefaultProxyHost, DefaultProxyPort, null, (NetworkCredential)CredentialCache.DefaultCredentials);
                if (abort) return false;
                if (testResult == TestResults.ProxyAuthRequired)
                {
                    proxyHost = DefaultProxyHost;
                    proxyPort = DefaultProxyPort;
                }
            }

            // ask user for better settings
            if (owner != null && testResult == TestResults.ProxyAuthRequired)
            {
                // Repeats until a test passes, and Cancel or an abort returns false. A repeated
                // 407 reopens the form flagged as a wrong password. Other failures show the
                // recorded error, if any, and reopen the form. Settings are saved only after an OK
                // result.
                do
                {
                    using (frmFtpProxy form = new frmFtpProxy(proxyHost, proxyPort, proxyType, proxyUsername, wrongPassword))
                    {
                        if (form.ShowDialog(owner) == System.Windows.Forms.DialogResult.Cancel) return false;
                        proxyHost = form.Host;
                        proxyPort = form.Port;
                        proxyType = form.Type;
                        testResult = await TestUpload(proxyHost, proxyPort, form.Type, form.Credential);
                        if (abort) return false;
                        if (testResult == TestResults.Failure && Exception != null)
                        {
                            frmErrorBox.ShowDialog(owner, ErrorNums.FtpUploadFailedFtpLoginSettings, owner.Text, Exception);
                        }

                        wrongPassword = (testResult == TestResults.ProxyAuthRequired);
                        if (testResult == TestResults.OK)
                        {
                            form.SaveFtpSettings();
                        }
                    }
                } while (testResult != TestResults.OK);
            }

            // Without an owner a failure is silent, and only the false return tells the caller.
            switch (testResult)
            {
                case TestResults.FtpLoginRequired:
                    if (owner != null)
                    {
                        if (invisibleOwner) owner.Hide();
                        frmErrorBox.ShowDialog(owner, ErrorNums.FtpUploadFailedFtpLoginSettings, owner.Text, CommonTranslations.FtpLoginError, Exception);
                    }
                    return false;
                case TestResults.ProxyAuthRequired:
                case TestResults.Failure:
                    if (owner != null)
                    {
                        if (invisibleOwner) owner.Hide();
                        frmErrorBox.ShowDialog(owner, ErrorNums.FtpUploadFailedFtpLoginSettings, owner.Text, CommonTranslations.FtpError, Exception);
                    }
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first decisive outcome. Success stores Proxy and cancels the rest. A 407
        /// anywhere in a fault's exception chain cancels the rest and returns ProxyAuthRequired. A
        /// 530 returns FtpLoginRequired without cancelling. Other faults are dropped and the next
        /// finished task is awaited, giving Failure when none is left.
        /// </summary>
        async Task<TestResults> TestUpload(string proxyHost, int proxyPort, FtpProxyType? proxyType, NetworkCredential credentials)
        {
            //test all proxies
            //prepare tests
            ts = new CancellationTokenSource();
            CancellationToken ct = ts.Token;
            List<Task<FtpProxy>> testTasks = new List<Task<FtpProxy>>();

            if (proxyType != null)
            {
                testTasks.Add(Task.Run(() => { return TestUpload(new FtpProxy((FtpProxyType)proxyType, proxyHost, proxyPort, credentials), ct); }));
            }
            else
            {
                // Without a type, the direct route is always raced. With a host, eight proxy types
                // are raced alongside it, all using the same host, port and credentials.
                testTasks.Add(Task.Run(() => { return TestUpload(new FtpProxy(FtpProxyType.None, null, 21), ct); }));
                if (proxyHost != null)
                {
                    testTasks.Add(Task.Run(() => { return TestUpload(new FtpProxy(FtpProxyType.HttpConnect, proxyHost, proxyPort, credentials), ct); }));
                    testTasks.Add(Task.Run(() => { return TestUpload(new FtpProxy(FtpProxyType.FtpUserWithProxyAuth, proxyHost, proxyPort, credentials), ct); }));
                    testTasks.Add(Task.Run(() => { return TestUpload(new FtpProxy(FtpProxyType.FtpOpen, proxyHost, proxyPort, credentials), ct); }));
                    testTasks.Add(Task.Run(() => { return TestUpload(new FtpProxy(FtpProxyType.FtpSite, proxyHost, proxyPort, credentials), ct); }));
                    testTasks.Add(Task.Run(() => { return TestUpload(new FtpProxy(FtpProxyType.Socks4, proxyHost, proxyPort, credentials), ct); }));
                    testTasks.Add(Task.Run(() => { return TestUpload(new FtpProxy(FtpProxyType.Socks4a, proxyHost, proxyPort, credentials), ct); }));
                    testTasks.Add(Task.Run(() => { return TestUpload(new FtpProxy(FtpProxyType.Socks5, proxyHost, proxyPort, credentials), ct); }));
                    testTasks.Add(Task.Run(() => { return TestUpload(new FtpProxy(FtpProxyType.FtpUser, proxyHost, proxyPort, credentials), ct); }));
                }
            }

            //test until first task finished success
            while (testTasks.Count > 0)
            {
                // WhenAny returns the finished task itself, so removing it lets the next pass wait
                // only on the ones still running.
                Task<FtpProxy> finishedTask = await Task.WhenAny(testTasks);
                testTasks.Remove(finishedTask);
                if (finishedTask.IsFaulted)
                {
                    if (finishedTask.Exception != null)
                    {
                        foreach (var ex in finishedTask.Exception.InnerExceptions)
                        {
                            // Walks each InnerException chain, because the trial rethrows its
                            // errors wrapped in a new Exception.
                            for (Exception inner = ex; inner != null; inner = inner.InnerException)
                            {
                                if (inner is ProxySocketException && ((ProxySocketException)inner).ErrorCode == 407)
                                {
                                    ts.Cancel(); return TestResults.ProxyAuthRequired;
                                }
                                if (inner is FtpException && ((FtpException)inner).Response != null && ((FtpException)inner).Response.Code == 530) { return TestResults.FtpLoginRequired; }
                            }
                        }
                        // Keeps the error only when a single route was raced, either a given proxy
                        // type or the lone direct route. With many routes, only the direct trial's
                        // own catch sets it.
                        if (proxyType != null || (proxyType == null && proxyHost == null))
                        {
                            exception = finishedTask.Exception.InnerException;
                        }
                    }
                }
                else if (finishedTask.IsCompleted)
                {
                    // Awaiting the finished task only unwraps its FtpProxy; cancelling afterwards
                    // stops the slower trials at their next check.
                    this.Proxy = await finishedTask;
                    ts.Cancel();
                    return TestResults.OK;
                }
            }
            return TestResults.Failure;
        }

        /// <summary>
        /// Connects, logs in, uploads 4 bytes under a unique name, then deletes the file and
        /// disconnects. Cancellation is checked between steps, but not before the delete, so a file
        /// already uploaded is removed. Cleanup errors are ignored, and an upload error is rethrown
        /// after cleanup.
        /// </summary>
        FtpProxy TestUpload(FtpProxy Proxy, CancellationToken ct)
        {
            Exception ex = null;
            ct.ThrowIfCancellationRequested();
            // A new GUID name for each trial keeps parallel trials on the same server from
            // overwriting or deleting each other's file.
            string FtpFilename = "/Test-" + Guid.NewGuid().ToString().Trim('{', '}') + ".txt";
            using (Ftp client = new Ftp())
            {
                try
                {
                    client.Proxy = Proxy;
                    client.Connect(FtpUrl, ftpPort);
                    ct.ThrowIfCancellationRequested();
                    client.Authenticate(userName, password);
                    ct.ThrowIfCancellationRequested();
                    using (MemoryStream stream = new MemoryStream(new byte[] { 0x54, 0x45, 0x53, 0x54 }))
                    {
                        long bytes = client.UploadFile(stream, FtpFilename);
                        ct.ThrowIfCancellationRequested();
                        if (bytes != 4)
                        {
                            throw new Exception("Not all bytes written");
                        }
                    }
                }
                catch (Exception e)
                {
                    ex = e;
                    // Only the direct trial writes the shared error, so the message shown reflects
                    // the connection without a proxy.
                    if (Proxy.ProxyType == FtpProxyType.None)
                    {
                        exception = e;
                    }
                }
                try
                {
                    // Runs even after a failed login or upload. When nothing was uploaded, the
                    // delete fails and its error is dropped.
                    client.DeleteFile(FtpFilename);
                }
                catch (Exception) { }
                ct.ThrowIfCancellationRequested();
                try
                {
                    client.Disconnect();
                }
                catch (Exception) { }
                ct.ThrowIfCancellationRequested();
                if (ex != null)
                {
                    // Wrapping keeps the original as InnerException, which the race walks for the
                    // 407 and 530 codes.
                    throw new Exception(ex.Message, ex);
                }
            }
            ct.ThrowIfCancellationRequested();
            return Proxy;
        }

        /// <summary>
        /// Passes the current Proxy, which is null unless a race succeeded.
        /// </summary>
        public MelveFenConnection GetFtpConnection()
        {
            return new MelveFenConnection(Proxy, FtpUrl, ftpPort, userName, password);
        }

        static byte[] longkey = BitConverter.GetBytes(0x0000000000000000L);
    }
}

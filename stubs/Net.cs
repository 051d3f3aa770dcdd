// Stand-in for the commercial FTP component's client (namespaces ComponentPro.Net, ComponentPro and
// ComponentPro.Compression), which no registry here serves. Only the members that src/ calls; the FTP
// protocol and the proxies are handed on to FluentFTP, and every answer comes from the server.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ComponentPro.IO;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using FluentFTP.Proxy.SyncProxy;

namespace ComponentPro
{
    public class ProxySocketException : Exception
    {
        /// <summary>407 when the proxy asks for authentication.</summary>
        public int ErrorCode { get; private set; }

        public ProxySocketException(int errorCode, string message, Exception inner) : base(message, inner)
        {
            ErrorCode = errorCode;
        }
    }
}

namespace ComponentPro.Compression
{
    public class RealTimeZip { }
}

namespace ComponentPro.Net
{
    public enum FtpProxyType { None, HttpConnect, FtpUserWithProxyAuth, FtpOpen, FtpSite, Socks4, Socks4a, Socks5, FtpUser }

    public class FtpProxy
    {
        public FtpProxyType ProxyType { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }
        public NetworkCredential Credential { get; private set; }

        public FtpProxy(FtpProxyType type, string host, int port) : this(type, host, port, null) { }

        public FtpProxy(FtpProxyType type, string host, int port, NetworkCredential credential)
        {
            ProxyType = type;
            Host = host;
            Port = port;
            Credential = credential;
        }

        internal FtpClient CreateClient()
        {
            // Proxy credentials are sent only when a user name is given.
            FtpProxyProfile profile = new FtpProxyProfile { ProxyHost = Host, ProxyPort = Port, ProxyCredentials = string.IsNullOrEmpty(Credential?.UserName) ? null : Credential };
            switch (ProxyType)
            {
                case FtpProxyType.HttpConnect: return new FtpClientHttp11Proxy(profile);
                case FtpProxyType.FtpUserWithProxyAuth: return new FtpClientBlueCoatProxy(profile);
                case FtpProxyType.FtpOpen: return new FtpClientCommandProxy(profile, "OPEN");
                case FtpProxyType.FtpSite: return new FtpClientCommandProxy(profile, "SITE");
                case FtpProxyType.Socks4: return new FtpClientSocks4Proxy(profile);
                case FtpProxyType.Socks4a: return new FtpClientSocks4aProxy(profile);
                case FtpProxyType.Socks5: return new FtpClientSocks5Proxy(profile);
                case FtpProxyType.FtpUser: return new FtpClientUserAtHostProxy(profile);
                default: return new FtpClient();
            }
        }
    }

    /// <summary>An FTP proxy that logs in itself (when proxy credentials are given), is then told the
    /// server with "SITE host:port" or "OPEN host:port", and passes the user's login on.</summary>
    class FtpClientCommandProxy : FtpClientProxy
    {
        readonly string command;

        public FtpClientCommandProxy(FtpProxyProfile proxy, string command) : base(proxy)
        {
            this.command = command;
        }

        protected override BaseFtpClient Create() { return new FtpClientCommandProxy(Proxy, command); }

        protected override void Handshake()
        {
            base.Handshake();
            if (Proxy.ProxyCredentials != null) Authenticate(Proxy.ProxyCredentials.UserName, Proxy.ProxyCredentials.Password, Proxy.ProxyCredentials.Domain);
            FtpReply reply = Execute(command + " " + Host + ":" + Port);
            if (!reply.Success) throw new FtpCommandException(reply);
        }
    }

    public class FtpResponse
    {
        public int Code { get; private set; }

        public FtpResponse(int code) { Code = code; }
    }

    public class FtpException : Exception
    {
        /// <summary>The server's reply, e.g. code 530 when it refuses the login.</summary>
        public FtpResponse Response { get; private set; }

        public FtpException(string message, FtpResponse response, Exception inner) : base(message, inner)
        {
            Response = response;
        }
    }

    public class Ftp : IDisposable
    {
        static readonly Regex HttpStatusLine = new Regex(@"^HTTP/\S+\s+(\d{3})");
        FtpClient client;
        string host;
        int port;
        volatile bool cancel;

        /// <summary>null or FtpProxyType.None connects directly.</summary>
        public FtpProxy Proxy { get; set; }
        public event EventHandler<FileSystemProgressEventArgs> Progress;

        /// <summary>Names the server. FluentFTP connects and logs in in one step, which Authenticate takes.</summary>
        public void Connect(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public Task ConnectAsync(string host, int port) { return Task.Run(() => Connect(host, port)); }

        public void Authenticate(string userName, string password)
        {
            client = Proxy == null ? new FtpClient() : Proxy.CreateClient();
            client.Host = host;
            client.Port = port;
            client.Credentials = new NetworkCredential(userName, password);
            string proxyStatus = null;
            client.LegacyLogger = (level, line) =>
            {
                Match status = HttpStatusLine.Match(line);
                if (status.Success) proxyStatus = status.Groups[1].Value;
            };
            try
            {
                client.Connect();
            }
            catch (Exception e)
            {
                // A failed login leaves no connection behind, so later calls fail at once. QUIT is not
                // sent, as a proxy that refused may have left the socket at no FTP reply.
                client.Config.DisconnectWithQuit = false;
                client.Dispose();
                FtpCommandException refused = e as FtpCommandException;
                if (refused != null) throw new FtpException(e.Message, new FtpResponse(int.Parse(refused.CompletionCode)), e);
                // An HTTP proxy answers 407 without a login and may answer 401 to a wrong one; a SOCKS5
                // proxy refuses to go on without a login, or refuses the login.
                if (proxyStatus == "407" || proxyStatus == "401" || e is FtpProxyException && (e.InnerException is MissingMethodException || e.Message.StartsWith("Authentication Failed")))
                    throw new ProxySocketException(407, e.Message, e);
                throw;
            }
        }

        public Task AuthenticateAsync(string userName, string password) { return Task.Run(() => Authenticate(userName, password)); }

        public void Disconnect() { client.Disconnect(); }

        public Task DisconnectAsync() { return Task.Run(() => Disconnect()); }

        public void Dispose()
        {
            if (client != null) client.Dispose();
        }

        /// <summary>Returns the length of the file on the server after the upload.</summary>
        public long UploadFile(Stream source, string remotePath)
        {
            using (Stream target = GetUploadStream(remotePath))
            {
                source.CopyTo(target);
            }
            return GetFileLength(remotePath);
        }

        public void DownloadFile(string remotePath, string localPath)
        {
            cancel = false;
            long done = 0;
            byte[] buffer = new byte[65536];
            using (Stream source = GetDownloadStream(remotePath))
            using (FileStream target = File.Create(localPath))
            {
                long length = source.Length;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (cancel) throw new OperationCanceledException("Download of " + remotePath + " cancelled");
                    target.Write(buffer, 0, read);
                    done += read;
                    Progress?.Invoke(this, new FileSystemProgressEventArgs(done, length));
                }
            }
        }

        /// <summary>Stops a running DownloadFile.</summary>
        public void Cancel() { cancel = true; }

        public void DeleteFile(string path) { client.DeleteFile(path); }

        public Task DeleteFileAsync(string path) { return Task.Run(() => DeleteFile(path)); }

        public Task DeleteFileAsync(FileInfoBase file) { return DeleteFileAsync(file.FullName); }

        /// <summary>Lists a directory of the server.</summary>
        public Task<FileInfoCollection> ListDirectoryAsync(string path) { return Task.Run(() => ListDirectory(path, null)); }

        /// <summary>Lists the current directory's entries that match.</summary>
        public Task<FileInfoCollection> ListDirectoryAsync(SearchCondition condition) { return Task.Run(() => ListDirectory("", condition)); }

        public Task<bool> DirectoryExistsAsync(string path) { return Task.Run(() => client.DirectoryExists(path)); }

        public Task DeleteDirectoryAsync(string path, bool recursive) { return Task.Run(() => DeleteDirectory(path, recursive)); }

        /// <summary>Adds up the files that match, or all files when condition is null.</summary>
        public Task<long> GetDirectorySizeAsync(string path, bool recursive, SearchCondition condition)
        {
            return Task.Run(() => client.GetListing(path, recursive ? FtpListOption.Recursive : FtpListOption.Auto)
                .Where(i => i.Type == FtpObjectType.File && (condition == null || condition.Matches(i.Name))).Sum(i => i.Size));
        }

        public Stream GetUploadStream(string path) { return new FtpTransferStream(client, path, true); }

        public Stream GetDownloadStream(string path) { return new FtpTransferStream(client, path, false); }

        public FileInfoCollection ListDirectory(string path, SearchCondition condition)
        {
            FileInfoCollection files = new FileInfoCollection();
            foreach (FtpListItem item in client.GetListing(path))
            {
                if (condition == null || condition.Matches(item.Name))
                    files.Add(new FileInfoBase(item.Name, item.FullName, item.Size, item.Type == FtpObjectType.File, item.Modified));
            }
            return files;
        }

        public long GetFileLength(string path) { return client.GetFileSize(path); }

        public void CreateDirectory(string path) { client.CreateDirectory(path); }

        public void Delete(string path) { client.DeleteFile(path); }

        /// <summary>FluentFTP always deletes a directory with its contents.</summary>
        public void DeleteDirectory(string path, bool recursive) { client.DeleteDirectory(path); }

        public void Rename(string path, string newPath) { client.Rename(path, newPath); }
    }

    /// <summary>One transfer's data connection. Close reads the server's final reply; setting Position
    /// restarts a download at that offset.</summary>
    class FtpTransferStream : Stream
    {
        readonly FtpClient client;
        readonly string path;
        readonly bool upload;
        FtpDataStream data;
        long position;

        public FtpTransferStream(FtpClient client, string path, bool upload)
        {
            this.client = client;
            this.path = path;
            this.upload = upload;
            data = (FtpDataStream)(upload ? client.OpenWrite(path) : client.OpenRead(path));
        }

        public override bool CanRead { get { return !upload; } }
        public override bool CanSeek { get { return !upload; } }
        public override bool CanWrite { get { return upload; } }
        /// <summary>A download's file length, as FluentFTP read it when opening the transfer.</summary>
        public override long Length { get { return data.Length; } }

        public override long Position
        {
            get { return position; }
            set
            {
                CloseData();
                data = (FtpDataStream)client.OpenRead(path, FtpDataType.Binary, value);
                position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = data.Read(buffer, offset, count);
            position += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            data.Write(buffer, offset, count);
            position += count;
        }

        public override void Flush() { data.Flush(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (data != null)
            {
                CloseData();
                data = null;
            }
            base.Dispose(disposing);
        }

        void CloseData()
        {
            try
            {
                data.Close();
            }
            // The server confirms a download closed before its end.
            catch (FtpCommandException e) when (e.CompletionCode == "426") { }
        }
    }
}

/*
 * Wraps one Ftp client session for an account and a previously found proxy, and offers the
 * transfers built on it. Connect, Connect(ct) or ConnectAsync create the client that transfers,
 * listing and deletes use; Disconnect or Dispose release it. UploadAndZipFileAsync compresses a
 * local file into a zip written through a LannezoSplitStream. DownloadFile fetches either one file
 * or a numbered series of parts, and both transfers raise Progress as a percentage. Abort calls
 * the cancel action that the last of these two transfers installed. DeleteToContentSizeAsync
 * removes .mekmdb files until a size limit is met.
 */
using ComponentPro.Compression;
using ComponentPro.IO;
using ComponentPro.Net;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace RENVATIX
{
    public class MelveFenConnection : IDisposable
    {
        public class FtpProgressEventArgs : EventArgs
        {
            public readonly int Percentage;
            public FtpProgressEventArgs(int Percentage)
            {
                this.Percentage = Percentage;
            }
        }
        /// <summary>
        /// Raised after each buffer while zipping, and from the client's Progress event during
        /// downloads.
        /// </summary>
        public event EventHandler<FtpProgressEventArgs> Progress;

        Ftp client;
        FtpProxy proxy;
        public readonly string FtpUrl;
        int ftpPort;
        string userName;
        string password;
        /// <summary>
        /// totalLength and totalDone let client_Progress turn progress within one part into
        /// progress over all split parts; a totalLength of 0 means a single file.
        /// </summary>
        long totalLength;
        long totalDone;
        #region Ftp
        public MelveFenConnection(FtpProxy proxy, string mainUrl, int ftpPort, string userName, string password)
        {
            this.proxy = proxy;
            FtpUrl = mainUrl;
            this.ftpPort = ftpPort;
            this.userName = userName;
            this.password = password;
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }

        public Ftp Client { get { return client; } }

        /// <summary>
        /// Throws if a client already exists. If Connect or Authenticate throws, client stays set,
        /// and a new connect fails until Disconnect or Dispose.
        /// </summary>
        public void Connect()
        {
            if (client != null) throw new Exception("already connected");
            client = new Ftp();
            client.Proxy = proxy;
            client.Connect(FtpUrl, ftpPort);
            client.Authenticate(userName, password);
        }

        /// <summary>
        /// The token is checked only between connecting and logging in and after login, since
        /// neither call receives it.
        /// </summary>
        public void Connect(CancellationToken ct)
        {
            if (client != null) throw new Exception("already connected");
            client = new Ftp();
            client.Proxy = proxy;
            client.Connect(FtpUrl, ftpPort);
            ct.ThrowIfCancellationRequested();
            client.Authenticate(userName, password);
            ct.ThrowIfCancellationRequested();
        }


        /// <summary>
        /// Like Connect(ct), but awaits the client's async connect and login.
        /// </summary>
        public async Task ConnectAsync(CancellationToken ct)
        {
            if (client != null) throw new Exception("already connected");
            client = new Ftp();
            client.Proxy = proxy;
            await client.ConnectAsync(FtpUrl, ftpPort);
            ct.ThrowIfCancellationRequested();
            await client.AuthenticateAsync(userName, password);
            ct.ThrowIfCancellationRequested();
        }


        /// <summary>
        /// Clears the reference even when there was no client; if Disconnect throws, client stays
        /// set.
        /// </summary>
        public void Disconnect()
        {
            if (client != null) client.Disconnect();
            client = null;
        }

        /// <summary>
        /// Expects a connected client and clears it afterwards.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await client.DisconnectAsync();
            client = null;
        }

        delegate void AbortDelegate();

        /// <summary>
        /// Holds the cancel action of whichever transfer set it last. It stays in place after that
        /// transfer ends, so a later Abort still calls it.
        /// </summary>
        AbortDelegate AbortActualFunktion = null;

        public void Abort()
        {
            if (AbortActualFunktion != null) AbortActualFunktion();
        }

        /// <summary>
        /// SplitSizeMB is cast to long before multiplying, so 4096 MB gives 4294967296 bytes rather
        /// than overflowing an int.
        /// </summary>
        public LannezoSplitStream GetUploadSplitStream(string FtpFilename, int SplitSizeMB)
        {
            return new LannezoSplitStream(client, FtpFilename, FtpFilename, (long)SplitSizeMB * 1024 * 1024);
        }

        /// <summary>
        /// Passes this wrapper rather than the raw client.
        /// </summary>
        public LannezoUnSplitStream GetDownloadUnSplitStream(string FtpDir, string FtpFilename)
        {
            return new LannezoUnSplitStream(this, FtpDir, FtpFilename);
        }

        // realtime zip and upload
        volatile RealTimeZip zip;
        /// <summary>
        /// Written by Abort and read by the upload loop after each buffer; volatile so the loop
        /// sees the write.
        /// </summary>
        volatile bool abortUploadAndZipFileAsync = false;
        void AbortUploadAndZipFileAsync()
        {
            abortUploadAndZipFileAsync = true;
        }
        /// <summary>
        /// Throws FileNotFoundException before touching the server. It returns false when aborted,
        /// and then Commit is never called on the split stream.
        /// </summary>
        public async Task<bool> UploadAndZipFileAsync(string FtpFilename, string Filename, string ZipPassword, int MaxZipSplitSizeMb)
        {
            if (!File.Exists(Filename)) throw new FileNotFoundException(null, Filename);
            abortUploadAndZipFileAsync = false;
            AbortActualFunktion = new AbortDelegate(AbortUploadAndZipFileAsync);
            byte[] buffer = new byte[262144];
            using (LannezoSplitStream stream = new LannezoSplitStream(client, FtpFilename, FtpFilename, MaxZipSplitSizeMb * 1024L * 1024L))
            using (ZipOutputStream s = new ZipOutputStream(stream))
            {
                // Keeps the zip stream from closing the split stream, because Commit is called on
                // it after the zip is closed.
                s.IsStreamOwner = false;
                // Zip64 is forced on so large entries can be written even though no size is set on
                // the entry.
                s.UseZip64 = UseZip64.On;
                ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(Filename));
                entry.DateTime = System.DateTime.Now;
                // With a password, the entry is AES-256 encrypted; a null or empty password leaves
                // it unencrypted.
                if (!string.IsNullOrEmpty(ZipPassword))
                {
                    s.Password = ZipPassword;
                    entry.AESKeySize = 256;
                }
                s.PutNextEntry(entry);
                using (FileStream fs = new FileStream(Filename, FileMode.Open))
                {
                    // An empty file reports 100 instead of dividing by zero. For example, 524288
                    // of 1048576 bytes done reports 50.
                    long total = fs.Length, done = 0;
                    int sourceBytes;
                    do
                    {
                        // The final read returns 0, writes nothing and still reports progress. An
                        // abort ends the loop only after the current buffer.
                        sourceBytes = await fs.ReadAsync(buffer, 0, buffer.Length);
                        await s.WriteAsync(buffer, 0, sourceBytes);
                        done += sourceBytes;
                        if (Progress != null)
                            Progress(this, new FtpProgressEventArgs(total > 0 ? (int)(done * 100 / total) : 100));
                    } while (sourceBytes > 0 && !abortUploadAndZipFileAsync);
                }
                // Finish writes the zip's closing records, and Close flushes them into the split
                // stream before any Commit.
                s.Finish();
                s.Close();
                if (!abortUploadAndZipFileAsync) stream.Commit();
            }
            return !abortUploadAndZipFileAsync;
        }

        void AbortDownloadFile()
        {
            // Cancels whatever the client is currently doing; installed as the abort action during
            // downloads.
            client.Cancel();
        }

        /// <summary>
        /// A remote name ending in .001, .0001 or .00001 marks the first of a series of parts. All
        /// parts sharing its base name are downloaded in number order, each to the local base name
        /// plus that part's own ending. Each local path is appended to Files when Files is given.
        /// Any other name is downloaded as a single file to Filename.
        /// </summary>
        public void DownloadFile(List<string> Files, string FtpFilename, string Filename)
        {
            AbortActualFunktion = new AbortDelegate(AbortDownloadFile);
            if (FtpFilename.EndsWith(".001") || FtpFilename.EndsWith(".0001") || FtpFilename.EndsWith(".00001"))
            {
                string newFilename = Filename;
                // Strips the numeric ending from the local name only if it has one, so
                // backup.zip.001 becomes backup.zip.
                if (Filename.EndsWith(".001"))
                {
                    newFilename = newFilename.Substring(0, newFilename.Length - 4);
                }
                else if (Filename.EndsWith(".0001"))
                {
                    newFilename = newFilename.Substring(0, newFilename.Length - 5);
                }
                else if (Filename.EndsWith(".00001"))
                {
                    newFilename = newFilename.Substring(0, newFilename.Length - 6);
                }
                totalLength = 0;
                totalDone = 0;
                string dir = Path.GetDirectoryName(FtpFilename);
                // For "dir/x.zip.001" the pattern is "x.zip.*", matching every part of that
                // series.
                SearchCondition SearchCondition = SearchCondition.Create(Path.GetFileNameWithoutExtension(FtpFilename) + ".*");
                FileInfoCollection allFiles = client.ListDirectory(dir, SearchCondition);
                SortedDictionary<int, FileInfoBase> splitFiles = new SortedDictionary<int, FileInfoBase>();
                int maxIndex = 0;
                foreach (FileInfoBase i in allFiles)
                {
                    if (i.IsFile)
                    {
                        int index = 0;
                        // Only numeric extensions count, and parsing drops leading zeros, so
                        // ".0003" is index 3. Two names with the same number make Add throw.
                        if (int.TryParse(Path.GetExtension(i.Name).TrimStart('.'), out index))
                        {
                            if (index > maxIndex) maxIndex = index;
                            splitFiles.Add(index, i);
                            totalLength += i.Length;
                        }
                    }
                }
                // Parts must be numbered 1 to N without gaps. With parts 1, 2 and 4, maxIndex 4
                // differs from count 3, and nothing is downloaded.
                if (maxIndex != splitFiles.Count) throw new Exception("File(s) missing");
                client.Progress += client_Progress;
                try
                {
                    foreach (FileInfoBase i in splitFiles.Values)
                    {
                        if (Files != null) Files.Add(newFilename + Path.GetExtension(i.FullName));
                        client.DownloadFile(i.FullName, newFilename + Path.GetExtension(i.FullName));
                        // Adds the finished part's listed size so the next part's progress starts
                        // from the right base.
                        totalDone += i.Length;
                    }
                }
                finally
                {
                    // Removed in finally so a later download does not subscribe the handler a
                    // second time.
                    client.Progress -= client_Progress;
                }
            }
            else
            {
                if (Files != null) Files.Add(Filename);
                // A totalLength of 0 makes client_Progress pass the client's own percentage
                // straight through.
                totalLength = 0;
                client.Progress += client_Progress;
                try
                {
                    client.DownloadFile(FtpFilename, Filename);
                }
                finally
                {
                    client.Progress -= client_Progress;
                }
            }
        }

        /// <summary>
        /// For split parts the total is used. For example, with 300 bytes in all, 100 already done
        /// and 50 of the current part transferred, it reports (100+50)*100/300 = 50.
        /// </summary>
        private void client_Progress(object sender, FileSystemProgressEventArgs e)
        {
            if (Progress != null)
            {
                if (totalLength == 0)
                {
                    Progress(this, new FtpProgressEventArgs((int)e.Percentage));
                }
                else
                {
                    Progress(this, new FtpProgressEventArgs((int)((totalDone + e.BytesTransferred) * 100 / totalLength)));
                }
            }
        }

        /// <summary>
        /// A path naming a directory is deleted with its contents; anything else is deleted as a
        /// file.
        /// </summary>
        public async Task DeleteAsync(string file)
        {
            if(await client.DirectoryExistsAsync(file))
            {
                await client.DeleteDirectoryAsync(file, true);
            }
            else
            {
                await client.DeleteFileAsync(file);
            }
        }

        /// <summary>
        /// Deletes .mekmdb files, in the order of a name-and-date sort and never lastBackupFile,
        /// until the size is at or below maxsize. At least one .mekmdb file is always kept, and the
        /// result is the number of bytes deleted.
        /// </summary>
        public async Task<long> DeleteToContentSizeAsync(string lastBackupFile, long maxsize, bool countMekmdbOnly)
        {
            long deletedSize = 0;
            SearchCondition search = SearchCondition.Create("*.mekmdb");
            if (countMekmdbOnly)
            {
                search = SearchCondition.Create("*.mekmdb");
            }
            // When countMekmdbOnly is false the size counts every file, but only .mekmdb files are
            // ever deleted.
            long totalSize = await client.GetDirectorySizeAsync("", true, countMekmdbOnly ? search : null);
            if (totalSize > maxsize)
            {
                var files = await client.ListDirectoryAsync(search);
                int fileCount = 0;
                foreach (var file in files)
                {
                    if (file.IsFile)
                    {
                        fileCount++;
                    }
                }
                // With one or no .mekmdb files nothing is deleted, even above the limit.
                if (fileCount <= 1) return 0;
                files.Sort(new FileInfoComparer(FileInfoComparisonMethod.NameAndDate));
                foreach (var file in files)
                {
                    if (file.IsFile && file.Name != lastBackupFile)
                    {
                        fileCount = fileCount - 1;
                        deletedSize += file.Length;
                        await client.DeleteFileAsync(file);
                    }

                    // Checked after every listed entry. For example, a total of 10 GB, a limit of
                    // 6 GB and files of 3 GB each: two deletions leave 4 GB and stop the loop.
                    if (totalSize - deletedSize <= maxsize || fileCount <= 1) break;
                }
            }
            return deletedSize;
        }
        /// <summary>
        /// Lists the given path on the connected client.
        /// </summary>
        public async Task<FileInfoCollection> List(string path)
        {
            return await client.ListDirectoryAsync(path);
        }
        #endregion Ftp
    }
}

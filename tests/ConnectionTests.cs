/*
 * Runs the FTP connection against a server that Service starts for each test, and checks the
 * outcome by reading the served files straight from the server's local folder through server[...]
 * and server.Names. The tests cover connecting in sync and async forms, zipped and split uploads
 * with commit, rollback and abort, downloads of numbered part sets, reading a split set as one
 * seekable stream, deleting, trimming backups to a size and listing. Read and Concat compare bytes
 * across several parts.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RENVATIX.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// GetUploadSplitStream takes part sizes in MB while the LannezoSplitStream constructor
        /// takes bytes, so the tests give 1 MB parts as 1 and as MB.
        /// </summary>
        const int MB = 1024 * 1024;

        /// <summary>
        /// Asserts that a single Read call fills all count bytes, so reads spanning part boundaries
        /// must not come back short.
        /// </summary>
        static byte[] Read(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            Assert.Equal(count, stream.Read(buffer, 0, count));
            return buffer;
        }

        static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        [Fact]
        public async Task ConnectsAndDisconnectsInEveryForm()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Fen().GetFtpConnection())
            {
                connection.Connect();
                // Connecting while already connected throws with this message instead of
                // reconnecting.
                Assert.Equal("already connected", Assert.Throws<Exception>(() => connection.Connect(CancellationToken.None)).Message);
                connection.Disconnect();
                connection.Connect(CancellationToken.None);
                connection.Disconnect();
                await connection.ConnectAsync(CancellationToken.None);
                Assert.Empty(await connection.List(""));
                await connection.DisconnectAsync();
                // DisconnectAsync leaves Client null, and so does Dispose on a connected
                // connection below.
                Assert.Null(connection.Client);
                connection.Connect();
                connection.Dispose();
                Assert.Null(connection.Client);
            }
        }

        [Fact]
        public async Task UploadAndZipFileAsyncLeavesCommittedPartsOfTheZip()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Connect())
            {
                // Put returns the bytes it stored; 2 MB and 100 bytes zipped into 1 MB parts are
                // expected to fill three parts, .001 to .003.
                byte[] data = server.Put("data.bin", 2 * MB + 100);
                List<int> progress = new List<int>();
                connection.Progress += (s, e) => progress.Add(e.Percentage);
                Assert.True(await connection.UploadAndZipFileAsync("b.zip", server["data.bin"], "secret", 1));
                Assert.Equal(100, progress.Last());
                // After success no part keeps .partial in its name.
                Assert.Equal(new[] { "b.zip.001", "b.zip.002", "b.zip.003" }, server.Names("b.zip"));
                // Joining the parts in name order gives back one whole zip that opens with the
                // password; the 256 key size shows its entry is AES-256 encrypted.
                using (ZipFile zip = new ZipFile(new MemoryStream(Concat(server.Names("b.zip").Select(n => File.ReadAllBytes(server["b.zip/" + n])).ToArray()))) { Password = "secret" })
                using (Stream entry = zip.GetInputStream(zip.GetEntry("data.bin")))
                using (MemoryStream unzipped = new MemoryStream())
                {
                    Assert.Equal(256, zip[0].AESKeySize);
                    entry.CopyTo(unzipped);
                    Assert.Equal(data, unzipped.ToArray());
                }
            }
        }

        [Fact]
        public async Task AbortStopsUploadAndZipFileAsync()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Connect())
            {
                server.Put("data.bin", MB);
                connection.Progress += (s, e) => connection.Abort();
                // Aborting from the first progress event makes the upload return false rather than
                // throw, and what remains on the server is one unnumbered a.zip.partial.
                Assert.False(await connection.UploadAndZipFileAsync("a.zip", server["data.bin"], null, 1));
                Assert.Equal(new[] { "a.zip.partial" }, server.Names("a.zip"));
            }
        }

        [Fact]
        public void SplitUploadStreamCommitsAndRollsBack()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Connect())
            {
                byte[] data = Service.Random(MB + MB / 2);
                using (LannezoSplitStream stream = connection.GetUploadSplitStream("s", 1))
                {
                    stream.Write(data, 0, data.Length);
                    // While writing, parts are named with .partial before the number, inside a
                    // directory named after the stream; 1.5 MB in 1 MB parts makes two.
                    Assert.Equal(new[] { "s/s.partial.001", "s/s.partial.002" }, stream.Files);
                    stream.Commit();
                }
                // Commit renames every part without .partial, and the parts joined give back the
                // data.
                Assert.Equal(new[] { "s.001", "s.002" }, server.Names("s"));
                Assert.Equal(data, Concat(File.ReadAllBytes(server["s/s.001"]), File.ReadAllBytes(server["s/s.002"])));
                using (LannezoSplitStream stream = connection.GetUploadSplitStream("r", 1))
                {
                    stream.Write(data, 0, 10);
                    stream.Rollback();
                }
                // Rolling back removes the written part and the directory made for it.
                Assert.False(Directory.Exists(server["r"]));
                // With an empty directory the parts go straight into the server root, and after
                // Rollback no t.* file is left there.
                using (LannezoSplitStream stream = new LannezoSplitStream(connection.Client, "", "t", MB))
                {
                    stream.Write(data, 0, data.Length);
                    stream.Rollback();
                }
                Assert.Empty(Directory.GetFiles(server.Dir, "t.*"));
                // Parts of 2 GB and more: a write that crosses into a new part.
                using (LannezoSplitStream stream = connection.GetUploadSplitStream("big", 2048))
                {
                    // 1366 writes of 1.5 MB come to 2049 MB; 2048 MB is 2^31 bytes, past
                    // int.MaxValue, and the last write crosses into part 002, leaving 1 MB there.
                    for (int i = 0; i < 1366; i++) stream.Write(data, 0, data.Length);
                    stream.Commit();
                }
                Assert.Equal(MB, new FileInfo(server["big/big.002"]).Length);
            }
        }

        [Fact]
        public void SplitUploadStreamKeepsOnePartUnnumberedAndTakesNoOffset()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Connect())
            {
                using (LannezoSplitStream stream = connection.GetUploadSplitStream("one", 1))
                {
                    stream.Write(new byte[MB], 0, MB);
                    // A nonzero offset is refused with ArgumentOutOfRangeException and writes
                    // nothing, as the 1 MB length checked below shows.
                    Assert.Throws<ArgumentOutOfRangeException>(() => stream.Write(new byte[10], 1, 5));
                    stream.Commit();
                }
                // Exactly 1 MB in 1 MB parts opens no second part, so the single part keeps the
                // bare name with no number.
                Assert.Equal(new[] { "one" }, server.Names("one"));
                Assert.Equal(MB, new FileInfo(server["one/one"]).Length);
            }
        }

        [Fact]
        public void DownloadFileFetchesEveryPartInOrder()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Connect())
            {
                // The .txt file shares the prefix but has no part number, so it is not part of the
                // set.
                byte[][] parts = { server.Put("d/x.zip.001", 300000), server.Put("d/x.zip.002", 300000), server.Put("d/x.zip.003", 1000) };
                server.Put("d/x.zip.txt", 10);
                string local = Directory.CreateDirectory(server["local"]).FullName;
                List<string> files = new List<string>();
                List<int> progress = new List<int>();
                connection.Progress += (s, e) => progress.Add(e.Percentage);
                // Starting from part .001, every following part is downloaded beside the given
                // local path and each local path is added to files in order.
                connection.DownloadFile(files, "d/x.zip.001", local + "/x.zip.001");
                Assert.Equal(new[] { ".001", ".002", ".003" }.Select(e => local + "/x.zip" + e), files);
                Assert.Equal(Concat(parts), Concat(files.Select(File.ReadAllBytes).ToArray()));
                // Progress counts across all parts, so it only rises and ends at 100.
                Assert.Equal(progress.OrderBy(p => p), progress);
                Assert.Equal(100, progress.Last());
                byte[] plain = server.Put("plain.bin", 5000);
                // A name without a part number downloads as one plain file.
                connection.DownloadFile(files, "plain.bin", local + "/plain.bin");
                Assert.Equal(plain, File.ReadAllBytes(local + "/plain.bin"));
            }
        }

        [Fact]
        public void DownloadFileFailsOnAGapAndOnAbort()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Connect())
            {
                server.Put("g/y.001", 10);
                server.Put("g/y.003", 10);
                // With .002 missing between .001 and .003 the download throws this message; files
                // may be null here.
                Assert.Equal("File(s) missing", Assert.Throws<Exception>(() => connection.DownloadFile(null, "g/y.001", server["y.001"])).Message);
                server.Put("big.bin", 4 * MB);
                connection.Progress += (s, e) => connection.Abort();
                // Aborting a download throws OperationCanceledException, whereas an aborted zip
                // upload returns false.
                Assert.Throws<OperationCanceledException>(() => connection.DownloadFile(null, "big.bin", server["copy.bin"]));
            }
        }

        [Fact]
        public void RemoteSplitSetReadsAndSeeksAsOneStream()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Connect())
            {
                byte[] data = Concat(server.Put("u/u.bin.001", 100000), server.Put("u/u.bin.002", 50000), server.Put("u/u.bin.003", 70000));
                // Opened with the directory and the first part's name, the three parts read as one
                // 220000-byte stream.
                using (LannezoUnSplitStream stream = connection.GetDownloadUnSplitStream("u", "u.bin.001"))
                {
                    Assert.Equal(data.Length, stream.Length);
                    Assert.Equal(data, Read(stream, data.Length));
                    // Across two boundaries, at a boundary, inside the last part, and back to the start.
                    foreach (int[] seek in new[] { new[] { 99990, 60020 }, new[] { 100000, 10 }, new[] { 160005, 10 }, new[] { 0, 10 } })
                    {
                        // At 99990, 60020 bytes take the last 10 of part 1, all 50000 of part 2
                        // and 10010 of part 3; 100000 is part 2's first byte and 160005 lies 10005
                        // bytes into part 3.
                        stream.Position = seek[0];
                        Assert.Equal(data.Skip(seek[0]).Take(seek[1]).ToArray(), Read(stream, seek[1]));
                    }
                    stream.Seek(-10, SeekOrigin.End);
                    Assert.Equal(data.Skip(data.Length - 10).ToArray(), Read(stream, 10));
                }
            }
        }

        [Fact]
        public void LocalSplitSetReadsAsOneStreamAndNeedsEveryPart()
        {
            using (Service server = Service.Ftp())
            {
                byte[] data = Concat(server.Put("l.bin.001", 1000), server.Put("l.bin.002", 1000), server.Put("l.bin.003", 10));
                // A local path to the first part reads the local parts the same way.
                using (LannezoUnSplitStream stream = new LannezoUnSplitStream(server["l.bin.001"]))
                {
                    Assert.Equal(data, Read(stream, data.Length));
                }
                server.Put("m.bin.001", 10);
                server.Put("m.bin.002", 10);
                server.Put("m.bin.004", 10);
                // The gap at .003 makes the constructor itself throw, before any read.
                Assert.Equal("File(s) missing", Assert.Throws<Exception>(() => new LannezoUnSplitStream(server["m.bin.001"])).Message);
            }
        }

        [Fact]
        public async Task DeleteAsyncRemovesFilesAndDirectories()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Connect())
            {
                server.Put("del.txt", 10);
                server.Put("deldir/sub/a.txt", 10);
                server.Put("keep.txt", 10);
                await connection.DeleteAsync("del.txt");
                // A directory is removed with its subdirectory and the file inside.
                await connection.DeleteAsync("deldir");
                Assert.Equal(new[] { "keep.txt" }, server.Names(""));
            }
        }

        [Fact]
        public async Task DeleteToContentSizeAsyncDeletesBackupsInOrderButKeepsTheLastAndOne()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Connect())
            {
                foreach (string name in new[] { "a.mekmdb", "b.mekmdb", "c.mekmdb" }) server.Put(name, 100);
                server.Put("sub/other.txt", 500);
                // With a limit of 700 only a.mekmdb, first in order, goes, and the call returns
                // the 100 bytes deleted; sub is kept.
                Assert.Equal(100, await connection.DeleteToContentSizeAsync("c.mekmdb", 700, false));
                Assert.Equal(new[] { "b.mekmdb", "c.mekmdb", "sub" }, server.Names(""));
                // Even with a limit of 0 the named b.mekmdb stays while c.mekmdb goes.
                Assert.Equal(100, await connection.DeleteToContentSizeAsync("b.mekmdb", 0, true));
                Assert.Equal(new[] { "b.mekmdb", "sub" }, server.Names(""));
                server.Put("a.mekmdb", 100);
                server.Put("c.mekmdb", 100);
                // A name that matches no backup still leaves one: a and b go, 200 bytes, and c
                // stays.
                Assert.Equal(200, await connection.DeleteToContentSizeAsync("none", 0, true));
                Assert.Equal(new[] { "c.mekmdb", "sub" }, server.Names(""));
            }
        }

        [Fact]
        public async Task ListReturnsTheDirectorysEntries()
        {
            using (Service server = Service.Ftp())
            using (MelveFenConnection connection = server.Connect())
            {
                server.Put("l/one.txt", 7);
                server.Put("l/sub/two.txt", 1);
                // Sorted here because the order of the listing is not part of what is checked.
                var entries = (await connection.List("l")).OrderBy(e => e.Name).ToList();
                Assert.Equal(new[] { "one.txt", "sub" }, entries.Select(e => e.Name));
                // A subdirectory lists with IsFile false; Length is the file's size, 7 bytes.
                Assert.Equal(new[] { true, false }, entries.Select(e => e.IsFile));
                Assert.Equal(7, entries[0].Length);
            }
        }
    }
}

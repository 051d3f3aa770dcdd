/*
 * Presents numbered part files, stored locally or on an FTP server, as one read-only seekable
 * stream, and uploads written data to an FTP server as a series of size-limited parts. The reading
 * class builds its ordered part list and sizes once, in its constructor. After that it keeps one
 * part open at a time and maps its overall position to a part index and an offset inside that
 * part. The writing class uploads under a ".partial" name and moves to a new numbered part
 * whenever a write would pass the split size. Afterwards, Commit renames the uploaded parts to
 * their final names, or Rollback deletes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ComponentPro.IO;
using ComponentPro.Net;

namespace RENVATIX
{
  /// <summary>
  /// Reads local files when ftp is null and FTP files otherwise. Files and Sizes are parallel lists
  /// in part order, and their sizes add up to totalLength.
  /// </summary>
  public class LannezoUnSplitStream : System.IO.Stream
  {
    ComponentPro.Net.Ftp ftp;
    /// <summary>
    /// Index in Files of the part that downloadStream currently reads. Only getDownloadStream sets
    /// it.
    /// </summary>
    int nr;
    List<string> Files = new List<string>();
    List<long> Sizes = new List<long>();
    System.IO.Stream downloadStream;
    long totalLength;
    /// <summary>
    /// Position across all parts, not within the current part.
    /// </summary>
    long downloadStreamPosition;
    public LannezoUnSplitStream(string LocalFileName)
    {
      ftp = null;
      if(!File.Exists(LocalFileName))
      {
        throw new FileNotFoundException(LocalFileName);
      }
      // Only a first part with one of these suffixes starts a multi-part read. Any other name is
      // read as a single file.
      if (LocalFileName.EndsWith(".001") || LocalFileName.EndsWith(".0001") || LocalFileName.EndsWith(".00001"))
      {
        // The pattern takes every extension of the base name. Extensions that are not whole
        // numbers are skipped below.
        string[] AllFileNames = Directory.GetFiles(Path.GetDirectoryName(LocalFileName), Path.GetFileNameWithoutExtension(LocalFileName) + ".*", SearchOption.TopDirectoryOnly);
        SortedDictionary<int, FileInfo> FLFiles = new SortedDictionary<int, FileInfo>();
        int amountOfParts = 0;
        foreach (string AFileName in AllFileNames)
        {
          int PartNr = 0;
          if(int.TryParse(Path.GetExtension(AFileName).TrimStart(new char[] { '.' }), out PartNr))
          {
            if(PartNr>amountOfParts)
            {
              amountOfParts = PartNr;
            }
            // Add throws if two extensions parse to the same number, for example ".01" and ".001".
            FLFiles.Add(PartNr, new FileInfo(AFileName));
          }
        }
        // The part count must equal the highest part number. For example, parts 1, 2 and 4 give a
        // highest number of 4 but only three entries, so this throws.
        if(amountOfParts!=FLFiles.Count)
        {
          throw new Exception("File(s) missing");
        }
        // SortedDictionary enumerates keys in ascending order, so Files and Sizes end up in part
        // order.
        foreach (FileInfo FLFile in FLFiles.Values)
        {
          Files.Add(FLFile.FullName);
          Sizes.Add(FLFile.Length);
          totalLength += FLFile.Length;
        }
      }
      else
      {
        Files.Add(LocalFileName);
        totalLength = new FileInfo(LocalFileName).Length;
        Sizes.Add(totalLength);
      }
      downloadStreamPosition = 0;
      downloadStream = getDownloadStream(0);
    }

    /// <summary>
    /// Uses the same part-discovery rules as the local constructor, but lists the FTP directory
    /// instead of the file system.
    /// </summary>
    public LannezoUnSplitStream(MelveFenConnection ftpConnection, string FtpDir,string FtpFileName)
    {
      ftp = ftpConnection.Client;
      if(FtpFileName.EndsWith(".001") || FtpFileName.EndsWith(".0001") || FtpFileName.EndsWith(".00001"))
      {
        SearchCondition search = SearchCondition.Create(new string[] { Path.GetFileNameWithoutExtension(FtpFileName) + ".*" });
        FileInfoCollection AllFileNames = ftp.ListDirectory(FtpDir, search);

        SortedDictionary<int, FileInfoBase> FLFiles = new SortedDictionary<int, FileInfoBase>();
        int amountOfParts = 0;
        foreach (FileInfoBase AFile in AllFileNames)
        {
          // Directory entries are ignored, even when their names match the pattern.
          if (AFile.IsFile)
          {
            int PartNr = 0;
            if (int.TryParse(Path.GetExtension(AFile.Name).TrimStart(new char[] { '.' }), out PartNr))
            {
              if (PartNr > amountOfParts)
              {
                amountOfParts = PartNr;
              }
              FLFiles.Add(PartNr, AFile);
            }
          }
        }
        if (amountOfParts != FLFiles.Count)
        {
          throw new Exception("File(s) missing");
        }
        foreach (FileInfoBase FLFile in FLFiles.Values)
        {
          Files.Add(FLFile.FullName);
          Sizes.Add(FLFile.Length);
          totalLength +=  FLFile.Length;
        }
      }
      else
      {
        Files.Add(FtpFileName);
        totalLength = ftp.GetFileLength(FtpFileName);
        Sizes.Add(totalLength);
      }
      downloadStreamPosition = 0;
      downloadStream = getDownloadStream(0);
    }

    protected override void Dispose(bool disposing)
    {
      if (downloadStream != null)
      {
        downloadStream.Dispose();
        downloadStream = null;
      }
      if(Files!=null)
      {
        Files.Clear();
        Files = null;
      }
      base.Dispose(disposing);
    }


    /// <summary>
    /// Records which part is now open and opens it from disk or from the FTP client. The caller
    /// must close the previous stream first.
    /// </summary>
    private System.IO.Stream getDownloadStream(int nr)
    {
      this.nr = nr;
      if(ftp==null)
      {
        return File.OpenRead(Files[nr]);
      }
      else
      {
        return ftp.GetDownloadStream(Files[nr]);
      }
    }

    public override bool CanRead
    {
      get
      {
        return true;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return false;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return true;
      }
    }

    public override long Length
    {
      get { return totalLength; }
    }

    public override long Position
    {
      get
      {
        return downloadStreamPosition;
      }
      set
      {
        // Zero is handled on its own. It reopens the first part, or just rewinds it if it is
        // already open.
        if(value == 0)
        {
          if(nr!=0)
          {
            downloadStream.Close();
            downloadStream = getDownloadStream(0);
          }
          else
          {
            downloadStream.Position = 0;
          }
          downloadStreamPosition = 0;
        }
        else
        {
          long FilePosition = 0;
          // Walks the cumulative part sizes to find the part that contains value. Because the test
          // uses <=, a value on a boundary maps to the end of the earlier part. With sizes 100 and
          // 100, value 100 gives part 0 at offset 100, and value 150 gives part 1 at offset 50.
          for(int AFNr=0; AFNr<Sizes.Count;AFNr++)
          {
            if(value<=FilePosition+ Sizes[AFNr])
            {
              if(AFNr!=nr)
              {
                downloadStream.Close();
                downloadStream = getDownloadStream(AFNr);
              }
              downloadStream.Position = value - FilePosition;
              downloadStreamPosition = value;
              return;
            }
            else
            {
              FilePosition += Sizes[AFNr];
            }
          }
          // Reached only when value is beyond the sum of all part sizes.
          throw new EndOfStreamException();
        }
      }
    }

    public override void Flush()
    {
      downloadStream.Flush();
    }

    /// <summary>
    /// Keeps reading until count bytes are filled. When the current part returns 0 bytes, it moves
    /// on to the next part, so a single call can span several parts.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
      int result = 0;
      int sBufferAt = offset;
      int restCount = count;
      do
      {
        int rv = downloadStream.Read(buffer, sBufferAt,restCount);
        result += rv;
        downloadStreamPosition += rv;
        // The requested amount has been read. A count of 0 also returns here with 0.
        if (rv >= restCount)
        {
          return result;
        }
        else
        {
          restCount -= rv;
          sBufferAt += rv;
          // A 0-byte read from the current part means that part is exhausted. Moving on here lets
          // the next loop pass continue with the following part.
          if (restCount > 0 && rv == 0)
          {
            if (nr+1 < Files.Count)
            {
              downloadStream.Close();
              downloadStream = getDownloadStream(nr + 1);
            }
            else
            {
              // The last part is exhausted, so the call returns fewer bytes than requested. A
              // return of 0 means end of stream.
              return result;
            }
          }
        }
      } while (restCount > 0);
      return result;
    }

    /// <summary>
    /// Turns the offset into an absolute position and lets the Position setter pick the part and
    /// the offset inside it.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
      switch(origin)
      {
        case SeekOrigin.Current:
          Position = downloadStreamPosition + offset;
          break;
        case SeekOrigin.End:
          Position = totalLength + offset;
          break;
        case SeekOrigin.Begin:
        default:
          Position = offset;
          break;
      }
      return this.Position;
    }

    public override void SetLength(long value)
    {
      throw new NotImplementedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      throw new NotImplementedException();
    }
  }

  /// <summary>
  /// Only sequential writes are supported. A split size of 0 or less writes everything to a single
  /// file.
  /// </summary>
  public class LannezoSplitStream : System.IO.Stream
  {
    long splitSize;
    public List<String> Files = new List<String>();
    System.IO.Stream uploadStream;
    long uploadStreamPosition;
    ComponentPro.Net.Ftp ftp;
    string ftpDir;
    string ftpFileName;
    /// <summary>
    /// Number of the current part, starting at 1. It only advances when a write crosses splitSize.
    /// </summary>
    int nr = 1;

    public LannezoSplitStream(Ftp ftp, string SubDir,string FtpFileName, long SplitSize)
    {
      this.ftp = ftp;
      this.ftpFileName = FtpFileName+".partial";
      splitSize = SplitSize;
      // With no subdirectory, or with no splitting, files go to the current FTP directory and
      // nothing is created.
      if(string.IsNullOrWhiteSpace(SubDir)||splitSize==0)
      {
        ftpDir = "";
      }
      else
      {
        ftpDir = SubDir.TrimEnd(new char[] { '/' });
        ftp.CreateDirectory(SubDir);
        ftpDir += "/";
      }
      // The first part starts as "<name>.partial". It keeps that name unless a split happens.
      Files.Add(ftpDir+ftpFileName);
      uploadStream = ftp.GetUploadStream(Files[0]);
    }

    protected override void Dispose(bool disposing)
    {
      if (uploadStream != null)
      {
        uploadStream.Dispose();
        uploadStream = null;
      }
      if (Files != null)
      {
        Files.Clear();
        Files = null;
      }
      base.Dispose(disposing);
    }

    public void Rollback()
    {
      if (uploadStream != null)
      {
        uploadStream.Close();
      }
      // With no subdirectory every part written is deleted. Otherwise the whole directory is
      // removed recursively, along with anything else in it.
      if(string.IsNullOrEmpty(ftpDir))
      {
        foreach (string File in Files)
        {
          ftp.Delete(File);
        }
      }
      else
      {
        ftp.DeleteDirectory(ftpDir, true);
      }
      
    }

    /// <summary>
    /// Closes the current part, then removes ".partial" from every uploaded name, either at the end
    /// of the name or just before the part number. The test ignores case.
    /// </summary>
    public void Commit()
    {
      if (uploadStream != null)
      {
        uploadStream.Close();
      }
      foreach(string File in Files)
      {
        if(File.ToLower().EndsWith(".partial"))
        {
          ftp.Rename(File, File.Substring(0, File.Length - ".partial".Length));
        }
        else
        {
          // For example, "dir/file.partial.002" has Ext ".002" and BaseFile "dir/file.partial", so
          // it is renamed to "dir/file.002".
          string Ext = Path.GetExtension(File);
          string BaseFile = File.Substring(0, File.Length - Ext.Length);
          if(BaseFile.ToLower().EndsWith(".partial"))
          {
            ftp.Rename(File, BaseFile.Substring(0, BaseFile.Length - ".partial".Length)+Ext);
          }
        }
      }
    }

    public override bool CanRead
    {
      get
      {
        return false;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return true;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return false;
      }
    }

    public override long Length
    {
      get { throw new NotImplementedException(); }
    }

    public override long Position
    {
      get
      {
        throw new NotImplementedException();
      }
      set
      {
        throw new NotImplementedException();
      }
    }

    public override void Flush()
    {
      uploadStream.Flush();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      throw new NotImplementedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      throw new NotImplementedException();
    }

    public override void SetLength(long value)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Writes must start at buffer offset 0. The part-splitting loop below always starts reading
    /// the buffer at index 0.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
      if(offset !=0)
      {
        throw new ArgumentOutOfRangeException("offset is not allowed");
      }
      // This branch runs only when the write would overflow the current part, so its first chunk
      // always leaves bytes over. A write that exactly fills a part takes the else branch, and the
      // next write then switches parts after writing a 0-byte chunk.
      if (splitSize > 0 && uploadStreamPosition + count > splitSize)
      {
        int restCount = count;
        int sBufferAt = 0;
        while (restCount > 0)
        {
          // Fills the current part up to splitSize. For example, with splitSize 100, position 90
          // and count 30, this writes 10 bytes, opens part 2, then writes the remaining 20 bytes
          // there.
          int rv = (int)Math.Min(splitSize - uploadStreamPosition, restCount);
          uploadStream.Write(buffer, sBufferAt, rv);
          restCount -= rv;
          sBufferAt += rv;
          if (restCount > 0)
          {
            uploadStream.Flush();
            uploadStream.Close();
            // On the first split, the single ".partial" file gets the number ".001" so that every
            // part has a number.
            if (nr == 1)
            {
              string file = Files[0];
              Files[0] = ftpDir+ftpFileName + "." + nr.ToString("000");
              // Each FTP call here is tried up to three times, with a one-second pause between
              // tries. The third failure is passed to the caller.
              try
              {
                ftp.Rename(file, Files[0]);
              }
              catch{
                Thread.Sleep(1000);
                try
                {
                  ftp.Rename(file, Files[0]);
                }
                catch
                {
                  Thread.Sleep(1000);
                  ftp.Rename(file, Files[0]);
                }
              }
            }
            nr++;
            try
            {
              Files.Add(ftpDir+ftpFileName + "." + nr.ToString("000"));
            }
            catch
            {
              Thread.Sleep(1000);
              try
              {
                Files.Add(ftpDir + ftpFileName + "." + nr.ToString("000"));
              }
              catch
              {
                Thread.Sleep(1000);
                Files.Add(ftpDir + ftpFileName + "." + nr.ToString("000"));
              }
            }
            try
            {
              uploadStream = ftp.GetUploadStream(ftpDir+ftpFileName + "." + nr.ToString("000"));
            }
            catch
            {
              Thread.Sleep(1000);
              try
              {
                uploadStream = ftp.GetUploadStream(ftpDir + ftpFileName + "." + nr.ToString("000"));
              }
              catch
              {
                Thread.Sleep(1000);
                uploadStream = ftp.GetUploadStream(ftpDir + ftpFileName + "." + nr.ToString("000"));
              }
            }
            // The new part has just been opened and nothing has been written to it yet.
            uploadStreamPosition = 0;
          }
          else
          {
            // The last chunk went into a fresh part that started at 0, so its size is the new
            // position.
            uploadStreamPosition = rv;
          }
        }
      }
      else
      {
        uploadStream.Write(buffer, offset, count);
        uploadStreamPosition += count;
      }
    }
  }
}

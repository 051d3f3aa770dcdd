// Stand-in for the commercial FTP component's file system types (namespace ComponentPro.IO), which no
// registry here serves. Only the members that src/ calls, working over the listings that Ftp reads
// from the server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ComponentPro.IO
{
    /// <summary>Name wildcards with * and ?; a name matches when any pattern does.</summary>
    public class SearchCondition
    {
        readonly Regex regex;

        SearchCondition(string[] patterns)
        {
            regex = new Regex("^(" + string.Join("|", patterns.Select(p => Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", "."))) + ")$", RegexOptions.IgnoreCase);
        }

        public static SearchCondition Create(string pattern) { return new SearchCondition(new[] { pattern }); }
        public static SearchCondition Create(string[] patterns) { return new SearchCondition(patterns); }

        public bool Matches(string name) { return regex.IsMatch(name); }
    }

    public class FileInfoBase
    {
        public string Name { get; private set; }
        /// <summary>The remote path.</summary>
        public string FullName { get; private set; }
        public long Length { get; private set; }
        public bool IsFile { get; private set; }
        public DateTime LastWriteTime { get; private set; }

        public FileInfoBase(string name, string fullName, long length, bool isFile, DateTime lastWriteTime)
        {
            Name = name;
            FullName = fullName;
            Length = length;
            IsFile = isFile;
            LastWriteTime = lastWriteTime;
        }
    }

    public class FileInfoCollection : List<FileInfoBase> { }

    public enum FileInfoComparisonMethod { NameAndDate }

    /// <summary>Orders by name, then by last write time.</summary>
    public class FileInfoComparer : IComparer<FileInfoBase>
    {
        public FileInfoComparer(FileInfoComparisonMethod method) { }

        public int Compare(FileInfoBase x, FileInfoBase y)
        {
            int result = string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            return result != 0 ? result : x.LastWriteTime.CompareTo(y.LastWriteTime);
        }
    }

    public class FileSystemProgressEventArgs : EventArgs
    {
        public long BytesTransferred { get; private set; }
        public double Percentage { get; private set; }

        public FileSystemProgressEventArgs(long bytesTransferred, long totalBytes)
        {
            BytesTransferred = bytesTransferred;
            Percentage = totalBytes > 0 ? bytesTransferred * 100.0 / totalBytes : 100;
        }
    }
}

// Stand-in for RobotStudio's RAPID folder compare (RobotStudio.Services.Rapid.Compare.FolderCompare).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RobotStudio.Services.Rapid.Compare.FolderCompare.Structure;

namespace RobotStudio.Services.Rapid.Compare.FolderCompare
{
    /// <summary>
    /// Compares two folder trees file by file (matched by relative path). Text files compare equal
    /// when their filtered texts are equal, binary files (holding a NUL byte) when their bytes are.
    /// </summary>
    public class FolderComparer
    {
        // A RAPID comment: '!' to the end of the line, outside "..." (a "" escape reads as two strings).
        private static readonly Regex CommentPattern = new Regex("^((?:\"[^\"\\r\\n]*\"|[^\"!\\r\\n])*)![^\\r\\n]*", RegexOptions.Multiline);

        // A PERS declaration's value: after ':=' up to ';' (which may be on a later line).
        private static readonly Regex PersPattern = new Regex("^([ \\t]*(?:(?:LOCAL|TASK)[ \\t]+)?PERS\\b[^;\\r\\n]*?:=)(?:\"[^\"]*\"|[^\";])*;",
            RegexOptions.Multiline | RegexOptions.IgnoreCase);

        private static readonly Regex WhiteSpacePattern = new Regex("\\s+");

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public bool FilterComments { get; set; }
        public bool FilterPersistantVarible { get; set; }
        public bool FilterCaseSensitive { get; set; }
        public bool FilterWhiteSpace { get; set; }
        public bool FilterBackinfo { get; set; }

        public DiffFolderTree DiffFolderTreeLeft { get; private set; } = new DiffFolderTree();
        public DiffFolderTree DiffFolderTreeRight { get; private set; } = new DiffFolderTree();

        public void CompareComplete(string leftFolder, string rightFolder)
        {
            var left = ListFiles(leftFolder);
            var right = ListFiles(rightFolder);
            var statuses = new Dictionary<string, DiffStatus>();
            DiffFolderTreeLeft = new DiffFolderTree();
            DiffFolderTreeRight = new DiffFolderTree();

            foreach (var pair in left)
            {
                var status = !right.TryGetValue(pair.Key, out var other) ? DiffStatus.Added
                    : FilesEqual(pair.Value, other) ? DiffStatus.Same : DiffStatus.FilesDiffer;
                statuses[pair.Key] = status;
                DiffFolderTreeLeft.Files.Add(new DiffFile { FileInfo = pair.Value, DiffStatus = status });
            }
            foreach (var pair in right)
            {
                var status = statuses.TryGetValue(pair.Key, out var leftStatus) ? leftStatus : DiffStatus.Added;
                DiffFolderTreeRight.Files.Add(new DiffFile { FileInfo = pair.Value, DiffStatus = status });
            }
        }

        public bool AllFoldersAreSame()
        {
            return DiffFolderTreeLeft.Files.Concat(DiffFolderTreeRight.Files).All(f => f.DiffStatus == DiffStatus.Same);
        }

        /// <summary>The files under a folder by their path relative to it, BACKINFO left out when filtered.</summary>
        private SortedDictionary<string, FileInfo> ListFiles(string folder)
        {
            var root = new DirectoryInfo(folder);
            var prefixLength = root.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1;
            var backinfo = "BACKINFO" + Path.DirectorySeparatorChar;
            var files = new SortedDictionary<string, FileInfo>(StringComparer.Ordinal);
            foreach (var file in root.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                var relativePath = file.FullName.Substring(prefixLength);
                if (FilterBackinfo && relativePath.StartsWith(backinfo, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                files.Add(relativePath, file);
            }
            return files;
        }

        private bool FilesEqual(FileInfo left, FileInfo right)
        {
            var leftBytes = File.ReadAllBytes(left.FullName);
            var rightBytes = File.ReadAllBytes(right.FullName);
            if (leftBytes.SequenceEqual(rightBytes))
            {
                return true;
            }
            if (Array.IndexOf(leftBytes, (byte)0) >= 0 || Array.IndexOf(rightBytes, (byte)0) >= 0)
            {
                return false;
            }
            return Filter(Decode(leftBytes)) == Filter(Decode(rightBytes));
        }

        /// <summary>UTF-8 (or UTF-16) when the text starts with a byte order mark, else ISO 8859-1.</summary>
        private static string Decode(byte[] bytes)
        {
            using (var reader = new StreamReader(new MemoryStream(bytes), Latin1, true))
            {
                return reader.ReadToEnd();
            }
        }

        private string Filter(string text)
        {
            if (FilterComments)
            {
                text = CommentPattern.Replace(text, "$1");
            }
            if (FilterPersistantVarible)
            {
                text = PersPattern.Replace(text, "$1;");
            }
            if (FilterCaseSensitive)
            {
                text = text.ToUpperInvariant();
            }
            if (FilterWhiteSpace)
            {
                text = WhiteSpacePattern.Replace(text, "");
            }
            return text;
        }
    }
}

namespace RobotStudio.Services.Rapid.Compare.FolderCompare.Structure
{
    public enum DiffStatus
    {
        Same,
        Added,
        FilesDiffer
    }

    public class DiffFile
    {
        public FileInfo FileInfo { get; set; }
        public DiffStatus DiffStatus { get; set; }
    }

    public class DiffFolderTree
    {
        public List<DiffFile> Files { get; } = new List<DiffFile>();
    }
}

// Stand-in for RobotStudio's RAPID folder compare (RobotStudio.Services.Rapid.Compare.FolderCompare).
using System;
using System.Collections.Generic;
using System.IO;
using RobotStudio.Services.Rapid.Compare.FolderCompare.Structure;

namespace RobotStudio.Services.Rapid.Compare.FolderCompare
{
    public class FolderComparer
    {
        public bool FilterComments { get; set; }
        public bool FilterPersistantVarible { get; set; }
        public bool FilterCaseSensitive { get; set; }
        public bool FilterWhiteSpace { get; set; }
        public bool FilterBackinfo { get; set; }

        public DiffFolderTree DiffFolderTreeLeft { get; private set; }
        public DiffFolderTree DiffFolderTreeRight { get; private set; }

        public void CompareComplete(string leftFolder, string rightFolder) { throw new NotImplementedException(); }

        public bool AllFoldersAreSame() { throw new NotImplementedException(); }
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

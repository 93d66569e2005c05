/*
 * Compares two folders on disk and records each file-level difference as a row in a custom report.
 * The two sides are set by the indexed parameters CompareFolderRootPath1/2 and
 * CompareFolderName1/2. CreateBackupPath resolves each side to exactly one existing subfolder, and
 * FolderComparer, configured from the Ignore* flags, compares the two trees. CreateReport then
 * turns the diff trees into rows on a "Differences" tab. The number of rows becomes the job's
 * result text.
 */
using System;
using System.IO;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.Rapid.Compare.FolderCompare;
using RobotStudio.Services.Rapid.Compare.FolderCompare.Structure;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    /// <summary>
    /// Functions:
    /// - Compare 2 folders with each other
    /// 
    /// </summary>
    [ActionId("IRC5.CompareFolder")]
    public class CompareFolderAction : Irc5ActionBase
    {
        /// <summary>
        /// Side numbers appended to the parameter names, so One reads CompareFolderRootPath1 and
        /// CompareFolderName1.
        /// </summary>
        private enum IndexNr
        {
            One = 1,
            Two = 2
        }

        /// <summary>
        /// Column positions of the report row: difference type, file name, relative path.
        /// </summary>
        private enum ColumnNr
        {
            Zero = 0,
            One = 1,
            Two = 2,
        }

        /// <summary>
        /// The tab and column headings passed to AddCustomReportData for every report row.
        /// </summary>
        private string _tabNameDifferences = "Differences";
        
        private string _columnTypeOfDifference = "Type of difference";

        private string _columnFileName = "File name";

        private string _columnPath = "Relative path";

    public CompareFolderAction()
        {
        
        }
       

        /// <summary>
        /// Only the BackupName parameter is checked here. The CompareFolder* parameters used by
        /// Execute are not looked at until Execute runs.
        /// </summary>
        protected override JobResult OnVerify(
            IIrc5Connection connection, System.Threading.CancellationToken cancellationToken)
        {

            var templateFilter = new TemplateFilter(connection, this);
            var backupName = templateFilter.ReplaceStrings(ActionInfo.ActionParameters["BackupName"]);

            if (IsEmptyFileName(backupName))
            {
                return new JobResult(SuccessLevel.Failure, "Empty backup name");
            }

            return JobResult.Success;
        }


        /// <summary>
        /// Compare contents of two directories.
        /// </summary> 
        protected override JobResult OnExecute(
            IIrc5Connection connection, System.Threading.CancellationToken cancellationToken)
        {
            string backupPath1;
            string backupPath2;
            

            // Both sides are resolved before any comparison starts. An IOException from either
            // side, such as no match or several matches, ends the job as a failure carrying that
            // message.
            try
            {
                backupPath1 = CreateBackupPath(connection, (int)IndexNr.One);
                backupPath2 = CreateBackupPath(connection, (int)IndexNr.Two);
            }
            catch (IOException e)
            {
                   return new JobResult(SuccessLevel.Failure, e.Message);
            }

            // bool.Parse accepts only "true" or "false" in any letter case and throws on other or
            // missing values. These calls are outside both try blocks.
            var folderCompare = new FolderComparer
            {
                FilterComments = bool.Parse(ActionInfo.ActionParameters["IgnoreComments"]),
                FilterPersistantVarible = bool.Parse(ActionInfo.ActionParameters["IgnorePersVariables"]),
                FilterCaseSensitive = bool.Parse(ActionInfo.ActionParameters["IgnoreCase"]),
                FilterWhiteSpace = bool.Parse(ActionInfo.ActionParameters["IgnoreWhiteSpace"]),
                //Backup folders contains a installation date witch always differ. 
                FilterBackinfo = bool.Parse(ActionInfo.ActionParameters["IgnoreBackInfo"])
            };
            

            // Any exception from the comparison becomes a failure result instead of escaping the
            // action.
            try
            {
                folderCompare.CompareComplete(backupPath1,backupPath2);
            }
            catch (Exception e)
            {
                return new JobResult(SuccessLevel.Failure, e.Message);
            }
            
            // The row count doubles as the number of differing files, because CreateReport writes
            // exactly one row per reported file.
            var numberOfDifferences = CreateReport(folderCompare, connection);
            var jobResult = new JobResult {SuccessLevel = SuccessLevel.Success};
            if (numberOfDifferences == 0)
            {
                jobResult.Text = "Same";
            }
            else
            {
                jobResult.Text = numberOfDifferences + " files differ";
            }
            return jobResult;
            
        }

        
        /// <summary>
        /// The name parameter is used as a search pattern in the root's top level. A wildcard such
        /// as "Backup_*" is allowed, but it must match exactly one directory. The name actually
        /// found on disk is then combined with the root.
        /// </summary>
        private string CreateBackupPath(IIrc5Connection connection, int pathIndex)
        {
            var compareFolderPath = GetRootPath(connection, pathIndex);
            Logger.Info("CompareFolderRootPath{0} = {1}", pathIndex, compareFolderPath);

            var compareFolderName = GetBackupName(connection, pathIndex);
            // Directory.GetDirectories throws if the root does not exist. A
            // DirectoryNotFoundException is an IOException, so OnExecute reports it as a failure.
            var directories = Directory.GetDirectories(compareFolderPath, compareFolderName);

            // No match is reported with the same "Empty backup name" text that is used for an
            // empty name.
            if (directories.Length == 0)
            {
                throw new IOException("Empty backup name");
            }
            else if (directories.Length > 1)
            {
                throw new IOException("there is more than 1 file with name " + compareFolderName);
            }
            else
            {
                compareFolderName = Path.GetFileName(directories[0]);
            }
            if (IsEmptyFileName(compareFolderName))
            {
                throw new IOException("Empty backup name");
            }

            return Path.Combine(compareFolderPath, compareFolderName);
        }

       
        /// <summary>
        /// Used for creating a "Custom" excel report
        /// </summary>
        private int CreateReport(FolderComparer folderCompare, IIrc5Connection connection)
        {
            // The relative paths below are taken against the configured roots, not the resolved
            // backup folders. GetRelativePath also strips the backup folder segment.
            var folderNameLeft = GetRootPath(connection, 1);
            var folderNameRight = GetRootPath(connection, 2);

            var rowNumber = 0; //Excelline

            // When the comparer reports every folder the same, no rows are written and zero is
            // returned.
            if (folderCompare.AllFoldersAreSame())
            {
                return rowNumber;
            }

            // Added and changed files are read from the left tree. Only added files are read from
            // the right tree, so a changed file yields one row, not two.
            foreach (var file in folderCompare.DiffFolderTreeLeft.Files)
            {
                if (file.DiffStatus == DiffStatus.Added)
                {
                    AddCustomReportData(_tabNameDifferences, _columnTypeOfDifference, "File added to path 1", rowNumber, (int)ColumnNr.Zero);
                    AddCustomReportData(_tabNameDifferences, _columnFileName, file.FileInfo.Name, rowNumber, (int)ColumnNr.One);
                    var relativePath = GetRelativePath(folderNameLeft, file.FileInfo.DirectoryName,1);
                    AddCustomReportData(_tabNameDifferences, _columnPath, relativePath, rowNumber, (int)ColumnNr.Two);
                    rowNumber++;
                }
                else if (file.DiffStatus == DiffStatus.FilesDiffer)
                {
                    AddCustomReportData(_tabNameDifferences, _columnTypeOfDifference, "File differ", rowNumber, (int)ColumnNr.Zero);
                    AddCustomReportData(_tabNameDifferences, _columnFileName, file.FileInfo.Name, rowNumber, (int)ColumnNr.One);
                    var relativePath = GetRelativePath(folderNameLeft,file.FileInfo.DirectoryName,1);
                    AddCustomReportData(_tabNameDifferences, _columnPath, relativePath, rowNumber, (int)ColumnNr.Two);
                    rowNumber++;
                }
            }

            foreach (var file in folderCompare.DiffFolderTreeRight.Files)
            {
                if (file.DiffStatus == DiffStatus.Added)
                {
                    AddCustomReportData(_tabNameDifferences, _columnTypeOfDifference, "File added to path 2", rowNumber, (int)ColumnNr.Zero);
                    AddCustomReportData(_tabNameDifferences, _columnFileName, file.FileInfo.Name, rowNumber, (int)ColumnNr.One);
                    var relativePath = GetRelativePath(folderNameRight, file.FileInfo.DirectoryName,2);
                    AddCustomReportData(_tabNameDifferences, _columnPath, relativePath, rowNumber, (int)ColumnNr.Two);
                    rowNumber++;
                }
            }
         
            return rowNumber;
        }

        /// <summary>
        /// The file's directory is cut after the root, its separator and the next segment, which is
        /// the backup folder. For example, root "C:\Cmp" (length 6) and "C:\Cmp\B1\HOME\Sub" give a
        /// search for the separator from index 7. The separator is found at 9, so the result is
        /// "HOME\Sub". The pathIndex argument is not used.
        /// </summary>
        private string GetRelativePath(string pathToBackup, string completePathToFile, int pathIndex)
        {
            

            if (completePathToFile.Length > pathToBackup.Length + 1)
            {
                // For a file directly inside the backup folder no later separator exists. IndexOf
                // returns -1 and Substring(0) yields the whole directory path.
                var index = completePathToFile.IndexOf(Path.DirectorySeparatorChar, pathToBackup.Length + 1);
                

                if (completePathToFile.Length > index + 1)
                {
                    return completePathToFile.Substring(index + 1);
                }
            }
            // Paths no longer than the root plus one character are returned unchanged.
            return completePathToFile;
        }


        /// <summary>
        /// Each call builds a new TemplateFilter and re-expands the indexed parameter, so the
        /// result follows the current connection.
        /// </summary>
        private string GetRootPath(IIrc5Connection connection, int pathIndex)
        {
            var templateFilter = new TemplateFilter(connection, this);
            var templateRootPath = ActionInfo.ActionParameters["CompareFolderRootPath" + pathIndex];
            return templateFilter.ReplaceStrings(templateRootPath);
        }

        private string GetBackupName(IIrc5Connection connection,int pathIndex)
        {
            var templateFilter = new TemplateFilter(connection, this);
            var templateBackupName = ActionInfo.ActionParameters["CompareFolderName" + pathIndex];
            return templateFilter.ReplaceStrings(templateBackupName);
        }
    }
}

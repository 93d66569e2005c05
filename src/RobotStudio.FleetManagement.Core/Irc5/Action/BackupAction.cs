/*
 * Backs up an IRC5 controller to a folder built from the template-expanded root path and backup
 * name. The folder is on the controller itself when the root starts with "ctrl:", otherwise on the
 * local PC. Verify only checks that the expanded name is not empty. Execute repeats that check,
 * builds the target path, refuses an existing target unless Overwrite is true, creates the local
 * parent folder when needed, and hands the path to the connection's Backup call.
 */
using System;
using System.IO;
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    [ActionId("IRC5.Backup")]
    public class BackupAction : Irc5ActionBase
    {
        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            // Only the backup name is expanded and checked here; the root path is not looked at
            // until execution.
            var filter = new TemplateFilter(connection, this);

            // replace file name tempate items

            var backupName = filter.ReplaceStrings(ActionInfo.ActionParameters["BackupName"]);
            if (IsEmptyFileName(backupName))
            {
                return new JobResult(SuccessLevel.Failure, "Empty backup name");
            }

            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var filter = new TemplateFilter(connection, this);

            // replace file name tempate items

            var rootPath = filter.ReplaceStrings(ActionInfo.ActionParameters["BackupRootPath"]);
            Logger.Info("BackupRootPath = {0}",rootPath);
            var backupName = filter.ReplaceStrings(ActionInfo.ActionParameters["BackupName"]);
            if (IsEmptyFileName(backupName))
            {
                return new JobResult(SuccessLevel.Failure, "Empty backup name");
            }

            // Boolean.Parse accepts only "True" or "False" (any case, surrounding whitespace
            // allowed); anything else throws FormatException, which the base class turns into a
            // Failure result.
            var overwrite = Boolean.Parse(ActionInfo.ActionParameters["Overwrite"]);

            string backupPath;

            if (rootPath.StartsWith("ctrl:"))
            {
                // device

                backupPath = $"{rootPath.Replace('\\', '/').Trim('/')}/{backupName.Replace('\\', '/').Trim('/')}";
                // For a controller target, existence is checked through the connection rather than
                // the local file system.
                if (!overwrite && connection.DirectoryExists(backupPath))
                {
                    return new JobResult(SuccessLevel.Failure, "Target already exists");
                }

            }
            else
            {
                // local pc
                backupPath = System.IO.Path.Combine(rootPath, backupName);
                if (!overwrite && System.IO.Directory.Exists(backupPath))
                {
                    return new JobResult(SuccessLevel.Failure, "Target already exists");
                }

               
                // GetDirectoryName returns null when backupPath is a root such as "C:\", so such a
                // target is rejected before anything is created.
                var parent = Path.GetDirectoryName(backupPath);
                if (parent == null)
                {
                    return new JobResult(SuccessLevel.Failure, "Target folder doesn't exist");
                }

                // Only the parent is created here, leaving the backup folder itself to
                // connection.Backup; CreateDirectory does nothing if the parent already exists.
                Directory.CreateDirectory(parent);
            }

            connection.Backup(backupPath);

            return JobResult.Success;
        }
    }
}

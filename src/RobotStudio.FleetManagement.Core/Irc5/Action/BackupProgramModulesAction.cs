/*
 * Saves the RAPID program modules of a controller to disk. There is one folder per task, and each
 * module that is not a system module is written as a text file. Verify and Execute both resolve
 * the BackupName parameter through a TemplateFilter bound to the connection, and both fail when
 * the name is empty. Execute walks the RAPID tree in two levels: the tasks under "RAPID", then the
 * modules under each task. It reads each module's text over the connection before writing it.
 */
using System;
using System.IO;
using System.Text;
using RobotStudio.Services.RobApi;
using RobotStudio.FleetManagement.Core.Communication;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    /// <summary>
    /// Backup program modules in specified controller system.
    /// </summary>
    [ActionId("IRC5.BackupProgramModules")]
    public class BackupProgramModulesAction : Irc5ActionBase
    {
        public BackupProgramModulesAction()
        {
        }

        protected override JobResult OnVerify(
            IIrc5Connection connection, System.Threading.CancellationToken cancellationToken)
        {

            // Placeholders in the name are expanded against the connected controller before the
            // emptiness check, so a template that expands to nothing is still rejected.
            var templateFilter = new TemplateFilter(connection, this);
            var backupName = templateFilter.ReplaceStrings(ActionInfo.ActionParameters["BackupName"]);

            if (IsEmptyFileName(backupName))
            {
                return new JobResult(SuccessLevel.Failure, "Empty backup name");
            }

            return JobResult.Success;
        }

        protected override JobResult OnExecute(
            IIrc5Connection connection, System.Threading.CancellationToken cancellationToken)
        {
            var templateFilter = new TemplateFilter(connection, this);

            // The root path goes through the same template expansion and is logged. It is not
            // checked for emptiness, so an empty root places the backup relative to the process
            // working directory.
            var backupRootPath = templateFilter.ReplaceStrings(ActionInfo.ActionParameters["BackupRootPath"]);
            Logger.Info("BackupRootPath = {0}", backupRootPath);
            var backupName = templateFilter.ReplaceStrings(ActionInfo.ActionParameters["BackupName"]);


            if (IsEmptyFileName(backupName))
            {
                return new JobResult(SuccessLevel.Failure, "Empty backup name");
            }

            // For example, root "D:\Backups" and name "Cell1" give "D:\Backups\Cell1". Each task
            // then adds a subfolder and each module a "<name>.mod" file.
            var backupPath = Path.Combine(backupRootPath, backupName);
            // Only the literal "true", in any letter case, turns the filter on. Any other value,
            // including an empty one, backs up every task.
            var onlyNormalTasks = string.Equals(ActionInfo.ActionParameters["OnlyNormalTasks"], "true", StringComparison.OrdinalIgnoreCase);

            // CreateDirectory creates missing parents and does nothing if the folder exists. Files
            // from a previous backup with the same name stay and are overwritten only where a
            // module has the same name.
            Directory.CreateDirectory(backupPath);

            foreach (var task in connection.GetChildren(
                "RAPID"))
            {
                // With the filter on, tasks whose type string is not "RapidTaskNM" are skipped
                // before any folder is created for them.
                if (onlyNormalTasks && task.Type != "RapidTaskNM")
                {
                    continue;
                }

                var currentTaskBackup = Path.Combine(backupPath, task.Name);
                Directory.CreateDirectory(currentTaskBackup);

                foreach (var module in connection.GetChildren(
                    string.Format("RAPID/{0}", task.Name)))
                {
                    var moduleName = string.Format("RAPID/{0}/{1}", task.Name, module.Name);

                    // The check takes the full "RAPID/<task>/<module>" path built above, not the
                    // bare module name.
                    if (connection.IsSystemModule(moduleName))
                    {
                        continue;
                    }

                    var text = connection.GetRapidText(moduleName);
                    // File.WriteAllText replaces any existing file. The text is encoded as
                    // ISO-8859-1 (Latin-1).
                    File.WriteAllText(Path.Combine(currentTaskBackup, module.Name + ".mod"), text, Encoding.GetEncoding("iso-8859-1"));
                }
            }

            return JobResult.Success;
        }

    }
}

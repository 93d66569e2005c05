/*
 * Copies a single local file into a HOME directory on the controller, keeping its file name. The
 * target directory must start with HOME in any case and is rewritten to the (HOME$) prefix. A
 * trailing slash is dropped before directory and name are joined with '/'. Overwrite is inverted
 * into the third WriteFileItem argument, and a false return is reported as an existing target.
 * Verify always succeeds.
 */
using System;
using System.IO;
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    /// <summary>
    /// Writes single file to ctrl
    /// </summary>
    [ActionId("IRC5.WriteFile")]
    class WriteFileAction : Irc5ActionBase
    {
        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var filename = ActionInfo.ActionParameters["SourceFilePath"];
            var targetDir = ActionInfo.ActionParameters["TargetDirectory"];
            var overwrite = Boolean.Parse(ActionInfo.ActionParameters["Overwrite"]);
            var name = Path.GetFileName(filename);

            if (targetDir.StartsWith("HOME", StringComparison.OrdinalIgnoreCase))
            {
                // e.g. device source HOME/Diaglogs/DiagLog002.htm
                //      becomes    (HOME$)/Diaglogs/DiagLog002.htm   
                targetDir = "(HOME$)" + targetDir.Substring("HOME".Length);  
            }
            else return new JobResult(SuccessLevel.Failure, "Target Directory must start with HOME");
           
            // E.g. "home/Logs/" has become "(HOME$)/Logs/" and is trimmed here to "(HOME$)/Logs".
            if (targetDir.EndsWith("/"))
            {
                targetDir = targetDir.Substring(0, targetDir.Length - 1);
            }

            // File copy
            var success = connection.WriteFileItem(filename, $"{targetDir}/{name}", !overwrite);

            if (!success)
            {
                return new JobResult(SuccessLevel.Failure, "Target already exists");
            }
            return JobResult.Success;
        }
    }
}

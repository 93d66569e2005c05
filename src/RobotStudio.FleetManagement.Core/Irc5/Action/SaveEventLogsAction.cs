/*
 * Writes the controller's event logs for the chosen domains and message types to a local file
 * whose folder and name come from expanded templates. Verify only checks that the expanded file
 * name is not empty. Execute repeats that check, creates the folder, parses the two
 * comma-separated parameter lists as integers and passes them with the path to WriteEventLog.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;
using System.IO;
using RobotStudio.Services.RobApi;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    [ActionId("IRC5.SaveEventLogs")]
    class SaveEventLogsAction : Irc5ActionBase
    {
        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var filter = new TemplateFilter(connection, this);
            
            // replace file name tempate items
            var targetFile = filter.ReplaceStrings(ActionInfo.ActionParameters["DeviceFileName"]);
            if (IsEmptyFileName(targetFile))
            {
                return new JobResult(SuccessLevel.Failure, "Empty file name");
            }
            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var filter = new TemplateFilter(connection, this);
            
            // replace file name tempate items
            var targetDir = filter.ReplaceStrings(ActionInfo.ActionParameters["EventLogsRootPath"]);
            var targetFile = filter.ReplaceStrings(ActionInfo.ActionParameters["DeviceFileName"]);
            if (IsEmptyFileName(targetFile))
            {
                return new JobResult(SuccessLevel.Failure, "Empty file name");
            }

            Directory.CreateDirectory(targetDir);

            var filePath = Path.Combine(targetDir, targetFile);

            // Int32.Parse allows surrounding whitespace, so "0, 1" gives 0 and 1, while an empty
            // or non-numeric entry throws FormatException. These sequences are lazy, so parsing
            // happens when WriteEventLog enumerates them, and the base class still turns the
            // exception into a Failure.
            var domains = ActionInfo.ActionParameters["EventLogDomains"].Split(',').Select(s => Int32.Parse(s));
            var messageTypes = ActionInfo.ActionParameters["MessageTypes"].Split(',').Select(s => Int32.Parse(s));

            connection.WriteEventLog(filePath, domains, messageTypes);

            return JobResult.Success;
        }
    }
}

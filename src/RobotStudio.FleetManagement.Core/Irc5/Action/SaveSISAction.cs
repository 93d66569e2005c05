/*
 * Saves system information from a non-virtual controller into a local folder named by the expanded
 * DeviceFolderName under AssessmentRootPath. The folder receives the system info XML as
 * System.xml, the first mechanical unit's SIS data as a .dat file, and the mechanical info as
 * mechinfo.xml. Verify rejects controllers for which CheckVersion(5, 11) is false and empty folder
 * names; Execute repeats only the name check.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    [ActionId("IRC5.SaveSIS")]
    public class SaveSISAction : Irc5ActionBase
    {
        /// <summary>
        /// Makes the base class fail the job on virtual controllers before Verify runs.
        /// </summary>
        protected override bool SupportsVC => false;
        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            if (!connection.CheckVersion(5, 11))
            {
                return new JobResult(SuccessLevel.Failure, "Requires RobotWare 5.11");
            }

            var filter = new TemplateFilter(connection, this);

            // replace file name tempate items
         
            var targetDirFinal = filter.ReplaceStrings(ActionInfo.ActionParameters["DeviceFolderName"]);
            if (IsEmptyFileName(targetDirFinal))
            {
                return new JobResult(SuccessLevel.Failure, "Empty folder name");
            }

            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var filter = new TemplateFilter(connection, this);

            // replace file name tempate items
            var targetDir = filter.ReplaceStrings(ActionInfo.ActionParameters["AssessmentRootPath"]);
            var targetDirFinal = filter.ReplaceStrings(ActionInfo.ActionParameters["DeviceFolderName"]);
            if (IsEmptyFileName(targetDirFinal))
            {
                return new JobResult(SuccessLevel.Failure, "Empty folder name");
            }
         
            // Path.Combine returns DeviceFolderName alone if the expanded name is rooted, ignoring
            // the root path.
            var outputDir = Path.Combine(targetDir, targetDirFinal);

            Directory.CreateDirectory(outputDir);

            File.WriteAllText(Path.Combine(outputDir, "System.xml"), connection.GetSystemInfoXML());
            
            // Only the first mechanical unit is read; with none, no .dat file is written, but
            // System.xml and mechinfo.xml still are.
            var mechUnit = connection.GetMechUnits().FirstOrDefault();
            if (mechUnit != null)
            {
                // The data file is named after the expanded folder name, e.g. folder "Robot1" gets
                // "Robot1.dat" inside it.
                var sisFile = $"{targetDirFinal}.dat";
                var bytes = connection.GetSISData(mechUnit);
                File.WriteAllBytes(Path.Combine(outputDir, sisFile), bytes);
            }

            // UTF8Encoding(false) writes no byte-order mark, and disposing the writer closes the
            // file once Save has finished.
            using (var writer = new XmlTextWriter(Path.Combine(outputDir, "mechinfo.xml"), new UTF8Encoding(false)))
            {
                connection.GetMechInfo().Save(writer);
            }

            return JobResult.Success;
        }
    }
}

/*
 * Copies one file from an IRC5 controller to a local folder. The local name comes from the
 * TargetFile template, expanded by TemplateFilter and then filled with {filename} and .{extension}
 * from the source. Sources under HOME/ are copied as file items after their prefix is rewritten to
 * (HOME$). Sources under RAPID/ are modules whose text is fetched and written as ISO-8859-1, with
 * .sys or .mod depending on whether the controller reports a system module. Any other source
 * prefix fails, and Verify only checks that the expanded target name is not empty.
 */
using System;
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;
using System.IO;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using RobotStudio.Services.RobApi;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    [ActionId("IRC5.ReadFile")]
    class ReadFileAction : Irc5ActionBase
    {
        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var filter = new TemplateFilter(connection, this);

            // replace file name tempate items
            var targetFile = filter.ReplaceStrings(ActionInfo.ActionParameters["TargetFile"]);
            if(IsEmptyFileName(targetFile))
            {
                return new JobResult(SuccessLevel.Failure, "Empty file name");
            }

            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var filter = new TemplateFilter(connection, this);
            
            // replace file name tempate items
            var targetDir = filter.ReplaceStrings(ActionInfo.ActionParameters["TargetDirectory"]);
            var targetFile = filter.ReplaceStrings(ActionInfo.ActionParameters["TargetFile"]);
            if (IsEmptyFileName(targetFile))
            {
                return new JobResult(SuccessLevel.Failure, "Empty file name");
            }

            // The local folder is created before the source prefix is examined, so it exists even
            // when the prefix is rejected.
            Directory.CreateDirectory(targetDir);

            var sourceFileName = ActionInfo.ActionParameters["SourceFile"];
            // The prefix match ignores case, and the rewrite below keeps everything after the
            // first four characters as given.
            if (sourceFileName.StartsWith("HOME/", StringComparison.OrdinalIgnoreCase))
            {
                // A trailing slash is stripped so the name is taken from the last segment, e.g.
                // "HOME/Logs/" yields name "Logs".
                if (sourceFileName.EndsWith("/"))
                {
                    sourceFileName = sourceFileName.Substring(0, sourceFileName.Length - 1);
                }

                var name =Path.GetFileNameWithoutExtension(sourceFileName);
                var extension =Path.GetExtension(sourceFileName);
                
                // Dollar signs are doubled because Regex.Replace treats $ in a replacement as a
                // substitution marker. E.g. with source "HOME/DiagnoseLog/DiagLog002.htm" and
                // target "{filename}_copy.{extension}", the pattern consumes the dot and the
                // extension keeps its own, giving "DiagLog002_copy.htm".
                targetFile = Regex.Replace(targetFile, "\\{filename\\}", name.Replace("$", "$$"),RegexOptions.IgnoreCase);
                targetFile = Regex.Replace(targetFile, "\\.\\{extension\\}", extension.Replace("$", "$$"), RegexOptions.IgnoreCase);

                var deviceFileName = Path.Combine(targetDir, targetFile);

                // e.g. device source HOME/DiagnoseLog/DiagLog002.htm
                //      becomes    (HOME$)/DiagnoseLog/DiagLog002.htm
                sourceFileName = "(HOME$)" + sourceFileName.Substring("HOME".Length);

                connection.ReadFileItem(sourceFileName, deviceFileName);

                return JobResult.Success;
            }
            if (sourceFileName.StartsWith("RAPID/", StringComparison.OrdinalIgnoreCase))
            {
                // make sure we have proper casing
                sourceFileName = "RAPID/" + sourceFileName.Substring("RAPID/".Length);
                var extension = connection.IsSystemModule(sourceFileName) ? ".sys" : ".mod";

                // Modules always have "-file upload/download" as file attribute
                // We then have to output the RAPID source by converting it to text our selves to file

                var name = Path.GetFileNameWithoutExtension(sourceFileName);
             
                targetFile = Regex.Replace(targetFile, "\\{filename\\}", name, RegexOptions.IgnoreCase);
                targetFile = Regex.Replace(targetFile, "\\.\\{extension\\}", extension, RegexOptions.IgnoreCase);

                var deviceFileName = Path.Combine(targetDir, targetFile);

                var text = connection.GetRapidText(sourceFileName);

                // Differentation of strings like \BS is done by encoding with iso-8859-1
                File.WriteAllText(deviceFileName, text, Encoding.GetEncoding("iso-8859-1"));

                return JobResult.Success;
            }

            // Reached only when the source starts with neither "HOME/" nor "RAPID/", ignoring
            // case.
            return new JobResult(SuccessLevel.Failure, "Source file name must start with HOME or RAPID");
        }
    }
}

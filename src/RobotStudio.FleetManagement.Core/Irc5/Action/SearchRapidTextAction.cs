/*
 * Searches RAPID module text on the controller and records each matching line as a report row.
 * Modules come from RapidHelper.GetRapidModules for the given task and module names. The search
 * text is converted by RapidHelper.WildcardToRegex and matched case-insensitively against each
 * trimmed, non-empty line, and the result text is the total number of matches.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    [ActionId("IRC5.SearchRapidText")]
    class SearchRapidTextAction : Irc5ActionBase
    {
        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var p = ActionInfo.ActionParameters;
            var taskName = p["TaskName"];
            var moduleName = p["ModuleName"];
            var orgSearchText = p["SearchText"];
            var searchText = orgSearchText;

            // based on what WinRGMLib supports as wildcard pattern
            var isNoWildCard = !(searchText.Contains("*") || searchText.Contains("?")); 
            searchText = RapidHelper.WildcardToRegex(searchText, false);
            var numMatches = 0;
           
            foreach (var rapidFile in RapidHelper.GetRapidModules(connection, taskName, moduleName))
            {

                if(isNoWildCard)
                {
                    // Use robot search function when no wildcards, good for (bulk) cases 
                    var pos = connection.SearchRapidText(rapidFile, orgSearchText);
                    // A non-positive line or column from the controller means no hit in that
                    // module.
                    if (pos.Line <= 0 || pos.Column <= 0)
                    {
                        continue;
                    }
                }

                
                // The module path is split on '/', with the task at index 1 and the module at
                // index 2, e.g. "RAPID/T_ROB1/MainModule" gives "T_ROB1" and "MainModule".
                var info = rapidFile.Split('/');
                var text = connection.GetRapidText(rapidFile);

                if (text != null)
                {
                    // Trimming also removes any '\r' left by CRLF text; empty lines are still
                    // counted, so reported line numbers match the module text.
                    var lines = text.Split('\n').Select(s => s.Trim()).ToArray();

                    for (var l = 0; l < lines.Length; l++)
                    {
                        var line = lines[l];
                        if (line == "")
                        {
                            continue;
                        }

                        if (Regex.IsMatch(line, searchText, RegexOptions.IgnoreCase))
                        {
                            // numMatches serves as the row index across all modules, with columns
                            // 0 to 3 holding task, module, line and text of one match.
                            AddCustomReportData("Search", "Task", info[1], numMatches, 0);
                            AddCustomReportData("Search", "Module", info[2], numMatches, 1);
                            AddCustomReportData("Search", "Line", (l + 1).ToString(), numMatches, 2);
                            AddCustomReportData("Search", "Text", lines[l], numMatches, 3);
       
                            numMatches++;
                        }
                    }
                }
            }

            return new JobResult(SuccessLevel.Success, numMatches.ToString());
        }
    }
}

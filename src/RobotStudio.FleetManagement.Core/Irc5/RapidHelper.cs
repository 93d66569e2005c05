/*
 * Expands task and module filters into RAPID URLs of the form RAPID/task/module. GetRapidModules
 * chains the two steps: each task URL from GetTasks is passed to GetModules, which lists that
 * task's children. A filter containing * or ? is matched case-insensitively against the child
 * names the connection returns. A plain name is emitted as a URL without asking the connection
 * whether it exists. Both steps are lazy iterators, so the connection is queried only when the
 * result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RobotStudio.FleetManagement.Core.Irc5
{
    static class RapidHelper
    {
        public static List<string> GetRapidModules(IIrc5Connection connection, string taskNameFilter, string moduleNameFilter)
        {
            return GetTasks(connection, taskNameFilter)
                .SelectMany(t => GetModules(connection, t, moduleNameFilter))
                .ToList();
        }

        /// <summary>
        /// Example: "Main*" becomes "^Main.*$"; every other regex character is escaped so that it
        /// matches literally, and with entireLine false the anchors are dropped so a partial match
        /// suffices.
        /// </summary>
        public static string WildcardToRegex(string pattern, bool entireLine = true)
        {
            return (entireLine ? "^" : "") + Regex.Escape(pattern).
               Replace(@"\*", ".*").
               Replace(@"\?", ".") + (entireLine ? "$" : "");
        }

        public static IEnumerable<string> GetTasks(IIrc5Connection connection, string taskName)
        {
            // An empty or blank filter matches every task.
            if (string.IsNullOrWhiteSpace(taskName)) taskName = "*";
            if (taskName.Contains("*") || taskName.Contains("?"))
            {
                var regex = WildcardToRegex(taskName);
                var tasks = connection.GetChildren("RAPID");
                foreach (var t in tasks)
                {
                    if (Regex.Match(t.Name, regex, RegexOptions.IgnoreCase).Success)
                    {
                        yield return "RAPID/" + t.Name;
                    }
                }
            }
            else
            {
                yield return "RAPID/" + taskName;
            }
        }

        public static IEnumerable<string> GetModules(IIrc5Connection connection, string taskUrl, string moduleName)
        {
            // An empty or blank filter matches every module of the task.
            if (string.IsNullOrWhiteSpace(moduleName)) moduleName = "*";
            if (moduleName.Contains("*") || moduleName.Contains("?"))
            {
                var regex = WildcardToRegex(moduleName);
                var modules = connection.GetChildren(taskUrl);
                foreach (var m in modules)
                {
                    if (Regex.Match(m.Name, regex, RegexOptions.IgnoreCase).Success)
                    {
                        yield return taskUrl + "/" + m.Name;
                    }
                }
            }
            else
            {
                yield return taskUrl + "/" + moduleName;
            }
        }
    }
}

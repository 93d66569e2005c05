/*
 * Expands {placeholder} tokens in name and path templates for one action and its device.
 * ReplaceStrings replaces the date and time first, then device fields, then system and controller
 * names, then values read from the connection. Tokens match case-insensitively, and device-derived
 * values have invalid file-name characters replaced. Controller values are fetched lazily, only
 * when their token occurs and a connection was given; without a connection, names fall back to the
 * device info. Static helpers test whether a template identifies a device or points into the
 * controller file system.
 */
using System;
using System.IO;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.FleetManagement.Core.Irc5;
using System.Linq;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using System.Text.RegularExpressions;

namespace RobotStudio.FleetManagement.Core
{
    public class TemplateFilter
    {
        public TemplateFilter(
            IIrc5Connection connection,
            ActionBase action
        )
        {
            _connection = connection;
            _action = action;
        }

        public string ReplaceStrings(string s)
        {
            // Uses the action's DateTime, which JobEngine sets to the job start time, so every
            // device gets the same timestamp.
            s = ReplaceDateTimeStrings(s, _action.DateTime);

            s = Regex.Replace(s, @"\{networkaddress\}", ReplaceInvalidChars(_action.DeviceInfo.NetworkAddress, '_'), RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\{group\}", ReplaceInvalidChars(_action.DeviceInfo.Group, '_'), RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\{subgroup\}", ReplaceInvalidChars(_action.DeviceInfo.SubGroup, '_'), RegexOptions.IgnoreCase);

            s = ReplaceSystemName(s);
            s = ReplaceControllerName(s);

            s = Regex.Replace(s, @"\{comments\}", ReplaceInvalidChars(_action.DeviceInfo.Comments, '_'), RegexOptions.IgnoreCase);

            // Without a connection, the serial number, controller id and folder tokens are left in
            // the string unchanged.
            if (_connection != null)
            {
                s = LazyReplace(s, @"\{serialnumber\}",      () => ReplaceInvalidChars(_connection.GetSerialNumber(), '_'), RegexOptions.IgnoreCase);
                s = LazyReplace(s, @"\{controllerid\}",      () => ReplaceInvalidChars(_connection.GetControllerId(), '_'), RegexOptions.IgnoreCase);
                // Folder paths are inserted without ReplaceInvalidChars, so their separators are
                // kept.
                s = LazyReplace(s, @"\{controllerroot\}",    () => _connection.GetFolderPath("ROOT"), RegexOptions.IgnoreCase);
                s = LazyReplace(s, @"\{controllertemp\}",    () => _connection.GetFolderPath("TEMP"), RegexOptions.IgnoreCase);
                s = LazyReplace(s, @"\{systemhome\}",        () => _connection.GetFolderPath("HOME"), RegexOptions.IgnoreCase);
            }

            return s;
        }

        /// <summary>
        /// Null or empty input gives an empty string. Example: "10:30" with '.' gives "10.30" on
        /// Windows, where ':' is an invalid file-name character.
        /// </summary>
        public static string ReplaceInvalidChars(string s, char replacement = '_')
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            var invalidChars = Path.GetInvalidFileNameChars()
                .Concat(Path.GetInvalidPathChars())
                .Distinct();
            foreach (var c in invalidChars)
            {
                s = s.Replace(c, replacement);
            }
            return s;
        }

        public static string ReplaceDateTimeStrings(string s, DateTime d)
        {
            // Both values use the current culture's short formats, with invalid characters such as
            // ':' or '/' replaced by '.'.
            s = Regex.Replace(s, @"\{time\}", ReplaceInvalidChars(d.ToShortTimeString(), '.'), RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\{date\}", ReplaceInvalidChars(d.ToShortDateString(), '.'), RegexOptions.IgnoreCase);
            return s;
        }

        /// <summary>
        /// True when the template contains a token naming an individual device; {group},
        /// {subgroup}, {date} and {time} are not checked.
        /// </summary>
        public static bool ContainsDeviceId(string s)
        {
            return
                s.IndexOf(@"{networkaddress}", StringComparison.OrdinalIgnoreCase) != -1 ||
                s.IndexOf(@"{systemname}", StringComparison.OrdinalIgnoreCase) != -1 ||
                s.IndexOf(@"{controllername}", StringComparison.OrdinalIgnoreCase) != -1 ||
                s.IndexOf(@"{serialnumber}", StringComparison.OrdinalIgnoreCase) != -1 ||
                s.IndexOf(@"{controllerid}", StringComparison.OrdinalIgnoreCase) != -1 ||
                s.IndexOf(@"{comments}", StringComparison.OrdinalIgnoreCase) != -1;
        }

        /// <summary>
        /// The token checks ignore case, but the literal ctrl:/ prefix must be lower case.
        /// </summary>
        public static bool IsControllerPath(string s)
        {
            return
                s.StartsWith(@"{controllerroot}", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith(@"{controllertemp}", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith(@"{systemhome}", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith(@"ctrl:/");
        }

        /// <summary>
        /// Example: "ctrl:/HOME/file" is valid, while "C:/temp" (contains a colon), "/HOME/ file"
        /// (a segment starts with a space) and "CTRL:/x" (prefix case differs) are rejected.
        /// </summary>
        public static bool IsValidControllerPath(string s)
        {
            // check for invalid path characters
            if (s.IndexOfAny(Path.GetInvalidPathChars()) != -1)
            {
                return false;
            }

            // check for illegal characters (special case for controller file system)
            if (s.Split('/', '\\').Any(p => p.StartsWith(" ")))
            {
                return false;
            }
            if (s.StartsWith(@"ctrl:"))
            {
                s = s.Substring("ctrl:".Length);
            }
            if (s.IndexOf(':') != -1)
            {
                return false;
            }

            return true;
        }

        #region Private Section
        
        /// <summary>
        /// The replacement is computed only when the pattern occurs, so a template without the
        /// token makes no controller call; all occurrences get the same value.
        /// </summary>
        private string LazyReplace(string input, string pattern, Func<string> replaceWith, RegexOptions options)
        {
            if (Regex.IsMatch(input, pattern, options))
            {
                input = Regex.Replace(input, pattern, replaceWith(), options);
            }
            return input;
        }

        /// <summary>
        /// With a connection, the name from the controller is used; no connection or a null result
        /// falls back to DeviceInfo.ControllerName.
        /// </summary>
        private string ReplaceControllerName(string s)
        {
            s = LazyReplace(s, @"\{controllername\}",
                () => ReplaceInvalidChars(_connection?.GetControllerName() ?? _action.DeviceInfo.ControllerName, '_'), RegexOptions.IgnoreCase);
            return s;
        }

        /// <summary>
        /// With a connection, the name from the controller is used; no connection or a null result
        /// falls back to DeviceInfo.SystemName.
        /// </summary>
        private string ReplaceSystemName(string s)
        {
            s = LazyReplace(s, @"\{systemname\}",
                () => ReplaceInvalidChars(_connection?.GetSystemName() ?? _action.DeviceInfo.SystemName, '_'), RegexOptions.IgnoreCase);
            return s;
        }

        private readonly ActionBase _action;
        private readonly IIrc5Connection _connection;
		#endregion
    }
}

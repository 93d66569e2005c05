/*
 * Unit tests for TemplateFilter placeholder replacement and its path rules, and for RapidHelper's
 * wildcard-to-regex conversion and module lookup. No controller is reached; only a simulated
 * connection is used.
 */
using System;
using System.Linq;
using NLog;
using RobotStudio.FleetManagement.Core;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.FleetManagement.Core.DeviceSimulator;
using RobotStudio.FleetManagement.Core.Irc5;
using RobotStudio.FleetManagement.Core.Irc5.Action;
using Xunit;

namespace RobotStudio.FleetManagement.Tests
{
    public class TemplateFilterTests
    {
        [Fact]
        public void ReplaceStrings_FillsDevicePlaceholdersWithoutConnection()
        {
            var action = new ExternalToolAction
            {
                DeviceInfo = new DeviceInfo { NetworkAddress = "LocalVC/Sys1", Group = "G", SubGroup = "S", SystemName = "Sys", ControllerName = "Ctrl", Comments = "c" },
                DateTime = new DateTime(2026, 1, 2, 3, 4, 0),
            };
            // A null connection is enough because every placeholder here comes from DeviceInfo or
            // the action's DateTime. Placeholder names match case-insensitively, and the "/" in
            // the address becomes "_".
            var s = new TemplateFilter(null, action).ReplaceStrings("{NetworkAddress}-{group}-{subgroup}-{systemname}-{controllername}-{comments}-{date}");
            Assert.Equal("LocalVC_Sys1-G-S-Sys-Ctrl-c-" + TemplateFilter.ReplaceInvalidChars(action.DateTime.ToShortDateString(), '.'), s);
            // Null input yields an empty string rather than throwing.
            Assert.Equal("", TemplateFilter.ReplaceInvalidChars(null));
        }

        [Fact]
        public void ControllerPathRules()
        {
            Assert.True(TemplateFilter.IsControllerPath("{SystemHome}/x"));
            Assert.True(TemplateFilter.IsControllerPath("ctrl:/hd0a"));
            Assert.False(TemplateFilter.IsControllerPath("/tmp/{systemhome}"));
            Assert.True(TemplateFilter.IsValidControllerPath("ctrl:/hd0a/backup"));
            Assert.False(TemplateFilter.IsValidControllerPath("C:/backup"));
            // A space after a separator makes the path invalid.
            Assert.False(TemplateFilter.IsValidControllerPath("ctrl:/hd0a/ backup"));
            // SerialNumber counts as a device ID placeholder, while date and group do not.
            Assert.True(TemplateFilter.ContainsDeviceId("b_{SerialNumber}"));
            Assert.False(TemplateFilter.ContainsDeviceId("b_{date}_{group}"));
        }
    }

    public class RapidHelperTests
    {
        [Fact]
        public void WildcardToRegex_EscapesAndAnchors()
        {
            // "*" becomes ".*" and "." is escaped, with the result anchored by ^ and $. Passing
            // false drops the anchors, and "?" becomes ".".
            Assert.Equal("^T_ROB.*\\.mod$", RapidHelper.WildcardToRegex("T_ROB*.mod"));
            Assert.Equal("a.b", RapidHelper.WildcardToRegex("a?b", false));
        }

        [Fact]
        public void ExplicitNamesDoNotAskTheController()
        {
            var connection = new Irc5SimulatedConnection(new DeviceInfo { NetworkAddress = "x" }, LogManager.CreateNullLogger());
            // Explicit task and module names build the path directly. A blank task name gives an
            // empty result.
            Assert.Equal(new[] { "RAPID/T_ROB1/Main" }, RapidHelper.GetRapidModules(connection, "T_ROB1", "Main"));
            Assert.Empty(RapidHelper.GetRapidModules(connection, " ", "Main"));
        }
    }
}

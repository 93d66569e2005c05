using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using ABB.Robotics.RobotStudio;
using NLog;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.FleetManagement.Core.Irc5;
using RobotStudio.Services.RobApi;
using Xunit;
using static RobotStudio.FleetManagement.Tests.ControllerFolder;

namespace RobotStudio.FleetManagement.Tests
{
    /// <summary>Jobs through JobEngine's default container (real Irc5Connection) on controller folders of the RobApi stand-in.</summary>
    public class ControllerJobTests
    {
        public ControllerJobTests() => Write();

        // Runs the Verify stage (expecting success) then the Execute stage.
        static JobResult Both(string address, ActionInfo action)
        {
            Ok(Run(V, address, action));
            return Run(E, address, action);
        }

        static ActionInfo A(string id, params string[] p) => Jobs.Action(id, p);

        /// <summary>
        /// Reads the file again on every call; the result is null if the attribute is absent.
        /// </summary>
        static string Attr(string dir, string name) => (string)XDocument.Load(Path.Combine(dir, "controller.xml")).Root.Attribute(name);

        [Fact]
        public void Backup_WritesSystemToLocalAndControllerPaths()
        {
            var root = Jobs.NewDirectory();
            // {serialnumber} and {controllerid} expand from the folder data to 1200-5017 and
            // vc-id, giving the folder name built on the next line.
            Ok(Both(VcAddress, A("IRC5.Backup", "BackupRootPath=" + root, "BackupName=b_{serialnumber}_{controllerid}", "Overwrite=false")));
            var b = Path.Combine(root, "b_1200-5017_vc-id");
            Assert.Equal("run 1\n", File.ReadAllText(Path.Combine(b, "HOME/Logs/run.log")));
            Assert.True(File.Exists(Path.Combine(b, "RAPID/T_ROB1/user.sys")) && File.Exists(Path.Combine(b, "RAPID/T_BG/Bg.mod")));
            // backinfo.txt carries the date of the run.
            Assert.Contains("Date: " + DateTime.Now.ToString("yyyy-MM-dd"), File.ReadAllText(Path.Combine(b, "BACKINFO/backinfo.txt")));

            // {controllerroot} places the backup inside the controller's own folder; localhost
            // reaches the real controller, as the check that follows shows.
            var toCtrl = A("IRC5.Backup", "BackupRootPath={controllerroot}/BACKUP", "BackupName={systemname}", "Overwrite=false");
            Ok(Both("localhost", toCtrl));
            Assert.True(File.Exists(Path.Combine(Real, "BACKUP/realSys/RAPID/T_ROB1/Main.mod")));
            // A second run with Overwrite=false finds realSys already there and refuses.
            Assert.Equal("Target already exists", Run(E, "localhost", toCtrl).Text);
        }

        [Fact]
        public void BackupProgramModules_WritesProgramModulesOfNormalTasks()
        {
            var root = Jobs.NewDirectory();
            Ok(Both(VcAddress, A("IRC5.BackupProgramModules", "BackupRootPath=" + root, "BackupName={systemname}", "OnlyNormalTasks=true")));
            // user.sys is a system module and is not copied, and T_BG is a STATIC task in the
            // folder data, so its folder is never made.
            Assert.Equal(new[] { "Main.mod" }, Directory.GetFiles(Path.Combine(root, "vcSys/T_ROB1")).Select(Path.GetFileName));
            Assert.Equal(File.ReadAllText(Path.Combine(Vc, "RAPID/T_ROB1/Main.mod")), File.ReadAllText(Path.Combine(root, "vcSys/T_ROB1/Main.mod")));
            Assert.False(Directory.Exists(Path.Combine(root, "vcSys/T_BG")));
        }

        [Fact]
        public void ReadData_ReadsConfigurationAndRapidValues()
        {
            Func<string, string, JobResult> read = (prefix, url) => Both(VcAddress, A("IRC5.ReadData", "Prefix=" + prefix, "DataUrl=" + url));
            // The prefix and the URL are joined into one configuration path, which Values maps to
            // 5017.
            Ok(read("CONFIG/MOC", "ROBOT_SERIAL_NUMBER/ROB_1/robot_serial_number_low_part"), "5017");
            // A leading slash is accepted. The two-line array comes back on one line, without the
            // line break and spaces of the source.
            Ok(read("/RAPID", "T_ROB1/Main/parts"), "[[\"a;b\",1.5],[\"c\",2]]");
            // The module can be left out of the path. A record that was never assigned reads as an
            // empty string and 0.
            Ok(read("RAPID", "T_ROB1/pNone"), "[\"\",0]");
            Assert.Equal("E_ROB_NOT_FOUND", read("DEVICES", "NO_SUCH").Text);
        }

        [Fact]
        public void ReadFile_CopiesHomeFileAndRapidSource_SeveralActionsInOneJob()
        {
            var dir = Jobs.NewDirectory();
            // Two actions in one job on one device; the final report sums them up instead of
            // giving either action's text.
            var host = Jobs.Run(E, new JobSettings(), new JobParameters { UseDefaultCredentials = true }, new[] { new DeviceInfo { NetworkAddress = VcAddress } },
                A("IRC5.ReadFile", "SourceFile=HOME/Logs/run.log", "TargetDirectory=" + dir, "TargetFile={filename}_{systemname}.{extension}"),
                A("IRC5.ReadFile", "SourceFile=rapid/T_ROB1/user", "TargetDirectory=" + dir, "TargetFile={filename}.{extension}"));
            Ok(host.Final(VcAddress), "All actions completed. See report for details.");
            // {filename}_{systemname}.{extension} expands to run_vcSys.log.
            Assert.Equal("run 1\n", File.ReadAllText(Path.Combine(dir, "run_vcSys.log")));
            // A lower-case rapid path without an extension still finds the user.sys system module.
            Assert.Contains("PERS num nSys:=7;", File.ReadAllText(Path.Combine(dir, "user.sys")));
            // An empty target name is already rejected in Verify.
            Assert.Equal("Empty file name", Run(V, VcAddress, A("IRC5.ReadFile", "TargetFile=")).Text);
        }

        [Fact]
        public void WriteFile_PutsFileUnderHome()
        {
            var source = Put(Jobs.NewDirectory(), "new.txt", "new");
            var write = A("IRC5.WriteFile", "SourceFilePath=" + source, "TargetDirectory=HOME/In/", "Overwrite=false");
            Ok(Both("localhost", write));
            Assert.Equal("new", File.ReadAllText(Path.Combine(Real, "HOME/In/new.txt")));
            // With Overwrite=false, writing the same file a second time is refused.
            Assert.Equal("Target already exists", Run(E, "localhost", write).Text);
        }

        [Fact]
        public void SaveEventLogs_WritesMessagesOfChosenDomainsAndTypes()
        {
            var dir = Jobs.NewDirectory();
            // Domains 1 and 5 cover all three messages; the chosen types leave out the Information
            // message "Motors ON".
            Ok(Both(VcAddress, A("IRC5.SaveEventLogs", "EventLogsRootPath=" + dir, "DeviceFileName={controllername}.log", "EventLogDomains=1,5", "MessageTypes=2,3")));
            var log = File.ReadAllText(Path.Combine(dir, "vcCtrl.log"));
            Assert.Contains("Domains: Operational, Motion", log);
            // The number is shown as domain * 10000 + number, so domain 1, number 11 gives 10011,
            // and domain 5, number 20 gives 50020.
            Assert.Contains("2\t2020-01-01 10:00:00\t10011\tWarning\tOperational\tOld warning", log);
            Assert.Contains("50020\tError\tMotion\tJoint error", log);
            Assert.DoesNotContain("Motors ON", log);
        }

        [Fact]
        public void SearchEventLog_CountsMessagesByDomainDateLevelAndNumber()
        {
            Func<string, string, string, string, string> search = (domain, days, level, min) =>
                Both(VcAddress, A("IRC5.SearchEventLog", "Domain=" + domain, "Days=" + days, "Level=" + level, "MinNumber=" + min, "MaxNumber=")).Text;
            // Operational holds messages 1 and 2. Days 0 counts both, so it sets no age limit, and
            // Days 3 drops the message from 2020. Level 2 leaves one of the two. MinNumber 10012
            // keeps only message 1, whose code is 10012. Motion at level 3 finds the single error.
            Assert.Equal(new[] { "2", "1", "1", "1", "1" }, new[] { search("Operational", "0", "1", ""), search("Operational", "3", "1", ""),
                search("Operational", "0", "2", ""), search("Operational", "0", "1", "10012"), search("Motion", "0", "3", "") });
        }

        [Fact]
        public void SaveSIS_WritesSystemInfoServiceDataAndMechInfo()
        {
            var dir = Jobs.NewDirectory();
            Ok(Both("localhost", A("IRC5.SaveSIS", "AssessmentRootPath=" + dir, "DeviceFolderName={controllername}")));
            var output = Path.Combine(dir, "realCtrl");
            // System.xml is a copy of the controller's systeminfo.xml.
            Assert.Equal(File.ReadAllText(Path.Combine(Real, "systeminfo.xml")), File.ReadAllText(Path.Combine(output, "System.xml")));
            using (var sis = new StreamReader(new GZipStream(File.OpenRead(Path.Combine(output, "realCtrl.dat")), CompressionMode.Decompress)))
            {
                // The gzip file holds the SIS value from the folder data, with the path prefix cut
                // off.
                Assert.Equal("production_time_h=412", sis.ReadToEnd().Trim());
            }
            var mech = XDocument.Load(Path.Combine(output, "mechinfo.xml")).Descendants("MechanicalDevice").Single();
            Assert.Equal("1200-5017", (string)mech.Element("MechanicalDeviceSerial"));
            Assert.Equal(new[] { "1", "0" }, mech.Descendants("AxisLocked").Select(a => a.Value));
            // TEMP exists on the controller after the run but holds no files.
            Assert.Empty(Directory.GetFiles(Path.Combine(Real, "TEMP")));
        }

        [Fact]
        public void SystemInformation_ReadsSystemInfo()
        {
            Ok(Both(VcAddress, A("IRC5.SystemInformation")));
            File.WriteAllText(Path.Combine(Vc, "systeminfo.xml"), "<SystemInformation/>");
            // Once the system information is empty, the action fails in Execute.
            Assert.Equal(SuccessLevel.Failure, Run(E, VcAddress, A("IRC5.SystemInformation")).SuccessLevel);
        }

        [Fact]
        public void VerifyAndSetTime_UseTheControllerClock()
        {
            // Writes the folders again with both clocks one hour ahead; the deviation is shown as
            // days.hh:mm:ss.
            Write("ClockOffset='3600'");
            Assert.EndsWith("(deviation +00.01:00:00)", Both(VcAddress, A("IRC5.VerifyTime")).Text);

            var set = A("IRC5.SetTime", "Threshold=60");
            // A 3600 s deviation is above the 60 s threshold, so Verify asks for action instead of
            // passing.
            Assert.Equal(SuccessLevel.ActionRequired, Run(V, "localhost", set).SuccessLevel);
            Ok(Run(E, "localhost", set), "00.00:00:00");
            Assert.True(Math.Abs(double.Parse(Attr(Real, "ClockOffset"), CultureInfo.InvariantCulture)) < 1);
            // After the clock is set, the same Verify passes.
            Ok(Run(V, "localhost", set));
        }

        [Fact]
        public void TimeServer_ReportsAndWritesServerAndZone()
        {
            var ts = A("IRC5.TimeServer", "TimeServer=127.0.0.9", "TimeZone=Europe/Berlin");
            // Verify only reports the current server and zone; Execute then writes the new ones,
            // which the second Verify reads back.
            Ok(Run(V, VcAddress, ts), "127.0.0.5 (UTC)");
            Ok(Run(E, VcAddress, ts));
            Ok(Run(V, VcAddress, ts), "127.0.0.9 (Europe/Berlin)");
        }

        [Fact]
        public void Restart_LogsRestartInEventLog()
        {
            Ok(Both(VcAddress, A("IRC5.Restart")), "");
            // The folder holds three messages, so the restart adds a fourth at the end of the
            // list.
            var logged = XDocument.Load(Path.Combine(Vc, "controller.xml")).Root.Elements("Message").Last();
            Assert.Equal("4 Warm restart", logged.Attribute("SeqNo").Value + " " + logged.Attribute("Title").Value);

            // Mastership released after the work is no longer held: a restart without it is refused.
            using (var connection = new Irc5Connection(new DeviceInfo { NetworkAddress = VcAddress }, new LogFactory().GetLogger("Restart")))
            {
                connection.Connect(RobCredentials.Default);
                connection.RequestMastership(RobMastershipResource.Controller);
                connection.TryReleaseMastership(RobMastershipResource.Controller);
                // The connection's mastership request is released before Restart, and the restart
                // then fails with an AggregateException.
                Assert.Throws<AggregateException>(() => connection.Restart(RobRestartMode.Warm));
            }
        }

        [Fact]
        public void SearchRapidText_CountsMatchingLines()
        {
            // "movel" matches MoveL on two lines of Main.mod, one of them a comment, so the match
            // ignores case and counts comment lines too.
            Ok(Both(VcAddress, A("IRC5.SearchRapidText", "TaskName=*", "ModuleName=*", "SearchText=movel")), "2");
            // T_* covers T_ROB1 and T_BG, and an empty module name puts no limit on modules.
            Ok(Run(E, VcAddress, A("IRC5.SearchRapidText", "TaskName=T_*", "ModuleName=", "SearchText=n*:=")), "7");

            // Blank lines count in the reported line number.
            Put(Vc, "RAPID/T_ROB1/Gap.mod", "MODULE Gap\n\n  ! MoveL after a blank line\nENDMODULE\n");
            var s = new JobSettings { ReportTemplatePath = Path.Combine(AppConfiguration.DataDirectory, "DocumentTemplates", "ReportTemplate.xlsx") };
            Ok(Run(E, VcAddress, A("IRC5.SearchRapidText", "TaskName=T_ROB1", "ModuleName=Gap", "SearchText=MoveL"), s: s), "1");
            var report = XDocument.Load(Path.Combine(s.LogDirectory, "Report_" + Path.GetFileName(s.LogDirectory) + ".xml"));
            Assert.Equal("3", report.Descendants("Data").Single(d => (string)d.Attribute("name") == "Line").Value);
        }

        [Fact]
        public void SearchRapidData_CountsDeclarationsByTypeModuleAndName()
        {
            // NumSearches gives the number of searches, and the "n." prefix ties each group of
            // four parameters to search n; the job reports one number for all of them.
            var search = A("IRC5.SearchRapidData", "NumSearches=3",
                "1.TaskName=T_ROB1", "1.ModuleName=*", "1.DataType=num", "1.SymbolName=*",
                "2.TaskName=*", "2.ModuleName=Main", "2.DataType=part.weight", "2.SymbolName=p*",
                "3.TaskName=T_ROB1", "3.ModuleName=Main", "3.DataType=*", "3.SymbolName=pHome");
            Ok(Both(VcAddress, search), "6");
        }

        [Fact]
        public void ExternalTool_ReportsExitCode()
        {
            Ok(Both(VcAddress, A("General.ExternalTool", "ToolPath=/bin/sh", "Arguments=-c true", "Timeout=10")));
            // The tool's exit code 3 is the failure text; exit 0 in the run above counts as
            // success.
            Assert.Equal("ExitCode=3", Run(E, VcAddress, A("General.ExternalTool", "ToolPath=/bin/sh", "Arguments=-c \"exit 3\"", "Timeout=0")).Text);
        }

        [Fact]
        public void SeveralDevicesInParallel_AndSimulatedConnection()
        {
            var devices = new[] { VcAddress, "localhost", "127.0.0.1" }.Select(a => new DeviceInfo { NetworkAddress = a }).ToArray();
            // Three devices with at most two at a time; two of the addresses reach the same real
            // folder, and every device reports the server and zone of its folder.
            var host = Jobs.Run(V, new JobSettings { MaxParallelism = 2 }, new JobParameters { UseDefaultCredentials = true }, devices, A("IRC5.TimeServer"));
            Assert.Equal(new[] { "127.0.0.5 (UTC)", "127.0.0.5 (UTC)", "127.0.0.5 (UTC)" }, devices.Select(d => host.Final(d.NetworkAddress).Text));

            var simulated = Jobs.Run(E, new JobSettings { SimulatedConnection = true }, new JobParameters { AllowExecutionStateRunning = true },
                new[] { new DeviceInfo { NetworkAddress = VcAddress } }, A("IRC5.TimeServer", "TimeServer=x", "TimeZone=y"));
            Ok(simulated.Final(VcAddress));
            // Under SimulatedConnection, Execute succeeds but leaves TimeServer in controller.xml
            // unchanged.
            Assert.Equal("127.0.0.5", Attr(Vc, "TimeServer"));
        }

        [Fact]
        public void ErrorPaths()
        {
            var info = A("IRC5.SystemInformation");
            Assert.Equal("Invalid login credentials", Run(V, VcAddress, info, new JobParameters { LoginName = "Op", LoginPassword = "wrong" }).Text);
            // Op holds no grants, yet with the right password Verify of SystemInformation
            // succeeds.
            Ok(Run(V, VcAddress, info, new JobParameters { LoginName = "Op", LoginPassword = "secret" }));
            Assert.Equal("Controller not found.", Run(V, "127.0.0.9", info).Text);
            // A device-list SystemName that differs from the controller's own name is refused even
            // at the right address.
            Assert.Equal("Controller or system name does not match device list",
                Run(V, null, info, null, new DeviceInfo { NetworkAddress = VcAddress, SystemName = "otherSys" }).Text);
            Ok(Run(V, null, info, null, new DeviceInfo { NetworkAddress = VcAddress, SystemName = "vcSys", ControllerName = "vcCtrl" }));
            // SetTime is refused on a virtual controller.
            Assert.Equal("VC Not Supported", Run(V, VcAddress, A("IRC5.SetTime", "Threshold=1")).Text);
            Assert.Equal("Empty backup name", Run(V, VcAddress, A("IRC5.Backup", "BackupName=")).Text);

            // Each Write from here on replaces both controllers with the given attribute or
            // option.
            Write("State='SysFail'");
            Assert.Equal("E_ROB_IN_SYSTEM_FAILURE", Run(V, VcAddress, info).Text);

            Write("ExecutionState='Running'");
            Assert.Equal("Execution state Running", Run(V, VcAddress, info).Text);
            // AllowExecutionStateRunning lets the job go on while the program runs.
            Ok(Run(V, VcAddress, info, new JobParameters { UseDefaultCredentials = true, AllowExecutionStateRunning = true }));

            // Without the PC Interface option the real controller is refused, while the virtual
            // one and runs with InternalUse set still pass.
            Write("", "English");
            Assert.Equal("Not supported", Run(V, "127.0.0.1", info).Text);
            Ok(Run(V, VcAddress, info));
            Ok(Run(V, "127.0.0.1", info, new JobParameters { UseDefaultCredentials = true, InternalUse = true }));
        }
    }
}

/*
 * Tests job reports and device-list spreadsheets. ReportTests runs two actions on two simulated
 * devices through RunJob, then reads the workbook with ReadXlsx and the XML report with XDocument,
 * checking sheets, cells and elements. A second test runs the job with no report template and
 * expects a logged error and no XML report. DeviceListTests builds workbooks from the device-list
 * template with MakeList and loads them through DeviceListDocument. It checks save/load round
 * trips, the upgrade of an older column layout, errors written to Console.Error, and Netscan
 * imports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ABB.Robotics.RobotStudio;
using ABBInternal.GUISupport;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using RobotStudio.FleetManagement.Core;
using RobotStudio.FleetManagement.Core.Communication;
using Xunit;

namespace RobotStudio.FleetManagement.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Both report tests use these two devices. Their addresses are the keys for host.Final,
        /// and the XML report lists them in this order.
        /// </summary>
        private static readonly DeviceInfo[] Devices =
        {
            new DeviceInfo { NetworkAddress = "127.0.0.1", ControllerName = "C1", SystemName = "S1" },
            new DeviceInfo { NetworkAddress = "127.0.0.2", ControllerName = "C2", SystemName = "S2" },
        };

        /// <summary>
        /// The caller's settings object is changed here and reused afterwards, so the caller can
        /// read LogDirectory once the run ends. The Secure_Password parameter is the one the Info
        /// sheet must not contain.
        /// </summary>
        private static RecordingHost RunJob(JobSettings settings)
        {
            // Forcing a simulated connection means no real controller is contacted; serial number
            // "0", controller ID "X" and read value "foo" in the assertions come from it.
            settings.SimulatedConnection = true;
            return Jobs.Run(JobExecutionStage.Execute, settings,
                new JobParameters { UseDefaultCredentials = true, AllowExecutionStateRunning = true }, Devices,
                Jobs.Action("IRC5.ReadData", "Prefix=RAPID/T_ROB1", "DataUrl=Main/reg1", "Secure_Password=pw"),
                Jobs.Action("IRC5.SearchRapidText", "TaskName=T_ROB1", "ModuleName=Main", "SearchText=Foo"));
        }

        // Sheet name -> cell reference -> cell ("n:" before numbers).
        private static Dictionary<string, Dictionary<string, string>> ReadXlsx(string file)
        {
            // The second argument, false, opens the package read-only.
            using (var doc = SpreadsheetDocument.Open(file, false))
            {
                var wb = doc.WorkbookPart;
                // Cells with no DataType are numeric, so their raw value gets an "n:" prefix to
                // keep numbers apart from text. Other cells use InnerText. A duplicate sheet name
                // or cell reference makes ToDictionary throw.
                return wb.Workbook.Sheets.Elements<Sheet>().ToDictionary(s => s.Name.Value,
                    s => ((WorksheetPart)wb.GetPartById(s.Id)).Worksheet.Descendants<Cell>().ToDictionary(c => c.CellReference.Value,
                        c => c.DataType == null ? "n:" + c.CellValue.Text : c.InnerText));
            }
        }

        [Fact]
        public void JobOnTwoDevices_WritesExcelAndXmlReport()
        {
            var settings = new JobSettings { ReportTemplatePath = Path.Combine(AppConfiguration.DataDirectory, "DocumentTemplates", "ReportTemplate.xlsx") };
            var host = RunJob(settings);
            Assert.All(Devices, d => Assert.Equal(SuccessLevel.Success, host.Final(d.NetworkAddress).SuccessLevel));
            // The report name is "Report_" plus the log folder's own name. For example, a
            // LogDirectory ending in "Job1" gives ".../Job1/Report_Job1", and ".xlsx" or ".xml" is
            // appended to that.
            var name = Path.Combine(settings.LogDirectory, "Report_" + Path.GetFileName(settings.LogDirectory));

            var xlsx = ReadXlsx(name + ".xlsx");
            // Info and Summary come first, then one sheet per action, numbered in the order the
            // actions were passed to RunJob.
            Assert.Equal(new[] { "Info", "Summary", "1 - Read Data", "2 - Search" }, xlsx.Keys);
            Assert.Equal("ReadData,SearchRapidText", xlsx["Info"]["B1"]);
            Assert.Equal("Execute", xlsx["Info"]["B2"]);
            Assert.Equal("DataUrl", xlsx["Info"]["B8"]);
            // Parameters named Secure_* must not appear anywhere in the Info sheet.
            Assert.DoesNotContain("Secure_Password", xlsx["Info"].Values);
            var summary = xlsx["Summary"];
            // Row 3 holds the second device; the columns run address, controller, system, serial
            // number, controller ID, result and message.
            Assert.Equal(new[] { "127.0.0.2", "C2", "S2", "0", "X", "Success", "All actions completed. See report for details." },
                "ABCDEFG".Select(c => summary[c + "3"]));
            var read = xlsx["1 - Read Data"];
            Assert.Equal(new[] { "Data", "Value", "Main/reg1", "foo" }, new[] { read["F1"], read["G1"], read["F2"], read["G2"] });
            var search = xlsx["2 - Search"];
            var cols = "ABCDEFGHI".ToCharArray();
            Assert.Equal(new[] { "Network Address", "Controller Name", "System Name", "Serial Number", "Controller ID", "Task", "Module", "Line", "Text" },
                cols.Select(c => search[c + "1"]));
            // Line is stored as a number, so it reads "n:1". The Text column shows the matching
            // line for the search text "Foo".
            Assert.Equal(new[] { "127.0.0.1", "C1", "S1", "0", "X", "T_ROB1", "Main", "n:1", "MODULE Foo" }, cols.Select(c => search[c + "2"]));
            // Row 3 is the second device's hit; only its controller ID is checked.
            Assert.Equal("X", search["E3"]);

            var xml = XDocument.Load(name + ".xml").Root;
            Assert.Equal("Execute", xml.Element("Information").Element("Stage").Value);
            var devices = xml.Element("Result").Elements("Device").ToArray();
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, devices.Select(d => d.Element("NetworkAddress").Value));
            Assert.Equal("X", devices[1].Element("ControllerId").Value);
            // A Details element is picked by its category attribute, which equals the Excel sheet
            // name.
            var details = devices[1].Elements("Details").Single(d => (string)d.Attribute("category") == "2 - Search");
            Assert.Equal("T_ROB1", details.Elements("Data").Single(d => (string)d.Attribute("name") == "Task").Value);
        }

        [Fact]
        public void JobWithoutReportTemplate_LogsErrorAndStillReports()
        {
            // No ReportTemplatePath is set.
            var settings = new JobSettings();
            var host = RunJob(settings);
            Assert.Equal(SuccessLevel.Success, host.Final("127.0.0.2").SuccessLevel);
            // FileShare.ReadWrite lets the log be read while another handle may still have it open
            // for writing.
            using (var log = new StreamReader(new FileStream(Path.Combine(settings.LogDirectory, "log.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // The missing template surfaces as a NullReferenceException logged by JobEngine,
                // yet the device result stays Success.
                Assert.Contains("|ERROR|JobEngine|System.NullReferenceException", log.ReadToEnd());
            }
            // The failure also stops the XML report from being written.
            Assert.False(File.Exists(Path.Combine(settings.LogDirectory, "Report_" + Path.GetFileName(settings.LogDirectory) + ".xml")));
        }
    }

    public class DeviceListTests
    {
        /// <summary>
        /// Each device is flattened to six pipe-joined fields, so unset fields leave empty
        /// segments, for example "LocalVC/Sys2||Sys2|||".
        /// </summary>
        private static string[] Read(string file)
        {
            var list = new DeviceListDocument();
            list.Load(file);
            return list.Devices.Select(d => string.Join("|", d.NetworkAddress, d.ControllerName, d.SystemName, d.Group, d.SubGroup, d.Comments)).ToArray();
        }

        // A list made from the shipped template with some header cells changed.
        private static string MakeList(params string[] cellValues)
        {
            var file = Path.Combine(Jobs.NewDirectory(), "devices.xlsx");
            using (var doc = new ExcelDocument(file, Path.Combine(AppConfiguration.DataDirectory, "DocumentTemplates", "DeviceListTemplate.xlsx")))
            {
                var sheet = doc.GetSheet("DeviceList");
                // Values are read in triples of row, column and value. A count that is not a
                // multiple of three runs past the array, and uint.Parse throws on a non-numeric
                // row.
                for (int i = 0; i < cellValues.Length; i += 3)
                {
                    sheet.SetCellValue(uint.Parse(cellValues[i]), cellValues[i + 1], cellValues[i + 2], CellValues.String);
                }
                doc.Save();
            }
            return file;
        }

        [Fact]
        public void DeviceList_SavedLoadedAndSavedAgain()
        {
            var file = Path.Combine(Jobs.NewDirectory(), "devices.xlsx");
            var list = new DeviceListDocument();
            list.Devices.Add(new DeviceInfo { NetworkAddress = "127.0.0.1", ControllerName = "C1", SystemName = "S1", Group = "G", SubGroup = "SG", Comments = "first" });
            // Controller name, group, sub-group and comments are left unset, so they read back
            // empty.
            list.Devices.Add(new DeviceInfo { NetworkAddress = "LocalVC/Sys2", SystemName = "Sys2" });
            list.SaveAs(file);
            Assert.Equal(new[] { "127.0.0.1|C1|S1|G|SG|first", "LocalVC/Sys2||Sys2|||" }, Read(file));

            var loaded = new DeviceListDocument();
            loaded.Load(file);
            loaded.Devices.RemoveAt(0);
            // Save with no path writes back to the file given to Load.
            loaded.Save();
            Assert.Equal(new[] { "LocalVC/Sys2||Sys2|||" }, Read(file));
        }

        [Fact]
        public void OlderDeviceList_WithCommentsInColumnE_IsUpgradedOnSave()
        {
            // The header E1 reads "Comments" and F1 is blank, mimicking the older layout; row 2
            // puts an address in A and a comment in E. After Save the comment sits in the Comments
            // field and the headers move to E and F.
            var file = MakeList("1", "E", "Comments", "1", "F", "", "2", "A", "127.0.0.3", "2", "E", "old");
            var list = new DeviceListDocument();
            list.Load(file);
            list.Save();
            Assert.Equal(new[] { "127.0.0.3|||||old" }, Read(file));
            using (var doc = ExcelDocument.Load(file, false))
            {
                var sheet = doc.GetSheet("DeviceList");
                Assert.Equal(new[] { "Sub-Group", "Comments" }, new[] { sheet.GetCellValue(1, "E"), sheet.GetCellValue(1, "F") });
            }
        }

        [Fact]
        public void DeviceList_WithoutColumnEHeaderOrSheet_LogsError()
        {
            var noSheet = Path.Combine(Jobs.NewDirectory(), "empty.xlsx");
            // A null template gives a workbook with no DeviceList sheet.
            new ExcelDocument(noSheet, null).Dispose();
            var error = new StringWriter();
            var stderr = Console.Error;
            // Load reports problems on Console.Error, so it is captured; the finally block
            // restores it even when an assertion fails.
            Console.SetError(error);
            try
            {
                Assert.Empty(Read(MakeList("1", "E", "", "2", "A", "127.0.0.3")));
                Assert.Empty(Read(noSheet));
            }
            finally
            {
                Console.SetError(stderr);
            }
            // There is one line per failing file, in the order the files were read.
            Assert.Equal(new[] { "Error: Missing column in device list", "Error: Missing DeviceList sheet" },
                error.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void ImportFromNetscan_AddsControllersNotListedYet()
        {
            ControllerFolder.Write();
            var list = new DeviceListDocument();
            list.Devices.Add(new DeviceInfo { NetworkAddress = "LOCALVC/VC1", Comments = "mine" });
            Func<string[]> devices = () => list.Devices.Select(d => string.Join("|", d.NetworkAddress, d.ControllerName, d.SystemName, d.Type, d.Comments)).ToArray();
            // The existing "LOCALVC/VC1" entry blocks the found virtual controller, which shows
            // that addresses are compared case-insensitively; only the real controller is added.
            Assert.True(list.ImportFromNetscan().Result);
            Assert.Equal(new[] { "LOCALVC/VC1||||mine", "127.0.0.1|realCtrl|realSys|IRC5|Found by Netscan" }, devices());
            list.Devices.RemoveAt(0);
            // With the entry removed, the virtual controller is added under its own spelling
            // "LocalVC/vc1".
            Assert.True(list.ImportFromNetscan().Result);
            Assert.Equal("LocalVC/vc1|vcCtrl|vcSys|IRC5|Found by Netscan", devices()[1]);
            // The call returns false when nothing new was added.
            Assert.False(list.ImportFromNetscan().Result);
        }
    }
}

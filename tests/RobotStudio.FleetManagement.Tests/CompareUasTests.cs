/*
 * Runs the backup comparison and the UAS update actions end to end through JobEngine, against
 * controller folders that the constructor writes again before each test. Small helpers change the
 * virtual controller's files between backups, build CompareFolder actions whose five ignore flags
 * all take one value, and write a password-protected zip holding the two UAS parts. The comparison
 * test takes three backups, checks the verdict with and without filters, and reads the differences
 * back from the XML report. The update test grants a user the rights it needs and checks both
 * parts in controller.xml; the error test covers a wrong password and a wildcard backup name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ABB.Robotics.RobotStudio;
using ICSharpCode.SharpZipLib.Zip;
using RobotStudio.FleetManagement.Core.Communication;
using Xunit;
using static RobotStudio.FleetManagement.Tests.ControllerFolder;

namespace RobotStudio.FleetManagement.Tests
{
    /// <summary>CompareFolder on backups of a controller folder and UpdateUAS, through JobEngine's default container.</summary>
    public class CompareUasTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh folders and
        /// FLEETMGMT_CONTROLLERS pointed at them.
        /// </summary>
        public CompareUasTests() => Write();

        /// <summary>
        /// Reads controller.xml, lets the caller edit its root, and saves it again, so later
        /// connections see the new attributes or elements.
        /// </summary>
        static void Change(string dir, Action<XElement> change)
        {
            var file = Path.Combine(dir, "controller.xml");
            var doc = XDocument.Load(file);
            change(doc.Root);
            doc.Save(file);
        }

        /// <summary>
        /// Replaces every occurrence; if the text is not found, the file is left as it was without
        /// any error, and the test only fails later at the comparison.
        /// </summary>
        static void Edit(string file, string from, string to) => File.WriteAllText(file, File.ReadAllText(file).Replace(from, to));

        static void Backup(string root, string name)
        {
            // Always backs up the virtual controller in the Execute stage; with Overwrite=false
            // each name must be new under the given root.
            Ok(Run(E, VcAddress, Jobs.Action("IRC5.Backup", "BackupRootPath=" + root, "BackupName=" + name, "Overwrite=false")));
        }

        static ActionInfo Compare(string root, string name1, string name2, bool ignore)
        {
            // One flag drives all five ignore options, so these checks can show that the filters
            // together hide a change, but not which filter does it.
            return Jobs.Action("IRC5.CompareFolder", "BackupName={systemname}", "CompareFolderRootPath1=" + root, "CompareFolderName1=" + name1,
                "CompareFolderRootPath2=" + root, "CompareFolderName2=" + name2, "IgnoreComments=" + ignore, "IgnorePersVariables=" + ignore,
                "IgnoreCase=" + ignore, "IgnoreWhiteSpace=" + ignore, "IgnoreBackInfo=" + ignore);
        }

        /// <summary>
        /// The password is set on the stream before any entry is added, so both entries are written
        /// encrypted.
        /// </summary>
        static string Zip(string password)
        {
            var file = Path.Combine(Jobs.NewDirectory(), "uas.zip");
            using (var zip = new ZipOutputStream(File.Create(file)) { Password = password })
            {
                // The second name is lower case; UasZipHelper looks entries up ignoring case, so
                // it still finds UasGroups.xml. Splitting "NetworkAccessManager.xml=<Nam/>" gives
                // exactly two parts, because the XML contains no '='.
                foreach (var entry in new[] { "NetworkAccessManager.xml=<Nam/>", "uasgroups.xml=<Groups/>" }.Select(e => e.Split('=')))
                {
                    zip.PutNextEntry(new ZipEntry(entry[0]));
                    var bytes = Encoding.UTF8.GetBytes(entry[1]);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
            // The using block has already closed the stream here, so the file on disk is a
            // complete zip.
            return file;
        }

        [Fact]
        public void CompareFolder_ComparesTwoBackupsWithFilters_AndReportsDifferences()
        {
            var root = Jobs.NewDirectory();
            var main = Path.Combine(Vc, "RAPID/T_ROB1/Main.mod");
            Backup(root, "b1");
            // Only a comment, a PERS value, case and white space change; the backup date moves an hour on.
            Edit(main, "! kg", "! pounds");
            Edit(main, "nCount:=42", "nCount:=43");
            Edit(main, "MoveL pHome", "movel   pHome");
            // Main.mod has just been edited in three places; b1 and b2 differ only in those edits
            // and the clock offset.
            Change(Vc, c => c.SetAttributeValue("ClockOffset", 3600));
            Backup(root, "b2");
            // These changes come after b2, so b2 and b3 differ by one changed file and one added
            // file, which no ignore option hides.
            Edit(Path.Combine(Vc, "RAPID/T_BG/Bg.mod"), "nBg:=1", "nBg:=2");
            Put(Vc, "RAPID/T_ROB1/New.mod", "MODULE New\nENDMODULE\n");
            Backup(root, "b3");

            Ok(Run(V, VcAddress, Compare(root, "b1", "b2", true)));
            Ok(Run(E, VcAddress, Compare(root, "b1", "b2", true)), "Same");
            // With every filter off, the same two backups are reported as two differing files.
            Ok(Run(E, VcAddress, Compare(root, "b1", "b2", false)), "2 files differ");

            var settings = new JobSettings { ReportTemplatePath = Path.Combine(AppConfiguration.DataDirectory, "DocumentTemplates", "ReportTemplate.xlsx") };
            Ok(Run(E, VcAddress, Compare(root, "b2", "b3", true), s: settings), "2 files differ");
            // Jobs.Run filled in LogDirectory, and the report is named after that folder:
            // Report_<folder name>.xml inside it.
            var report = Path.Combine(settings.LogDirectory, "Report_" + Path.GetFileName(settings.LogDirectory) + ".xml");
            // Groups the Data cells of the Differences table by column name, so each name maps to
            // its values across all rows.
            var rows = XDocument.Load(report).Descendants("Details").Single(d => (string)d.Attribute("category") == "Differences")
                .Elements("Data").ToLookup(d => (string)d.Attribute("name"), d => d.Value);
            Assert.Equal(new[] { "File added to path 2", "File differ" }, rows["Type of difference"].OrderBy(v => v));
            Assert.Equal(new[] { "Bg.mod", "New.mod" }, rows["File name"].OrderBy(v => v));
            // Backslashes are turned into slashes so that the paths compare equal on any platform;
            // OrderBy makes all three checks independent of row order.
            Assert.Equal(new[] { "RAPID/T_BG", "RAPID/T_ROB1" }, rows["Relative path"].Select(p => p.Replace('\\', '/')).OrderBy(v => v));
        }

        [Fact]
        public void UpdateUas_WritesBothPartsToController()
        {
            // The user written by default holds only UAS_BACKUP; this Admin also holds
            // UAS_UAS_ADMINISTRATION.
            Change(Real, c => c.Add(new XElement("User", new XAttribute("Name", "Admin"), new XAttribute("Password", "a"),
                new XAttribute("Grants", "UAS_BACKUP, UAS_UAS_ADMINISTRATION"))));
            var admin = new JobParameters { LoginName = "Admin", LoginPassword = "a" };
            var update = Jobs.Action("IRC5.UpdateUAS", "UasFilePath=" + Zip("pw"), "Secure_UasFilePassword=pw");
            Ok(Run(V, "127.0.0.1", update, admin));
            Ok(Run(E, "127.0.0.1", update, admin));
            // Lists the Uas elements in document order as Part=content; NAM must come before
            // UAS_GROUP.
            var parts = XDocument.Load(Path.Combine(Real, "controller.xml")).Root.Elements("Uas").Select(u => u.Attribute("Part").Value + "=" + u.Value);
            Assert.Equal(new[] { "NAM=<Nam/>", "UAS_GROUP=<Groups/>" }, parts);
        }

        [Fact]
        public void ErrorPaths()
        {
            var update = Jobs.Action("IRC5.UpdateUAS", "UasFilePath=" + Zip("pw"), "Secure_UasFilePassword=wrong");
            // This runs under default credentials, whose user holds only UAS_BACKUP, and Verify
            // reports that the user is not allowed.
            Assert.Equal("The operation was not allowed for the given user.", Run(V, "127.0.0.1", update).Text);
            Assert.Equal("Failed to read UAS from file", Run(E, "127.0.0.1", update).Text);
            // A failed update writes no Uas element at all.
            Assert.Empty(XDocument.Load(Path.Combine(Real, "controller.xml")).Root.Elements("Uas"));

            var root = Jobs.NewDirectory();
            Backup(root, "b1");
            // The wildcard name "c*" is rejected with this message.
            Assert.Equal("Empty backup name", Run(E, VcAddress, Compare(root, "b1", "c*", true)).Text);
        }
    }
}

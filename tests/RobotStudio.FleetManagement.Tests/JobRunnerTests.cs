/*
 * Starts the job runner as a separate process through the example's JobRunnerHost and drives it
 * over WCF. Each device result the host raises is queued as an address and result pair. The first
 * test runs a read on both controllers and checks the results, the report files and a clean
 * shutdown. The second aborts a job of slow external tools and checks that only the first device
 * reported, ending as Canceled. Both tests kill the process in finally if it is still running.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.FleetManagement.Example;
using Xunit;

namespace RobotStudio.FleetManagement.Tests
{
    /// <summary>The job runner program, started and commanded over WCF by the example's add-in part.</summary>
    public class JobRunnerTests
    {
        static DeviceInfo Device(string address) => new DeviceInfo { NetworkAddress = address };

        static JobRunnerHost Start(ConcurrentQueue<Tuple<string, JobResult>> reports)
        {
            var host = new JobRunnerHost();
            // Subscribes before Start, so no report from the new process is missed.
            host.Reported += (stage, address, result) => reports.Enqueue(Tuple.Create(address, result));
            host.Start();
            return host;
        }

        [Fact]
        public void Run_ReportsEachDevicesResultAndTheReportFromTheJobRunnerProcess()
        {
            ControllerFolder.Write(); // the job runner process inherits FLEETMGMT_CONTROLLERS
            var reports = new ConcurrentQueue<Tuple<string, JobResult>>();
            var host = Start(reports);
            try
            {
                var settings = new JobSettings
                {
                    LogDirectory = Jobs.NewDirectory(),
                    MaxParallelism = 2,
                    ReportTemplatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocumentTemplates", "ReportTemplate.xlsx"),
                };
                var read = Jobs.Action("IRC5.ReadData", "Prefix=CONFIG/MOC", "DataUrl=ROBOT_SERIAL_NUMBER/ROB_1/robot_serial_number_low_part");
                // Run returns only after the job has ended; the checks below rely on every report
                // having arrived by then.
                host.Run(JobExecutionStage.Execute, new[] { read }, new JobParameters { UseDefaultCredentials = true },
                    new[] { Device("LocalVC/vc1"), Device("127.0.0.1") }, settings);

                foreach (var address in new[] { "LocalVC/vc1", "127.0.0.1" })
                {
                    var result = reports.Last(r => r.Item1 == address).Item2;
                    Assert.True(SuccessLevel.Success == result.SuccessLevel, result.Text);
                    Assert.Equal("5017", result.Text);
                }
                var report = Path.Combine(settings.LogDirectory, "Report_" + Path.GetFileName(settings.LogDirectory));
                // Both devices share the same serial number data, so the report lists 1200-5017
                // twice.
                Assert.Equal(new[] { "1200-5017", "1200-5017" }, XDocument.Load(report + ".xml").Descendants("SerialNumber").Select(e => e.Value));
                Assert.True(File.Exists(report + ".xlsx") && File.Exists(Path.Combine(settings.LogDirectory, "log.txt")));

                host.Shutdown();
                // Shutdown ends the job runner process before it returns.
                Assert.True(host.Process.HasExited);
            }
            finally
            {
                // Only kills the process if a failed check skipped the shutdown.
                if (!host.Process.HasExited) host.Process.Kill();
            }
        }

        [Fact]
        public async Task Abort_CancelsTheRunningJob()
        {
            var reports = new ConcurrentQueue<Tuple<string, JobResult>>();
            var host = Start(reports);
            try
            {
                var devices = new[] { Device("127.0.0.2"), Device("127.0.0.3"), Device("127.0.0.4") };
                // Each device runs a three-second sleep, so three devices give the abort time to
                // land during the first one.
                var sleep = Jobs.Action("General.ExternalTool", "ToolPath=/bin/sleep", "Arguments=3", "Timeout=0");
                var job = Task.Run(() => host.Run(JobExecutionStage.Execute, new[] { sleep }, new JobParameters { UseDefaultCredentials = true },
                    devices, new JobSettings { LogDirectory = Jobs.NewDirectory() }));
                while (reports.IsEmpty && !job.IsCompleted) Thread.Sleep(50);
                Thread.Sleep(1000); // the first device's sleep has started
                host.Abort();

                // The job must end within 20 s of the abort.
                Assert.Same(job, await Task.WhenAny(job, Task.Delay(20000)));
                // Run has ended with the first device's tool cancelled and the later devices never started.
                Assert.All(reports, r => Assert.Equal("127.0.0.2", r.Item1));
                // The last report, the first device's, ends as Canceled.
                Assert.Equal(SuccessLevel.Canceled, reports.Last().Item2.SuccessLevel);
            }
            finally
            {
                host.Process.Kill();
            }
        }
    }
}

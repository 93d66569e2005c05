using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.FleetManagement.Example;
using Xunit;

namespace RobotStudio.FleetManagement.Tests
{
    /// <summary>The job runner program, started and commanded over WCF by the example's add-in part.</summary>
    public class JobRunnerTests
    {
        static DeviceInfo Device(string address, string comments) => new DeviceInfo { NetworkAddress = address, Comments = comments };

        static JobRunnerHost Start(ConcurrentQueue<Tuple<string, JobResult>> reports)
        {
            var host = new JobRunnerHost();
            host.Reported += (stage, address, result) => reports.Enqueue(Tuple.Create(address, result));
            host.Start();
            return host;
        }

        [Fact]
        public void Run_ReportsEachDevicesResultFromTheJobRunnerProcess()
        {
            var reports = new ConcurrentQueue<Tuple<string, JobResult>>();
            var host = Start(reports);
            try
            {
                var settings = new JobSettings { LogDirectory = Jobs.NewDirectory(), MaxParallelism = 2 };
                // The tool's exit code comes from the device's comments: device info and action parameters make the trip.
                var tool = Jobs.Action("General.ExternalTool", "ToolPath=/bin/sh", "Arguments=-c \"exit {Comments}\"", "Timeout=30");
                host.Run(JobExecutionStage.Execute, new[] { tool }, new JobParameters { UseDefaultCredentials = true },
                    new[] { Device("127.0.0.2", "0"), Device("127.0.0.3", "3") }, settings);

                Assert.Equal(SuccessLevel.Success, reports.Last(r => r.Item1 == "127.0.0.2").Item2.SuccessLevel);
                var failed = reports.Last(r => r.Item1 == "127.0.0.3").Item2;
                Assert.Equal(SuccessLevel.Failure, failed.SuccessLevel);
                Assert.Equal("ExitCode=3", failed.Text);
                Assert.Contains("ExitCode=3", File.ReadAllText(Path.Combine(settings.LogDirectory, "log.txt")));

                host.Shutdown();
                Assert.True(host.Process.HasExited);
            }
            finally
            {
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
                var devices = new[] { Device("127.0.0.2", ""), Device("127.0.0.3", ""), Device("127.0.0.4", "") };
                var sleep = Jobs.Action("General.ExternalTool", "ToolPath=/bin/sleep", "Arguments=3", "Timeout=0");
                var watch = Stopwatch.StartNew();
                var job = Task.Run(() => host.Run(JobExecutionStage.Execute, new[] { sleep }, new JobParameters { UseDefaultCredentials = true },
                    devices, new JobSettings { LogDirectory = Jobs.NewDirectory() }));
                while (reports.IsEmpty && !job.IsCompleted) Thread.Sleep(50);
                Thread.Sleep(1000); // the first device's sleep has started
                host.Abort();

                Assert.Same(job, await Task.WhenAny(job, Task.Delay(20000)));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(7), watch.Elapsed.ToString());
                Assert.All(reports, r => Assert.Equal("127.0.0.2", r.Item1));
                Assert.Equal(SuccessLevel.Success, reports.Last().Item2.SuccessLevel);
            }
            finally
            {
                host.Process.Kill();
            }
        }
    }
}

/*
 * Provides the pieces that the JobEngine tests share: a host that records every result the job
 * runner reports, and helpers that build actions, make temporary folders and run a job to its end.
 * Jobs.Run creates a new RecordingHost for each job, hands it to JobEngine.RunAsync and blocks
 * until the job ends. Callers then read each device's last result through Final.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RobotStudio.FleetManagement.Core;
using RobotStudio.FleetManagement.Core.Communication;
using Xunit;

// Jobs share process-wide state (the controllers setting, RobControllerConnection.CheckForPCInterfaceOption).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RobotStudio.FleetManagement.Tests
{
    /// <summary>The add-in's side of a job: records what the job runner reports.</summary>
    public class RecordingHost : IWcfJobRunnerHost
    {
        /// <summary>
        /// A concurrent queue, because devices run in parallel can report from several threads at
        /// once.
        /// </summary>
        public ConcurrentQueue<Tuple<JobExecutionStage, string, JobResult>> Reports = new ConcurrentQueue<Tuple<JobExecutionStage, string, JobResult>>();

        public void Initialized() { }
        public void Exiting() { }
        /// <summary>
        /// The host never reports a pause, so jobs run straight through.
        /// </summary>
        public bool IsPaused() => false;

        public void ReportResult(JobExecutionStage stage, string networkAddress, JobResult result)
        {
            Reports.Enqueue(Tuple.Create(stage, networkAddress, result));
        }

        /// <summary>The last result reported for a device.</summary>
        public JobResult Final(string networkAddress) => Reports.Last(r => r.Item2 == networkAddress).Item3;
    }

    public static class Jobs
    {
        public static ActionInfo Action(string id, params string[] nameValues)
        {
            // Splits at the first '=' only, so a value may itself contain '=' or be empty, as in
            // "TargetFile=". A repeated name makes ToDictionary throw, and a parameter without '='
            // fails when its value is indexed.
            return new ActionInfo
            {
                ActionId = id,
                ActionParameters = nameValues.Select(nv => nv.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]),
            };
        }

        public static string NewDirectory()
        {
            // Eight hex characters of a new GUID, under the temp folder.
            var dir = Path.Combine(Path.GetTempPath(), "fm-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs a job through JobEngine as the job runner service does, and waits for its end.</summary>
        public static RecordingHost Run(JobExecutionStage stage, JobSettings settings, JobParameters jobParams, DeviceInfo[] devices, params ActionInfo[] actions)
        {
            var host = new RecordingHost();
            // Writes the default into the caller's settings object, so the caller can later find
            // the report in settings.LogDirectory.
            if (settings.LogDirectory == null) settings.LogDirectory = NewDirectory();
            // Wait blocks until the job ends; any exception arrives wrapped in an
            // AggregateException.
            new JobEngine(settings).RunAsync(stage, actions, jobParams, devices, CancellationToken.None, host).Wait();
            return host;
        }
    }
}

/*
 * Implements the job runner's service side as one shared service object whose calls may run
 * concurrently. Constructing it starts a watchdog that ends the process with exit code 1 once Ping
 * has not been called for over a minute. SetHost should be called before Run, because Run passes
 * the stored host, with a fresh cancellation token, to a new JobEngine. Abort cancels the token
 * made by the latest Run and exits the process a minute later; Shutdown exits after three seconds.
 */
using RobotStudio.FleetManagement.Core.Communication;
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace RobotStudio.FleetManagement.Core.Communication
{
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single)]
    public class WcfJobRunnerService : IWcfJobRunner
    {
        IWcfJobRunnerHost _host;
        CancellationTokenSource _cancellationTokenSource;
        DateTime _lastPing = DateTime.UtcNow;
        object _lock = new object();

        public WcfJobRunnerService()
        {
            // The loop is started without being awaited, so it runs for the life of the process
            // alongside incoming calls.
            RunWatchDog();
        }

        private async void RunWatchDog()
        {
            while (true)
            {
                await Task.Delay(5000);

                // Checked every 5 seconds, so the process exits between 60 and about 65 seconds
                // after the last Ping.
                if (_lastPing < DateTime.UtcNow.AddMinutes(-1))
                {
                    // Close down
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// The stored host is passed to the JobEngine in every later Run, so it has to be set
        /// before the first Run.
        /// </summary>
        public void SetHost(IWcfJobRunnerHost host)
        {
            _host = host;
        }

        public void Ping()
        {
            _lastPing = DateTime.UtcNow;
        }

        public async Task Run(JobExecutionStage stage, ActionInfo[] actionInfos, JobParameters jobParams, DeviceInfo[] devices, JobSettings settings)
        {
            // Each Run replaces the shared source, so Abort only cancels the job started most
            // recently.
            _cancellationTokenSource = new CancellationTokenSource();

            var engine = new JobEngine(settings);
            await engine.RunAsync(stage, actionInfos, jobParams, devices, _cancellationTokenSource.Token, _host);
        }

        /// <summary>
        /// Aborts any executing jobs
        /// </summary>
        public async void Abort()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                // Waits a minute after cancelling so running actions can stop, then exits whether
                // or not they have.
                await Task.Delay(60000);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Issues shutdown of the host, service is unusable after this
        /// </summary>
        public async void Shutdown()
        {
            await Task.Delay(3000);
            Environment.Exit(0);
        }
    }
}

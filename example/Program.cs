// The Fleet Management add-in's part of a job, as a console program: loads (or finds with Netscan) the device list,
// starts the job runner program, runs the job there and prints every result the job runner reports.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using RobotStudio.FleetManagement.Core;
using RobotStudio.FleetManagement.Core.Communication;

namespace RobotStudio.FleetManagement.Example
{
    /// <summary>The add-in's side: hosts IWcfJobRunnerHost, starts the job runner program and commands it.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class JobRunnerHost : IWcfJobRunnerHost
    {
        /// <summary>
        /// The job runner program is looked for next to this program's own files, whatever the
        /// current directory is.
        /// </summary>
        public static readonly string RunnerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RobotStudio.FleetManagement.JobRunner.exe");
        /// <summary>
        /// Set by the runner's Initialized call, and Start waits on it for up to 30 seconds. With
        /// the single-instance, multiple-concurrency service behavior, this one object receives
        /// every callback from the runner, possibly on several threads at once.
        /// </summary>
        private readonly ManualResetEventSlim _initialized = new ManualResetEventSlim();
        private ServiceHost _serviceHost;
        private ChannelFactory<IWcfJobRunner> _factory;
        /// <summary>
        /// Channel used for Ping, Abort and Shutdown. Run opens a second channel of its own, so
        /// this one stays free while a job runs.
        /// </summary>
        private IWcfJobRunner _runner;

        public Process Process { get; private set; }
        public event Action<JobExecutionStage, string, JobResult> Reported;

        public void Initialized() => _initialized.Set();
        public void Exiting() => Console.WriteLine("Job runner exiting");
        /// <summary>
        /// The host never asks the runner to pause.
        /// </summary>
        public bool IsPaused() => false;

        public void ReportResult(JobExecutionStage stage, string networkAddress, JobResult result)
        {
            Console.WriteLine("{0} {1}: {2} {3}", stage, networkAddress, result.SuccessLevel, result.Text);
            Reported?.Invoke(stage, networkAddress, result);
        }

        /// <summary>
        /// No transport security and unlimited send and receive timeouts, so a Run call lasting
        /// hours and long idle gaps between calls do not fault the channels. The host endpoint and
        /// both client channels use this binding.
        /// </summary>
        private static NetTcpBinding Binding() => new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.MaxValue, ReceiveTimeout = TimeSpan.MaxValue };

        private static string FreeAddress(string name)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "net.tcp://127.0.0.1:" + port + "/" + name;
        }

        /// <summary>Hosts this on loopback, starts the job runner program and waits until it has initialized.</summary>
        public void Start()
        {
            var hostAddress = FreeAddress("JobRunnerHost");
            var runnerAddress = FreeAddress("JobRunner");
            _serviceHost = new ServiceHost(this);
            _serviceHost.AddServiceEndpoint(typeof(IWcfJobRunnerHost), Binding(), hostAddress);
            // The host must be open before the runner starts, because the runner calls Initialized
            // on hostAddress as soon as it is up.
            _serviceHost.Open();

            // The host address comes first and the runner's own address second, which is the order
            // the runner's Main reads them in.
            var args = hostAddress + " " + runnerAddress;
            // Under Mono the runner is started through the mono command, with its path quoted.
            // Elsewhere the exe is started directly. In both cases the shell is not used.
            Process = Type.GetType("Mono.Runtime") != null
                ? Process.Start(new ProcessStartInfo("mono", "\"" + RunnerPath + "\" " + args) { UseShellExecute = false })
                : Process.Start(new ProcessStartInfo(RunnerPath, args) { UseShellExecute = false });
            // If the runner does not call Initialized within 30 seconds, Start throws
            // TimeoutException and no channel to the runner is created.
            if (!_initialized.Wait(TimeSpan.FromSeconds(30)))
            {
                throw new TimeoutException("The job runner did not start.");
            }
            // The channel is created only after Initialized, because the runner opens its own
            // endpoint before making that call, so runnerAddress is already listening here.
            _factory = new ChannelFactory<IWcfJobRunner>(Binding(), runnerAddress);
            _runner = _factory.CreateChannel();
        }

        /// <summary>Runs a job in the job runner and pings it until the job has ended.</summary>
        public void Run(JobExecutionStage stage, ActionInfo[] actions, JobParameters jobParams, DeviceInfo[] devices, JobSettings settings)
        {
            // Under Mono the call returns when the job has ended and hands back no task.
            var job = Task.Run(() => _factory.CreateChannel().Run(stage, actions, jobParams, devices, settings)?.Wait());
            // The job runs on a worker task over a fresh channel. Meanwhile this thread pings the
            // runner once right away and again after every 10 seconds the job is still going, so a
            // job of 25 seconds gives three pings. If the Run call or its task fails, job.Wait
            // rethrows the failure as an AggregateException.
            do
            {
                _runner.Ping();
            }
            while (!job.Wait(TimeSpan.FromSeconds(10)));
        }

        /// <summary>
        /// Sent over _runner while Run's own channel is still waiting on the job, so a job can be
        /// aborted while it runs.
        /// </summary>
        public void Abort() => _runner.Abort();

        /// <summary>Shuts the job runner down and waits for its end.</summary>
        public void Shutdown()
        {
            // The service host is closed last, after the process has exited, so the runner's
            // Exiting call from its exit handler still finds the host open.
            _runner.Shutdown();
            Process.WaitForExit();
            _serviceHost.Close();
        }
    }

    public static class Program
    {
        private const string Usage = "Usage: RobotStudio.FleetManagement.Example.exe [--user NAME --password PASSWORD] [--allow-running] [--simulated]\n" +
            "    [--parallel N] [--log DIR] <device list .xlsx> <Verify|Execute> <ActionId> [Name=Value ...] [<ActionId> [Name=Value ...] ...]";

        public static int Main(string[] args)
        {
            // Default credentials are used unless --user names a login.
            var jobParams = new JobParameters { UseDefaultCredentials = true };
            var settings = new JobSettings
            {
                LogDirectory = Path.GetFullPath("Job_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")),
                ReportTemplatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocumentTemplates", "ReportTemplate.xlsx"),
            };
            // Options may appear anywhere. Every other argument, including an unknown option, is
            // kept in order as a positional argument.
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // An option with a value consumes the next argument. If such an option comes
                    // last with no value, it throws IndexOutOfRangeException. A --parallel value
                    // that is not an integer throws FormatException.
                    case "--user": jobParams.LoginName = args[++i]; jobParams.UseDefaultCredentials = false; break;
                    case "--password": jobParams.LoginPassword = args[++i]; break;
                    case "--allow-running": jobParams.AllowExecutionStateRunning = true; break;
                    case "--simulated": settings.SimulatedConnection = true; break;
                    case "--parallel": settings.MaxParallelism = int.Parse(args[++i]); break;
                    case "--log": settings.LogDirectory = Path.GetFullPath(args[++i]); break;
                    default: rest.Add(args[i]); break;
                }
            }
            JobExecutionStage stage;
            // The arguments must include the device list path, a stage name and an action id. If
            // rest[2] held '=', it would be a parameter with no action before it; this check rules
            // that out, so actions.Last() below always finds an action. Stage names are matched
            // with case, so "verify" gives the usage text and exit code 2.
            if (rest.Count < 3 || !Enum.TryParse(rest[1], out stage) || rest[2].Contains("="))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            var actions = new List<ActionInfo>();
            foreach (var arg in rest.Skip(2))
            {
                // The argument is split at the first '=' only, so Name=a=b sets Name to a=b on the
                // latest action. A repeated name overwrites the earlier value. The arguments
                // Backup Dir=x Check give two actions: Backup with Dir=x, and Check with no
                // parameters.
                var nameValue = arg.Split(new[] { '=' }, 2);
                if (nameValue.Length == 2)
                {
                    actions.Last().ActionParameters[nameValue[0]] = nameValue[1];
                }
                else
                {
                    actions.Add(new ActionInfo { ActionId = arg, ActionParameters = new Dictionary<string, string>() });
                }
            }

            var deviceList = new DeviceListDocument();
            // An existing file is loaded. Otherwise the devices found by Netscan are saved under
            // that path, so the next run with the same path loads them.
            if (File.Exists(rest[0]))
            {
                deviceList.Load(rest[0]);
            }
            else
            {
                deviceList.ImportFromNetscan().Wait();
                deviceList.SaveAs(rest[0]);
                Console.WriteLine("Device list found by Netscan saved to " + rest[0]);
            }

            var host = new JobRunnerHost();
            host.Start();
            // Setting Cancel keeps this process running, and the handler only asks the runner to
            // abort. Run keeps waiting until the job ends.
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                Console.WriteLine("Aborting the job");
                host.Abort();
            };
            host.Run(stage, actions.ToArray(), jobParams, deviceList.Devices.ToArray(), settings);
            host.Shutdown();

            // Report names follow the log folder's name, so a log folder named Job_A gives
            // Report_Job_A.xlsx inside it.
            var name = Path.GetFileName(settings.LogDirectory);
            Console.WriteLine("Log: " + Path.Combine(settings.LogDirectory, "log.txt"));
            Console.WriteLine("Reports: " + Path.Combine(settings.LogDirectory, "Report_" + name + ".xlsx") + ", Report_" + name + ".xml");
            // The exit code is 0 whatever the success levels of the reported results.
            return 0;
        }
    }
}

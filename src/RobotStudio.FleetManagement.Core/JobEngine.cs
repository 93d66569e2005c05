/*
 * Runs a list of actions against many devices in parallel and reports each device's outcome. An
 * Autofac container supplies the connection type (simulated or real), one shared NLog LogFactory,
 * and action classes resolved by the id in their ActionIdAttribute. RunAsync queues the devices in
 * a shared collection that MaxParallelism worker tasks drain. For each device, a worker runs the
 * actions in order, stops at the first non-success, and reports the result. It then connects again
 * to record the serial number and controller id. When all workers end, the log is flushed and, if
 * a log directory is set, the report document is saved.
 */
using RobotStudio.FleetManagement.Core.Irc5;
using Autofac;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;
using System.Reflection;
using System.Collections.Concurrent;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace RobotStudio.FleetManagement.Core
{
    public class JobEngine
    {
        public JobEngine(JobSettings settings) : this(
            GetDefaultContainer(settings),
            settings
        )
        {
        }

        public JobEngine(IContainer container, JobSettings settings)
        {
            _container = container;
            _settings = settings;
        }

        /// <summary>
        /// Picks the IIrc5Connection implementation by SimulatedConnection, registers a single
        /// LogFactory instance, and registers each type in this assembly that carries
        /// ActionIdAttribute as a named ActionBase keyed by that id.
        /// </summary>
        private static IContainer GetDefaultContainer(JobSettings settings)
        {
            var builder = new ContainerBuilder();

            if (settings.SimulatedConnection)
            {
                builder.RegisterType<DeviceSimulator.Irc5SimulatedConnection>()
                   .As<IIrc5Connection>();
            }
            else
            {
                builder.RegisterType<Irc5.Irc5Connection>()
                   .As<IIrc5Connection>();
            }

            builder.RegisterType<DeviceSimulator.DeviceSimulatorConnection>()
               .As<DeviceSimulator.DeviceSimulatorConnection>();

            builder.RegisterInstance(CreateDefaultLogFactory(settings.LogDirectory));
            builder.RegisterAssemblyTypes(Assembly.GetExecutingAssembly())
                   .Where(t => t.GetCustomAttribute<ActionIdAttribute>() != null)
                   .Named<ActionBase>(t => t.GetCustomAttribute<ActionIdAttribute>().Id);

            return builder.Build();
        }

        /// <summary>
        /// Both targets receive messages at Info and above from every logger; the file target
        /// flushes after each write, so log.txt stays current.
        /// </summary>
        private static LogFactory CreateDefaultLogFactory(string logDir)
        {
            var config = new LoggingConfiguration();

            var consoleTarget = new ConsoleTarget();
            config.AddTarget("console", consoleTarget);
            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Info, consoleTarget));

            // Directory.CreateDirectory throws for a null or empty path, so building the default
            // container requires LogDirectory to be set.
            Directory.CreateDirectory(logDir);
            var fileTarget = new FileTarget {
                AutoFlush = true,
                FileName = Path.Combine(logDir, "log.txt"),
            };
            config.AddTarget("file", fileTarget);
            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Info, fileTarget));

            return new LogFactory {
                Configuration = config,
            };
        }

        /// <summary>
        /// Returns at once; the job runs on a thread-pool task that blocks until every worker is
        /// done and the report is saved. Workers check cancellation only before taking the next
        /// device, and a running action sees the token only through Run.
        /// </summary>
        public Task RunAsync(
            JobExecutionStage stage,
            ActionInfo[] actionInfos,
            JobParameters jobParams,
            DeviceInfo[] devices,
            CancellationToken cancellationToken,
            IWcfJobRunnerHost host
        )
        {
            return Task.Run(() => {
                // One start time is shared by every action and by the report, so date and time
                // substitutions match across devices.
                var startTime = DateTime.Now;
                using (var scope = _container.BeginLifetimeScope())
                {
                    ReportDocument reportDoc = null;
                    if (!String.IsNullOrEmpty(_settings.LogDirectory))
                    {
                        // The report name comes from the last segment of the log directory: for
                        // example, a LogDirectory ending in Job7 gives Report_Job7.xlsx and
                        // Report_Job7.xml inside it.
                        var reportFilename = string.Format("Report_{0}.xlsx", Path.GetFileName(_settings.LogDirectory));
                        var reportXmlFilename = string.Format("Report_{0}.xml", Path.GetFileName(_settings.LogDirectory));
                        reportDoc = new ReportDocument(
                            Path.Combine(_settings.LogDirectory, reportFilename),
                            Path.Combine(_settings.LogDirectory, reportXmlFilename)
                        );
                    }

                    var logFactory = scope.Resolve<LogFactory>();
                    var logger = logFactory.GetLogger("JobEngine");
                    logger.Info("Starting Job");
                    var reportResultLogger = logFactory.GetLogger("ReportResult");

                    foreach (var actionInfo in actionInfos)
                    {
                        logger.Info("ActionId: " + actionInfo.ActionId);
                        foreach (var kvp in actionInfo.ActionParameters)
                        {
                            logger.Info("Parameter " + kvp.Key + "=" + kvp.Value);
                        }
                    }
                    
                    // The collection is used as a thread-safe queue and is never marked complete;
                    // workers call the non-blocking TryTake and stop once it is empty.
                    var blockingDevices = new BlockingCollection<DeviceInfo>();
                    foreach (var d in devices)
                    {
                        blockingDevices.Add(d);
                    }

                    // MaxParallelism workers are created whatever the device count; with zero, no
                    // worker runs and the job ends at once with no results.
                    var tasks = new Task[this._settings.MaxParallelism];
                    for (int i = 0; i < this._settings.MaxParallelism; ++i)
                    {
                        int taskIndex = i;
                        tasks[i] = Task.Run(() => {
                            // Worker start times are staggered by 250 ms per index, so worker 3
                            // starts 750 ms after worker 0.
                            Thread.Sleep(taskIndex * 250);
                            logger.Info("Starting processing task " + taskIndex);

                            while (true)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    logger.Info("Cancelled processing task " + taskIndex);
                                    break;
                                }

                                // While the host reports paused, the worker polls every 200 ms
                                // without taking a device; the cancellation check above still ends
                                // it during a pause.
                                if (host.IsPaused())
                                {
                                    Thread.Sleep(200);
                                    continue;
                                }

                                DeviceInfo d;
                                if (!blockingDevices.TryTake(out d))
                                {
                                    logger.Info("Ended processing task " + taskIndex);
                                    break;
                                }

                                try
                                {
                                    var result = JobResult.Success;
                                    // j numbers the actions from 1, so that with several actions
                                    // each report entry is prefixed, e.g. "2 - " for the second; a
                                    // single action gets no prefix.
                                    int j = 0;
                                    foreach (var actionInfo in actionInfos) {
                                        ++j;
                                        // The registrations set no lifetime, so Autofac creates a
                                        // new action instance on each resolve, and the per-device
                                        // properties set below are not shared between workers.
                                        var action = scope.ResolveNamed<ActionBase>(actionInfo.ActionId);
                                        action.ActionInfo = actionInfo;
                                        action.JobParameters = jobParams;
                                        action.DeviceInfo = d;
                                        action.DateTime = startTime;
                                        action.SetReport(reportDoc, (actionInfos.Length > 1) ? string.Format("{0} - ", j) : "");
                                        // The short name is the last dot-separated part of the id,
                                        // e.g. "Irc5.Backup" gives "Backup"; it is reported with
                                        // the Working level before the action runs.
                                        var actionName = actionInfo.ActionId.Split('.').Last();
                                        ReportResult(host, reportResultLogger, reportDoc, stage, d.NetworkAddress,
                                                new JobResult(SuccessLevel.Working, actionName)
                                        );

                                        // The first result that is not Success ends the chain and
                                        // becomes the device's result; later actions are skipped.
                                        result = action.Run(stage, _container, cancellationToken);

                                        if (result.SuccessLevel != SuccessLevel.Success) {
                                            break;
                                        }
                                    }

                                    // When several actions all succeed, the last action's own text
                                    // is replaced by a summary; a single action keeps its own
                                    // result text.
                                    if ((result.SuccessLevel == SuccessLevel.Success) && (actionInfos.Length > 1))
                                    {
                                        result = new JobResult(SuccessLevel.Success, "All actions completed. See report for details.");
                                    }

                                    ReportResult(host, reportResultLogger, reportDoc, stage, d.NetworkAddress, result);

                                    // try to get the serial number
                                    using (var connection = scope.Resolve<IIrc5Connection>(
                                        TypedParameter.From(d),
                                        TypedParameter.From(logger)
                                    ))
                                    {
                                        // This step runs after the result is reported, even for
                                        // failed actions, on a connection built for this device
                                        // and logger. Any error here is only logged and never
                                        // changes the reported result.
                                        try
                                        {
                                            RobCredentials credentials;
                                            if (jobParams.UseDefaultCredentials) {
                                                credentials = RobCredentials.Default;
                                            }
                                            else {
                                                credentials = new RobCredentials(jobParams.LoginName, jobParams.LoginPassword);
                                            }
                                            connection.Connect(credentials);

                                            var serialNumber = connection.GetSerialNumber();
                                            // Report rows are keyed by network address, the same
                                            // key that ReportResult uses with AddItem.
                                            reportDoc?.SetSerialNumber(d.NetworkAddress, serialNumber);

                                            var controllerId = connection.GetControllerId();
                                            reportDoc?.SetControllerId(d.NetworkAddress, controllerId);
                                        }
                                        catch
                                        {
                                            logger.Error("Failed to get serial number for " + d.NetworkAddress);
                                        }

                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failed blocking Result call wraps the error in an
                                    // AggregateException; only the first inner exception is
                                    // reported, so the host sees text such as "JobException-Not
                                    // found". An exception here also skips the serial-number step
                                    // for that device.
                                    if (e is AggregateException)
                                    {
                                        e = ((AggregateException)e).InnerExceptions[0];
                                    }

                                    ReportResult(host, reportResultLogger, reportDoc, stage, d.NetworkAddress,
                                        new JobResult(SuccessLevel.Failure, e.GetType().Name + "-" + e.Message));

                                    logger.Error(e.ToString());
                                }
                            }
                        });
                    }

                    // Blocks the job task until every worker has stopped, through an empty queue
                    // or through cancellation.
                    Task.WhenAll(tasks).Wait();

                    if (cancellationToken.IsCancellationRequested)
                    {
                        logger.Info("Job cancelled.");
                    }
                    else
                    {
                        logger.Info("Finished Job");
                    }
                    logFactory.Flush();

                    if (reportDoc != null)
                    {
                        try
                        {
                            // Save gets the shared start time and the current time as the end
                            // time; a failure is only logged and does not fault the returned task.
                            reportDoc.Save(stage, actionInfos, jobParams, devices, startTime, DateTime.Now, _settings.ReportTemplatePath);
                        }
                        catch (Exception e)
                        {
                            logger.Error(e.ToString());
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Sends each status to the ReportResult log as stage;address;level;text, then to the
        /// report document if there is one, and then to the host. Host exceptions are swallowed, so
        /// a failing host does not stop the worker.
        /// </summary>
        private void ReportResult(
            IWcfJobRunnerHost host,
            Logger logger,
            ReportDocument reportDoc,
            JobExecutionStage stage,
            string networkAddress,
            JobResult jobResult
        )
        {
            logger.Info("{0};{1};{2};{3}", stage, networkAddress, jobResult.SuccessLevel, jobResult.Text);
            if (reportDoc != null)
            {
                reportDoc.AddItem(networkAddress, jobResult);
            }
            try
            {
                host.ReportResult(stage, networkAddress, jobResult);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the {Date} and {Time} keywords in the action parameters with the current date and time.
        /// </summary>
        /// <param name="actionInfo"></param>
        private void EvaluateGlobalParameters(ActionInfo actionInfo)
        {
            // Formats with the current culture's short date and time patterns, using the time of
            // this call.
            var now = System.DateTime.Now;
            foreach (var kvp in actionInfo.ActionParameters)
            {
                var res = kvp.Value.Replace(@"{Date}", now.Date.ToShortDateString())
                    .Replace(@"{Time}", now.ToShortTimeString());
                actionInfo.ActionParameters[kvp.Key] = res;
            }
        }


        /// <summary>
        /// Root container, built once; each RunAsync opens its own lifetime scope on it.
        /// </summary>
        private IContainer _container;
        private JobSettings _settings;
    }
}

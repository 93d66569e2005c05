/*
 * Runs an external program as a job action, with no controller connection involved. The Verify
 * stage succeeds at once. The Execute stage starts the tool with template-expanded arguments and
 * waits for it. It either waits up to a timeout in seconds or polls every 500 ms for cancellation,
 * then maps exit code 0 to success and any other code to failure.
 */
using System;
using Autofac;
using NLog;
using System.Diagnostics;
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    /// <summary>
    /// Run an external tool
    /// </summary>
    [ActionId("General.ExternalTool")]
    public class ExternalToolAction : ActionBase
    {
        /// <summary>
        /// This overrides Run on ActionBase directly, so the stage switch is handled here rather
        /// than through OnVerify/OnExecute. Any stage other than Verify or Execute throws
        /// ArgumentException.
        /// </summary>
        public override JobResult Run(JobExecutionStage stage, IContainer container, CancellationToken cancellationToken)
        {
            switch (stage)
            {
                case JobExecutionStage.Verify:
                    return JobResult.Success;

                case JobExecutionStage.Execute:
                    using (var scope = container.BeginLifetimeScope())
                    {
                        // The logger is named after the type and stage, for example
                        // "ExternalToolAction.Execute", and is resolved from a lifetime scope that
                        // is disposed when the stage ends.
                        var logger = scope.Resolve<NLog.LogFactory>().GetLogger(GetType().Name + "." + stage);
                        // A job cancelled before the tool starts returns Canceled without
                        // launching anything.
                        if (cancellationToken.IsCancellationRequested) return new JobResult(SuccessLevel.Canceled);
                        // No connection is passed, so only placeholders that need no controller
                        // can expand. ToolPath is used as given and only Arguments is expanded.
                        var templateFilter = new TemplateFilter(null, this);

                        var toolPath = ActionInfo.ActionParameters["ToolPath"];
                        var arguments = templateFilter.ReplaceStrings(ActionInfo.ActionParameters["Arguments"]);

                        int timeout;
                        // The timeout is in seconds. A missing or non-numeric value leaves 0,
                        // which selects the wait-for-cancellation branch below.
                        int.TryParse(ActionInfo.ActionParameters["Timeout"],out timeout);

                       
                        // The process handle is disposed when the scope ends, on every return
                        // path.
                        using var p = Process.Start(toolPath, arguments);

                        // During a positive timeout the cancellation token is not checked, so the
                        // job only ends when the tool exits or the timeout expires. For example,
                        // Timeout=30 waits up to 30000 ms.
                        if (timeout > 0)
                        {
                            //Wait until exit or until timeout
                            if (!p.WaitForExit(timeout * 1000))
                            {
                                try
                                {
                                    // A failure to kill is only logged. The job is still reported
                                    // as a timeout failure.
                                    p.Kill();
                                }
                                catch (Exception e)
                                {
                                    logger.ErrorException("Failed to kill process after timeout", e);
                                }

                                return new JobResult(SuccessLevel.Failure, "External tool did not exit before the specified timeout.");
                            }
                        }
                        else
                        {
                            //Wait for exit or until the job is cancelled
                            while (!p.WaitForExit(500))
                            {
                                // The token is checked every 500 ms. When it is set, the tool is
                                // killed and the job ends as Canceled.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    p.Kill();
                                    return new JobResult(SuccessLevel.Canceled);
                                }
                            }
                        }

                        // Exit code 0 is success. Any other code is a failure whose text carries
                        // the code, for example "ExitCode=3".
                        if (p.ExitCode == 0)
                        {
                            return JobResult.Success;
                        }
                        else
                        {
                            return new JobResult(SuccessLevel.Failure, "ExitCode=" + p.ExitCode);
                        }
                    }

                default:
                    throw new ArgumentException("stage");
            }
        }
    }
}

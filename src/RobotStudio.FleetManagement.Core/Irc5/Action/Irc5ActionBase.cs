/*
 * Common run path for IRC5 actions. Run opens an Autofac lifetime scope, names a logger after the
 * concrete type and stage, and delegates to RunInternal. RunInternal connects to the controller
 * and runs a fixed series of precondition checks, and only then dispatches to the subclass's
 * OnVerify or OnExecute. Any exception from connecting, the checks or the subclass becomes a
 * Failure JobResult instead of propagating, and Run logs every Failure with the device address and
 * system name. Subclasses may reject virtual controllers by overriding SupportsVC.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Autofac;
using NLog;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
	public abstract class Irc5ActionBase : ActionBase
	{
		/// <summary>
		/// Subclasses override this to false so that connections whose network address starts with
		/// "LocalVC/" fail before OnVerify or OnExecute runs.
		/// </summary>
		protected virtual bool SupportsVC => true;

		/// <summary>
		/// Assigned at the start of each Run, before RunInternal, so it is set whenever OnVerify,
		/// OnExecute or ConvertExceptionToResult use it.
		/// </summary>
		protected Logger Logger { get; private set; }

		public override JobResult Run(JobExecutionStage stage, IContainer container, CancellationToken cancellationToken)
		{
			// The connection is resolved from this scope, so components the scope owns are
			// disposed when Run returns.
			using (var scope = container.BeginLifetimeScope())
			{
				Logger = scope.Resolve<LogFactory>().GetLogger($"{GetType().Name}.{stage}");

				// Checked before connecting, so a job cancelled early never touches the
				// controller.
				if (cancellationToken.IsCancellationRequested) return new JobResult(SuccessLevel.Canceled);
				var result = RunInternal(scope, stage, cancellationToken);
				// Only Failure results are logged here; Canceled and Success results pass through
				// silently.
				if (result.SuccessLevel == SuccessLevel.Failure)
				{
					Logger.Error("{0}/{1}: {2}", DeviceInfo.NetworkAddress, DeviceInfo.SystemName, result.Text); //fails silently otherwise
				}
				return result;
			}
		}

		private JobResult RunInternal(ILifetimeScope scope, JobExecutionStage stage, CancellationToken cancellationToken)
		{
			try
			{
				RobControllerConnection.CheckForPCInterfaceOption = !JobParameters.InternalUse;
				// A null LoginPassword is sent as an empty string.
				RobCredentials credentials = JobParameters.UseDefaultCredentials
						? RobCredentials.Default
						: new RobCredentials(JobParameters.LoginName, JobParameters.LoginPassword ?? "");
				// The device and logger are passed as typed parameters so the resolved connection
				// targets this job's device and writes to this action's log.
				var connection = scope.Resolve<IIrc5Connection>(new TypedParameter(typeof(DeviceInfo), DeviceInfo), new TypedParameter(typeof(Logger), Logger));

				// A false return from Connect is reported as "Controller not found."; exceptions
				// thrown by Connect reach the catch block instead.
				if (!connection.Connect(credentials))
                {
					return new JobResult(SuccessLevel.Failure, "Controller not found.");
                }

				if (cancellationToken.IsCancellationRequested) return new JobResult(SuccessLevel.Canceled);

				// Verify that the VC option is available
				if (!SupportsVC && (connection.Device.NetworkAddress.StartsWith("LocalVC/")))
				{
					return new JobResult(SuccessLevel.Failure, "VC Not Supported");
				}

				if (connection.IsInSystemFailure())
				{
					return new JobResult(SuccessLevel.Failure, RobHResult.E_ROB_IN_SYSTEM_FAILURE.ToString());
				}

				if (!connection.VerifyIdentity(DeviceInfo))
				{
					return new JobResult(SuccessLevel.Failure, "Controller or system name does not match device list");
				}

				// Unless the job allows it, a controller whose execution state is Running is
				// rejected before any action code runs.
				if (!JobParameters.AllowExecutionStateRunning && connection.GetExecutionState() == RobControllerExecutionState.Running)
				{
					return new JobResult(SuccessLevel.Failure, "Execution state Running");
                }

				switch (stage)
				{
					case JobExecutionStage.Verify:
						{
							return OnVerify(connection, cancellationToken);
						}
					case JobExecutionStage.Execute:
						{
							return OnExecute(connection, cancellationToken);
						}
					default:
						// Any other stage value throws, and the catch below turns this into a
						// Failure whose text is "stage".
						throw new ArgumentException("stage");
				}
			}
			catch (Exception ex)
			{
				return ConvertExceptionToResult(ex);
			}
		}

		private JobResult ConvertExceptionToResult(Exception ex)
		{
			// Only the first inner exception of an AggregateException is converted; if it has
			// none, the recursive call receives null and returns a Failure with no text.
			if(ex is AggregateException)
            {
				return ConvertExceptionToResult( ((AggregateException)ex).InnerExceptions.FirstOrDefault());
            }

			if (ex == null)
            {
				return new JobResult(SuccessLevel.Failure);
			}
			
			Logger.Error($"{ex.GetType()}-{ex.Message}");

			// The HResult is read as a RobHResult, and five known codes map to fixed messages.
			if (ex is RobApiException || ex is COMException)
			{
				var error = (RobHResult) ex.HResult;
				switch (error)
				{
					case RobHResult.E_ROB_INVALID_CONTROLLER:
						return new JobResult(SuccessLevel.Failure, "Controller not found.");
					case RobHResult.E_ROB_COM_FAILURE:
						return new JobResult(SuccessLevel.Failure, "Failed to connect");
					case RobHResult.E_ROB_INVALID_LOGIN_CREDENTIALS:
						return new JobResult(SuccessLevel.Failure, "Invalid login credentials");
					case RobHResult.E_ROB_NOT_SUPPORTED:
						return new JobResult(SuccessLevel.Failure, "Not supported");
					case RobHResult.E_ROB_FAILURE:
						return new JobResult(SuccessLevel.Failure, "Unspecified error");
					default:
						Logger.Error(ex.ToString());
						// Codes not handled above use the enum name if defined, otherwise hex text
						// of the int, e.g. an HResult of -1 gives "Unknown error: FFFFFFFF".
						var message = Enum.IsDefined(typeof (RobHResult), (uint) ex.HResult) ? ((RobHResult) ex.HResult).ToString() : "Unknown error: " + ex.HResult.ToString("X");
						return new JobResult(SuccessLevel.Failure, message);
				}
			}

			// JobException messages are returned without logging the full stack trace; every other
			// exception is also logged in full.
			if (!(ex is JobException))
			{
				Logger.Error(ex.ToString());
			}

			return new JobResult(SuccessLevel.Failure, ex.Message);
		}

		/// <summary>
		/// Called only after connecting and after all checks in RunInternal have passed; the result
		/// goes back through Run unchanged.
		/// </summary>
		protected abstract JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken);

		protected abstract JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken);
    }
}

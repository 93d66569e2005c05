/*
 * Action "IRC5.Restart". Verifying succeeds without touching the controller. Executing takes
 * Motion and then Controller mastership, warm-restarts the controller, and then releases both in
 * the same order whether or not the restart threw.
 */
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;
using System.Threading;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    /// <summary>
    /// Restarts IRC5.
    /// </summary>
    [ActionId("IRC5.Restart")]
    public class RestartAction : Irc5ActionBase
    {
        /// <summary>
        /// Release errors are swallowed so that a failure from the try block in OnExecute is still
        /// the exception that leaves the method. If releasing Motion throws, the Controller release
        /// is skipped.
        /// </summary>
        private static void TryReleaseMastership(IIrc5Connection conn)
        {
            try
            {
                conn.TryReleaseMastership(RobMastershipResource.Motion);
                conn.TryReleaseMastership(RobMastershipResource.Controller);
            }
            catch
            {
                // Ignore this error
            }
        }

        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            try
            {
                // Both mastership resources are requested before the restart; if either request
                // throws, the restart is skipped but both releases are still attempted.
                connection.RequestMastership(RobMastershipResource.Motion);
                connection.RequestMastership(RobMastershipResource.Controller);
                connection.Restart(RobRestartMode.Warm);
            }
            finally
            {
                TryReleaseMastership(connection);
            }

            return JobResult.Success;
        }
    }
}

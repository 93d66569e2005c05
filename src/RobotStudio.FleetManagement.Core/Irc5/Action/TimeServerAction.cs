/*
 * Reads and sets the controller's time server and time zone, with both stages first requiring a
 * 6.2 version check on the connection. Verify reports the current settings as "server (zone)",
 * with "No server" or "No zone" standing in for empty values. Execute writes both values taken
 * from the action parameters.
 */
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    /// <summary>
    /// Set a time server and/or time zone in the Irc5 controller IP settings.
    /// </summary>
    [ActionId("IRC5.TimeServer")]
    public class TimeServerAction : Irc5ActionBase
    {
        public TimeServerAction()
        {
        }

        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            if (!connection.CheckVersion(6, 2))
            {
                return new JobResult(SuccessLevel.Failure, "Requires RW 6.02");
            }

            var ts = connection.GetTimeServer();

            if(string.IsNullOrEmpty(ts))
            {
                ts = "No server";
            }

            var tz = connection.GetTimeZone();
            
            if (string.IsNullOrEmpty(tz))
            {
                tz = "No zone";
            }

            return new JobResult(SuccessLevel.Success, string.Format("{0} ({1})", ts, tz));
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            // Execute repeats the version check, so it fails on its own without relying on Verify.
            if (!connection.CheckVersion(6, 2))
            {
                return new JobResult(SuccessLevel.Failure, "Requires RW 6.02");
            }

            // Both values are passed on as given, without template expansion or an emptiness
            // check. The server is set before the time zone.
            var ts = ActionInfo.ActionParameters["TimeServer"];
            connection.SetTimeServer(ts);

            var tz = ActionInfo.ActionParameters["TimeZone"];
            connection.SetTimeZone(tz);
            
            return JobResult.Success;
        }
    }
}

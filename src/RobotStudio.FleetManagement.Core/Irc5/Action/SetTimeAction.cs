/*
 * Action "IRC5.SetTime". Verifying compares the controller clock with this machine's local time
 * against a "Threshold" parameter given in seconds. Executing writes the local time to the
 * controller and reports the offset that remains afterwards.
 */
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;
using System;
using System.Threading;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    /// <summary>
    /// Sets and verifies IRC5 clock.
    /// </summary>
    [ActionId("IRC5.SetTime")]
    public class SetTimeAction : Irc5ActionBase
    {
        /// <summary>
        /// This action sets the base-class flag to false.
        /// </summary>
        protected override bool SupportsVC => false;

        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            // A positive delta means the controller is ahead of this machine.
            var delta = connection.GetSystemClock().Subtract(DateTime.Now);
            // Cast truncates toward zero: 90.7 seconds becomes 90 and -59.9 becomes -59.
            int diffs = (int)delta.TotalSeconds;
            // A missing "Threshold" key throws KeyNotFoundException, and text that is not a number
            // throws FormatException.
            int threshold = int.Parse(ActionInfo.ActionParameters["Threshold"]);

            // Example: threshold 60 and controller 90.7 seconds ahead gives 90 ≥ 60, so
            // ActionRequired with text "00:01:30.7000000"; 59.9 seconds behind gives 59 and
            // Success.
            return new JobResult(Math.Abs(diffs) >= threshold ? SuccessLevel.ActionRequired : SuccessLevel.Success, delta.ToString());
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            connection.SetSystemClock(DateTime.Now);
            // Reads the clock back so the result shows the offset left after setting it.
            var delta = connection.GetSystemClock().Subtract(DateTime.Now);
            // The custom format below prints no sign, so one is added for offsets of at least a
            // second; smaller offsets show no sign.
            string sign = delta.TotalSeconds >= 1 ? "+" : delta.TotalSeconds <= -1 ? "-" : "";
            // Example: a delta of 2.5 seconds gives "+00.00:00:02", and -3 seconds gives
            // "-00.00:00:03".
            string text = String.Format("{0}{1:dd\\.hh\\:mm\\:ss}", sign, delta);

            return new JobResult(SuccessLevel.Success, text);
        }
    }
}

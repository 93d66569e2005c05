/*
 * Compares the controller's system clock with the PC's local time and reports both clocks and
 * their deviation; the result text is the system clock followed by the deviation.
 */
using System;
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    [ActionId("IRC5.VerifyTime")]
    class VerifyTimeAction : Irc5ActionBase
    {
        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var pcClock = DateTime.Now;
            var systemClock = connection.GetSystemClock();
            var diff = systemClock - pcClock;
            // The custom TimeSpan format prints no sign, so one is added for differences of at
            // least a second, e.g. a controller 90 seconds behind gives "-00.00:01:30".
            var sign = diff.TotalSeconds >= 1 ? "+" : diff.TotalSeconds <= -1 ? "-" : "";

            AddCustomReportData("Verify Time", "PC Clock", pcClock.ToString(), -1, -1);
            AddCustomReportData("Verify Time", "System Clock", systemClock.ToString(), -1, -1);
            AddCustomReportData("Verify Time", "Deviation", $"{sign}{diff:dd\\.hh\\:mm\\:ss}", -1, -1);

            var text = $"{systemClock} (deviation {sign}{diff:dd\\.hh\\:mm\\:ss})";

            return new JobResult(SuccessLevel.Success, text);
        }
    }
}

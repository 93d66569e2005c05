/*
 * Reads one value from the controller at the URL Prefix + "/" + DataUrl. It records the DataUrl
 * and the value as two report rows and returns the value as the result text. Verify does nothing
 * and always succeeds.
 */
using System;
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    [ActionId("IRC5.ReadData")]
    public class ReadDataAction : Irc5ActionBase
    {
        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            return new JobResult(SuccessLevel.Success);
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var prefix = ActionInfo.ActionParameters["Prefix"];
            var dataUrl = ActionInfo.ActionParameters["DataUrl"];
            var url = $"{prefix}/{dataUrl}";

            var result = connection.ReadData(url); 

            // The report labels the value with the unprefixed DataUrl.
            AddCustomReportData("Read Data", "Data", ActionInfo.ActionParameters["DataUrl"], -1, -1);
            AddCustomReportData("Read Data", "Value", result, -1, -1);

            return new JobResult(SuccessLevel.Success, result);
        }
    }
}

/*
 * Replaces the user authorization configuration on a non-virtual controller from a
 * password-protected file. Verify requires the user to pass CheckUserGrants for the two listed
 * grants. Execute loads the network access manager XML and the UAS group XML through
 * UasZipHelper.Load and writes both parts to the controller.
 */
using System;
using System.Threading;
using RobotStudio.API.Internal;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;

namespace RobotStudio.FleetManagement.Core.Irc5.Action
{
    [ActionId("IRC5.UpdateUAS")]
    public class UpdateUasAction : Irc5ActionBase
    {
        protected override bool SupportsVC => false;

        protected override JobResult OnVerify(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var grants = new[] { "UAS_FULL_ACCESS", "UAS_UAS_ADMINISTRATION" };
            if (!connection.CheckUserGrants(false, grants))
            {
                return new JobResult(SuccessLevel.Failure, "The operation was not allowed for the given user.");
            }
            return JobResult.Success;
        }

        protected override JobResult OnExecute(IIrc5Connection connection, CancellationToken cancellationToken)
        {
            var filename = ActionInfo.ActionParameters["UasFilePath"];
            var password = ActionInfo.ActionParameters["Secure_UasFilePassword"];

            if (UasZipHelper.Load(filename, password, out var networkAccessManagerXml, out var uasGroupsXml))
            {
                // Cancellation is checked after loading and before either write; once the first
                // write starts, the second is attempted too.
                if (cancellationToken.IsCancellationRequested)
                {
                    return new JobResult(SuccessLevel.Canceled);
                }

                connection.SetUASConfiguration(RobUasConfigPart.NAM, networkAccessManagerXml);
                connection.SetUASConfiguration(RobUasConfigPart.UAS_GROUP, uasGroupsXml);

                return JobResult.Success;
            }

            // Reached when UasZipHelper.Load returns false; nothing has been written to the
            // controller.
            return new JobResult(SuccessLevel.Failure, "Failed to read UAS from file");
        }
    }
}

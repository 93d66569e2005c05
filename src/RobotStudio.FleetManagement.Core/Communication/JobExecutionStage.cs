using System.Runtime.Serialization;

namespace RobotStudio.FleetManagement.Core.Communication
{
    /// <summary>
    /// Describes in which stage the action is being run in to decide which
    /// action level to use.
    /// </summary>
    [DataContract]
    public enum JobExecutionStage
    {
        /// <summary>
        /// Verify is the checking stage; Execute is the stage that applies the action.
        /// </summary>
        [EnumMember] Verify,
        [EnumMember] Execute
    }
}

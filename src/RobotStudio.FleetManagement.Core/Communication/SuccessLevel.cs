using System.Runtime.Serialization;

namespace RobotStudio.FleetManagement.Core.Communication
{
    /// <summary>
    /// Descibes the success level of the verification or execution
    /// of an action on a device.
    /// </summary>
    [DataContract]
    public enum SuccessLevel
    {
        /// <summary>
        /// Execution has not yet started.
        /// </summary>
        [EnumMember] Unknown,
        /// <summary>
        /// Execution has not yet started.
        /// </summary>
        [EnumMember] Pending,
        /// <summary>
        /// Execution is in progress.
        /// </summary>
        [EnumMember] Working,
        /// <summary>
        /// Execution has successfully completed.
        /// </summary>
        [EnumMember] Success,
        /// <summary>
        /// Execution has revealed that more action is required. 
        /// </summary>
        [EnumMember] ActionRequired,
        /// <summary>
        /// Execution of action has failed, because of communication error, etc.
        /// </summary>
        [EnumMember] Failure,
        /// <summary>
        /// Execution was canceled.
        /// </summary>
        [EnumMember] Canceled,
    }
}

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RobotStudio.FleetManagement.Core.Communication
{
    /// <summary>
    /// Describes each action as specified in a job.
    /// </summary>
    [DataContract]
    public class ActionInfo
    {
        /// <summary>
        /// The unique action identifier, for example "IRC5.SetTime".
        /// </summary>
        [DataMember]
        public string ActionId { get; set; }

        /// <summary>
        /// The parameters to use when executing the action
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ActionParameters { get; set; }
    }
}

/*
 * Credentials and execution flags for a job, passed next to the actions, devices and settings in
 * each IWcfJobRunner.Run call.
 */
using System.Runtime.Serialization;

namespace RobotStudio.FleetManagement.Core.Communication
{
    public class JobParameters
    {
        [DataMember]
        public bool UseDefaultCredentials { get; set; }

        [DataMember]
        public string LoginName { get; set; }

        [DataMember]
        public string LoginPassword { get; set; }

        [DataMember]
        public bool AllowExecutionStateRunning { get; set; }

        [DataMember]
        public bool InternalUse { get; set; }
    }
}

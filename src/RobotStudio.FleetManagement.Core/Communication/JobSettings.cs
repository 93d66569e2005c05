using System.Runtime.Serialization;

namespace RobotStudio.FleetManagement.Core.Communication
{
    /// <summary>
    /// Specifies each job member as specified in a job.
    /// </summary>
    [DataContract]
    public class JobSettings
    {
        public JobSettings()
        {
            // Defaults to one task at a time. A deserialized copy skips this constructor, so a
            // missing member arrives as zero.
            MaxParallelism = 1;
        }

        /// <summary>
        /// Output directory for the log files that are generated for each device executing
        /// </summary>
        [DataMember]
        public string LogDirectory { get; set; }

        /// <summary>
        /// Path to the report template file, if provided
        /// </summary>
        [DataMember]
        public string ReportTemplatePath { get; set; }

        /// <summary>
        /// Maximum number of tasks to execute in parallel
        /// </summary>
        [DataMember]
        public int MaxParallelism { get; set; }

        /// <summary>
        /// Simulate connection instead of connection
        /// </summary>
        [DataMember]
        public bool SimulatedConnection { get; set; }
    }
}

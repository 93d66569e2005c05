/*
 * Outcome of one action on one device, as sent back in ReportResult. Text starts as an empty
 * string unless a caller supplies it.
 */
using System.Runtime.Serialization;

namespace RobotStudio.FleetManagement.Core.Communication
{
    /// <summary>
    /// Result of job execution
    /// </summary>
    [DataContract]
    public class JobResult
    {
        [DataMember]
        public string Text;

        public JobResult()
        {
            SuccessLevel = SuccessLevel.Unknown;
            Text = "";
        }

        public JobResult(SuccessLevel level)
        {
            SuccessLevel = level;
            Text = "";
        }

        public JobResult(SuccessLevel level, string text)
        {
            SuccessLevel = level;
            Text = text;
        }

        [DataMember]
        public SuccessLevel SuccessLevel { get; set; }

        /// <summary>
        /// Creates a new instance on each read, so a caller that changes the result does not affect
        /// other callers.
        /// </summary>
        public static JobResult Success => new JobResult(SuccessLevel.Success);
    }
}

using RobotStudio.FleetManagement.Core.Communication;
using System.Linq;
using System.ServiceModel;

namespace RobotStudio.FleetManagement.Core.Communication
{
    /// <summary>
    /// Interface for communication from job runner.
    /// </summary>
    [ServiceContract]
    public interface IWcfJobRunnerHost
    {
        /// <summary>
        /// Informs the host that the process has started to initialize
        /// </summary>
        [OperationContract]
        void Initialized();

        /// <summary>
        /// Informs the host that the process has started to exit and the WCF communication 
        /// will soon be exiting.
        /// </summary>
        [OperationContract]
        void Exiting();

        /// <summary>
        /// Returns true if the job runner process is paused
        /// </summary>
        [OperationContract]
        bool IsPaused();

        /// <summary>
        /// Reports results of executed action back to host.
        /// </summary>
        [OperationContract]
        void ReportResult(JobExecutionStage stage, string networkAddress, JobResult result);
    }
}

using RobotStudio.FleetManagement.Core.Communication;
using System.ServiceModel;
using System.Threading.Tasks;

namespace RobotStudio.FleetManagement.Core.Communication
{
    /// <summary>
    /// Interface for communication with running jobs.
    /// </summary>
    [ServiceContract]
    public interface IWcfJobRunner
    {
        /// <summary>
        /// Tells the job runner service that it is still alive and should not be shut down by the
        /// watch dog. As long as ping is called at least one time every minute the job runner process
        /// will NOT shut down.
        /// </summary>
        [OperationContract]
        void Ping();

        /// <summary>
        /// Runs the given action in the job service.
        /// </summary>
        [OperationContract]
        Task Run(JobExecutionStage stage, ActionInfo[] actionInfos, JobParameters jobParams, DeviceInfo[] devices, JobSettings settings);
        
        /// <summary>
        /// Aborts any executing jobs
        /// </summary>
        [OperationContract]
        void Abort();

        /// <summary>
        /// Issues shutdown of the host, service is unusable after this
        /// </summary>
        [OperationContract]
        void Shutdown();
    }
}

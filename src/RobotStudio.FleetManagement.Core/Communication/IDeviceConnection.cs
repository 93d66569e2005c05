using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller.EventLog;
using System.Linq;
using System.Xml.Serialization;

namespace RobotStudio.FleetManagement.Core
{
    /// <summary>
    /// Represents a connection to a device.
    /// </summary>
    public interface IDeviceConnection
    {
        /// <summary>
        /// Retrieves the device with all relevant information from the
        /// runtime device like system name, controller name, etc.
        /// that this connection is made to.
        /// </summary>
        DeviceInfo Device { get; }
    }
}

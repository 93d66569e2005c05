using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RobotStudio.FleetManagement.Core.Communication
{
    /// <summary>
    /// Describes a device, simulated or real with key object values
    /// from the device such as mechanical units and board information.
    /// </summary>
    [DataContract]
    public class DeviceInfo
    {
        /// <summary>
        /// A data contract deserializer does not run this constructor, so a received DeviceInfo can
        /// still carry a null DeviceAttributes.
        /// </summary>
        public DeviceInfo()
        {
            // Starts empty so callers can add attributes without a null check.
            DeviceAttributes = new Dictionary<string, string>();
        }

        /// <summary>
        /// Retrieves the network address for the device as specificed
        /// in the fleet file.
        /// </summary>
        [DataMember]
        public string NetworkAddress { get; set; }

        /// <summary>
        /// Retrieves the name of the controller as configured in the device.
        /// </summary>
        [DataMember]
        public string ControllerName { get; set; }

        /// <summary>
        /// Retrieves the name of the system as configured in the device.
        /// </summary>
        [DataMember]
        public string SystemName { get; set; }

        /// <summary>
        /// Retrieves the device type as configured in the fleet file.
        /// </summary>
        [DataMember]
        public string Type { get; set; }

        /// <summary>
        /// Retrieves the comments for the device as configured in the fleet file.
        /// </summary>
        [DataMember]
        public string Comments { get; set; }

        /// <summary>
        /// Retrieves the group assigned to the device from the fleet file.
        /// </summary>
        [DataMember]
        public string Group { get; set; }
        
        /// <summary>
        /// Retrieves the sub group assigned to the device from the fleet file.
        /// </summary>
        [DataMember]
        public string SubGroup { get; set; }

        /// <summary>
        /// Extra key/value values for the device, carried alongside the fixed fields above.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> DeviceAttributes { get; set; }
    }
}

/*
 * Simulated device connection that exposes the given DeviceInfo and passes FakeOperation on to its
 * own DeviceSimulator.
 */
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.UI.Controller.EventLog;

namespace RobotStudio.FleetManagement.Core.DeviceSimulator
{
    public class DeviceSimulatorConnection : IDeviceConnection
    {
        readonly private DeviceSimulator _deviceSimulator;

        public DeviceSimulatorConnection(DeviceInfo deviceInfo)
        {
            this.Device = deviceInfo;

            // Each connection makes its own simulator, so no state is shared between connections.
            _deviceSimulator = new DeviceSimulator(deviceInfo);
        }

        public bool FakeOperation()
        {
            return _deviceSimulator.FakeOperation();
        }

        public DeviceInfo Device { get; private set; }
    }
}

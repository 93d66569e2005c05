using RobotStudio.FleetManagement.Core.Communication;
using System;

namespace RobotStudio.FleetManagement.Core.DeviceSimulator
{
    class DeviceSimulator
    {
        readonly private DeviceInfo _deviceInfo;

        public DeviceSimulator(DeviceInfo deviceInfo)
        {
            _deviceInfo = deviceInfo;
        }

        public bool FakeOperation()
        {
            Console.WriteLine("Fake operation called on " + _deviceInfo.NetworkAddress);

            // Blocks the thread to imitate a device call taking time.
            System.Threading.Thread.Sleep(1000);

            return true;
        }
    }
}

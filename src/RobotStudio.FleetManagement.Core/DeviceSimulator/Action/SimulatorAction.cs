/*
 * Simulated action that gets a DeviceSimulatorConnection for its device from the container and
 * runs the fake operation on it.
 */
using Autofac;
using RobotStudio.FleetManagement.Core;
using RobotStudio.FleetManagement.Core.Communication;
using System;
using System.Threading;

namespace RobotStudio.FleetManagement.Core.DeviceSimulator.Action
{
    class SimulatorAction : ActionBase
    {
        private ActionInfo _info;
        private DeviceInfo _device;

        public SimulatorAction(ActionInfo info, DeviceInfo device)
        {
            _info = info;
            _device = device;
        }

        public override JobResult Run(JobExecutionStage stage, IContainer container, CancellationToken cancellationToken)
        {
            // The connection is resolved in a child scope, so anything the container creates for
            // it is disposed when the block ends.
            using (var scope = container.BeginLifetimeScope())
            {
                // TypedParameter passes this action's DeviceInfo to the connection's constructor.
                var onlineConn = scope.Resolve<DeviceSimulatorConnection>(TypedParameter.From(_device));
                onlineConn.FakeOperation();
            }

            throw new NotImplementedException();
        }
    }
}

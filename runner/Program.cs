// The job runner program: the process of its own that the Fleet Management add-in starts to run jobs.
// Usage: RobotStudio.FleetManagement.JobRunner.exe <add-in's IWcfJobRunnerHost address> <own IWcfJobRunner address>
// (net.tcp addresses on loopback). It hosts WcfJobRunnerService and reports to the add-in; Shutdown, Abort
// and the service's watchdog end it.
using System;
using System.ServiceModel;
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;

namespace RobotStudio.FleetManagement.JobRunner
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: RobotStudio.FleetManagement.JobRunner.exe <host address> <job runner address>");
                return 2;
            }
            // A job can take hours: the service keeps idle sessions open (calls to the add-in keep the default timeout).
            var binding = new NetTcpBinding(SecurityMode.None) { ReceiveTimeout = TimeSpan.MaxValue };

            var service = new WcfJobRunnerService();
            var serviceHost = new ServiceHost(service);
            var endpoint = serviceHost.AddServiceEndpoint(typeof(IWcfJobRunner), binding, args[1]);
            if (Type.GetType("Mono.Runtime") != null)
            {
                endpoint.Contract.Operations.Find("Run").Behaviors.Add(new ReplyWhenTaskEnds());
            }
            serviceHost.Open();

            var host = new ChannelFactory<IWcfJobRunnerHost>(binding, args[0]).CreateChannel();
            service.SetHost(host);
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try
                {
                    host.Exiting();
                }
                catch (Exception)
                {
                    // The add-in is gone or does not answer.
                }
            };
            host.Initialized();
            // Ctrl+C on a console shared with the add-in is the add-in's to handle (it sends Abort).
            Console.CancelKeyPress += (s, e) => e.Cancel = true;

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

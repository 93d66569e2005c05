/*
 * Resolves a device's network address to a controller system id through the RobNetscan service. A
 * LocalVC/ address carries the id directly. Any other address that does not start with http: is
 * first resolved through DNS to its first IPv4 address. The address is then registered with
 * RobNetscan to get an nsid, the nsid is polled for availability up to three times, and its
 * controller info is read. Each async call blocks on Result; the core method reports known
 * failures as JobException, and the Try variants turn any exception into null.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;
using NLog;

namespace RobotStudio.FleetManagement.Core.Irc5
{
    public static class NetscanHelper
    {
        public static string TryGetSystemId(
            DeviceInfo deviceInfo,
            Logger logger
        )
        {
            // Any exception, including JobException and the AggregateException that a failed
            // Result call throws, is turned into null.
            try {
                return GetSystemId(deviceInfo, logger);
            } 
            catch
            {
                return null;
            }
        }

        public static string TryGetSystemId(
            DeviceInfo deviceInfo
        )
        {
            return TryGetSystemId(deviceInfo, null);
        }
        
        internal static string GetSystemId(
            DeviceInfo deviceInfo,
            Logger logger
        )
        {
            var connectionString = deviceInfo.NetworkAddress;

            if (string.IsNullOrEmpty(connectionString))
            {
                throw new JobException("Invalid network address");
            }

            // Example: "LocalVC/Abc" returns "Abc" with no network lookup at all.
            if (connectionString.StartsWith(@"LocalVC/"))
            {
                return connectionString.Substring("LocalVC/".Length);
            }

            // Addresses starting with http: go to RobNetscan unchanged; host names and IP literals
            // are replaced by an IPv4 address string.
            if (!connectionString.StartsWith(@"http:"))
            {
                try
                {
                    // Only InterNetwork (IPv4) addresses count, so a host with only IPv6 addresses
                    // raises "Not found"; that JobException is not caught by the handlers below
                    // and propagates as is.
                    var ip = Dns.GetHostAddresses(connectionString)
                                .Where(x => x.AddressFamily == AddressFamily.InterNetwork)
                                .FirstOrDefault()
                                ?.ToString() ?? throw new JobException("Not found");
                    if (logger != null)
                    {
                        logger.Info("IP Address for {0} = {1}", connectionString, ip);
                    }
                    connectionString = ip;
                }
                catch (ArgumentException)
                {
                    throw new JobException("Invalid network address");
                }
                catch (SocketException)
                {
                    throw new JobException("Not found");
                }
            }
            var nsid = RobNetscan.AddRemoteController(connectionString).Result;
            if (logger != null)
            {
                logger.Info("nsid for {0} = {1}", connectionString, nsid);
            }
            
            var availability = RobNetscan.GetControllerAvailability(nsid).Result;
            // Availability is checked up to three times, after a 500 ms and then a further 1500 ms
            // wait, giving a controller about two seconds to appear before "Not found".
            if (availability == RobCtrlAvailability.NotAvailable)
            {
                Thread.Sleep(500);
                availability = RobNetscan.GetControllerAvailability(nsid).Result;
            }
            if (availability == RobCtrlAvailability.NotAvailable)
            {
                Thread.Sleep(1500);
                availability = RobNetscan.GetControllerAvailability(nsid).Result;
            }

            if (logger != null)
            {
                logger.Info("Availability for nsid {0} = {1}", nsid, availability);
            }

            if (availability == RobCtrlAvailability.NotAvailable)
            {
                throw new JobException("Not found");
            }

            var info = RobNetscan.GetControllerInfo(nsid).Result;
            if (logger != null)
            {
                logger.Info("Found info for {0}: SystemName={1}, SystemId={2}",
                    connectionString, info.SystemName, info.SystemId);
            }

            return info.SystemId;
        }
    }
}

/*
 * Fake IRC5 connection that lets actions run without a controller. Most members write one Info
 * line to the logger with the member name and the device's network address, then do nothing or
 * return a fixed value. Success-style checks such as Connect, VerifyIdentity, CheckVersion,
 * CheckUserGrants and FileExists return true, while IsInSystemFailure, IsSystemModule and
 * DirectoryExists return false. Reads return empty collections, empty strings or fixed text.
 * System and controller names come from the DeviceInfo passed in, so a simulated device reports
 * whatever the fleet data says.
 */
using NLog;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.FleetManagement.Core.Irc5;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller.EventLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace RobotStudio.FleetManagement.Core.DeviceSimulator
{
    class Irc5SimulatedConnection : IIrc5Connection
    {
        private Logger _logger;
        private DeviceInfo _device;

        public Irc5SimulatedConnection(DeviceInfo device, Logger logger)
        {
            _device = device;
            _logger = logger;
        }

        /// <summary>
        /// CallerMemberName fills in the name of the calling member, so each call to Log() with no
        /// arguments logs that member, for example "SimulatedConnection: Restart" followed by the
        /// address.
        /// </summary>
        private void Log([CallerMemberName] string name = null)
        {
            _logger.Info($"SimulatedConnection: {name} {_device.NetworkAddress}");
        }

        public DeviceInfo Device => _device;

        public void Backup(string path)
        {
            Log();
        }

        public bool CheckUserGrants(bool all, params string[] grants)
        {
            Log();
            return true;
        }

        public bool CheckVersion(int major, int minor)
        {
            Log();
            return true;
        }

        public bool Connect(RobCredentials creds)
        {
            Log();
            return true;
        }

        /// <summary>
        /// Only Dispose skips logging; there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public bool FileExists(string path)
        {
            Log();
            return true;
        }

        public RobObjectInfo[] GetChildren(string url)
        {
            Log();
            return new RobObjectInfo[] { };
        }

        public VmEventLogMessage[] GetEventLogMessages(int domain, DateTime fromDate, int level, int fromNum, int toNum)
        {
            Log();
            return new VmEventLogMessage[] { };
        }

        /// <summary>
        /// Reports Running, so any check on the execution state sees a running controller.
        /// </summary>
        public RobControllerExecutionState GetExecutionState()
        {
            Log();
            return RobControllerExecutionState.Running;
        }

        public XDocument GetMechInfo()
        {
            Log();
            return new XDocument();
        }

        public IEnumerable<string> GetMechUnits()
        {
            Log();
            return Enumerable.Empty<string>();
        }

        public string GetRapidText(string moduleUrl)
        {
            Log();
            return "MODULE Foo\r\nENDMODULE";
        }

        public string GetSerialNumber()
        {
            Log();
            return "0";
        }

        public string GetControllerId()
        {
            Log();
            return "X";
        }

        public byte[] GetSISData(string mechUnit)
        {
            Log();
            return new byte[1];
        }

        /// <summary>
        /// Returns null, not an empty symbol, so callers get no symbol back.
        /// </summary>
        public RobSymbol GetSymbol(string url)
        {
            Log();
            return null;
        }

        /// <summary>
        /// Returns the local clock, so the time difference SetTimeAction measures is close to zero
        /// and its verify step reports Success unless the threshold is zero or less.
        /// </summary>
        public DateTime GetSystemClock()
        {
            Log();
            return DateTime.Now;
        }

        public string GetSystemInfoXML()
        {
            Log();
            return "";
        }

        public string GetTimeServer()
        {
            Log();
            return "foo";
        }

        public string GetTimeZone()
        {
            Log();
            return "";
        }

        public bool IsInSystemFailure()
        {
            Log();
            return false;
        }

        public bool IsSystemModule(string url)
        {
            Log();
            return false;
        }

        public string ReadData(string url)
        {
            Log();
            return "foo";
        }

        public void ReadFileItem(string sourceFile, string targetPath)
        {
            Log();
        }

        public void RequestMastership(RobMastershipResource mastershipResource)
        {
            Log();
        }

        public void Restart(RobRestartMode restartMode)
        {
            Log();
        }

        public RobPos SearchRapidText(string moduleUrl, string text)
        {
            Log();
            return new RobPos(1, 1);
        }

        public RobSymbol[] SearchSymbols(RobSymbolSearchProperties props)
        {
            Log();
            return new RobSymbol[] { };
        }

        public void SetOperatingMode(RobControllerOperatingMode controllerOperatingMode)
        {
            Log();
        }

        public void SetSystemClock(DateTime time)
        {
            Log();
        }

        public void SetTimeServer(string timeServer)
        {
            Log();
        }

        public void SetTimeZone(string timeZone)
        {
            Log();
        }

        public void SetUASConfiguration(RobUasConfigPart part, string xml)
        {
            Log();
        }

        public void TryReleaseMastership(RobMastershipResource mastershipResource)
        {
            Log();
        }

        public bool VerifyIdentity(DeviceInfo deviceInfo)
        {
            Log();
            return true;
        }

        public void WriteEventLog(string fileName, IEnumerable<int> domains, IEnumerable<int> types)
        {
            Log();
        }

        public bool WriteFileItem(string sourceFilePath, string targetFilePath, bool failIfExists)
        {
            Log();
            return true;
        }

        /// <summary>
        /// Echoes the DeviceInfo value, so a comparison against the configured name will match.
        /// </summary>
        public string GetSystemName()
        {
            Log();
            return _device.SystemName;
        }

        public string GetControllerName()
        {
            Log();
            return _device.ControllerName;
        }

        public string GetFolderPath(string key)
        {
            Log();
            return string.Empty;
        }

        public bool DirectoryExists(string path)
        {
            Log();
            return false;
        }
    }
}

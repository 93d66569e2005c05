using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller.EventLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace RobotStudio.FleetManagement.Core.Irc5
{
    /// <summary>
    /// Interface for IRC5 connections.
    /// </summary>
    public interface IIrc5Connection : IDeviceConnection, IDisposable
    {
        /// <summary>
        /// Connect to IRC5 with user credentials
        /// </summary>
        bool Connect(RobCredentials creds);

        /// <summary>
        /// Compares the configured name to the name configured in the IRC5 device.
        /// </summary>
        /// <param name="deviceInfo">Contains identification information to compare with the configured device</param>
        /// <returns>Success or failure</returns>
        bool VerifyIdentity(DeviceInfo deviceInfo);

        /// <summary>
        /// Sets the operating mode of the IRC5 robot.
        /// </summary>
        void SetOperatingMode(RobControllerOperatingMode controllerOperatingMode);

        /// <summary>
        /// Request mastership for the specified mastership resource
        /// </summary>
        void RequestMastership(RobMastershipResource mastershipResource);

        /// <summary>
        /// Release mastership
        /// </summary>
        void TryReleaseMastership(RobMastershipResource mastershipResource);

        /// <summary>
        /// Sets the time of the system clock of the IRC5.
        /// </summary>
        void SetSystemClock(DateTime time);

        /// <summary>
        /// Get the time of the system clock of the IRC5.
        /// </summary>
        DateTime GetSystemClock();

        /// <summary>
        /// Restarts the IRC5.
        /// </summary>
        void Restart(RobRestartMode restartMode);

        /// <summary>
        /// Back up the IRC5 to the location specified in the path
        /// </summary>
        void Backup(string path);

        /// <summary>
        /// Get the available mechanical units
        /// </summary>
        IEnumerable<string> GetMechUnits();

        /// <summary>
        /// Get the system information in xml form
        /// </summary>
        string GetSystemInfoXML();

        /// <summary>
        /// Return the system name
        /// </summary>
        string GetSystemName();

        /// <summary>
        /// Return the controller name
        /// </summary>
        string GetControllerName();

        /// <summary>
        /// Get SIS calibration data for the specified mechanical unit.
        /// </summary>
        byte[] GetSISData(string mechUnit);

        /// <summary>
        /// Check that the IRC5 returns a specified major and minor version higher or the same.
        /// </summary>
        bool CheckVersion(int major, int minor);

        /// <summary>
        /// Verifies that the user has all or any of the given grant set
        /// </summary>
        bool CheckUserGrants(bool all, params string[] grants);

        /// <summary>
        /// Writes UAS configuration, such as user names and grants.
        /// </summary>
        void SetUASConfiguration(RobUasConfigPart part, string xml);

        /// <summary>
        /// Returns true if io is in system failure
        /// </summary>
        bool IsInSystemFailure();

        /// <summary>
        /// Retrieves data value from system
        /// </summary>
        string ReadData(string url);

        /// <summary>
        /// Get the serial number of the IRC5
        /// </summary>
        /// <returns>A string with the serial number</returns>
        string GetSerialNumber();

        /// <summary>
        /// Get the ID of the controller
        /// </summary>
        /// <returns>The ID of the controller</returns>
        string GetControllerId();

        /// <summary>
        /// Writes event log to file on IRC5
        /// </summary>
        void WriteEventLog(string fileName, IEnumerable<int> domains, IEnumerable<int> types);

        /// <summary>
        /// Copy a file from to the IRC5 or over it
        /// </summary>
        bool WriteFileItem(string sourceFilePath, string targetFilePath, bool failIfExists);

        /// <summary>
        /// Read a file from the IRC5 to a path
        /// </summary>
        void ReadFileItem(string sourceFile, string targetPath);

        /// <summary>
        /// Searches for symbols given a set of search properties
        /// </summary>
        RobSymbol[] SearchSymbols(RobSymbolSearchProperties props);

        /// <summary>
        /// Retrieve symbol from given url
        /// </summary>
        RobSymbol GetSymbol(string url);

        /// <summary>
        /// Retrieve object children by url (recursive)
        /// </summary>
        RobObjectInfo[] GetChildren(string url);

        /// <summary>
        /// Retrieve event log messages from a given date
        /// </summary>
        VmEventLogMessage[] GetEventLogMessages(int domain, DateTime fromDate, int level, int fromNum, int toNum);

        /// <summary>
        /// Searches for a text within given module
        /// </summary>
        RobPos SearchRapidText(string moduleUrl, string text);

        /// <summary>
        /// Gets the whole module as text given mod source url
        /// </summary>
        string GetRapidText(string moduleUrl);

        /// <summary>
        /// Gets the execution state of the IRC5
        /// </summary>
        RobControllerExecutionState GetExecutionState();

        /// <summary>
        /// Gets the mechanical unit information, and arm info such as calib and tooldata
        /// </summary>
        XDocument GetMechInfo();

        /// <summary>
        /// Checks if a module is a system module
        /// </summary>
        bool IsSystemModule(string url);

        /// <summary>
        /// Sets the time server
        /// </summary>
        void SetTimeServer(string timeServer);

        /// <summary>
        /// Gets the time server
        /// </summary>
        string GetTimeServer();

        /// <summary>
        /// Sets the time zone
        /// </summary>
        void SetTimeZone(string timeZone);

        /// <summary>
        /// Gets the time zone
        /// </summary>
        string GetTimeZone();

        /// <summary>
        /// Gets the file path for the specified key on the IRC5
        /// </summary>
        string GetFolderPath(string key);

        /// <summary>
        /// Check if the specified path on the IRC5 is a directory 
        /// </summary>
        bool DirectoryExists(string path);
    }
}

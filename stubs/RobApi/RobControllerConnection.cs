// Stand-in for ABB's RobApi (RobotStudio.Services.RobApi) and the IRC5 controller it talks to.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.UI.Controller.EventLog;

namespace RobotStudio.Services.RobApi
{
    public class RobControllerConnection
    {
        public static bool CheckForPCInterfaceOption { get; set; }

        public static Task<RobControllerConnection> Connect(string systemId) { throw new NotImplementedException(); }

        public Task Login(RobCredentials credentials) { throw new NotImplementedException(); }

        public Task DisposeAsync() { throw new NotImplementedException(); }

        public RobControllerInfo ControllerInfo => throw new NotImplementedException();

        public bool CheckVersion(int major, int minor, int build) { throw new NotImplementedException(); }

        public RobVcPanel VcPanel => throw new NotImplementedException();
        public RobMastership Mastership => throw new NotImplementedException();
        public RobMotion Motion => throw new NotImplementedException();
        public RobFileTransfer FileTransfer => throw new NotImplementedException();
        public RobDataService RobData => throw new NotImplementedException();
        public RobConfiguration Configuration => throw new NotImplementedException();
        public RobUas UAS => throw new NotImplementedException();
        public RobUser User => throw new NotImplementedException();
        public RobRapid Rapid => throw new NotImplementedException();
        public RobEventLog EventLog => throw new NotImplementedException();

        public Task SetSystemClock(DateTime time) { throw new NotImplementedException(); }
        public Task<DateTime> GetSystemClock() { throw new NotImplementedException(); }
        public Task Restart(RobRestartMode mode) { throw new NotImplementedException(); }
        public RobServices GetRobServices() { throw new NotImplementedException(); }
        public RobRetainedServices GetRetained() { throw new NotImplementedException(); }
        public Task<string> GetControllerInfoXml(RobControllerInfoType type) { throw new NotImplementedException(); }
        public Task<string> GetEnvironmentVariable(string name) { throw new NotImplementedException(); }
        public Task<RobObjectInfo[]> GetChildren(string url) { throw new NotImplementedException(); }
        public Task<RobObjectInfo[]> TryGetChildren(string url) { throw new NotImplementedException(); }
        public Task<RobControllerState> GetControllerState() { throw new NotImplementedException(); }
        public Task SetTimeServer(string server) { throw new NotImplementedException(); }
        public Task SetTimeZone(string zone) { throw new NotImplementedException(); }
        public Task<string> GetTimeServer() { throw new NotImplementedException(); }
        public Task<string> GetTimeZone() { throw new NotImplementedException(); }
        public Task<RobStorageDevice[]> GetStorageDevices() { throw new NotImplementedException(); }
        public Task WriteLogHeader(string fileName, string domainTexts) { throw new NotImplementedException(); }
        public Task WriteMessages(string fileName, IEnumerable<VmEventLogMessage> messages) { throw new NotImplementedException(); }
    }

    public class RobVcPanel { public Task SetOperatingMode(RobControllerOperatingMode mode) { throw new NotImplementedException(); } }

    public class RobMastership { public Task Request(RobMastershipResource resource) { throw new NotImplementedException(); } }

    public class RobMotion
    {
        public Task<RobMechUnitModeInfo[]> GetMechanicalUnitsModeList() { throw new NotImplementedException(); }
        public Task SaveSISData(string mechUnit, string url) { throw new NotImplementedException(); }
    }

    public class RobFileTransfer
    {
        public Task<bool> FileExists(string path) { throw new NotImplementedException(); }
        public Task<bool> DirectoryExists(string path) { throw new NotImplementedException(); }
        public Task CreateDirectory(string path) { throw new NotImplementedException(); }
        public Task PutFile(string localPath, string remotePath) { throw new NotImplementedException(); }
        public Task PutDirectory(string localPath, string remotePath) { throw new NotImplementedException(); }
        public Task GetFile(string remotePath, string localPath) { throw new NotImplementedException(); }
        public Task GetDirectory(string remotePath, string localPath) { throw new NotImplementedException(); }
        public Task<byte[]> GetBytes(string remotePath) { throw new NotImplementedException(); }
        public Task DeleteFile(string remotePath) { throw new NotImplementedException(); }
    }

    public class RobDataService
    {
        public Task<string> GetValue(string url) { throw new NotImplementedException(); }
        public Task<string> TryGetValue(string url) { throw new NotImplementedException(); }
    }

    public class RobConfiguration
    {
        public Task<string> TryGetAttributeValue(string domain, string type, string instance, string attribute) { throw new NotImplementedException(); }
    }

    public class RobUas { public Task SetUASConfiguration(RobUasConfigPart part, string xml) { throw new NotImplementedException(); } }

    public class RobUser { public Task<string[]> GetUserGrants() { throw new NotImplementedException(); } }

    public class RobServices { public Task BackupAsync(string path) { throw new NotImplementedException(); } }

    public class RobEventLog { public Task<RobEventLogMessage[]> GetMessages(int domain) { throw new NotImplementedException(); } }

    public class RobRapid
    {
        public Task<string> GetModuleText(string moduleUrl) { throw new NotImplementedException(); }
        public Task<RobPos> SearchText(string moduleUrl, RobPos start, string text) { throw new NotImplementedException(); }
        public Task<RobModuleAttributes> GetModuleAttributes(string task, string module) { throw new NotImplementedException(); }
        public Task<string> ReadRapidData(string url) { throw new NotImplementedException(); }
        public Task<RobSymbol[]> SearchSymbols(RobSymbolSearchProperties props) { throw new NotImplementedException(); }
        public Task<RobSymbol> GetSymbol(string url) { throw new NotImplementedException(); }
        public Task<RobControllerExecutionState> GetControllerExecutionState() { throw new NotImplementedException(); }
    }

    public static class RobNetscan
    {
        public static Task<RobControllerInfo[]> GetAllControllersAsync(bool refresh = false) { throw new NotImplementedException(); }
        public static Task<string> AddRemoteController(string address) { throw new NotImplementedException(); }
        public static Task<RobCtrlAvailability> GetControllerAvailability(string nsid) { throw new NotImplementedException(); }
        public static Task<RobControllerInfo> GetControllerInfo(string nsid) { throw new NotImplementedException(); }
    }
}

namespace RobotStudio.Services.RobApi.Retained
{
    using RobotStudio.Services.RobApi;

    public class RobRetainedServices { public RobLocalizedTexts LocalizedTexts => throw new NotImplementedException(); }

    public class RobLocalizedTexts { public Task<RobElogTexts> ElogTexts => throw new NotImplementedException(); }

    public class RobElogTexts
    {
        public string GetDomainName(int domain) { throw new NotImplementedException(); }
        public string GetMessageTitle(RobEventLogMessage message) { throw new NotImplementedException(); }
    }
}

namespace RobotStudio.Services.RobApi.Desktop
{
    public static class RobPlatformDesktopInit
    {
        // Nothing to set up for the stand-in's controllers.
        public static void Initialize() { }
        public static void RegisterRouterProvider(string url) { }
    }
}

namespace RobotStudio.UI.Controller.EventLog
{
    using RobotStudio.Services.RobApi;

    public class VmEventLogMessage
    {
        public VmEventLogMessage(RobEventLogMessage msg, string title, string domainName) { throw new NotImplementedException(); }

        public RobEventLogMessage Msg { get; }
        public DateTime TimeStamp { get; }
        public string Type { get; }
        public string Category { get; }
        public int Code { get; }
        public string Title { get; }
    }
}

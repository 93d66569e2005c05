// Stand-in for ABB's RobApi (RobotStudio.Services.RobApi and its .Desktop and .Retained parts,
// RobotStudio.UI.Controller.EventLog) and the IRC5 controller it talks to: a connection to a
// controller folder (see ControllerFolder.cs); what the calls change is written back to the folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.UI.Controller.EventLog;
using static RobotStudio.Services.RobApi.ControllerFolder;

namespace RobotStudio.Services.RobApi
{
    public class RobControllerConnection
    {
        private readonly ControllerFolder _ctrl;
        private readonly HashSet<RobMastershipResource> _mastership = new HashSet<RobMastershipResource>();
        private string[] _grants = new string[0];

        private RobControllerConnection(ControllerFolder ctrl)
        {
            _ctrl = ctrl;
            ControllerInfo = ctrl.Info;
            VcPanel = new RobVcPanel(ctrl);
            Mastership = new RobMastership(_mastership);
            Motion = new RobMotion(this, ctrl);
            FileTransfer = new RobFileTransfer(ctrl);
            RobData = new RobDataService(ctrl);
            Configuration = new RobConfiguration(ctrl);
            UAS = new RobUas(ctrl);
            User = new RobUser(() => _grants);
            Rapid = new RobRapid(ctrl);
            EventLog = new RobEventLog(ctrl);
        }

        /// <summary>When set, logging in to a real controller needs the PC Interface option.</summary>
        public static bool CheckForPCInterfaceOption { get; set; }

        public static Task<RobControllerConnection> Connect(string systemId)
        {
            return Do(() => new RobControllerConnection(
                Find(i => i.SystemId == systemId) ?? throw new RobApiException(RobHResult.E_ROB_INVALID_CONTROLLER, "Unknown controller " + systemId)));
        }

        public Task Login(RobCredentials credentials)
        {
            return Do(() =>
            {
                var user = _ctrl.Read().Elements("User").FirstOrDefault(u =>
                    (string)u.Attribute("Name") == credentials.UserName && (string)u.Attribute("Password") == credentials.Password)
                    ?? throw new RobApiException(RobHResult.E_ROB_INVALID_LOGIN_CREDENTIALS);
                if (CheckForPCInterfaceOption && ControllerInfo.Type == RobCtrlType.Real && !Options().Any(o => o.Contains("PC Interface")))
                {
                    throw new RobApiException(RobHResult.E_ROB_NOT_SUPPORTED, "Not supported");
                }
                _grants = ((string)user.Attribute("Grants") ?? "").Split(',').Select(g => g.Trim()).ToArray();
            });
        }

        // The installed options: the Option and SubOption descriptions of the system information.
        private IEnumerable<string> Options()
        {
            var file = Path.Combine(_ctrl.Path, "systeminfo.xml");
            return File.Exists(file)
                ? XDocument.Load(file).Descendants().Where(e => e.Name == "Option" || e.Name == "SubOption").Select(e => (string)e.Attribute("descr") ?? "")
                : Enumerable.Empty<string>();
        }

        public Task DisposeAsync() => Do(() => _mastership.Clear());

        public RobControllerInfo ControllerInfo { get; }

        public bool CheckVersion(int major, int minor, int build)
        {
            return Version.Parse(ControllerInfo.RobotWareVersion) >= new Version(major, minor, build);
        }

        public RobVcPanel VcPanel { get; }
        public RobMastership Mastership { get; }
        public RobMotion Motion { get; }
        public RobFileTransfer FileTransfer { get; }
        public RobDataService RobData { get; }
        public RobConfiguration Configuration { get; }
        public RobUas UAS { get; }
        public RobUser User { get; }
        public RobRapid Rapid { get; }
        public RobEventLog EventLog { get; }

        public Task SetSystemClock(DateTime time) => Do(() => _ctrl.SetAttribute("ClockOffset", Math.Round((time - DateTime.Now).TotalSeconds, 3)));

        public Task<DateTime> GetSystemClock() => Do(() => _ctrl.Clock);

        public Task Restart(RobRestartMode mode)
        {
            return Do(() =>
            {
                if (!_mastership.Contains(RobMastershipResource.Controller))
                {
                    throw new RobApiException(RobHResult.E_ROB_NOT_MASTER);
                }
                var time = _ctrl.Clock;
                _ctrl.Change(x =>
                {
                    x.SetAttributeValue("ExecutionState", RobControllerExecutionState.Stopped);
                    var seqNo = x.Elements("Message").Select(m => (int)m.Attribute("SeqNo")).DefaultIfEmpty(0).Max() + 1;
                    x.Add(new XElement("Message", new XAttribute("SeqNo", seqNo), new XAttribute("Domain", (int)RobEventLogDomain.Operational),
                        new XAttribute("Number", 13), new XAttribute("Type", RobEventLogMessageType.Information), new XAttribute("Time", time.ToString("s")),
                        new XAttribute("Title", mode + " restart")));
                });
            });
        }

        public RobServices GetRobServices() => new RobServices(_ctrl);

        public RobRetainedServices GetRetained() => new RobRetainedServices();

        /// <summary>
        /// The type argument is ignored here, so every type returns the whole systeminfo.xml text.
        /// The real call returns the information of the requested kind.
        /// </summary>
        public Task<string> GetControllerInfoXml(RobControllerInfoType type) => Do(() => File.ReadAllText(Path.Combine(_ctrl.Path, "systeminfo.xml")));

        /// <summary>HOME, TEMP and BACKUP: folders in the controller folder (local paths for a virtual controller).</summary>
        public Task<string> GetEnvironmentVariable(string name)
        {
            return Do(() =>
            {
                if (name != "HOME" && name != "TEMP" && name != "BACKUP")
                {
                    throw new RobApiException(RobHResult.E_ROB_NOT_FOUND, name);
                }
                return ControllerInfo.Type == RobCtrlType.Vc ? Path.Combine(_ctrl.Path, name) : "/" + StorageDevice + "/" + name;
            });
        }

        public Task<RobObjectInfo[]> GetChildren(string url) => Do(() => Children(url) ?? throw new RobApiException(RobHResult.E_ROB_NOT_FOUND, url));

        public Task<RobObjectInfo[]> TryGetChildren(string url) => Do(() => Children(url) ?? new RobObjectInfo[0]);

        // RAPID: the tasks (Type from CONFIG/SYS/CAB_TASKS/<task>/Type) and a task's modules;
        // otherwise the next parts of the stored value URLs below the URL. Null when there is none.
        private RobObjectInfo[] Children(string url)
        {
            var parts = url.Trim('/').Split('/');
            if (parts[0].Equals("RAPID", StringComparison.OrdinalIgnoreCase) && parts.Length == 1)
            {
                return _ctrl.Tasks().Select(t => new RobObjectInfo { Name = t, Type = TaskType(_ctrl.Value($"CONFIG/SYS/CAB_TASKS/{t}/Type")) }).ToArray();
            }
            if (parts[0].Equals("RAPID", StringComparison.OrdinalIgnoreCase) && parts.Length == 2)
            {
                var task = _ctrl.Tasks().FirstOrDefault(t => t.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
                return task == null ? null : _ctrl.ModuleFiles(task).Select(f => new RobObjectInfo { Name = Path.GetFileNameWithoutExtension(f), Type = "RapidModule" }).ToArray();
            }
            var prefix = url.Trim('/') + "/";
            var names = _ctrl.Read().Elements("Value").Select(v => (string)v.Attribute("Url"))
                .Where(u => u.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(u => u.Substring(prefix.Length).Split('/')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(n => new RobObjectInfo { Name = n })
                .ToArray();
            return names.Length == 0 ? null : names;
        }

        private static string TaskType(string type)
        {
            switch ((type ?? "NORMAL").ToUpperInvariant())
            {
                case "STATIC": return "RapidTaskST";
                case "SEMISTATIC": return "RapidTaskSE";
                default: return "RapidTaskNM";
            }
        }

        public Task<RobControllerState> GetControllerState()
        {
            return Do(() => (RobControllerState)Enum.Parse(typeof(RobControllerState), _ctrl.Attribute("State") ?? "MotorsOn"));
        }

        public Task SetTimeServer(string server) => Do(() => _ctrl.SetAttribute("TimeServer", server));
        public Task SetTimeZone(string zone) => Do(() => _ctrl.SetAttribute("TimeZone", zone));
        public Task<string> GetTimeServer() => Do(() => _ctrl.Attribute("TimeServer"));
        public Task<string> GetTimeZone() => Do(() => _ctrl.Attribute("TimeZone"));

        public Task<RobStorageDevice[]> GetStorageDevices()
        {
            // This stub always reports one fixed hard disk, whatever the controller has, while a
            // real controller lists the storage devices it actually has.
            return Do(() => new[] { new RobStorageDevice { DeviceName = StorageDevice, DeviceType = RobStorageDeviceType.Hd, ShowDevice = true, Enabled = true } });
        }

        public Task WriteLogHeader(string fileName, string domainTexts)
        {
            return Do(() => File.WriteAllText(fileName,
                $"Event log of {ControllerInfo.ControllerName} ({ControllerInfo.SystemName}), saved {_ctrl.Clock:yyyy-MM-dd HH:mm:ss}\r\n" +
                $"Domains: {domainTexts}\r\n\r\nSeqNo\tTime\tCode\tType\tCategory\tTitle\r\n"));
        }

        public Task WriteMessages(string fileName, IEnumerable<VmEventLogMessage> messages)
        {
            return Do(() => File.AppendAllLines(fileName,
                messages.Select(m => $"{m.Msg.SeqNo}\t{m.TimeStamp:yyyy-MM-dd HH:mm:ss}\t{m.Code}\t{m.Type}\t{m.Category}\t{m.Title}")));
        }
    }

    public class RobVcPanel
    {
        private readonly ControllerFolder _ctrl;

        internal RobVcPanel(ControllerFolder ctrl) { _ctrl = ctrl; }

        public Task SetOperatingMode(RobControllerOperatingMode mode)
        {
            return Do(() =>
            {
                if (_ctrl.Info.Type != RobCtrlType.Vc)
                {
                    throw new RobApiException(RobHResult.E_ROB_NOT_SUPPORTED);
                }
                _ctrl.SetAttribute("OperatingMode", mode);
            });
        }
    }

    public class RobMastership
    {
        private readonly HashSet<RobMastershipResource> _held;

        internal RobMastership(HashSet<RobMastershipResource> held) { _held = held; }

        /// <summary>
        /// A request always succeeds in this stub, whoever else is connected. A real controller
        /// refuses mastership that another client holds.
        /// </summary>
        public Task Request(RobMastershipResource resource) => Do(() => _held.Add(resource));

        public Task Release(RobMastershipResource resource) => Do(() => _held.Remove(resource));
    }

    public class RobMotion
    {
        private readonly RobControllerConnection _connection;
        private readonly ControllerFolder _ctrl;

        internal RobMotion(RobControllerConnection connection, ControllerFolder ctrl)
        {
            _connection = connection;
            _ctrl = ctrl;
        }

        public Task<RobMechUnitModeInfo[]> GetMechanicalUnitsModeList()
        {
            return Do(() => _connection.TryGetChildren("CONFIG/MOC/MECHANICAL_UNIT").Result.Select(o => new RobMechUnitModeInfo { Name = o.Name }).ToArray());
        }

        /// <summary>Writes the unit's service data (the values under SIS/&lt;unit&gt;/ as name=value lines), gzipped for a "compr:" URL.</summary>
        public Task SaveSISData(string mechUnit, string url)
        {
            return Do(() =>
            {
                if (!GetMechanicalUnitsModeList().Result.Any(u => u.Name == mechUnit))
                {
                    throw new RobApiException(RobHResult.E_ROB_NOT_FOUND, mechUnit);
                }
                var prefix = "SIS/" + mechUnit + "/";
                var lines = _ctrl.Read().Elements("Value")
                    .Where(v => ((string)v.Attribute("Url")).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(v => ((string)v.Attribute("Url")).Substring(prefix.Length) + "=" + v.Value + "\r\n");
                var bytes = Encoding.UTF8.GetBytes(string.Concat(lines));
                var path = _ctrl.LocalPath(url);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var file = File.Create(path))
                using (var stream = url.StartsWith("compr:") ? new GZipStream(file, CompressionMode.Compress) : (Stream)file)
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            });
        }
    }

    public class RobFileTransfer
    {
        private readonly ControllerFolder _ctrl;

        internal RobFileTransfer(ControllerFolder ctrl) { _ctrl = ctrl; }

        public Task<bool> FileExists(string path) => Do(() => File.Exists(_ctrl.LocalPath(path)));
        public Task<bool> DirectoryExists(string path) => Do(() => Directory.Exists(_ctrl.LocalPath(path)));
        public Task CreateDirectory(string path) => Do(() => Directory.CreateDirectory(_ctrl.LocalPath(path)));
        public Task PutFile(string localPath, string remotePath) => Do(() => File.Copy(localPath, _ctrl.LocalPath(remotePath), true));
        public Task PutDirectory(string localPath, string remotePath) => Do(() => CopyDirectory(localPath, _ctrl.LocalPath(remotePath)));
        public Task GetFile(string remotePath, string localPath) => Do(() => File.Copy(_ctrl.LocalPath(remotePath), localPath, true));
        public Task GetDirectory(string remotePath, string localPath) => Do(() => CopyDirectory(_ctrl.LocalPath(remotePath), localPath));
        public Task<byte[]> GetBytes(string remotePath) => Do(() => File.ReadAllBytes(_ctrl.LocalPath(remotePath)));
        public Task DeleteFile(string remotePath) => Do(() => File.Delete(_ctrl.LocalPath(remotePath)));
    }

    public class RobDataService
    {
        private readonly ControllerFolder _ctrl;

        internal RobDataService(ControllerFolder ctrl) { _ctrl = ctrl; }

        public Task<string> GetValue(string url) => Do(() => _ctrl.Value(url) ?? throw new RobApiException(RobHResult.E_ROB_NOT_FOUND, url));
        public Task<string> TryGetValue(string url) => Do(() => _ctrl.Value(url));
    }

    public class RobConfiguration
    {
        private readonly ControllerFolder _ctrl;

        internal RobConfiguration(ControllerFolder ctrl) { _ctrl = ctrl; }

        public Task<string> TryGetAttributeValue(string domain, string type, string instance, string attribute)
        {
            return Do(() => _ctrl.Value($"CONFIG/{domain}/{type}/{instance}/{attribute}"));
        }
    }

    public class RobUas
    {
        private readonly ControllerFolder _ctrl;

        internal RobUas(ControllerFolder ctrl) { _ctrl = ctrl; }

        public Task SetUASConfiguration(RobUasConfigPart part, string xml)
        {
            return Do(() => _ctrl.Change(x =>
            {
                x.Elements("Uas").Where(u => (string)u.Attribute("Part") == part.ToString()).Remove();
                x.Add(new XElement("Uas", new XAttribute("Part", part), xml));
            }));
        }
    }

    public class RobUser
    {
        private readonly Func<string[]> _grants;

        internal RobUser(Func<string[]> grants) { _grants = grants; }

        public Task<string[]> GetUserGrants() => Do(_grants);
    }

    public class RobServices
    {
        private readonly ControllerFolder _ctrl;

        internal RobServices(ControllerFolder ctrl) { _ctrl = ctrl; }

        /// <summary>Writes HOME, the RAPID modules per task and BACKINFO/backinfo.txt to a local or "ctrl:" path.</summary>
        public Task BackupAsync(string path)
        {
            return Do(() =>
            {
                var target = path.StartsWith("ctrl:") ? _ctrl.LocalPath(path) : Path.GetFullPath(path);
                foreach (var part in new[] { "HOME", "RAPID" })
                {
                    var source = Path.Combine(_ctrl.Path, part);
                    if (Directory.Exists(source))
                    {
                        CopyDirectory(source, Path.Combine(target, part), target);
                    }
                }
                var info = _ctrl.Info;
                Directory.CreateDirectory(Path.Combine(target, "BACKINFO"));
                File.WriteAllText(Path.Combine(target, "BACKINFO", "backinfo.txt"),
                    $"System: {info.SystemName}\r\nController: {info.ControllerName}\r\nRobotWare: {info.RobotWareVersion}\r\nDate: {_ctrl.Clock:yyyy-MM-dd HH:mm:ss}\r\n");
            });
        }
    }

    public class RobEventLog
    {
        private readonly ControllerFolder _ctrl;

        internal RobEventLog(ControllerFolder ctrl) { _ctrl = ctrl; }

        public Task<RobEventLogMessage[]> GetMessages(int domain)
        {
            return Do(() => _ctrl.Read().Elements("Message")
                .Where(m => (int)m.Attribute("Domain") == domain)
                .Select(m => new RobEventLogMessage
                {
                    SeqNo = (int)m.Attribute("SeqNo"),
                    Domain = domain,
                    Number = (int)m.Attribute("Number"),
                    Type = (RobEventLogMessageType)Enum.Parse(typeof(RobEventLogMessageType), (string)m.Attribute("Type")),
                    TimeStamp = (DateTime)m.Attribute("Time"),
                    Title = (string)m.Attribute("Title"),
                })
                .ToArray());
        }
    }
}

namespace RobotStudio.Services.RobApi.Retained
{
    using RobotStudio.Services.RobApi;

    public class RobRetainedServices { public RobLocalizedTexts LocalizedTexts { get; } = new RobLocalizedTexts(); }

    public class RobLocalizedTexts { public Task<RobElogTexts> ElogTexts => Task.FromResult(new RobElogTexts()); }

    public class RobElogTexts
    {
        public string GetDomainName(int domain) => ((RobEventLogDomain)domain).ToString();

        public string GetMessageTitle(RobEventLogMessage message) => message.Title;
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
        public VmEventLogMessage(RobEventLogMessage msg, string title, string domainName)
        {
            Msg = msg;
            TimeStamp = msg.TimeStamp;
            Type = msg.Type.ToString();
            Category = domainName;
            Code = msg.Domain * 10000 + msg.Number;
            Title = title;
        }

        public RobEventLogMessage Msg { get; }
        public DateTime TimeStamp { get; }
        public string Type { get; }
        public string Category { get; }
        public int Code { get; }
        public string Title { get; }
    }
}

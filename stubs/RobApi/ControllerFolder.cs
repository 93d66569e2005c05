// Stand-in for ABB's RobApi (RobotStudio.Services.RobApi) and the IRC5 controllers it talks to:
// a controller is a folder under the controllers directory (FLEETMGMT_CONTROLLERS, by default the
// sample controllers next to this assembly) holding controller.xml, systeminfo.xml, HOME/ and
// RAPID/<task>/<module>.mod|.sys; netscan finds the controllers there.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RobotStudio.Services.RobApi
{
    internal class ControllerFolder
    {
        public const string StorageDevice = "hd0a";
        private static readonly object FileLock = new object();

        public ControllerFolder(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
        }

        public string Path { get; }

        private string XmlFile => System.IO.Path.Combine(Path, "controller.xml");

        /// <summary>The controllers directory, read on every lookup.</summary>
        public static string ControllersDirectory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("FLEETMGMT_CONTROLLERS");
                if (!string.IsNullOrEmpty(dir))
                {
                    return dir;
                }
                var assembly = new Uri(typeof(ControllerFolder).Assembly.CodeBase).LocalPath;
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(assembly), "Controllers");
            }
        }

        public static ControllerFolder[] All()
        {
            var dir = ControllersDirectory;
            if (!Directory.Exists(dir))
            {
                return new ControllerFolder[0];
            }
            return Directory.GetDirectories(dir)
                .Where(d => File.Exists(System.IO.Path.Combine(d, "controller.xml")))
                .OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => new ControllerFolder(d))
                .ToArray();
        }

        public static ControllerFolder Find(Func<RobControllerInfo, bool> match)
        {
            return All().FirstOrDefault(c => match(c.Info));
        }

        public XElement Read()
        {
            lock (FileLock)
            {
                return XDocument.Load(XmlFile).Root;
            }
        }

        public void Change(Action<XElement> change)
        {
            lock (FileLock)
            {
                var doc = XDocument.Load(XmlFile);
                change(doc.Root);
                doc.Save(XmlFile);
            }
        }

        public string Attribute(string name) => (string)Read().Attribute(name);

        public void SetAttribute(string name, object value) => Change(x => x.SetAttributeValue(name, value));

        public RobControllerInfo Info
        {
            get
            {
                var x = Read();
                var type = (RobCtrlType)Enum.Parse(typeof(RobCtrlType), (string)x.Attribute("Type") ?? "Real");
                return new RobControllerInfo
                {
                    SystemId = (string)x.Attribute("SystemId"),
                    SystemName = (string)x.Attribute("SystemName"),
                    ControllerName = (string)x.Attribute("ControllerName"),
                    CtrlId = (string)x.Attribute("CtrlId"),
                    Type = type,
                    VCSystemPath = type == RobCtrlType.Vc ? Path : null,
                    IPAddress = (string)x.Attribute("Address") ?? "",
                    RobotWareVersion = (string)x.Attribute("RobotWareVersion"),
                };
            }
        }

        /// <summary>Controller time: PC time plus the controller's clock offset in seconds.</summary>
        public DateTime Clock => DateTime.Now.AddSeconds((double?)Read().Attribute("ClockOffset") ?? 0);

        /// <summary>The value stored for a configuration or device URL, or null.</summary>
        public string Value(string url)
        {
            url = url.Trim('/');
            return Read().Elements("Value")
                .FirstOrDefault(v => string.Equals((string)v.Attribute("Url"), url, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        /// <summary>
        /// The local path of a controller path: "ctrl:", "compr:" and "(HOME$)" paths, paths on the
        /// storage device (/hd0a/...) and local paths inside the folder all name files in the folder.
        /// </summary>
        public string LocalPath(string remote)
        {
            var p = remote;
            foreach (var prefix in new[] { "ctrl:", "compr:" })
            {
                if (p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    p = p.Substring(prefix.Length);
                }
            }
            if (p.StartsWith("(HOME$)"))
            {
                p = "HOME" + p.Substring("(HOME$)".Length);
            }
            string local;
            if (System.IO.Path.IsPathRooted(p) && System.IO.Path.GetFullPath(p).StartsWith(Path))
            {
                local = System.IO.Path.GetFullPath(p);
            }
            else
            {
                var parts = p.Replace('\\', '/').Trim('/').Split('/').ToList();
                if (parts[0].Equals(StorageDevice, StringComparison.OrdinalIgnoreCase))
                {
                    parts.RemoveAt(0);
                }
                local = System.IO.Path.GetFullPath(System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray()));
            }
            if (!local.StartsWith(Path))
            {
                throw new RobApiException(RobHResult.E_ROB_NOT_FOUND, remote);
            }
            return local;
        }

        public string[] Tasks()
        {
            var dir = System.IO.Path.Combine(Path, "RAPID");
            return Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(System.IO.Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }

        public string[] ModuleFiles(string task)
        {
            var dir = System.IO.Path.Combine(Path, "RAPID", task);
            if (!Directory.Exists(dir))
            {
                throw new RobApiException(RobHResult.E_ROB_NOT_FOUND, "RAPID/" + task);
            }
            return Directory.GetFiles(dir)
                .Where(f => f.EndsWith(".mod", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".sys", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f)
                .ToArray();
        }

        /// <summary>Copies a directory's files (not those under skip) to another directory.</summary>
        public static void CopyDirectory(string from, string to, string skip = null)
        {
            from = System.IO.Path.GetFullPath(from);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                if (skip != null && file.StartsWith(System.IO.Path.GetFullPath(skip)))
                {
                    continue;
                }
                var target = System.IO.Path.Combine(to, file.Substring(from.Length).TrimStart(System.IO.Path.DirectorySeparatorChar));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Directory.CreateDirectory(to);
        }

        /// <summary>Runs a call and hands back its result or exception as a completed task.</summary>
        public static Task<T> Do<T>(Func<T> call)
        {
            try
            {
                return Task.FromResult(call());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        public static Task Do(Action call) => Do(() => { call(); return true; });
    }

    public static class RobNetscan
    {
        // The nsid of a controller is its SystemId.
        public static Task<RobControllerInfo[]> GetAllControllersAsync(bool refresh = false)
        {
            return ControllerFolder.Do(() => ControllerFolder.All().Select(c => c.Info).ToArray());
        }

        public static Task<string> AddRemoteController(string address)
        {
            return ControllerFolder.Do(() =>
            {
                var host = address.StartsWith("http:") ? new Uri(address).Host : address;
                var controller = ControllerFolder.Find(i => i.IPAddress == host)
                    ?? throw new RobApiException(RobHResult.E_ROB_INVALID_CONTROLLER, "No controller at " + address);
                return controller.Info.SystemId;
            });
        }

        public static Task<RobCtrlAvailability> GetControllerAvailability(string nsid)
        {
            return ControllerFolder.Do(() => ControllerFolder.Find(i => i.SystemId == nsid) != null ? RobCtrlAvailability.Available : RobCtrlAvailability.NotAvailable);
        }

        public static Task<RobControllerInfo> GetControllerInfo(string nsid)
        {
            return ControllerFolder.Do(() => (ControllerFolder.Find(i => i.SystemId == nsid) ?? throw new RobApiException(RobHResult.E_ROB_INVALID_CONTROLLER)).Info);
        }
    }
}

/*
 * Wraps one robot-controller connection so fleet code can drive a device through blocking calls.
 * Almost every method forwards to the RobControllerConnection stored by Connect and blocks on the
 * returned task with Wait, Result or the pumping helpers. A static constructor starts one shared
 * network scan, and Connect waits on it before it resolves the device's system id, connects with
 * retries and logs in. The other public members, except Device and Dispose, dereference the stored
 * connection, so Connect must have returned true first. Beyond plain forwarding, the class builds
 * mechanical-unit XML from configuration values, copies SIS data through a temporary controller
 * file, filters event logs and moves files or directories in both directions.
 */
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Controllers;
using Microsoft.Practices.TransientFaultHandling;
using NLog;
using RobotStudio.API.Internal;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Desktop;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.UI.Controller.EventLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RobotStudio.FleetManagement.Core.Irc5
{
    /// <summary>
    /// Each instance is tied to the DeviceInfo given to its constructor and holds at most one
    /// controller connection at a time.
    /// </summary>
    public class Irc5Connection : IIrc5Connection, IDeviceConnection, IDisposable
    {
        /// <summary>
        /// Assigned only inside Connect's retry action, so it stays null until a connection attempt
        /// succeeds; Dispose relies on that null check.
        /// </summary>
        RobControllerConnection _controllerConnection;
        private Logger _logger;
        private DeviceInfo _device;
        /// <summary>
        /// Shared by every instance and started once per process by the static constructor.
        /// </summary>
        static Task _netscanInitTask;

        static Irc5Connection()
        {
            // The task runs a full controller scan on a pool thread and then sleeps 3 seconds, so
            // it completes only after both; every Connect blocks on it.
            _netscanInitTask = Task.Run(() =>
            {
                RobNetscan.GetAllControllersAsync().Wait();
                Thread.Sleep(3000);
            });
        }

        public Irc5Connection(DeviceInfo device, Logger logger)
        {
            _device = device;
            _logger = logger;
            RobPlatformDesktopInit.Initialize();

            // This is a workaround for a shortcoming in the RobApi - the API defaults to using RWS2, 
            // but it can handle a dynamically assigned router port if one is set.
            if (device.NetworkAddress.StartsWith("http:"))
            {
                var uri = new Uri(device.NetworkAddress);
                RobPlatformDesktopInit.RegisterRouterProvider(uri.GetLeftPart(UriPartial.Authority));
            }
        }

        public void Dispose()
        {
            if (_controllerConnection != null)
            {
                // Disposal runs on a pool thread while the caller blocks. When Connect never
                // assigned a connection, nothing is disposed or logged.
                Task.Run(() => _controllerConnection.DisposeAsync()).Wait();
                _logger.Info("Disposed {0}", this._device.SystemName);
            }
        }

        /// <summary>
        /// Returns false only when no system id is found. Failures after that point, from
        /// connecting once retries run out or from login, propagate as exceptions instead of a
        /// false result.
        /// </summary>
        public bool Connect(RobCredentials creds)
        {
            // this is necessary for old controllers for some reason.
            _netscanInitTask.Wait();

            // A null result means the device could not be resolved to a system id, and no
            // connection is attempted.
            string systemId = NetscanHelper.TryGetSystemId(_device, _logger);
            if (systemId == null)
            {
                _logger.Error("{0}: Failed to get system id for device with address {1}", this._device.SystemName, this._device.NetworkAddress);
                return false;
            }

            // Retry connecting since the controller may have just become available.
            var retryPolicy = new RetryPolicy<Irc5ConnectionErrorDetectionStrategy>(new FixedInterval(3, TimeSpan.FromSeconds(5)));
            _logger.Info("{0}: Connecting", this._device.SystemName);
            // FixedInterval(3, 5s) allows up to three retries five seconds apart, but only for
            // exceptions that the Irc5ConnectionErrorDetectionStrategy classifies as transient.
            // Any other failure ends Connect at once.
            retryPolicy.ExecuteAction(() =>
            {
                // Result blocks and turns a failed connect into an AggregateException for the
                // retry policy. The field keeps the connection from the successful attempt.
                return _controllerConnection = RobControllerConnection.Connect(systemId).Result;
            });
            _logger.Info("{0}: Connected", this._device.SystemName);

            // Wait rethrows a rejected login wrapped in an AggregateException, so a bad credential
            // makes Connect throw rather than return false.
            _controllerConnection.Login(creds).Wait();
            _logger.Info("{0}: Logged in as {1}", this._device.SystemName, creds.UserName);
            return true;
        }

        public DeviceInfo Device
        {
            get
            {
                return _device;
            }
        }

        /// <summary>
        /// Only fields filled in deviceInfo are checked; blank or whitespace values are skipped.
        /// The comparison is ordinal and case-sensitive. For example, ControllerName "" with
        /// SystemName "Cell1" against a controller reporting "cell1" returns false.
        /// </summary>
        public bool VerifyIdentity(DeviceInfo deviceInfo)
        {
            // device config says should have a controller name, but found no controller name or a different value.  Means we failed to identify device
            if (!string.IsNullOrWhiteSpace(deviceInfo.ControllerName) && !string.Equals(_controllerConnection.ControllerInfo.ControllerName, deviceInfo.ControllerName))
            {
                return false;
            }

            // device config says should have a system name, but found no system name or a different value.  Means we failed to identify device
            if (!string.IsNullOrWhiteSpace(deviceInfo.SystemName) && !string.Equals(_controllerConnection.ControllerInfo.SystemName, deviceInfo.SystemName))
            {
                return false;
            }

            return true;
        }

        public void SetOperatingMode(RobControllerOperatingMode controllerOperatingMode)
        {
            _controllerConnection.VcPanel.SetOperatingMode(controllerOperatingMode).Wait();
        }

        public void RequestMastership(RobMastershipResource mastershipResource)
        {
            _controllerConnection.Mastership.Request(mastershipResource).Wait();
        }

        /// <summary>
        /// Despite the name, a failed release is not swallowed; Wait rethrows it as an
        /// AggregateException.
        /// </summary>
        public void TryReleaseMastership(RobMastershipResource mastershipResource)
        {
            _controllerConnection.Mastership.Release(mastershipResource).Wait();
        }

        public void SetSystemClock(DateTime time)
        {
            _controllerConnection.SetSystemClock(time).Wait();
        }

        public DateTime GetSystemClock()
        {
            DateTime result = _controllerConnection.GetSystemClock().Result;
            _logger.Info("{0}: GetSystemClock returned {1}", this._device.SystemName, result);
            return result;
        }

        public void Restart(RobRestartMode restartMode)
        {
            _controllerConnection.Restart(restartMode).Wait();
        }

        public void Backup(string path)
        {
            _logger.Info("{0}: Starting backup to {1}", this._device.SystemName, path);
            // The path is passed to the backup service unchanged, and the finish line is logged
            // only after the pumping wait returns.
            _controllerConnection.GetRobServices().BackupAsync(path)
                .PumpingWait();
            _logger.Info("{0}: Finished backup to {1}", this._device.SystemName, path);
        }

        public IEnumerable<string> GetMechUnits()
        {
            // The names come back in the controller's list order. Select is lazy over the array
            // that Result has already fetched.
            return _controllerConnection.Motion.GetMechanicalUnitsModeList().Result.Select(md => md.Name);
        }

        public string GetSystemInfoXML()
        {
            return _controllerConnection.GetControllerInfoXml(RobControllerInfoType.InfoT2).Result;
        }

        public string GetSystemName()
        {
            return this._controllerConnection.ControllerInfo.SystemName;
        }

        public string GetControllerName()
        {
            return this._controllerConnection.ControllerInfo.ControllerName;
        }

        /// <summary>
        /// The controller's TEMP variable plus the first 8 hex characters of a new GUID gives a
        /// throwaway name, for example TEMP "/hd0a/temp" giving "/hd0a/temp/1a2b3c4d.tmp". The data
        /// is saved there, read back as bytes and then deleted. If the save or read throws, the
        /// delete is not reached.
        /// </summary>
        public byte[] GetSISData(string mechUnit)
        {
            // The normal mechunit save function only works for default folders. Store the files in a more appropriate directory.
            string tempPath = _controllerConnection.GetEnvironmentVariable("TEMP").Result + "/" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            // Both URLs name the same controller file: the save call gets the "compr:" form, while
            // the read and delete calls get the "ctrl:" form.
            string saveToUrl = "compr:" + tempPath;
            string resultFileUrl = "ctrl:" + tempPath;

            _controllerConnection.Motion.SaveSISData(mechUnit, saveToUrl).Wait();
            byte[] result = _controllerConnection.FileTransfer.GetBytes(resultFileUrl).Result;
            _controllerConnection.FileTransfer.DeleteFile(resultFileUrl).Wait();
            return result;
        }

        /// <summary>
        /// Builds Data/MechanicalDevices with one MechanicalDevice per robot and per positioner
        /// found in the motion configuration. robCounter and positionerCounter run across all
        /// units, so seq numbers go 1..n over the whole controller, and those same numbers pick the
        /// DEVICES property names.
        /// </summary>
        public XDocument GetMechInfo()
        {
            XElement mechInfo = new XElement("MechanicalDevices");

            int robCounter = 0;
            int positionerCounter = 0;

            string url = "CONFIG/MOC/MECHANICAL_UNIT";
            // url is reused as a scratch variable and reassigned before every lookup, so its value
            // never carries over between steps.
            foreach (var mechunit in _controllerConnection.GetChildren(url).Result.Select(o => o.Name))
            {
                url = "CONFIG/MOC/MECHANICAL_UNIT/" + mechunit + "/use_robot";
                // A null or empty use_robot value means the unit drives no robot, and only the
                // positioner scan below applies to it.
                string robIndex = _controllerConnection.RobData.TryGetValue(url).Result;

                if (!string.IsNullOrEmpty(robIndex))
                {
                    robCounter++;

                    url = "CONFIG/MOC/ROBOT/" + robIndex + "/use_robot_type";
                    string robotType = _controllerConnection.RobData.TryGetValue(url).Result;

                    string mechSerial = null;
                    url = "CONFIG/MOC/ROBOT/" + robIndex + "/use_robot_serial_number";
                    string serialRef = _controllerConnection.RobData.TryGetValue(url).Result;
                    if (!string.IsNullOrEmpty(serialRef))
                    {
                        url = "CONFIG/MOC/ROBOT_SERIAL_NUMBER/" + serialRef + "/robot_serial_number_high_part";
                        string mechSerialHigh = _controllerConnection.RobData.TryGetValue(url).Result;
                        url = "CONFIG/MOC/ROBOT_SERIAL_NUMBER/" + serialRef + "/robot_serial_number_low_part";
                        string mechSerialLow = _controllerConnection.RobData.TryGetValue(url).Result;
                        // The serial is kept only if the high part has something besides spaces
                        // and zeros. High "0000" leaves it null. High " 12 " with low " 345" gives
                        // "12-345". Trim() removes only whitespace, so high "0012" stays "0012".
                        if (mechSerialHigh != null && mechSerialHigh.Trim(new char[] { ' ', '0' }).Length > 0)
                        {
                            mechSerial = mechSerialHigh.Trim() + "-" + (mechSerialLow ?? "").Trim();
                        }
                    }

                    // The property suffix is the running robot count, not the config index, so the
                    // first robot found reads ..._R_1. Any non-null value counts as SIS active.
                    url = "DEVICES/PROPERTY_PRODTIME_SERVICE_INT_R_" + robCounter;
                    string sisActive = _controllerConnection.RobData.TryGetValue(url).Result;

                    url = "CONFIG/MOC/ROBOT_TYPE/" + robotType + "/no_of_joints";
                    string noOfJoints = _controllerConnection.RobData.TryGetValue(url).Result;
                    // A missing joint count gives zero axes and an empty Axes element. A
                    // non-numeric value makes int.Parse throw.
                    int noAxis = string.IsNullOrEmpty(noOfJoints) ? 0 : int.Parse(noOfJoints);

                    var axes = new XElement("Axes");

                    for (int j = 1; j <= noAxis; j++)
                    {
                        // Joint config names are zero-based and axis numbers one-based, so axis 1
                        // reads use_joint_0 and PROPERTY_L10h_h_R_1_J_1.
                        url = "CONFIG/MOC/ROBOT/" + robIndex + "/use_joint_" + (j - 1);
                        string useJointVal = _controllerConnection.RobData.TryGetValue(url).Result;
                        url = "DEVICES/PROPERTY_L10h_h_R_" + robCounter + "_J_" + j;
                        string sisLifeActive = _controllerConnection.RobData.TryGetValue(url).Result;

                        // An axis is marked locked when its joint reference starts with "LOCKED_";
                        // otherwise, including when the value is null, it gets 0.
                        axes.Add(new XElement("Axis",
                            new XElement("AxisNumber", j),
                            new XElement("AxisLocked", (useJointVal != null && useJointVal.StartsWith("LOCKED_")) ? 1 : 0),
                            new XElement("SISL10hActive", sisLifeActive == null ? 0 : 1)
                        ));
                    }

                    // The device name is the robot config instance, with seq as an attribute. A
                    // null serial produces an empty MechanicalDeviceSerial element.
                    mechInfo.Add(new XElement("MechanicalDevice",
                        new XElement("MechanicalDeviceName", new XAttribute("seq", robCounter), robIndex),
                        new XElement("MechanicalDeviceSerial", mechSerial),
                        new XElement("IsRobot", 1),
                        new XElement("SISActive", sisActive == null ? 0 : 1),
                        axes
                    ));
                }

                // Indices 0 to 5 are probed on every unit, even one that was already a robot, so
                // one unit can produce both a robot entry and positioner entries.
                for (int i = 0; i < 6; i++)
                {
                    url = "CONFIG/MOC/MECHANICAL_UNIT/" + mechunit + "/use_single_" + i;
                    string positionerIndex = _controllerConnection.RobData.TryGetValue(url).Result;

                    if (!string.IsNullOrEmpty(positionerIndex))
                    {
                        positionerCounter++;

                        url = "CONFIG/MOC/SINGLE/" + positionerIndex + "/use_single_type";
                        string positionerTypeRef = _controllerConnection.RobData.TryGetValue(url).Result;
                        url = "CONFIG/MOC/SINGLE_TYPE/" + positionerTypeRef + "/mechanics";
                        string positionerType = _controllerConnection.RobData.TryGetValue(url).Result;

                        // Keyed by the running positioner count. Each positioner is reported with
                        // a single axis numbered 1.
                        url = "DEVICES/PROPERTY_PRODTIME_SERVICE_INT_S_" + positionerCounter;
                        string sisActive = _controllerConnection.RobData.TryGetValue(url).Result;

                        url = "DEVICES/PROPERTY_L10h_h_S_" + positionerCounter;
                        string sisLifeActive = _controllerConnection.RobData.TryGetValue(url).Result;

                        mechInfo.Add(new XElement("MechanicalDevice",
                            new XElement("MechanicalDeviceName", new XAttribute("seq", positionerCounter), positionerIndex),
                            new XElement("MechanicalDeviceTypeName", positionerType),
                            new XElement("IsRobot", 0),
                            new XElement("SISActive", sisActive == null ? 0 : 1),
                            new XElement("Axes",
                                new XElement("Axis",
                                    new XElement("AxisNumber", 1),
                                    new XElement("SISL10hActive", sisLifeActive == null ? 0 : 1)))
                            ));
                    }
                }
            }

            return new XDocument(new XElement("Data", mechInfo));
        }

        public void SetUASConfiguration(RobUasConfigPart part, string xml)
        {
            _controllerConnection.UAS.SetUASConfiguration(part, xml).Wait();
        }

        public bool CheckVersion(int major, int minor)
        {
            return _controllerConnection.CheckVersion(major, minor, 0);
        }

        /// <summary>
        /// With all set, every grant must be present; otherwise any one is enough. An empty
        /// requiredGrants gives true for all and false for any.
        /// </summary>
        public bool CheckUserGrants(bool all, params string[] requiredGrants)
        {
            var userGrants = _controllerConnection.User.GetUserGrants().Result;
            if (all)
            {
                return requiredGrants.All(g => userGrants.Contains(g));
            }
            else
            {
                return requiredGrants.Any(g => userGrants.Contains(g));
            }
        }

        public bool IsInSystemFailure()
        {
            // Only the SysFail state counts; every other controller state returns false.
            return _controllerConnection.GetControllerState().Result == RobControllerState.SysFail;
        }

        /// <summary>
        /// A case-sensitive prefix picks the route. "RAPID/..." or "/RAPID/..." goes to RAPID data
        /// reads, and every other URL goes to the generic data read, whose failures propagate.
        /// </summary>
        public string ReadData(string url)
        {
            if (url.StartsWith("/RAPID/") || url.StartsWith("RAPID/"))
            {
                return _controllerConnection.Rapid.ReadRapidData(url).Result;
            }
            else
            {
                return _controllerConnection.RobData.GetValue(url).Result;
            }
        }

        /// <summary>
        /// Prefers the serial-number instance named ROB_1 in any letter case, otherwise the first
        /// one listed, and throws when none exist. Missing parts become empty, so a result can be
        /// "-".
        /// </summary>
        public string GetSerialNumber()
        {
            string defaultRobName = "ROB_1";
            string searchUrl = "/CONFIG/MOC/ROBOT_SERIAL_NUMBER";
            RobObjectInfo[] serialNumberInstances = _controllerConnection.TryGetChildren(searchUrl).Result;
            if (serialNumberInstances.Count() == 0)
            {
                throw new Exception("Could not find any serial number instancs");
            }
            RobObjectInfo rob1Instance = serialNumberInstances.FirstOrDefault<RobObjectInfo>(i => i.Name.Equals(defaultRobName, StringComparison.InvariantCultureIgnoreCase));
            if (rob1Instance == null)
            {
                rob1Instance = serialNumberInstances.First();
            }
            var cfg = _controllerConnection.Configuration;
            string highPart = cfg.TryGetAttributeValue("MOC", "ROBOT_SERIAL_NUMBER", rob1Instance.Name, "robot_serial_number_high_part").Result;
            string lowPart = cfg.TryGetAttributeValue("MOC", "ROBOT_SERIAL_NUMBER", rob1Instance.Name, "robot_serial_number_low_part").Result;
            return (highPart ?? "").Trim() + "-" + (lowPart ?? "").Trim();
        }

        public string GetControllerId()
        {
            // A null controller id becomes an empty string so callers never get null.
            return _controllerConnection.ControllerInfo.CtrlId == null ? "" : _controllerConnection.ControllerInfo.CtrlId;
        }

        /// <summary>
        /// The localized texts are loaded once and used for both the header and every message.
        /// Domain names are joined with ", " for the header. Messages from all requested domains
        /// are merged, kept only if their numeric type is in types, and sorted by ascending SeqNo
        /// across domains.
        /// </summary>
        public void WriteEventLog(string fileName, IEnumerable<int> domains, IEnumerable<int> types)
        {
            RobElogTexts texts = _controllerConnection.GetRetained().LocalizedTexts.ElogTexts
                .PumpingResult();

            // create textual representation of the domains
            string domainTexts = string.Join(", ", domains.Select(d => texts.GetDomainName(d)));

            // write the header
            _controllerConnection.WriteLogHeader(fileName, domainTexts)
                .PumpingWait();

            // The query is deferred, so the per-domain fetches run when WriteMessages enumerates
            // it, after the header is written.
            IEnumerable<VmEventLogMessage> messages = domains
                .SelectMany(d => _controllerConnection.EventLog.GetMessages(d).PumpingResult())
                .Where(m => types.Contains((int)m.Type))
                .OrderBy(m => m.SeqNo)
                .Select(m => new VmEventLogMessage(m, texts.GetMessageTitle(m), texts.GetDomainName(m.Domain)));

            _controllerConnection
                .WriteMessages(fileName, messages)
                .PumpingWait();
        }

        /// <summary>
        /// Returns false only when failIfExists is set and the target already exists; otherwise it
        /// copies and returns true. A missing source makes File.GetAttributes throw before any
        /// controller call.
        /// </summary>
        public bool WriteFileItem(string sourceFilePath, string targetFilePath, bool failIfExists)
        {            
            this._logger.Info(string.Format("{0}: WriteFileItem from={1}  to={2}   failIfExists={3}", _device.SystemName, sourceFilePath, targetFilePath, failIfExists));
            FileAttributes attr = System.IO.File.GetAttributes(sourceFilePath);
            if (attr.HasFlag(FileAttributes.Directory))
            {
                this._logger.Info("WriteFileItem: IsDirectory");
                // In the directory branch, the target's parent is not checked or created.
                if (failIfExists && this._controllerConnection.FileTransfer.DirectoryExists(targetFilePath).Result)
                {
                    return false;
                }
                _controllerConnection.FileTransfer.PutDirectory(sourceFilePath, targetFilePath).Wait();
            }
            else
            {
                // check the target directory, create if non-existant
                string targetDir = GetDirectoryName(targetFilePath);
                // In the file branch, the parent directory is created first when it is missing,
                // and the existence check on the file comes after that.
                if (!this._controllerConnection.FileTransfer.DirectoryExists(targetDir).Result)
                {
                    this._controllerConnection.FileTransfer.CreateDirectory(targetDir).Wait();
                }
                if (failIfExists && this._controllerConnection.FileTransfer.FileExists(targetFilePath).Result)
                {
                    return false;
                }
                _controllerConnection.FileTransfer.PutFile(sourceFilePath, targetFilePath).Wait();
            }
            return true;
        }

        /// <summary>
        /// Returns everything before the last '/'. "ctrl:/hd0a/a/b.txt" gives "ctrl:/hd0a/a", and
        /// "x/" gives "x". A path with no slash throws ArgumentException.
        /// </summary>
        private string GetDirectoryName(string path)
        {
            int k = path.LastIndexOf("/");
            if (k < 0)
            {
                throw new ArgumentException();
            }
            return path.Substring(0, k);
        }

        public void ReadFileItem(string sourceFilePath, string targetFilePath)
        {
            this._logger.Info(string.Format("{0}: ReadFileItem from={1}  to={2}", _device.SystemName, sourceFilePath, targetFilePath));
            // Anything that is not an existing file is treated as a directory, so a missing source
            // also takes the directory branch.
            if (this._controllerConnection.FileTransfer.FileExists(sourceFilePath).Result)
            {
                this._controllerConnection.FileTransfer.GetFile(sourceFilePath, targetFilePath).Wait();
            }
            else
            {
                this._logger.Info("ReadFileItem: DirectoryExists");
                this._controllerConnection.FileTransfer.GetDirectory(sourceFilePath, targetFilePath).Wait();
            }
        }

        public RobSymbol[] SearchSymbols(RobSymbolSearchProperties props)
        {
            return _controllerConnection.Rapid.SearchSymbols(props).Result;
        }

        public RobSymbol GetSymbol(string url)
        {
            return _controllerConnection.Rapid.GetSymbol(url).Result;
        }

        public RobObjectInfo[] GetChildren(string url)
        {
            return _controllerConnection.GetChildren(url).Result;
        }

        /// <summary>
        /// A message is kept if it is not older than fromDate, its numeric type is at least level,
        /// and Domain*10000+Number lies in [fromNum, toNum]. For example, domain 1 number 234 gives
        /// 10234, which the range 10000..19999 admits. Results come newest first by SeqNo.
        /// </summary>
        public VmEventLogMessage[] GetEventLogMessages(int domain, DateTime fromDate, int level, int fromNum, int toNum)
        {
            RobEventLogMessage[] messages = _controllerConnection.EventLog.GetMessages(domain).Result;
            RobElogTexts texts = _controllerConnection.GetRetained().LocalizedTexts.ElogTexts.Result;
            string domainName = texts.GetDomainName(domain);

            return messages.Where(m => m.TimeStamp >= fromDate)
                .Where(m => (int)m.Type >= level)
                .Where(m => m.Domain * 10000 + m.Number >= fromNum)
                .Where(m => m.Domain * 10000 + m.Number <= toNum)
                .OrderByDescending(m => m.SeqNo)
                .Select(m => new VmEventLogMessage(m, texts.GetMessageTitle(m), domainName))
                .ToArray();
        }

        public RobPos SearchRapidText(string moduleUrl, string text)
        {
            try
            {
                return _controllerConnection.Rapid.SearchText(moduleUrl, new RobPos(1, 1), text).Result;
            }
            catch (AggregateException e)
            {
                // Fault code for "Text not found in module"
                if (e.InnerException is RobApiException apiEx && apiEx.RobHResult == RobHResult.E_ROB_TEXT_NOT_FOUND)
                {
                    return new RobPos(-1, -1);
                }
                throw;
            }
        }

        /// <summary>
        /// The same not-found fault yields null here, so callers must tell null apart from empty
        /// module text.
        /// </summary>
        public string GetRapidText(string moduleUrl)
        {
            try
            {
                return _controllerConnection.Rapid.GetModuleText(moduleUrl).Result;
            }
            catch (AggregateException e)
            {
                // Fault code for "Text not found in module"
                if (e.InnerException is RobApiException apiEx && apiEx.RobHResult == RobHResult.E_ROB_TEXT_NOT_FOUND)
                {
                    return null;
                }
                throw;
            }
        }

        public RobControllerExecutionState GetExecutionState()
        {
            return _controllerConnection.Rapid.GetControllerExecutionState().Result;
        }

        /// <summary>
        /// The URL must split into exactly three parts, as in "RAPID/T_ROB1/MainModule", giving
        /// task parts[1] and module parts[2]. A leading slash adds an empty part, so
        /// "/RAPID/T_ROB1/Mod" returns false without calling the controller.
        /// </summary>
        public bool IsSystemModule(string url)
        {
            var parts = url.Split('/');
            if (parts.Length != 3)
            {
                return false;
            }
            var attributes = _controllerConnection.Rapid.GetModuleAttributes(parts[1], parts[2]).Result;
            return attributes.HasFlag(RobModuleAttributes.SysModule);
        }

        public void SetTimeServer(string timeServer)
        {
            // A null value is sent as an empty string; the log line still shows the value as
            // passed.
            _controllerConnection.SetTimeServer(timeServer ?? "").Wait();
            this._logger.Info(string.Format("{0}: Updated timeserver to {1}", _device.SystemName, timeServer));
        }

        public void SetTimeZone(string timeZone)
        {
            _controllerConnection.SetTimeZone(timeZone ?? "").Wait();
            this._logger.Info(string.Format("{0}: Updated timezone to {1}", _device.SystemName, timeZone));
        }

        public string GetTimeServer()
        {
            return _controllerConnection.GetTimeServer().Result;
        }

        public string GetTimeZone()
        {
            return _controllerConnection.GetTimeZone().Result;
        }

        /// <summary>
        /// Keys other than ROOT are read from controller environment variables. ROOT on a virtual
        /// controller returns its system path. ROOT on a real controller uses the first shown,
        /// enabled, writable flash or hard-disk device, falling back to "hd0a".
        /// </summary>
        public string GetFolderPath(string key)
        {
            string path;
            if (key != "ROOT")
            {
                path = _controllerConnection.GetEnvironmentVariable(key).Result;
            }
            else if (_controllerConnection.ControllerInfo.Type == RobCtrlType.Vc)
            {
                path = _controllerConnection.ControllerInfo.VCSystemPath;
            }
            else
            {
                // Default location to store files. We can't always assume hd0a.
                path = _controllerConnection.GetStorageDevices().Result
                    .FirstOrDefault(d => d.ShowDevice && d.Enabled && !d.ReadOnly && (d.DeviceType == RobStorageDeviceType.Flash || d.DeviceType == RobStorageDeviceType.Hd))?.DeviceName ?? "hd0a";
            }
            // Only real controllers get the "ctrl:/" prefix, after outer slashes are trimmed, so
            // "/hd0a/" becomes "ctrl:/hd0a". Virtual-controller paths are returned unchanged.
            if (_controllerConnection.ControllerInfo.Type != RobCtrlType.Vc)
            {
                path = "ctrl:/" + path.Trim('/');
            }
            return path;
        }

        public bool DirectoryExists(string path)
        {
            return _controllerConnection.FileTransfer.DirectoryExists(path).Result;
        }

    }
}

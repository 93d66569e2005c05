/*
 * Keeps a list of devices in memory and moves it to and from the DeviceList sheet of an Excel
 * workbook, falling back to the first sheet when that name is absent. Load fills Devices and
 * records the file name that Save later needs, while SaveAs builds a new workbook from a template.
 * Load also notes when the sheet uses a layout without a Sub-Group header, so the next save writes
 * the six-column headers. A Netscan import appends found controllers whose address is not already
 * in the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio;
using ABBInternal.GUISupport;
using DocumentFormat.OpenXml.Spreadsheet;
using RobotStudio.FleetManagement.Core.Communication;
using RobotStudio.Services.RobApi;

namespace RobotStudio.FleetManagement.Core
{
	public class DeviceListDocument
	{
		private string _fileName;
		/// <summary>
		/// Set by Load when column E holds comments instead of a sub-group, so that SaveInternal
		/// rewrites the row 1 headers for the six-column layout.
		/// </summary>
		private bool _mustAddSubGroupHdr;

		public DeviceListDocument()
		{
			Devices = new ObservableCollection<DeviceInfo>();
		}

		public ObservableCollection<DeviceInfo> Devices { get; private set; }

		public string FileName { get { return _fileName; } }

		public void Save()
		{
			// Only a document that has been loaded, or written with SaveAs, has a file name to
			// save back to.
			if (string.IsNullOrEmpty(_fileName))
				throw new InvalidOperationException();
			else
			{
				using (var doc = ExcelDocument.Load(_fileName, true))
				{
					SaveInternal(doc);
				}
			}
		}

		public void SaveAs(string fileName)
		{
			var templateFile = Path.Combine(AppConfiguration.DataDirectory, "DocumentTemplates", "DeviceListTemplate.xlsx");
			using (var doc = new ExcelDocument(fileName, templateFile))
			{
				SaveInternal(doc);
			}
			// Recorded only after the write completes, so a SaveAs that throws leaves Save
			// pointing at the earlier file.
			_fileName = fileName;
		}

		private void SaveInternal(ExcelDocument doc)
		{
			var sheet = doc.GetSheet("DeviceList");
			if (sheet == null)
			{
				sheet = doc.GetFirstSheet();
				if (sheet == null)
				{
                    Logger.AddMessage(new LogMessage("Missing DeviceList sheet", LogMessageSeverity.Error));
                    return;
				}
			}
			
            // The formats of row 2 are used for every data row, including the rows that get
            // blanked.
            var formAddr = sheet.GetCellFormat(2, "A");
            var formCtrl = sheet.GetCellFormat(2, "B");
            var formSys = sheet.GetCellFormat(2, "C");
            var formGrp = sheet.GetCellFormat(2, "D");
			var formSub = sheet.GetCellFormat(2, "E");
			var formCom = sheet.GetCellFormat(2, "F");
			if (_mustAddSubGroupHdr)
			{
				var formHdr = sheet.GetCellFormat(1, "E");
				sheet.SetCellValue(1, "E", "Sub-Group", CellValues.String, formHdr);
				sheet.SetCellValue(1, "F", "Comments", CellValues.String, formHdr);
			}
			
            // Row 1 holds the headers, and devices fill the rows from 2 onward in collection
            // order.
            uint row = 2;
			foreach (var dev in Devices)
			{
				sheet.SetCellValue(row, "A", dev.NetworkAddress ?? "", CellValues.String, formAddr);
                sheet.SetCellValue(row, "B", dev.ControllerName ?? "", CellValues.String, formCtrl);
				sheet.SetCellValue(row, "C", dev.SystemName ?? "", CellValues.String, formSys);
				sheet.SetCellValue(row, "D", dev.Group ?? "", CellValues.String, formGrp);
				sheet.SetCellValue(row, "E", dev.SubGroup ?? "", CellValues.String, formSub);
				sheet.SetCellValue(row, "F", dev.Comments ?? "", CellValues.String, formCom);
                ++row;
			}
			// Leftover rows up to the sheet's last row are blanked so that a shorter list leaves
			// no stale devices behind. For example, with 3 devices and MaxRowNum 10, devices fill
			// rows 2 to 4 and rows 5 to 10 are cleared.
			for (; row <= sheet.MaxRowNum; ++row)
			{
				sheet.SetCellValue(row, "A", "", CellValues.String, formAddr);
                sheet.SetCellValue(row, "B", "", CellValues.String, formCtrl);
				sheet.SetCellValue(row, "C", "", CellValues.String, formSys);
				sheet.SetCellValue(row, "D", "", CellValues.String, formGrp);
				sheet.SetCellValue(row, "E", "", CellValues.String, formSub);
				sheet.SetCellValue(row, "F", "", CellValues.String, formCom);
			}
			
            doc.Save();
		}

		public void Load(string fileName, bool editable = true)
		{
			using (var doc = ExcelDocument.Load(fileName, editable))
			{
				var sheet = doc.GetSheet("DeviceList");
				if (sheet == null)
				{
					sheet = doc.GetFirstSheet();
					if (sheet == null)
					{
                        Logger.AddMessage(new LogMessage("Missing DeviceList sheet", LogMessageSeverity.Error));
                        return;
					}
				}
				// A sheet with no header in column E is rejected, nothing is added, and the file
				// name is not recorded.
				var sub = sheet.GetCellValue(1, "E");
				if (string.IsNullOrEmpty(sub))
				{
                    Logger.AddMessage(new LogMessage("Missing column in device list", LogMessageSeverity.Error));
                    return;
				}

                for (uint row=2; row<= sheet.MaxRowNum; ++row)
				{
                    var netaddr = sheet.GetCellValue(row, "A");
                    var contName = sheet.GetCellValue(row, "B");
                    var sysName = sheet.GetCellValue(row, "C");
                    var group = sheet.GetCellValue(row, "D");
                    var header = sheet.GetCellValue(1, "E");
                    string subgroup, comments;
                    var commhdr = sheet.GetCellValue(1, "F");
                    // A header of "Comments" in E, or no header in F, marks the older five-column
                    // layout. Column E is then read as comments and the sub-group stays empty.
                    if (header == "Comments" || string.IsNullOrEmpty(commhdr))
                    {
                        subgroup = "";
                        comments = sheet.GetCellValue(row, "E");
                        _mustAddSubGroupHdr = true;
                    }
                    else
                    {
                        subgroup = sheet.GetCellValue(row, "E");
                        comments = sheet.GetCellValue(row, "F");
                    }
                    // Rows where all six values are empty are skipped, so blank rows add no
                    // devices.
                    if (!string.IsNullOrEmpty(netaddr) || !string.IsNullOrEmpty(sysName)
                        || !string.IsNullOrEmpty(contName) || !string.IsNullOrEmpty(group)
                        || !string.IsNullOrEmpty(subgroup) || !string.IsNullOrEmpty(comments))
                    {
                        // Loaded devices are appended to whatever Devices already holds, and each
                        // of them gets the IRC5 type.
                        var dev = new DeviceInfo { NetworkAddress = netaddr, ControllerName = contName??"", SystemName = sysName??"",
                            Group = group??"", SubGroup = subgroup??"", Comments = comments??"", Type = "IRC5"};
                        Devices.Add(dev);
                    }
				}
			}
            // Set even when the file yielded no devices. It is not set when the sheet check or the
            // header check returned early.
            _fileName = fileName;
		}

		public async Task<bool> ImportFromNetscan()
		{
			var ctrls = await RobNetscan.GetAllControllersAsync(true);
			var devices = ctrls.Select(
					ci => new DeviceInfo
					{
						NetworkAddress = GetAddressFromControllerInfo(ci),
						ControllerName = ci.ControllerName,
						SystemName = ci.SystemName,
						Type = "IRC5",
						Group = "",
						Comments = "Found by Netscan",
					}).ToList();

			// Addresses already listed before the import. Each found controller is checked only
			// against this set and not against the other new controllers.
			var devIpHashes = new HashSet<string>(Devices.Select(d=> d.NetworkAddress));
			// Add new devices into device list
			var deviceAdded = false;
			foreach (var newDev in devices)
			{
				// The Contains overload with a comparer matches addresses without regard to case.
				if (!devIpHashes.Contains(newDev.NetworkAddress, StringComparer.OrdinalIgnoreCase))
				{
					Devices.Add(newDev);
					deviceAdded = true;
				}
			}
			// True only if at least one controller was appended.
			return deviceAdded;
		}

		private string GetAddressFromControllerInfo(RobControllerInfo ci)
		{
			if (ci.IPAddress == "0.0.0.0" && !string.IsNullOrEmpty(ci.HostName))
				return ci.HostName;
			if (ci.Type == RobCtrlType.Virtual)
				return "LocalVC/" + ci.SystemId;
			return ci.IPAddress;
		}
	}
}

/*
 * Collects per-device job results, serial numbers, controller ids and free-form custom data while
 * a job runs, then writes them out as an Excel workbook built from a template and as an XML file.
 * The Add and Set methods write into concurrent collections, and `_numRows` is updated under
 * `_lock`, so they can be called from several threads. Save calls SaveExcel and then SaveXml, and
 * both read the same collected state together with the device array passed in. Action parameters
 * whose key starts with "Secure_" are left out of both outputs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ABBInternal.GUISupport;
using RobotStudio.FleetManagement.Core.Communication;
using CellValues = DocumentFormat.OpenXml.Spreadsheet.CellValues;

namespace RobotStudio.FleetManagement.Core
{
    public class ReportDocument
    {
        private string _excelFileName;
        private string _xmlFileName;
        /// <summary>
        /// One more than the highest explicit row index passed to AddCustomData. It stays 0 when no
        /// custom data carried a row, and that switches SaveExcel to one sheet row per device.
        /// </summary>
        private int _numRows;
        private ConcurrentDictionary<string, JobResult> _jobResults = new ConcurrentDictionary<string, JobResult>();
        private ConcurrentDictionary<string, string> _serialNumbers = new ConcurrentDictionary<string, string>();
        private ConcurrentDictionary<string, string> _controllerIds = new ConcurrentDictionary<string, string>();
        private ConcurrentBag<CustomData> _customData = new ConcurrentBag<CustomData>();
        /// <summary>
        /// Maps each tab to its own caption-to-column map. The column is absolute, with the five
        /// fixed device columns already added in.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, int>> _colIndices = new ConcurrentDictionary<string, ConcurrentDictionary<string, int>>();
        private object _lock = new object();

        public ReportDocument(string excelFileName, string xmlFileName)
        {
            _excelFileName = excelFileName;
            _xmlFileName = xmlFileName;
        }

        /// <summary>
        /// Records one value for a device under a tab and caption. Row -1 means no explicit row.
        /// The column is kept in `_colIndices` rather than in the stored entry.
        /// </summary>
        internal void AddCustomData(DeviceInfo device, string tab, string caption, string data, int row = -1, int col = -1)
        {
            _customData.Add(new CustomData { DeviceInfo = device, Tab = tab, Caption = caption, Data = data, Row = row });
            lock (_lock)
            {
                // Raises `_numRows` only upward, for example row 3 with `_numRows` 2 gives 4.
                if (row >= 0 && row >= _numRows)
                {
                    _numRows = row + 1;
                }
            }
            if (col >= 0)
            {
                // The +5 skips columns 0 to 4, which hold address, controller name, system name,
                // serial and id, so col 0 lands in column 5. TryAdd keeps the first column given
                // for a caption in a tab and ignores later ones.
                _colIndices.GetOrAdd(tab, _ => new ConcurrentDictionary<string, int>()).TryAdd(caption, col + 5);
            }
        }


        internal void AddItem(string networkAddress, JobResult jobResult)
        {
            // Overwrites, so the last result reported for an address wins.
            _jobResults[networkAddress] = jobResult;
        }

        internal void SetSerialNumber(string networkAddress, string serial)
        {
            // TryAdd keeps the first serial set for an address.
            _serialNumbers.TryAdd(networkAddress, serial);
        }


        internal void SetControllerId(string networkAddress, string id)
        {
            // As with serials, the first id set for an address is kept.
            _controllerIds.TryAdd(networkAddress, id);
        }

        internal void Save(JobExecutionStage stage, ActionInfo[] actionInfos, JobParameters jobParams, DeviceInfo[] devices, DateTime started, DateTime ended, string templateFileNameReport)
        {
            SaveExcel(stage, actionInfos, jobParams, devices, started, ended, templateFileNameReport);
            SaveXml(stage, actionInfos, jobParams, devices, started, ended);
        }

        internal void SaveExcel(JobExecutionStage stage, ActionInfo[] actionInfos, JobParameters jobParams, DeviceInfo[] devices, DateTime started, DateTime ended, string templateFileNameReport)
        {
            using (var doc = new ExcelDocument(_excelFileName, templateFileNameReport))
            {

                var sheetInfo = doc.GetSheet("Info");
                // Uses the part of each ActionId after the first '.', so "Group.Backup" becomes
                // "Backup". With no dot, IndexOf returns -1 and the whole id is kept.
                var actions = string.Join(",", actionInfos.Select(a => a.ActionId.Substring(a.ActionId.IndexOf('.') + 1)));
                sheetInfo.SetCellValue(1, "B", actions, CellValues.String);
                sheetInfo.SetCellValue(2, "B", stage.ToString(), CellValues.String);
                sheetInfo.SetCellValue(3, "B", started.ToString(), CellValues.String);
                sheetInfo.SetCellValue(4, "B", ended.ToString(), CellValues.String);
                // Action listing starts at row 6. Each action takes a name row in A, then one row
                // per non-secure parameter with key in B and value in C, then one blank row.
                uint row = 6;
                foreach (var actionInfo in actionInfos)
                {
                    var actionName = actionInfo.ActionId.Substring(actionInfo.ActionId.IndexOf('.') + 1);
                    sheetInfo.SetCellValue(row, "A", actionName, CellValues.String);
                    row++;
                    foreach (var p in actionInfo.ActionParameters)
                    {
                        if (!p.Key.StartsWith("Secure_"))
                        {
                            sheetInfo.SetCellValue(row, "B", p.Key, CellValues.String);
                            sheetInfo.SetCellValue(row, "C", p.Value, CellValues.String);
                            row++;
                        }
                    }
                    row++;
                }

                var sheetSummary = doc.GetSheet("Summary");
                for (uint i = 0; i < devices.Length; i++)
                {
                    var device = devices[i];
                    // jobResult stays null for a device with no AddItem call, and columns F and G
                    // are then left unset.
                    _jobResults.TryGetValue(device.NetworkAddress, out var jobResult);

                    // Device i goes on row i+2, so the first device is on row 2.
                    row = i + 2;
                    sheetSummary.SetCellValue(row, "A", device.NetworkAddress, CellValues.String);
                    sheetSummary.SetCellValue(row, "B", device.ControllerName ?? "", CellValues.String);
                    sheetSummary.SetCellValue(row, "C", device.SystemName ?? "", CellValues.String);
                    // A null address maps to key "" because dictionary keys cannot be null.
                    // GetOrAdd stores an empty serial for a device that never got one.
                    sheetSummary.SetCellValue(row, "D", _serialNumbers.GetOrAdd(device.NetworkAddress ?? "", ""), CellValues.String);
                    sheetSummary.SetCellValue(row, "E", _controllerIds.GetOrAdd(device.NetworkAddress ?? "", ""), CellValues.String);

                    if (jobResult != null)
                    {
                        sheetSummary.SetCellValue(row, "F", jobResult.SuccessLevel.ToString(), CellValues.String);
                        sheetSummary.SetCellValue(row, "G", jobResult.Text ?? "", CellValues.String);
                    }
                }

                // Sheets are created in tab-name order, one for each distinct tab in the custom
                // data.
                var customSheets = _customData.GroupBy(d => d.Tab).OrderBy(gg => gg.Key);
                foreach (var sheet in customSheets)
                {
                    var sheetData = doc.CopySheet(sheet.Key, "custom__template");
                    
                    IDictionary<string, int> captionIndex;

                    // Registered column positions win. Otherwise the tab's distinct captions are
                    // sorted and numbered from column 5, so "Temp", "Axis", "Mode" become Axis 5,
                    // Mode 6, Temp 7.
                    if (_colIndices.TryGetValue(sheet.Key, out var concurrentCaptionIndex))
                    {
                        captionIndex = concurrentCaptionIndex;
                    }
                    else
                    {
                        captionIndex = sheet.Select(d => d.Caption).Distinct()
                            .OrderBy(c => c)
                            .ToArray()
                            .Select((c, i) => new { c, i })
                            .ToDictionary(x => x.c, x => x.i + 5);
                    }

                    // Reuses the format of the template's A1 cell for every caption header.
                    var boldFormat = sheetData.GetCellFormat(1, "A").Value;

                    foreach (var entry in captionIndex)
                    {
                        sheetData.SetCellValue(1, entry.Value, entry.Key, CellValues.String, boldFormat);
                    }

                    // Indexing a lookup with an address that has no entries yields an empty
                    // sequence, not an exception.
                    var devicesGroups = sheet.ToLookup(d => d.DeviceInfo.NetworkAddress);

                    uint r = 2;
                    foreach (var device in devices)
                    {
                        // In row mode a device gets one sheet row per distinct Row value in its
                        // data, in ascending order. Entries left at -1 form their own row, which
                        // comes first. A device with no data for this tab gets no row at all.
                        if (_numRows > 0)
                        {
                            var rows = devicesGroups[device.NetworkAddress].ToLookup(c => c.Row);
                            foreach (var dataRow in rows.OrderBy(c => c.Key))
                            {
                                // Fixed values
                                sheetData.SetCellValue(r, 0, device.NetworkAddress, CellValues.String);
                                sheetData.SetCellValue(r, 1, device.ControllerName, CellValues.String);
                                sheetData.SetCellValue(r, 2, device.SystemName, CellValues.String);
                                sheetData.SetCellValue(r, 3, _serialNumbers.GetOrAdd(device.NetworkAddress ?? "", ""), CellValues.String);
                                sheetData.SetCellValue(r, 4, _controllerIds.GetOrAdd(device.NetworkAddress ?? "", ""), CellValues.String);

                                foreach (var data in dataRow)
                                {
                                    var captionPos = captionIndex[data.Caption];
                                    // Captions whose column reaches MaxColumnCount are dropped
                                    // silently.
                                    if (captionPos < ExcelDocument.MaxColumnCount)
                                    {
                                        // Only row mode types the cell, so numeric text becomes a
                                        // number cell here. In the single-row branch below, every
                                        // value is a string.
                                        sheetData.SetCellValue(r, captionPos, data.Data, GetExcelType(data.Data));
                                    }
                                }
                                r++;
                            }
                        }
                        else
                        {
                            // Fixed values
                            sheetData.SetCellValue(r, 0, device.NetworkAddress, CellValues.String);
                            sheetData.SetCellValue(r, 1, device.ControllerName, CellValues.String);
                            sheetData.SetCellValue(r, 2, device.SystemName, CellValues.String);
                            sheetData.SetCellValue(r, 3, _serialNumbers.GetOrAdd(device.NetworkAddress ?? "", ""), CellValues.String);
                            sheetData.SetCellValue(r, 4, _controllerIds.GetOrAdd(device.NetworkAddress ?? "", ""), CellValues.String);

                            // Single-row mode gives each device exactly one row, even without
                            // data. If a caption occurs twice for a device, the later write to the
                            // same cell replaces the earlier one.
                            foreach (var dataRow in devicesGroups[device.NetworkAddress])
                            {
                                var captionPos = captionIndex[dataRow.Caption];
                                if (captionPos < ExcelDocument.MaxColumnCount)
                                {
                                    sheetData.SetCellValue(r, captionPos, dataRow.Data, CellValues.String);
                                }
                            }
                            r++;
                        }
                    }
                }
                // Must follow the loop, since every custom sheet is copied from this template.
                doc.DeleteWorkSheet("custom__template");
                doc.Save();
            }
        }

        /// <summary>
        /// Uses invariant-culture Float parsing, so "3.5" and "1e3" become Number, while "3,5",
        /// "1,000" and null stay String.
        /// </summary>
        private CellValues GetExcelType(string val)
        {
            var numberStyle = System.Globalization.NumberStyles.Float;
            var invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

            if (!double.TryParse(val, numberStyle, invariantCulture, out _))
            {
                return CellValues.String;
            }
            return CellValues.Number;
        }

        /// <summary>
        /// Writes the Information block with stage, times and actions, then one Device element per
        /// entry in `devices`. It saves to `_xmlFileName`, replacing any existing file.
        /// </summary>
        internal void SaveXml(JobExecutionStage stage, ActionInfo[] actionInfos, JobParameters jobParams, DeviceInfo[] devices, DateTime started, DateTime ended)
        {
            var xml = new XDocument(new XElement("JobReport"));
            var xmlInfo = new XElement("Information",
                new XElement("Stage", stage),
                new XElement("Started", started),
                new XElement("Ended", ended),
                new XElement("Actions", actionInfos.Select(actionInfo => new XElement("Action",
                    new XAttribute("id", actionInfo.ActionId),
                    actionInfo.ActionParameters.Where(p => !p.Key.StartsWith("Secure_")).Select(p => new XElement("Parameter",
                        new XAttribute("key", p.Key),
                        new XAttribute("value", p.Value)
                    ))))
                ));
            xml.Root.Add(xmlInfo);

            var xmlResult = new XElement("Result");
            // Built once over all custom data and then indexed per device by network address.
            var controllerGroups = _customData.ToLookup(d => d.DeviceInfo.NetworkAddress);

            for (uint i = 0; i < devices.Length; i++)
            {
                var device = devices[i];
                // A device with no job result gets empty Status and Result elements, unlike the
                // Excel sheet, where those cells are skipped.
                _jobResults.TryGetValue(device.NetworkAddress, out var jobResult);

                var elem = new XElement("Device",
                    new XElement("NetworkAddress", device.NetworkAddress),
                    new XElement("ControllerName", device.ControllerName ?? ""),
                    new XElement("SystemName", device.SystemName ?? ""),
                    new XElement("SerialNumber", _serialNumbers.GetOrAdd(device.NetworkAddress ?? "", "")),
                    new XElement("ControllerId", _controllerIds.GetOrAdd(device.NetworkAddress ?? "", "")),
                    new XElement("Status", jobResult?.SuccessLevel.ToString() ?? ""),
                    new XElement("Result", jobResult?.Text ?? "")
                );
                var deviceDetails = controllerGroups[device.NetworkAddress];
                // One Details element per tab. Its order follows the bag's enumeration, not tab
                // name.
                foreach (var categoryGroup in deviceDetails.GroupBy(d => d.Tab))
                {
                    var xmlCategory = new XElement("Details", new XAttribute("category", categoryGroup.Key));
                    foreach (var data in categoryGroup)
                    {
                        // A check-mark value is written as an empty element whose name attribute
                        // still marks the caption.
                        var value = (data.Data == "✔") ? "" : data.Data;
                        xmlCategory.Add(new XElement("Data", new XAttribute("name", data.Caption), value));
                    }
                    elem.Add(xmlCategory);
                }
                xmlResult.Add(elem);
            }
            xml.Root.Add(xmlResult);
            xml.Save(_xmlFileName);
        }

        /// <summary>
        /// Holds one AddCustomData call. Row -1 means no explicit row was given.
        /// </summary>
        private struct CustomData
        {
            public DeviceInfo DeviceInfo;
            public string Tab;
            public string Caption;
            public string Data;
            public int Row;
        }
    }
}

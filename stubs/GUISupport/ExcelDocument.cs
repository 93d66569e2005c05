// Stand-in for ExcelDocument of ABBInternal.GUISupport (the maker's internal Excel helper),
// written on DocumentFormat.OpenXml with only the members that the report and device list call.
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ABBInternal.GUISupport
{
    public class ExcelDocument : IDisposable
    {
        public const int MaxColumnCount = 16384;

        private readonly SpreadsheetDocument _doc;

        /// <summary>Creates fileName as a copy of the template, or as an empty workbook when no template is given.</summary>
        public ExcelDocument(string fileName, string templateFileName)
        {
            if (string.IsNullOrEmpty(templateFileName))
            {
                _doc = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook);
                _doc.AddWorkbookPart().Workbook = new Workbook(new Sheets());
            }
            else
            {
                File.Copy(templateFileName, fileName, true);
                _doc = SpreadsheetDocument.Open(fileName, true);
            }
        }

        private ExcelDocument(SpreadsheetDocument doc)
        {
            _doc = doc;
        }

        public static ExcelDocument Load(string fileName, bool editable)
        {
            return new ExcelDocument(SpreadsheetDocument.Open(fileName, editable));
        }

        private WorkbookPart WorkbookPart => _doc.WorkbookPart;

        private Sheets Sheets => WorkbookPart.Workbook.Sheets;

        private Sheet FindSheet(string name) => Sheets.Elements<Sheet>().FirstOrDefault(s => s.Name == name);

        private ExcelWorksheet Wrap(Sheet sheet)
        {
            return sheet == null ? null : new ExcelWorksheet(WorkbookPart, (WorksheetPart)WorkbookPart.GetPartById(sheet.Id));
        }

        public ExcelWorksheet GetSheet(string name) => Wrap(FindSheet(name));

        public ExcelWorksheet GetFirstSheet() => Wrap(Sheets.Elements<Sheet>().FirstOrDefault());

        /// <summary>Adds a sheet named newName at the end, with the content of the template sheet.</summary>
        public ExcelWorksheet CopySheet(string newName, string templateSheetName)
        {
            var template = FindSheet(templateSheetName);
            if (template == null)
            {
                return null;
            }
            var templatePart = (WorksheetPart)WorkbookPart.GetPartById(template.Id);
            var part = WorkbookPart.AddNewPart<WorksheetPart>();
            part.Worksheet = (Worksheet)templatePart.Worksheet.CloneNode(true);
            var sheetId = Sheets.Elements<Sheet>().Select(s => s.SheetId.Value).DefaultIfEmpty(0u).Max() + 1;
            Sheets.AppendChild(new Sheet { Id = WorkbookPart.GetIdOfPart(part), SheetId = sheetId, Name = newName });
            return new ExcelWorksheet(WorkbookPart, part);
        }

        public void DeleteWorkSheet(string name)
        {
            var sheet = FindSheet(name);
            if (sheet != null)
            {
                var part = WorkbookPart.GetPartById(sheet.Id);
                sheet.Remove();
                WorkbookPart.DeletePart(part);
            }
        }

        public void Save()
        {
            foreach (var part in WorkbookPart.WorksheetParts)
            {
                part.Worksheet.Save();
            }
            WorkbookPart.Workbook.Save();
        }

        public void Dispose()
        {
            _doc.Dispose();
        }
    }

    public class ExcelWorksheet
    {
        private readonly WorkbookPart _workbookPart;
        private readonly SheetData _data;

        internal ExcelWorksheet(WorkbookPart workbookPart, WorksheetPart part)
        {
            _workbookPart = workbookPart;
            _data = part.Worksheet.GetFirstChild<SheetData>() ?? part.Worksheet.AppendChild(new SheetData());
        }

        /// <summary>The number of the last row, 0 when the sheet is empty.</summary>
        public uint MaxRowNum => _data.Elements<Row>().Select(r => r.RowIndex.Value).DefaultIfEmpty(0u).Max();

        /// <summary>Writes a cell; strings go in as inline strings, other types as values. A null style keeps the cell's own.</summary>
        public void SetCellValue(uint row, string column, string value, CellValues type, uint? styleIndex = null)
        {
            var cell = GetCell(row, column, true);
            cell.RemoveAllChildren();
            if (type == CellValues.String || type == CellValues.InlineString)
            {
                cell.DataType = CellValues.InlineString;
                cell.AppendChild(new InlineString(new Text(value ?? "") { Space = SpaceProcessingModeValues.Preserve }));
            }
            else
            {
                cell.DataType = type == CellValues.Number ? null : new EnumValue<CellValues>(type);
                cell.AppendChild(new CellValue(value ?? ""));
            }
            if (styleIndex.HasValue)
            {
                cell.StyleIndex = styleIndex.Value;
            }
        }

        /// <summary>Writes a cell given by its 0-based column index (0 is column A).</summary>
        public void SetCellValue(uint row, int columnIndex, string value, CellValues type, uint? styleIndex = null)
        {
            SetCellValue(row, ColumnName(columnIndex), value, type, styleIndex);
        }

        /// <summary>The text of a cell with shared strings resolved, null when there is no such cell.</summary>
        public string GetCellValue(uint row, string column)
        {
            var cell = GetCell(row, column, false);
            if (cell == null)
            {
                return null;
            }
            if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
            {
                return cell.InlineString?.InnerText;
            }
            var text = cell.CellValue?.Text;
            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString && text != null)
            {
                var table = _workbookPart.SharedStringTablePart?.SharedStringTable;
                return table?.Elements<SharedStringItem>().ElementAtOrDefault(int.Parse(text))?.InnerText;
            }
            return text;
        }

        /// <summary>The style index of a cell, null when the cell or its style is absent.</summary>
        public uint? GetCellFormat(uint row, string column)
        {
            return GetCell(row, column, false)?.StyleIndex?.Value;
        }

        private static string ColumnName(int index)
        {
            var name = "";
            for (index++; index > 0; index = (index - 1) / 26)
            {
                name = (char)('A' + (index - 1) % 26) + name;
            }
            return name;
        }

        private static int ColumnIndex(string reference)
        {
            int index = 0;
            foreach (var c in reference.TakeWhile(char.IsLetter))
            {
                index = index * 26 + char.ToUpperInvariant(c) - 'A' + 1;
            }
            return index - 1;
        }

        // Rows and cells are kept in order; they are mostly appended, so the last one is looked at first.
        private Cell GetCell(uint rowIndex, string column, bool create)
        {
            var row = _data.LastChild as Row;
            if (row == null || row.RowIndex.Value != rowIndex)
            {
                row = _data.Elements<Row>().FirstOrDefault(r => r.RowIndex.Value >= rowIndex);
                if (row == null || row.RowIndex.Value != rowIndex)
                {
                    if (!create)
                    {
                        return null;
                    }
                    row = row == null ? _data.AppendChild(new Row { RowIndex = rowIndex }) : _data.InsertBefore(new Row { RowIndex = rowIndex }, row);
                }
            }

            var reference = column.ToUpperInvariant() + rowIndex;
            var index = ColumnIndex(column);
            var cell = row.LastChild as Cell;
            if (cell == null || ColumnIndex(cell.CellReference.Value) < index)
            {
                return create ? row.AppendChild(new Cell { CellReference = reference }) : null;
            }
            cell = row.Elements<Cell>().First(c => ColumnIndex(c.CellReference.Value) >= index);
            if (ColumnIndex(cell.CellReference.Value) == index)
            {
                return cell;
            }
            return create ? row.InsertBefore(new Cell { CellReference = reference }, cell) : null;
        }
    }
}

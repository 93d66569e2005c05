// Stand-in for ExcelDocument of ABBInternal.GUISupport (the maker's internal Excel helper),
// written on DocumentFormat.OpenXml with only the members that the report and device list call.
using System;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ABBInternal.GUISupport
{
    public class ExcelDocument : IDisposable
    {
        public const int MaxColumnCount = 16384;

        public ExcelDocument(string fileName, string templateFileName) { throw new NotImplementedException(); }

        public static ExcelDocument Load(string fileName, bool editable) { throw new NotImplementedException(); }

        public ExcelWorksheet GetSheet(string name) { throw new NotImplementedException(); }

        public ExcelWorksheet GetFirstSheet() { throw new NotImplementedException(); }

        public ExcelWorksheet CopySheet(string newName, string templateSheetName) { throw new NotImplementedException(); }

        public void DeleteWorkSheet(string name) { throw new NotImplementedException(); }

        public void Save() { throw new NotImplementedException(); }

        public void Dispose() { }
    }

    public class ExcelWorksheet
    {
        public uint MaxRowNum => throw new NotImplementedException();

        public void SetCellValue(uint row, string column, string value, CellValues type, uint? styleIndex = null) { throw new NotImplementedException(); }

        public void SetCellValue(uint row, int columnIndex, string value, CellValues type, uint? styleIndex = null) { throw new NotImplementedException(); }

        public string GetCellValue(uint row, string column) { throw new NotImplementedException(); }

        public uint? GetCellFormat(uint row, string column) { throw new NotImplementedException(); }
    }
}

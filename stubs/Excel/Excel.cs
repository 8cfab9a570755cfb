// Stand-in for Microsoft.Office.Interop.Excel (Excel is a host program that no registry serves): only the
// members that AdbExcelWriter calls. Workbooks are kept and saved as .xlsx through ClosedXML; Open reads
// an .xlsx or an XML spreadsheet (SpreadsheetML) as CreateClassReportXML writes it.
using System;
using System.Linq;
using System.Xml.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat { xlOpenXMLWorkbook = 51 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlSaveConflictResolution { xlLocalSessionChanges = 2 }
    public enum XlListObjectSourceType { xlSrcRange = 1 }
    public enum XlYesNoGuess { xlYes = 1 }

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks();
        }

        public Workbooks Workbooks { get; private set; }

        /// <summary>
        /// Does nothing, unlike Excel, where Quit closes the application.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        private static readonly XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";

        /// <summary>
        /// Every argument but fileName is ignored here, so readOnly and the others have no effect,
        /// unlike Excel.
        /// </summary>
        public Workbook Open(string fileName, object updateLinks, object readOnly, object format, object password, object writeResPassword,
            object ignoreReadOnlyRecommended, object origin, object delimiter, object editable, object notify, object converter,
            object addToMru, object local, object corruptLoad)
        {
            XLWorkbook workbook;
            if (fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                workbook = new XLWorkbook();
                foreach (XElement sheet in XDocument.Load(fileName).Root.Elements(ss + "Worksheet"))
                {
                    IXLWorksheet worksheet = workbook.AddWorksheet((string)sheet.Attribute(ss + "Name"));
                    int row = 0;
                    foreach (XElement rowElement in sheet.Element(ss + "Table").Elements(ss + "Row"))
                    {
                        row = (int?)rowElement.Attribute(ss + "Index") ?? row + 1;
                        int column = 0;
                        foreach (XElement cell in rowElement.Elements(ss + "Cell"))
                        {
                            column = (int?)cell.Attribute(ss + "Index") ?? column + 1;
                            worksheet.Cell(row, column).Value = (string)cell.Element(ss + "Data");
                        }
                    }
                }
            }
            else
            {
                workbook = new XLWorkbook(fileName);
            }
            return new Workbook(workbook);
        }
    }

    public class Workbook
    {
        private XLWorkbook _workbook;

        public Workbook(XLWorkbook workbook)
        {
            _workbook = workbook;
            Sheets = new Sheets(workbook);
        }

        public Sheets Sheets { get; private set; }

        public void Save()
        {
            _workbook.Save();
        }

        public void SaveAs(object fileName, object fileFormat, object password, object writeResPassword, object readOnlyRecommended,
            object createBackup, XlSaveAsAccessMode accessMode, object conflictResolution, object addToMru, object textCodepage,
            object textVisualLayout, object local)
        {
            // fileFormat and the other arguments are ignored, unlike Excel.
            _workbook.SaveAs((string)fileName);
        }

        public void Close(object saveChanges, object fileName, object routeWorkbook)
        {
            // Disposes without saving whatever saveChanges says, whereas Excel saves first when it
            // is true.
            _workbook.Dispose();
        }
    }

    public class Sheets
    {
        private XLWorkbook _workbook;

        public Sheets(XLWorkbook workbook)
        {
            _workbook = workbook;
        }

        public Worksheet this[object name]
        {
            // Looks up by name only; a number, which Excel takes as a sheet position, fails the
            // string cast here.
            get { return new Worksheet(_workbook.Worksheet((string)name)); }
        }
    }

    public class Worksheet
    {
        public Worksheet(IXLWorksheet sheet)
        {
            Cells = new Range(sheet, 1, 1, 1, 1);
            Range = Cells;
            ListObjects = new ListObjects();
        }

        public Range Cells { get; private set; }
        public Range Range { get; private set; }
        public ListObjects ListObjects { get; private set; }
    }

    /// <summary>
    /// A rectangle of cells; [row, column] is the cell at that place counted from its first cell, [cell, cell] the rectangle between two cells
    /// </summary>
    public class Range
    {
        internal IXLWorksheet Sheet;
        internal int FirstRow, FirstColumn, LastRow, LastColumn;

        internal Range(IXLWorksheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            Sheet = sheet;
            FirstRow = firstRow;
            FirstColumn = firstColumn;
            LastRow = lastRow;
            LastColumn = lastColumn;
        }

        public object Value
        {
            // Writes only the first cell, whereas Excel's Value set on a multi-cell range fills
            // every cell.
            set { Sheet.Cell(FirstRow, FirstColumn).Value = XLCellValue.FromObject(value); }
        }

        public Range Cells
        {
            get { return this; }
        }

        public dynamic this[object rowOrCell, object columnOrCell]
        {
            get
            {
                Range first = rowOrCell as Range;
                Range last = columnOrCell as Range;
                if (first != null && last != null)
                {
                    return new Range(Sheet, first.FirstRow, first.FirstColumn, last.LastRow, last.LastColumn);
                }
                int row = FirstRow + Convert.ToInt32(rowOrCell) - 1;
                int column = FirstColumn + Convert.ToInt32(columnOrCell) - 1;
                return new Range(Sheet, row, column, row, column);
            }
            set { ((Range)this[rowOrCell, columnOrCell]).Value = value; }
        }
    }

    public class ListObjects
    {
        public ListObject Add(XlListObjectSourceType sourceType, object source, object linkSource, XlYesNoGuess hasHeaders)
        {
            Range range = (Range)source;
            return new ListObject(range.Sheet.Range(range.FirstRow, range.FirstColumn, range.LastRow, range.LastColumn).CreateTable());
        }
    }

    public class ListObject
    {
        private IXLTable _table;

        public ListObject(IXLTable table)
        {
            _table = table;
        }

        public string Name
        {
            set { _table.Name = value; }
        }
    }
}

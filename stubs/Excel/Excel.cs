// Stand-in for Microsoft.Office.Interop.Excel: only the members that AdbExcelWriter calls.
using System;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat { xlOpenXMLWorkbook = 51 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlSaveConflictResolution { xlLocalSessionChanges = 2 }
    public enum XlListObjectSourceType { xlSrcRange = 1 }
    public enum XlYesNoGuess { xlYes = 1 }

    public class Application
    {
        public Workbooks Workbooks { get; private set; }

        public Application()
        {
            Workbooks = new Workbooks();
        }

        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Open(string fileName, object updateLinks, object readOnly, object format, object password, object writeResPassword,
            object ignoreReadOnlyRecommended, object origin, object delimiter, object editable, object notify, object converter,
            object addToMru, object local, object corruptLoad)
        {
            throw new NotImplementedException("Excel");
        }
    }

    public class Sheets
    {
        public Worksheet this[object name]
        {
            get { throw new NotImplementedException("Excel"); }
        }
    }

    public class Workbook
    {
        public Sheets Sheets { get; private set; }

        public void Save()
        {
            throw new NotImplementedException("Excel");
        }

        public void SaveAs(object fileName, object fileFormat, object password, object writeResPassword, object readOnlyRecommended,
            object createBackup, XlSaveAsAccessMode accessMode, object conflictResolution, object addToMru, object textCodepage,
            object textVisualLayout, object local)
        {
            throw new NotImplementedException("Excel");
        }

        public void Close(object saveChanges, object fileName, object routeWorkbook)
        {
        }
    }

    public class Worksheet
    {
        public Range Cells { get; private set; }
        public Range Range { get; private set; }
        public ListObjects ListObjects { get; private set; }
    }

    public class Range
    {
        public object Value { get; set; }
        public Range Cells { get; private set; }

        public dynamic this[object rowOrCell, object columnOrCell]
        {
            get { throw new NotImplementedException("Excel"); }
            set { throw new NotImplementedException("Excel"); }
        }
    }

    public class ListObjects
    {
        public ListObject Add(XlListObjectSourceType sourceType, object source, object linkSource, XlYesNoGuess hasHeaders)
        {
            throw new NotImplementedException("Excel");
        }
    }

    public class ListObject
    {
        public string Name { get; set; }
    }
}

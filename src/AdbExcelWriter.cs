/*
 * Builds a spreadsheet report of every type that derives from AdbBaseRecord, found by reflection
 * in the executing assembly and in the DLLs passed to the constructor. The constructor loads those
 * assemblies and builds a tree of record types keyed by simple type name. Two entry points then
 * write the tree and each type's tagged fields and methods. CreateClassReportAuto fills a workbook
 * built from a template through Excel interop, one cell at a time. CreateClassReportXML builds
 * spreadsheet XML text and has Excel convert it to .xlsx. The shared helpers write to the
 * worksheet when their StringBuilder is null and append XML text otherwise.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;
using System.IO;
using BelneLia.Adb.CsLayer.Properties;

namespace BelneLia.Adb.CsLayer
{
    public class AdbExcelWriter
    {
        // The Excel application instance.
        private Application _excelApplication;

        // Excel is working on a specific workbook.
        private Workbook _currentWorkbook;
        /// <summary>
        /// Appended to the report path when the caller's name lacks it, so both report modes write
        /// an .xlsx target.
        /// </summary>
        private static string _fileNameSuffix = ".xlsx";

        // The Report has been opened.
        private bool _workbookOpened;
        private string _excelFileName = string.Empty;
        /// <summary>
        /// Passed wherever an optional interop argument is left to Excel's default.
        /// </summary>
        private readonly object _objectMissing = Missing.Value;
        /// <summary>
        /// Holds the executing assembly first, then each loaded DLL in the given order;
        /// CreateClassHierarchy scans them in that order.
        /// </summary>
        private readonly List<Assembly> _assemblies = new List<Assembly>();
        /// <summary>
        /// Holds one entry per simple type name, for every record type and for the base types
        /// reached from them, AdbBaseRecord included.
        /// </summary>
        private readonly Dictionary<string, ClassDesc> _classes = new Dictionary<string, ClassDesc>();

        public AdbExcelWriter(string excelFileName, string[] dllNames)
        {
            _assemblies.Add(Assembly.GetExecutingAssembly());
            foreach (var nm in dllNames)
            {
                // Assembly.LoadFrom throws rather than returning null when a file cannot be
                // loaded, so a bad DLL name aborts construction.
                var assm = Assembly.LoadFrom(nm);
                if (assm != null)
                    _assemblies.Add(assm);
            }

            if (!excelFileName.EndsWith(_fileNameSuffix))
                excelFileName += _fileNameSuffix;
            // A relative name is resolved against the current directory here, so later Excel calls
            // get an absolute path.
            _excelFileName = Path.GetFullPath(excelFileName);
            CreateClassHierarchy();
        }

        public void CreateClassReportAuto()
        {
            // create an Excel application object template
            try
            {
                // The template's bytes overwrite any existing file at the report path before Excel
                // opens it.
                var tmpfile = Resources.DataModelTemplate;
                var tmpstream = new FileStream(_excelFileName, FileMode.Create);
                tmpstream.Write(tmpfile, 0, tmpfile.Length);
                tmpstream.Close();
                _excelApplication = new Application();
                _currentWorkbook = null;
                _currentWorkbook = _excelApplication.Workbooks.Open(
                     _excelFileName, _objectMissing, false, _objectMissing, _objectMissing,
                     _objectMissing, _objectMissing, _objectMissing, _objectMissing,
                     _objectMissing, _objectMissing, _objectMissing, _objectMissing,
                     _objectMissing, _objectMissing);
                _workbookOpened = true;
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
            }

            // Fills the hierarchy sheet and then the Classes sheet; Close saves them into the file
            // written above and quits Excel.
            ReportClassHierarchy();
            ReportClasses(null);

            Close();
        }

        public void CreateClassReportXML()
        {
            var str = new StringBuilder();
            var rowidx = 1;
            var maxcolumn = 0;
            var levelstr = new StringBuilder();
            // Walks the tree below AdbBaseRecord into levelstr and counts rows and depth; with no
            // record types loaded the lookup throws KeyNotFoundException.
            ReportClassHierarchyLevel(null, ref rowidx, 1, _classes["AdbBaseRecord"].Descendents, levelstr, ref maxcolumn);
            // rowidx stops one past the last written row, so three hierarchy entries give
            // maxrowidx 3.
            var maxrowidx = rowidx - 1;
            var xmlhdr = Resources.ExcelHeader;
            // The header gets two timestamps, a column count one past the deepest column reached,
            // and the hierarchy row count.
            str.AppendFormat(xmlhdr, DateTime.Now.ToString("s"), DateTime.Now.ToString("s"), maxcolumn + 1, maxrowidx);
            str.Append(levelstr);
            var ch_str = new StringBuilder();
            // rows counts the field and method rows plus one for the header row.
            var rows = ReportClasses(ch_str);
            var middlehdr = Resources.ExcelMiddle;
            str.AppendFormat(middlehdr, rows);
            str.Append(ch_str);
            var endhdr = Resources.ExcelEnd;
            str.Append(endhdr);

            // The XML is written beside the target, e.g. report.xlsx.xml, and stays on disk after
            // conversion.
            var txtfile = _excelFileName + ".xml";
            var stream = new StreamWriter(new FileStream(txtfile, FileMode.Create, FileAccess.ReadWrite));
            stream.Write(str);
            stream.Flush();
            stream.Close();

            // Clears the target so SaveAs can write the converted workbook there; File.Delete does
            // not throw when the file is absent.
            File.Delete(_excelFileName);

            _excelApplication = new Application();
            _currentWorkbook = null;
            _currentWorkbook = _excelApplication.Workbooks.Open(
                 txtfile, _objectMissing, false, _objectMissing, _objectMissing,
                 _objectMissing, _objectMissing, _objectMissing, _objectMissing,
                 _objectMissing, _objectMissing, _objectMissing, _objectMissing,
                 _objectMissing, _objectMissing);

            Worksheet sheet = _currentWorkbook.Sheets["Classes"];
            // The table spans the header row plus every data row across the five report columns,
            // and its first row supplies the column names.
            sheet.ListObjects.Add(XlListObjectSourceType.xlSrcRange, sheet.Range[sheet.Cells[1, 1], sheet.Cells[rows, 5]], _objectMissing, XlYesNoGuess.xlYes).Name = "ClassTable";
            _currentWorkbook.SaveAs(_excelFileName,
                       XlFileFormat.xlOpenXMLWorkbook, _objectMissing,
                        _objectMissing, _objectMissing, _objectMissing,
                        XlSaveAsAccessMode.xlNoChange, XlSaveConflictResolution.xlLocalSessionChanges,
                        _objectMissing, _objectMissing, _objectMissing, _objectMissing);
            _currentWorkbook.Close(Type.Missing, Type.Missing, Type.Missing);
            _excelApplication.Quit();
            _excelApplication = null;
        }

        public void ReportClassHierarchy()
        {
            if (_workbookOpened)
            {
                // The template must contain a sheet with this name for the hierarchy to be
                // written.
                Worksheet hierarchySheet = _currentWorkbook.Sheets["Class Hierarchy"];
                if (hierarchySheet != null)
                {
                    // In sheet mode the hierarchy starts at row 1; maxcol is still tracked but
                    // unused.
                    var rowidx = 1;
                    var maxcol = 0;
                    ReportClassHierarchyLevel(hierarchySheet, ref rowidx, 1, _classes["AdbBaseRecord"].Descendents,
                                              null, ref maxcol);
                }
            }
        }

        public void Close()
        {
            if (_workbookOpened)
            {
                _currentWorkbook.Save();
                _currentWorkbook.Close(Type.Missing, Type.Missing, Type.Missing);
                _workbookOpened = false;
            }
            if (_excelApplication != null)
            {
                _excelApplication.Quit();
                _excelApplication = null;
            }
        }

        /// <summary>
        /// Returns the entry for name, creating one for tp if absent; types that share a simple
        /// name share one entry, and the first type seen is kept.
        /// </summary>
        private ClassDesc FindClassDesc(string name, Type tp)
        {
            ClassDesc cd = null;
            if (! _classes.TryGetValue(name, out cd))
            {
                cd = new ClassDesc { type = tp, Parent = null };
                _classes[name] = cd;
            }
            return cd;
        }

        private void CreateClassHierarchy()
        {
            foreach (var assm in _assemblies)
            {
                var types = assm.GetTypes();
                foreach (var type in types)
                {
                    // extract list of Record Types derived from AdbBaseRecord
                    if (type.IsSubclassOf(typeof(AdbBaseRecord)))
                    {
                        var recname = type.Name;
                        var desc = FindClassDesc(recname, type);
                        var pclass = type.BaseType;
                        var pname = pclass.Name;
                        if (!recname.Equals("AdbBaseRecord"))
                        {
                            // The parent is created on demand, so a subclass can be linked before
                            // the parent type itself is scanned.
                            var pdesc = FindClassDesc(pname, pclass);

                            // insert in parent's descendents list
                            pdesc.Descendents[recname] = desc;
                            // The dictionary keyed by name means a type seen twice is linked once.
                            desc.Parent = pdesc;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Node of the record-type tree: the Type it describes, its parent node, and its direct
        /// subclasses keyed by simple name.
        /// </summary>
        private class ClassDesc
        {
            private readonly Dictionary<string, ClassDesc> _descendents = new Dictionary<string, ClassDesc>();
            public Type type { get; set; }
            public ClassDesc Parent { get; set; }

            public Dictionary<string, ClassDesc> Descendents
            {
                get
                {
                    return _descendents;
                }
            }
        }

        /// <summary>
        /// Writes one row per type, depth first, with children sorted by name and the column equal
        /// to depth. For A and B under AdbBaseRecord, with A1 under A, rows are A in column 1, A1
        /// in column 2, then B in column 1. maxcolumn also rises when an empty child list is
        /// entered, so this example ends with maxcolumn 3.
        /// </summary>
        private void ReportClassHierarchyLevel(Worksheet sheet, ref int row, int column,
                                               Dictionary<string, ClassDesc> list, StringBuilder xml, ref int maxcolumn)
        {
            var sortedList = new SortedList<string, ClassDesc>(list);
            if (column > maxcolumn)
                maxcolumn = column;
            foreach (var pair in sortedList)
            {
                if (xml != null)
                    xml.AppendFormat("\r\n   <Row>\r\n    <Cell ss:Index=\"{0}\"><Data ss:Type=\"String\">{1}</Data></Cell>\r\n   </Row>", column, pair.Key);
                else
                    sheet.Cells[row, column].Value = pair.Key;
                row++;
                ReportClassHierarchyLevel(sheet, ref row, column + 1, pair.Value.Descendents, xml, ref maxcolumn);
            }
        }


        private int ReportClassDirectVariables(Worksheet sheet, string rptClass, string parentClass, Type tp, ref int row, StringBuilder xml)
        {
            var rows = 0;
            // DeclaredOnly limits each call to the members tp declares itself; inherited members
            // are reported when ReportClassAllVariables visits the base type.
            var flags = BindingFlags.Public |
                         BindingFlags.Instance |
                         BindingFlags.DeclaredOnly;
            // Populate all Fields of objects into Excel
            foreach (var fld in tp.GetFields(flags))
            {
                // Only fields tagged with AdbFieldIdent are reported; the same rule holds for
                // methods and AdbMethodIdent below.
                if (fld.GetCustomAttributes(typeof(AdbFieldIdent), false).Length > 0)
                {
                    var fldType = fld.FieldType.Name;
                    // Nullable<T> has the runtime name Nullable`1, so Nullable<Int32> is shown as
                    // "Int32?".
                    if (fldType.StartsWith("Nullable") && fld.FieldType.IsGenericType)
                    {
                        fldType = fld.FieldType.GetGenericArguments()[0].Name + "?";
                    }
                    else
                    {
                        if (fld.FieldType.IsGenericType)
                        {
                            // Other generic field types are shown as value and key types:
                            // Dictionary<String, Int32> becomes "Int32[String]", and a first
                            // argument of AdbNoId gives "Int32[]".
                            var genargs = fld.FieldType.GetGenericArguments();
                            if (genargs[0].Equals(typeof(AdbNoId)))
                                fldType = genargs[1].Name + "[]";
                            else
                                fldType = genargs[1].Name + "[" + genargs[0].Name + "]";
                        }
                    }
                    if (xml != null)
                    {
                        // The returned count grows only in XML mode, where it sizes the table; in
                        // sheet mode it stays zero.
                        rows++;
                        xml.AppendFormat("\r\n   <Row>");
                        xml.AppendFormat("\r\n    <Cell ss:StyleID=\"s22\"><Data ss:Type=\"String\">{0}</Data></Cell>", rptClass);
                        xml.AppendFormat("\r\n    <Cell ss:StyleID=\"s23\"><Data ss:Type=\"String\">{0}</Data></Cell>", parentClass);
                        xml.AppendFormat("\r\n    <Cell ss:StyleID=\"s22\"><Data ss:Type=\"String\">{0}</Data></Cell>", fld.Name);
                        xml.AppendFormat("\r\n    <Cell ss:StyleID=\"s23\"><Data ss:Type=\"String\">{0}</Data></Cell>", fldType);
                        xml.AppendFormat("\r\n    <Cell ss:StyleID=\"s22\"><Data ss:Type=\"String\">{0}</Data></Cell>", tp.Name);
                        xml.AppendFormat("\r\n   </Row>");
                    }
                    else
                    {
                        // The five columns are the reported class, its direct base, the member
                        // name, the member type or METHOD, and the declaring type.
                        var cells = ((Range)sheet.Range[sheet.Cells[row, 1], sheet.Cells[row, 5]]);
                        cells.Cells[1, 1] = rptClass;
                        cells.Cells[1, 2] = parentClass;
                        cells.Cells[1, 3] = fld.Name;
                        cells.Cells[1, 4] = fldType;
                        cells.Cells[1, 5] = tp.Name;
                    }
                    // row advances in both modes so each reported member gets its own worksheet
                    // row.
                    row++;
                }
            }
            foreach (var mthd in tp.GetMethods(flags))
            {
                if (mthd.GetCustomAttributes(typeof(AdbMethodIdent), false).Length > 0)
                {
                    if (xml != null)
                    {
                        rows++;
                        xml.AppendFormat("\r\n   <Row>");
                        xml.AppendFormat("\r\n    <Cell ss:StyleID=\"s22\"><Data ss:Type=\"String\">{0}</Data></Cell>", rptClass);
                        xml.AppendFormat("\r\n    <Cell ss:StyleID=\"s23\"><Data ss:Type=\"String\">{0}</Data></Cell>", parentClass);
                        xml.AppendFormat("\r\n    <Cell ss:StyleID=\"s22\"><Data ss:Type=\"String\">{0}</Data></Cell>", mthd.Name);
                        xml.AppendFormat("\r\n    <Cell ss:StyleID=\"s23\"><Data ss:Type=\"String\">{0}</Data></Cell>", "METHOD");
                        xml.AppendFormat("\r\n    <Cell ss:StyleID=\"s22\"><Data ss:Type=\"String\">{0}</Data></Cell>", tp.Name);
                        xml.AppendFormat("\r\n   </Row>");
                    }
                    else
                    {
                        var cells = ((Range)sheet.Range[sheet.Cells[row, 1], sheet.Cells[row, 5]]);
                        cells.Cells[1, 1] = rptClass;
                        cells.Cells[1, 2] = parentClass;
                        cells.Cells[1, 3] = mthd.Name;
                        cells.Cells[1, 4] = "METHOD";
                        cells.Cells[1, 5] = tp.Name;
                    }
                    row++;
                }
            }
            return rows;
        }

        /// <summary>
        /// Recurses to AdbBaseRecord before writing tp's own members, so base-class members come
        /// first. For C deriving from B, rows come from AdbBaseRecord, then B, then C, all labelled
        /// C. tp must derive from AdbBaseRecord or be AdbBaseRecord itself, as every tree entry
        /// does.
        /// </summary>
        private int ReportClassAllVariables(Worksheet sheet, string rptClass, string parentClass, Type tp, ref int row, StringBuilder xml)
        {
            var rows = 0;
            if (!tp.Equals(typeof(AdbBaseRecord)))
            {
                rows = ReportClassAllVariables(sheet, rptClass, parentClass, tp.BaseType, ref row, xml);
            }
            rows += ReportClassDirectVariables(sheet, rptClass, parentClass, tp, ref row, xml);
            return rows;
        }

        public int ReportClasses(StringBuilder xml)
        {
            Worksheet rptsheet = null;
            // Without an open workbook rptsheet stays null, which fits only XML mode.
            if (_currentWorkbook != null)
                rptsheet = _currentWorkbook.Sheets["Classes"];
            // Sorting by name makes each class's block of rows appear in alphabetical order.
            var recordtypes = new SortedList<string, ClassDesc>(_classes);
            // Data starts at row 2 because row 1 holds the column headers.
            var rowidx = 2;
            // Starts at one to count the header row in the table range built in
            // CreateClassReportXML.
            var rows = 1;
            foreach (var pair in recordtypes)
            {
                rows += ReportClassAllVariables(rptsheet, pair.Key, pair.Value.type.BaseType.Name, pair.Value.type, ref rowidx, xml);
            }
            return rows;
        }
    }
}

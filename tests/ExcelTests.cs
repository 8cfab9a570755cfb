/*
 * Checks the class report that AdbExcelWriter builds from the data-model assembly, through both
 * the automatic template fill and the XML route. Both tests share AssertReport, so the two routes
 * must give the same sheet contents. The XML route must also leave an .xml file beside the
 * workbook and add a named table.
 */
using System;
using System.IO;
using System.Linq;
using BelneLia.Adb.CsLayer;
using ClosedXML.Excel;
using Xunit;
using static AdbCsLayer.Tests.TestSupport;

namespace AdbCsLayer.Tests
{
    public class ExcelTests
    {
        private static readonly string DataModelDll = Path.Combine(AppContext.BaseDirectory, "AdbDataModel.dll");

        /// <summary>
        /// The Class Hierarchy sheet indents by depth: AdbBase is at A1, AdbTestStream sits in
        /// column 2 and its child class one row lower in column 3. Rows of the Classes sheet are
        /// compared as their first five cells joined with bars. An inherited variable lists the
        /// parent as Declared In, and a method shows METHOD as its type.
        /// </summary>
        private static void AssertReport(XLWorkbook report)
        {
            IXLWorksheet hierarchy = report.Worksheet("Class Hierarchy");
            IXLCell stream = hierarchy.CellsUsed().Single(c => c.GetString() == "AdbTestStream");
            Assert.Equal(2, stream.Address.ColumnNumber);
            Assert.Equal("AdbTestStreamInherit", hierarchy.Cell(stream.Address.RowNumber + 1, 3).GetString());
            Assert.Equal("AdbBase", hierarchy.Cell(1, 1).GetString());

            var rows = report.Worksheet("Classes").RowsUsed().Select(r => string.Join("|", Enumerable.Range(1, 5).Select(c => r.Cell(c).GetString()))).ToList();
            Assert.Equal("Class|Parent|Variable|Type|Declared In", rows[0]);
            Assert.Contains("AdbTestStreamInherit|AdbTestStream|Temperature|Double?|AdbTestStream", rows);
            Assert.Contains("AdbTestStreamInherit|AdbTestStream|NoIdArray|Double[]|AdbTestStreamInherit", rows);
            Assert.Contains("AdbBlock|AdbBase|StageTemperatures|Double[String]|AdbBlock", rows);
            Assert.Contains("AdbTestStream|AdbBase|GetPressure|METHOD|AdbTestStream", rows);
        }

        [Fact]
        public void ClassReportAutoFillsTheTemplate()
        {
            string path = TempFile(".xlsx");
            new AdbExcelWriter(path, new[] { DataModelDll }).CreateClassReportAuto();
            using (XLWorkbook report = new XLWorkbook(path))
            {
                AssertReport(report);
            }
        }

        [Fact]
        public void ClassReportXmlWritesTheSpreadsheetAndATable()
        {
            string path = TempFile(".xlsx");
            new AdbExcelWriter(path, new[] { DataModelDll }).CreateClassReportXML();
            Assert.True(File.Exists(path + ".xml"));
            using (XLWorkbook report = new XLWorkbook(path))
            {
                AssertReport(report);
                IXLTable table = report.Worksheet("Classes").Tables.Single();
                Assert.Equal("ClassTable", table.Name);
                // The table must cover every used row of the sheet, header included.
                Assert.Equal(report.Worksheet("Classes").RowsUsed().Count(), table.RowCount());
            }
        }
    }
}

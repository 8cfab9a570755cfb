/*
 * Feeds summary text in IDSET/LSET/DSET form to AdbSummaryFileReader.ReadSum and checks what ends
 * up in the block, utility and sensitivity records of a fresh database. The constructor builds the
 * flowsheet and names its records B1, B2 and S1, which are the names the DSET lines address. IDSET
 * lines list ids, LSET lines combine IDSETs by name, and each DSET names a record and an LSET
 * whose ids its values follow in order. The tests cover unit conversion, starred values, a custom
 * data map, failure reporting, reading from a file and a database with no data map.
 */
using System;
using System.IO;
using System.Xml.Linq;
using AdsDataMap;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.DataModel;
using BelneLia.Adb.Interfaces;
using Xunit;
using static AdbCsLayer.Tests.TestSupport;

namespace AdbCsLayer.Tests
{
    public class SummaryTests
    {
        /// <summary>
        /// Shared input for three tests. B1 RESULTS gives four values for PROPS1 ids 10 to 13,
        /// which the first test finds in Temperature, Pressure, NumberOfStages and Converged. A
        /// value followed by &lt;n&gt; comes out converted, and a * value is left unset, as B2's
        /// null Pressure and the two-element profile array show. B2 EXTRA points at LUNDEFINED,
        /// which no LSET line defines, yet the first test still completes.
        /// </summary>
        private const string Summary =
@"IDSET PROPS1 ( PROPERTIES ) ( 10 *2 <22> 11 *2 <20> 12 *1 13 *1 )
IDSET STAGES ( STAGE ) ( 1 2 3 )
IDSET PROPS2 ( PROPERTIES ) ( 20 *2 <22> )
IDSET UPROPS ( PROPERTIES ) ( 40 *2 <19> )
IDSET CASES ( CASE ) ( 1 2 )
IDSET SPROPS ( PROPERTIES ) ( 30 *2 )
LSET LRESULTS ( %PROPS1 )
LSET LPROFILE ( %STAGES & %PROPS2 )
LSET LUTIL ( %UPROPS )
LSET LSENS ( %CASES & %SPROPS )
DSET BLOCK RADFRAC B1 RESULTS @LRESULTS (
 77 <2> 2 <3> 12 1 )
DSET BLOCK RADFRAC B1 PROFILE STAGE @LPROFILE ( 300 <1> 310.5 <1> * <1> )
DSET BLOCK PUMP B2 RESULTS @LRESULTS ( 350 <1> * <1> 0 0 )
DSET BLOCK PUMP B2 EXTRA @LUNDEFINED ( 1 )
DSET UTILITY U1 RESULTS @LUTIL ( 2 <2> )
DSET SENSITIVITY S1 RESULTS @LSENS ( * <1> 2.5 )
";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts from its own empty
        /// database file.
        /// </summary>
        private readonly AdbTop _top = NewDatabase();
        private readonly AdbDataModelTopRecord _topRecord;
        private readonly AdbBlock _b1, _b2;
        private readonly AdbSensitivity _s1;

        public SummaryTests()
        {
            _topRecord = (AdbDataModelTopRecord)_top.TopRecord();
            // The flowsheet is set on the top record, which the second test later reaches again
            // through _topRecord.Flowsheet; S1 goes into a different flowsheet array from the two
            // blocks.
            AdbFlowsheet flowsheet = (AdbFlowsheet)_top.CreateRecord(DataMapTests.FlowsheetClass);
            _topRecord.SetScalarValue(DataMapTests.FlowsheetField, flowsheet);
            _b1 = (AdbBlock)_top.CreateRecord(DataMapTests.BlockClass);
            _b2 = (AdbBlock)_top.CreateRecord(DataMapTests.BlockClass);
            _s1 = (AdbSensitivity)_top.CreateRecord("67739DA2-5166-46CC-85F9-3D5B34ED483B");
            flowsheet.ArrayAppend(DataMapTests.BlocksField, "B1", _b1);
            flowsheet.ArrayAppend(DataMapTests.BlocksField, "B2", _b2);
            flowsheet.ArrayAppend("F8BBCA20-6528-437E-88B4-A862A5462D30", "S1", _s1);
        }

        [Fact]
        public void ReadSumPutsTheValuesIntoTheRecordsInSIAsOutput()
        {
            // A null first argument with text as the second makes the reader parse the string; the
            // file test does the reverse.
            new AdbSummaryFileReader(_top, null).ReadSum(null, Summary);

            Assert.Equal("B1", _b1.Name);
            // 77 tagged <2> is expected as 350.15 and 2 tagged <3> as 202650, while untagged 12
            // and 1 are stored as they are, and the 1 reads as true.
            Assert.Equal(350.15, _b1.Temperature.Value, 9);
            Assert.Equal(202650, _b1.Pressure);
            Assert.Equal(12, _b1.NumberOfStages);
            Assert.Equal(true, _b1.Converged);
            // A field set by the reader is marked as output, and IsOutput gives 2 for it.
            Assert.Equal(2, _b1.IsOutput(new Guid(DataMapTests.BlockTemperature)));
            // The profile gave stages 1 to 3 the values 300, 310.5 and *, and the starred third
            // stage adds no element, so the array holds two values, with stage "2" giving 310.5.
            Assert.Equal(2, _b1.StageTemperatures.Length);
            Assert.Equal(310.5, _b1.StageTemperatures.ValueAt("2"));

            // 350 tagged <1> stays 350.0 and the starred pressure stays null. B2 has no PROFILE
            // dset, so its array is null.
            Assert.Equal(350.0, _b2.Temperature);
            Assert.Null(_b2.Pressure);
            Assert.Null(_b2.StageTemperatures);
            Assert.Equal(false, _b2.Converged);

            // U1 did not exist before the read; the reader creates it in the top record's
            // utilities array under the DSET's name. Its value 2 tagged <2> is expected as 2000.0.
            AdbUtility utility = (AdbUtility)_topRecord.Reference(new object[] { DataMapTests.UtilitiesField, "U1" });
            Assert.Equal("U1", utility.Name);
            Assert.Equal(2000.0, utility.Duty);
            Assert.Equal(2, utility.CreatedForOutput);
            // LSENS crosses cases 1 and 2 with SPROPS id 30; case 1 is starred, so key "2" carries
            // 2.5.
            Assert.Equal(2.5, _s1.Results.ValueAt("2"));
            // IsReadingOutput is back to 0 once ReadSum returns.
            Assert.Equal(0, _top.IsReadingOutput);
        }

        [Fact]
        public void ReadSumTakesAThreePartDsetNameAndStoresTheScalarsAfterAnAbsentArray()
        {
            // The replacement map holds a single BLOCK_VALVE object. Its two variables lead
            // RESULTS to Temperature and the three-part PROFILE.STAGE.LIQ dset to
            // StageTemperatures.
            _top.DataMapper = new DataMapper(XElement.Parse(
@"<DataMap><Objects prefix='ApCxs'><Object name='BLOCK_VALVE' guid='1596C1EE-E6F1-4004-B67F-A2CB0098A5EB'>
  <Converter toPrefix='Ads' to='" + DataMapTests.BlockClass + @"'>
    <Variable path='20\PROFILE.STAGE.LIQ\100\\STAGE\'><Node name='StageTemperatures' guid='8D23E72A-4D26-48FD-84B0-EB26E1FE2A6A'/><Node/></Variable>
    <Variable path='10\RESULTS\100\'><Node name='Temperature' guid='" + DataMapTests.BlockTemperature + @"'/></Variable>
  </Converter></Object></Objects></DataMap>"));
            AdbBlock xv9 = (AdbBlock)_top.CreateRecord(DataMapTests.BlockClass), xv8 = (AdbBlock)_top.CreateRecord(DataMapTests.BlockClass);
            AdbFlowsheet flowsheet = _topRecord.Flowsheet;
            flowsheet.ArrayAppend(DataMapTests.BlocksField, "XV9", xv9);
            flowsheet.ArrayAppend(DataMapTests.BlocksField, "XV8", xv8);

            new AdbSummaryFileReader(_top, null).ReadSum(null,
@"IDSET VTRAYS ( STAGE ) ( 1 2 )
IDSET VTP ( PROPERTIES ) ( 20 *2 <22> )
IDSET VRP ( PROPERTIES ) ( 10 *2 <22> )
LSET LVT ( %VTRAYS & %VTP )
LSET LVR ( %VRP )
DSET BLOCK VALVE XV9 RESULTS @LVR ( 40 <2> )
DSET BLOCK VALVE XV9 PROFILE STAGE LIQ @LVT ( 50 <2> 60 <2> )
DSET BLOCK VALVE XV8 RESULTS @LVR ( 45 <2> )
");

            // 40, 50, 60 and 45, each tagged <2>, come out 273.15 higher: 313.15, 323.15, 333.15
            // and 318.15.
            Assert.Equal(313.15, xv9.Temperature.Value, 9);
            Assert.Equal(323.15, (double)xv9.StageTemperatures.ValueAt("1"), 9);
            Assert.Equal(333.15, (double)xv9.StageTemperatures.ValueAt("2"), 9);
            Assert.Equal(2, xv9.StageTemperatures.Length);
            // XV8 had no profile dset, yet its RESULTS temperature is still stored, and its array
            // stays null.
            Assert.Equal(318.15, xv8.Temperature.Value, 9);
            Assert.Null(xv8.StageTemperatures);
        }

        [Fact]
        public void ProcessSummaryTellsSavedFromFailedAndReadSumReportsTheFailedBlock()
        {
            AdbSummaryFileReader reader = new AdbSummaryFileReader(_top, null);
            reader.ReadSum(null, Summary);
            // After a good read, ProcessSummary returns true for every entry the reader kept in
            // DsetMap.
            Assert.All(reader.DsetMap, dsets => Assert.True(dsets.ProcessSummary()));

            // With the unit tag dropped from U1's value, ReadSum throws an AdbException whose
            // message mentions UTILITY. IsReadingOutput is still reset to 0.
            AdbException ex = Assert.Throws<AdbException>(() => reader.ReadSum(null, Summary.Replace("@LUTIL ( 2 <2> )", "@LUTIL ( 2 )")));
            Assert.Contains("UTILITY", ex.Message);
            Assert.Equal(0, _top.IsReadingOutput);
        }

        [Fact]
        public void ReadSumReadsTheFileGivenToTheReaderAndLogsDsetdbgMatches()
        {
            string path = TempFile(".sum"), log = TempFile(".log");
            File.WriteAllText(path, Summary);
            // The reader's constructor gets the path and ReadSum gets null text, so the summary is
            // read from the file.
            WithOptions("debug:file=" + log, () => new AdbSummaryFileReader(_top, path).ReadSum(null, null));
            Assert.Equal(12, _b1.NumberOfStages);
            // The dsetdbg filter in TraceOptions (propnum=10, dset=RESULTS, idcount=0) matches
            // property 10 of B1 RESULTS, which yields this line.
            Assert.Contains("PropMatch 10 Dset B1 RESULTS Ids 0", File.ReadAllText(log));
        }

        [Fact]
        public void DatabaseWithoutDataMapReadsNothing()
        {
            // With no data mapper nothing is stored: B1's temperature stays null and no utilities
            // array is created.
            _top.DataMapper = null;
            new AdbSummaryFileReader(_top, null).ReadSum(null, Summary);
            Assert.Null(_b1.Temperature);
            Assert.Null(_topRecord.Utilities);
        }
    }
}

/*
 * Tests of the data-map converters and related record operations, using data model classes reached
 * through class and field guids. One test runs a converter set on a block and checks which fields
 * and which pulled-data text the moved arguments produce. Another reads record fields out by path
 * as argument data. The last two check that DeleteAllOutput removes only values and records set
 * while output was being read, and that Compact removes records the top record does not reach.
 */
using System;
using System.Linq;
using AdsDataMap;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.DataModel;
using BelneLia.Adb.Interfaces;
using Xunit;
using static AdbCsLayer.Tests.TestSupport;

namespace AdbCsLayer.Tests
{
    public class DataMapTests
    {
        /// <summary>
        /// Class guids go to CreateRecord; field guids go to SetScalarValue and ArrayAppend.
        /// </summary>
        public const string BlockClass = "26B15ED0-DA20-44BD-84ED-CB1D59CD5CF0";
        public const string BlockName = "9F54C472-2224-4C7D-8E62-07A6303DB4BF";
        public const string BlockTemperature = "7B2065EE-3522-4EC6-A0B0-5123D680C764";
        public const string FlowsheetClass = "684B9501-9916-4824-9534-3E8D68815E41";
        public const string FlowsheetField = "149049BB-DB00-453C-9F0A-CE5F829DFA6A";
        public const string BlocksField = "1393C50D-7926-4009-88C7-8C72AE087656";
        public const string UtilityClass = "257c8c40-c2b9-4637-b569-06ae41819899";
        public const string UtilitiesField = "33e94165-5c8b-440a-ba1c-a454c994b8ae";

        [Fact]
        public void ConverterMovesArgumentsIntoTheBlockAndRecordsThePulledText()
        {
            IAdbTop top = NewDatabase();
            AdbBlock block = (AdbBlock)top.CreateRecord(BlockClass);
            // An object name missing from the map gives no converter.
            Assert.Null(block.GetConverterByName("ApCxs", "NO_SUCH_OBJECT"));
            AdbDataMover mover = (AdbDataMover)block.Execute("D2894120-D2BD-4414-BCBC-28BB7824608F", new object[] { "ApCxs", "BLOCK_RADFRAC" });
            // PutDataLocal stores the argument at position i into the target of variable i, so the
            // six arguments below follow this path order.
            Assert.Equal(new[] { "__RECORD_ID", @"10\RESULTS\100\", @"11\RESULTS\100\", @"12\RESULTS\100\", @"13\RESULTS\100\", @"20\PROFILE.STAGE\100\\STAGE\" },
                System.Xml.Linq.XElement.Parse(mover.GetVariables()).Elements("Arg").Select(a => a.Attribute("path").Value));

            // One stage temperature with id "1" exists before the move. Afterwards the array holds
            // two entries, not three, so that entry is reused.
            block.ArrayAppend("8D23E72A-4D26-48FD-84B0-EB26E1FE2A6A", "1", 290.0);
            block.SetSavePullData(true);
            // A one-dimensional matrix of two values, with ids "1" and "2" on dimension 0.
            ArgumentMatrixData profile = new ArgumentMatrixData(new[] { 2 });
            profile.SetId(0, 0, "1");
            profile.SetId(0, 1, "2");
            profile.SetValue(new[] { 0 }, new ArgumentRealData(300.5));
            profile.SetValue(new[] { 1 }, new ArgumentRealData(310.5));
            ArgumentArrayData args = new ArgumentArrayData(6);
            args.SetValue(0, new ArgumentStringData("B1"));
            args.SetValue(1, new ArgumentRealData(350.25));
            // The test expects this value to leave Pressure null, as asserted below.
            args.SetValue(2, new ArgumentRealData(1.0E38));
            args.SetValue(3, new ArgumentIntData(12));
            args.SetValue(4, new ArgumentIntData(1));
            args.SetValue(5, profile);
            mover.PutDataLocal(args);

            Assert.Equal("B1", block.Name);
            Assert.Equal(350.25, block.Temperature);
            Assert.Null(block.Pressure);
            Assert.Equal(12, block.NumberOfStages);
            Assert.Equal(true, block.Converged);
            Assert.Equal(2, block.StageTemperatures.Length);
            Assert.Equal(310.5, block.StageTemperatures.ValueAt("2"));
            // Only fields that received a value are listed, so Pressure is absent. Converged
            // prints as 1, and the second stage value gets its own line under its id in brackets.
            Assert.Equal("Name = B1\nTemperature = 350.25\nNumberOfStages = 12\nConverged = 1\nStageTemperatures = 300.5\n                 [2] = 310.5\n",
                block.GetLatestPulledData());

            // The same arguments again with this stage count; the test expects NumberOfStages to
            // become null.
            args.SetValue(3, new ArgumentIntData(-32767));
            mover.PutDataLocal(args);
            Assert.Null(block.NumberOfStages);
        }

        [Fact]
        public void ArgumentDataReadsFieldsByName()
        {
            IAdbTop top = NewDatabase();
            AdbTestStream stream = NewStream(top);
            AdbTestStream other = NewStream(top);
            stream.SetScalarValue(Guids.Temperature, 300.0);
            stream.SetScalarValue(Guids.NPhase, 2);
            stream.SetScalarValue(Guids.StreamName, "S");
            stream.SetScalarValue(Guids.FreeWater, true);
            stream.SetScalarValue(AdbTestStream.ConnectedStreamIdent, other);
            stream.ArrayAppend(Guids.TestDoubleArray, "a", 1.5);
            stream.SetValue(new object[] { Guids.TestIOTemp, AdbIOReal.InputPart }, 7.5);

            // The method takes an XML list of paths, each with a data type, and returns one value
            // per path, keyed by that path and in list order.
            ArgumentArrayData data = (ArgumentArrayData)stream.Execute("C2BF74FB-0BAB-4938-A64D-A648BADCBE45", new object[] {
                "<Args><Arg path=\"Temperature\" datatype=\"Double?\"/><Arg path=\"NPhase\" datatype=\"Int32\"/><Arg path=\"StreamName\" datatype=\"String\"/>" +
                "<Arg path=\"FreeWater\" datatype=\"Bool\"/><Arg path=\"ConnectedStream\" datatype=\"Reference\"/>" +
                "<Arg path=\"TestDoubleArray\" datatype=\"Array\" arraydatatype=\"Double\"/><Arg path=\"TestIOTemp\" datatype=\"AdbIOReal\"/></Args>" });
            var values = data.IdValues.ToArray();
            Assert.Equal(new[] { "Temperature", "NPhase", "StreamName", "FreeWater", "ConnectedStream", "TestDoubleArray", "TestIOTemp" }, values.Select(v => v.Key));
            Assert.Equal(300.0, values[0].Value.rVal);
            Assert.Equal(2, values[1].Value.iVal);
            Assert.Equal("S", values[2].Value.sVal);
            Assert.Equal(true, values[3].Value.bVal);
            Assert.Same(other, values[4].Value.ScalarValue);
            Assert.Equal(new[] { "a" }, values[5].Value.IdValues.Select(v => v.Key));
            Assert.Equal(1.5, values[5].Value.IdValues.Single().Value.rVal);
            // Only the Input part was set, so the real read from the AdbIOReal field is 7.5.
            Assert.Equal(7.5, values[6].Value.rVal);
        }

        [Fact]
        public void DeleteAllOutputRemovesOutputKeepsInputAndWorksAgain()
        {
            AdbTop top = NewDatabase();
            AdbDataModelTopRecord topRecord = (AdbDataModelTopRecord)top.TopRecord();
            AdbFlowsheet flowsheet = (AdbFlowsheet)top.CreateRecord(FlowsheetClass);
            AdbBlock block = (AdbBlock)top.CreateRecord(BlockClass);
            topRecord.SetScalarValue(FlowsheetField, flowsheet);
            flowsheet.ArrayAppend(BlocksField, "B1", block);
            // The value set and the utility created while IsReadingOutput is 2 count as output;
            // the name set after it returns to 0 counts as input.
            top.IsReadingOutput = 2;
            block.SetScalarValue(BlockTemperature, 300.0);
            AdbUtility utility = (AdbUtility)top.CreateRecord(UtilityClass);
            topRecord.ArrayAppend(UtilitiesField, "U1", utility);
            top.IsReadingOutput = 0;
            block.SetScalarValue(BlockName, "keep");

            top.DeleteAllOutput(2);
            Assert.Null(block.Temperature);
            Assert.Equal("keep", block.Name);
            Assert.True(utility.Dead);
            Assert.Equal(0, topRecord.Utilities.Length);
            // The block, created before output reading, stays in the flowsheet, while the output
            // utility is dead and gone from the array.
            Assert.Same(block, flowsheet.FindBlock("B1"));

            top.IsReadingOutput = 2;
            block.SetScalarValue(BlockName, "output");
            top.IsReadingOutput = 0;
            // A field first set as input is cleared once it is set again while output is read.
            top.DeleteAllOutput(2);
            Assert.Null(block.Name);
        }

        [Fact]
        public void CompactRemovesWhatTheTopRecordDoesNotReach()
        {
            AdbTop top = NewDatabase();
            AdbFlowsheet flowsheet = (AdbFlowsheet)top.CreateRecord(FlowsheetClass);
            AdbBlock orphan = (AdbBlock)top.CreateRecord(BlockClass);
            top.TopRecord().SetScalarValue(FlowsheetField, flowsheet);

            // Compact returns how many records it removed: here only the orphan block, which the
            // top record does not reach. A second run finds none.
            Assert.Equal(1, top.Compact());
            Assert.True(orphan.Dead);
            Assert.NotNull(top.FindRecord(flowsheet.RecordGuid()));
            Assert.Equal(0, top.Compact());
        }
    }
}

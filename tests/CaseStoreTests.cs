/*
 * Round-trip tests that store a database as a named case in SQL tables. A first save writes
 * everything; later saves pass false and carry changes, additions and deletions. Each test loads
 * the case into a fresh database to check the result. The constructor builds the records: a stream
 * with real, integer, boolean and string scalars, a record reference, and arrays of integer,
 * string, real and reference values, plus a record of the inherited class with an array without
 * ids. It then creates the tables. The last tests cover several cases in one set of tables,
 * listing, versions, case deletion and dropped tables.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.DataModel;
using BelneLia.Adb.Interfaces;
using Xunit;
using static AdbCsLayer.Tests.TestSupport;

namespace AdbCsLayer.Tests
{
    public class CaseStoreTests
    {
        private const string CasePath = "case.adb";
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own file, database
        /// and records.
        /// </summary>
        private readonly string _connectionString = TempFile(".db");
        private readonly AdbTop _top = NewDatabase();
        private readonly AdbTestStream _stream, _other, _deleted;

        public CaseStoreTests()
        {
            _stream = NewStream(_top);
            _other = NewStream(_top);
            // This record is of the inherited test class, which carries the array without ids;
            // several tests delete it.
            _deleted = (AdbTestStream)NewStream(_top, Guids.TestStreamInherit);
            _stream.SetScalarValue(Guids.Temperature, 300.5);
            _stream.SetScalarValue(Guids.NPhase, 2);
            _stream.SetScalarValue(Guids.FreeWater, true);
            _stream.SetScalarValue(Guids.StreamName, "S1");
            // After loading, Assert.Same checks that this reference points to the loaded instance
            // of the other record.
            _stream.SetScalarValue(AdbTestStream.ConnectedStreamIdent, _other);
            _stream.ArrayAppend(Guids.TestArray, "i", 7);
            _stream.ArrayAppend(Guids.TestStringArray, "s", "text");
            _stream.ArrayAppend(Guids.TestDoubleArray, "d", 1.5);
            _stream.ArrayAppend(Guids.TestRefArray, "r", _other);
            // The array has no ids, so the id is null and the value is read back by location 0.
            _deleted.ArrayAppend(AdbTestStreamInherit.NoIdArrayIdent, null, 4.5);
            // The tables must exist before SaveNewCase runs.
            AdbDataSet.CreateDataBaseTables(_connectionString);
        }

        /// <summary>
        /// Creates the case row for casePath from the sim case record and the current change
        /// number, then does the first, full save (last argument true). Callers keep the returned
        /// info for later saves and loads.
        /// </summary>
        private AdbDataSet.SimCaseInfo SaveNewCase(SqlConnection connection, string casePath = CasePath)
        {
            AdbBaseRecord simCase = AdbDataSet.FindSimCaseRecord(_top);
            AdbDataSet.SimCaseInfo info = AdbDataSet.CreateSimCaseInfo(connection, casePath, simCase, _top.NextChangeNumber);
            AdbDataSet.SaveAdbDataToDB(connection, info, _top, _top.ClassTypes, _top.RecordsByClass(), _top.RecordMap.DeletedRecords, true);
            return info;
        }

        /// <summary>
        /// Loads into a fresh database rather than _top, so a passing check shows the values came
        /// from the tables.
        /// </summary>
        private AdbTop Load(int caseId)
        {
            AdbTop loaded = NewDatabase();
            AdbDataSet.LoadAdbDataFromDB(_connectionString, caseId, loaded, loaded.ClassTypes);
            return loaded;
        }

        [Fact]
        public void SavedCaseLoadsIntoANewDatabase()
        {
            AdbDataSet.SimCaseInfo info = SaveNewCase(new SqlConnection(_connectionString));
            AdbTop loaded = Load(info.caseId);

            // The top record keeps its guid across save and load.
            Assert.Equal(_top.TopRecord().RecordGuid(), loaded.TopRecord().RecordGuid());
            AdbTestStream stream = (AdbTestStream)loaded.FindRecord(_stream.RecordGuid());
            AdbTestStream other = (AdbTestStream)loaded.FindRecord(_other.RecordGuid());
            Assert.Equal(300.5, stream.Temperature);
            Assert.Equal(2, stream.NPhase);
            Assert.True(stream.FreeWater);
            Assert.Equal("S1", stream.StreamName);
            Assert.Same(other, stream.ConnectedStream);
            Assert.Equal(7, stream.TestArray.ValueAt("i"));
            Assert.Equal("text", stream.TestStringArray.ValueAt("s"));
            Assert.Equal(1.5, stream.TestDoubleArray.ValueAt("d"));
            Assert.Same(other, stream.TestRefArray.ValueAt("r"));
            Assert.Equal(4.5, ((AdbTestStreamInherit)loaded.FindRecord(_deleted.RecordGuid())).NoIdArray.ValueAtLocation(0));
        }

        [Fact]
        public void ChangedCaseIsMergedIntoTheTables()
        {
            SqlConnection connection = new SqlConnection(_connectionString);
            AdbDataSet.SimCaseInfo info = SaveNewCase(connection);
            _stream.SetScalarValue(Guids.StreamName, "changed");
            IAdbRecord added = _top.CreateRecord(Guids.TestStream);
            added.SetScalarValue(Guids.NPhase, 5);
            _deleted.Execute(Guids.DeleteRecord, null);
            // An incremental save (false) after a change, an addition and a deletion; the reload
            // must show all three.
            AdbDataSet.SaveAdbDataToDB(connection, info, _top, _top.ClassTypes, _top.RecordsByClass(), _top.RecordMap.DeletedRecords, false);

            AdbTop loaded = Load(info.caseId);
            Assert.Equal("changed", ((AdbTestStream)loaded.FindRecord(_stream.RecordGuid())).StreamName);
            Assert.Equal(5, ((AdbTestStream)loaded.FindRecord(added.RecordGuid())).NPhase);
            Assert.Null(loaded.FindRecord(_deleted.RecordGuid()));
            // NPhase was untouched since the first save, so its value here shows the incremental
            // save kept the earlier data.
            Assert.Equal(2, ((AdbTestStream)loaded.FindRecord(_stream.RecordGuid())).NPhase);
        }

        [Fact]
        public void SaveWithOnlyADeleteRemovesTheRecord()
        {
            SqlConnection connection = new SqlConnection(_connectionString);
            AdbDataSet.SimCaseInfo info = SaveNewCase(connection);
            _deleted.Execute(Guids.DeleteRecord, null);
            // A save whose only change is a deletion must still remove the record.
            AdbDataSet.SaveAdbDataToDB(connection, info, _top, _top.ClassTypes, _top.RecordsByClass(), _top.RecordMap.DeletedRecords, false);
            Assert.Null(Load(info.caseId).FindRecord(_deleted.RecordGuid()));
        }

        [Fact]
        public void RecordAddedAfterADeleteGetsAnIdOfItsOwn()
        {
            SqlConnection connection = new SqlConnection(_connectionString);
            AdbDataSet.SimCaseInfo info = SaveNewCase(connection);
            _deleted.Execute(Guids.DeleteRecord, null);
            _other.SetScalarValue(Guids.StreamName, "other");
            // Two incremental saves in a row: the first holds a deletion and a change, and the
            // second holds only the record added after it. The asserts check that the added record
            // loads with its own value and that the earlier records keep theirs.
            AdbDataSet.SaveAdbDataToDB(connection, info, _top, _top.ClassTypes, _top.RecordsByClass(), _top.RecordMap.DeletedRecords, false);
            IAdbRecord added = _top.CreateRecord(Guids.TestStream);
            added.SetScalarValue(Guids.NPhase, 6);
            AdbDataSet.SaveAdbDataToDB(connection, info, _top, _top.ClassTypes, _top.RecordsByClass(), _top.RecordMap.DeletedRecords, false);

            AdbTop loaded = Load(info.caseId);
            Assert.Equal(6, ((AdbTestStream)loaded.FindRecord(added.RecordGuid())).NPhase);
            Assert.Equal(2, ((AdbTestStream)loaded.FindRecord(_stream.RecordGuid())).NPhase);
            Assert.Equal("other", ((AdbTestStream)loaded.FindRecord(_other.RecordGuid())).StreamName);
            Assert.Null(loaded.FindRecord(_deleted.RecordGuid()));
        }

        [Fact]
        public void LoadedCaseSavesItsChangesIntoItsOwnRecords()
        {
            SqlConnection connection = new SqlConnection(_connectionString);
            AdbDataSet.SimCaseInfo info = SaveNewCase(connection);
            // The case is loaded into a second database, changed there and saved with the original
            // case info.
            AdbTop loaded = Load(info.caseId);
            loaded.FindRecord(_stream.RecordGuid()).SetScalarValue(Guids.StreamName, "again");
            AdbDataSet.SaveAdbDataToDB(connection, info, loaded, loaded.ClassTypes, loaded.RecordsByClass(), loaded.RecordMap.DeletedRecords, false);

            AdbTop reloaded = Load(info.caseId);
            AdbTestStream stream = (AdbTestStream)reloaded.FindRecord(_stream.RecordGuid());
            Assert.Equal("again", stream.StreamName);
            Assert.Equal(2, stream.NPhase);
            // Values untouched in the loaded database, and the top record guid, survive a save
            // made from it.
            Assert.Equal(_top.TopRecord().RecordGuid(), reloaded.TopRecord().RecordGuid());
        }

        [Fact]
        public void CaseSavedAfterADeleteGetsAnIdOfItsOwn()
        {
            SqlConnection connection = new SqlConnection(_connectionString);
            SaveNewCase(connection, "A");
            SaveNewCase(connection, "B");
            _stream.SetScalarValue(Guids.StreamName, "C");
            AdbDataSet.SimCaseInfo caseC = SaveNewCase(connection, "C");
            // Deletes A, the first of three cases, before saving D. D must load its own name, and
            // once D is deleted too, C must still load its own.
            AdbDataSet.DeleteCaseFromDB(connection, "A");
            _stream.SetScalarValue(Guids.StreamName, "D");
            AdbDataSet.SimCaseInfo caseD = SaveNewCase(connection, "D");

            Assert.Equal("D", ((AdbTestStream)Load(caseD.caseId).FindRecord(_stream.RecordGuid())).StreamName);
            AdbDataSet.DeleteCaseFromDB(connection, "D");
            Assert.Equal("C", ((AdbTestStream)Load(caseC.caseId).FindRecord(_stream.RecordGuid())).StreamName);
        }

        [Fact]
        public void CasesAreListedVersionedDeletedAndTheTablesDropped()
        {
            SqlConnection connection = new SqlConnection(_connectionString);
            AdbDataSet.SimCaseInfo info = SaveNewCase(connection);
            Assert.Equal(new[] { CasePath }, AdbDataSet.ListSimCases(_connectionString));
            AdbDataSet.SimCaseInfo loadedInfo = AdbDataSet.LoadSimCaseInfo(connection, CasePath);
            Assert.Equal(info.caseId, loadedInfo.caseId);
            Assert.Equal(info.caseGuid, loadedInfo.caseGuid);
            Assert.Equal(info.caseDBGuid, loadedInfo.caseDBGuid);
            // The stored case DB guid equals the DBGuid of the single AdbCase record, compared as
            // a string.
            Assert.Equal(_top.RecordsByClass().Values.SelectMany(r => r).OfType<AdbCase>().Single().DBGuid, loadedInfo.caseDBGuid.ToString());
            Assert.Equal(_top.NextChangeNumber, loadedInfo.nextChangeNumber);
            Assert.Equal(info.caseId, AdbDataSet.GetSimCaseId(CasePath, connection));

            AdbDataSet.SaveVersion("2.1.3.4", connection);
            Assert.Equal("2.1.3.4", AdbDataSet.LoadVersion(connection));
            Assert.Equal(21300004, AdbDataSet.ParseVersion(AdbDataSet.LoadVersion(connection)));

            AdbDataSet.DeleteCaseFromDB(connection, CasePath);
            Assert.Empty(AdbDataSet.ListSimCases(_connectionString));
            // After the case is deleted, loading its id finds none of its records.
            Assert.Null(Load(info.caseId).FindRecord(_stream.RecordGuid()));

            AdbDataSet.DeleteDataBaseTables(_connectionString);
            Assert.Throws<SqlException>(() => AdbDataSet.ListSimCases(_connectionString));
            // With the tables dropped, both listing and saving throw SqlException. The name is
            // changed first so that a change is pending when the save runs.
            _stream.SetScalarValue(Guids.StreamName, "lost");
            Assert.Throws<SqlException>(() => AdbDataSet.SaveAdbDataToDB(connection, info, _top, _top.ClassTypes, _top.RecordsByClass(), _top.RecordMap.DeletedRecords, false));
        }
    }
}

/*
 * Exercises databases made through AdbManager. Records are created from a top object, then read
 * and written as scalars, references, paths and keyed arrays, and driven by methods called through
 * identifier strings. Each test starts from its own new database, so no record or value carries
 * over between tests. Cases that depend on an option run inside WithOptions, which scopes a
 * setting to a single callback. The debug-log test reads the log file back after each scoped call
 * to check what logging wrote.
 */
using System;
using System.IO;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.DataModel;
using BelneLia.Adb.Interfaces;
using Xunit;
using static AdbCsLayer.Tests.TestSupport;

namespace AdbCsLayer.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Both factory methods are checked twice. Normally the top record must be the data-model
        /// top record class. Under the NoAds option both must return null rather than a database,
        /// so callers have to handle a null result.
        /// </summary>
        [Fact]
        public void CreateAndOpenGiveTheDataModelTopRecordUnlessNoAdsIsSet()
        {
            Assert.IsType<AdbDataModelTopRecord>(new AdbManager().CreateDatabase(TempFile()).TopRecord());
            Assert.IsType<AdbDataModelTopRecord>(new AdbManager().OpenDatabase(TempFile(), true).TopRecord());
            WithOptions("NoAds", () =>
            {
                Assert.Null(new AdbManager().CreateDatabase(TempFile()));
                Assert.Null(new AdbManager().OpenDatabase(TempFile(), true));
            });
        }

        [Fact]
        public void ScalarValuesRoundTripAndSentinelsAreStoredAsMissing()
        {
            IAdbTop top = NewDatabase();
            IAdbRecord stream = top.CreateRecord(Guids.TestStream);
            // FindRecord on the concrete top must return the very instance the create call handed
            // out, not a copy.
            Assert.Same(stream, ((AdbTop)top).FindRecord(stream.RecordGuid()));

            stream.SetScalarValue(Guids.Temperature, 350.5);
            stream.SetScalarValue(Guids.NPhase, 2);
            stream.SetScalarValue(Guids.FreeWater, true);
            stream.SetScalarValue(Guids.StreamName, "FEED");
            string units;
            // The out parameter carries units. A temperature reports the integer value of
            // PhysicalType.Temperature as text, while the phase count reports null.
            Assert.Equal(350.5, stream.ScalarValue(Guids.Temperature, out units));
            Assert.Equal(((int)PhysicalType.Temperature).ToString(), units);
            Assert.Equal(2, stream.ScalarValue(Guids.NPhase, out units));
            Assert.Null(units);
            Assert.Equal(true, stream.ScalarValue(Guids.FreeWater, out units));
            Assert.Equal("FEED", stream.ScalarValue(Guids.StreamName, out units));

            // These values are not stored as given. The integer field reads back 99999999, and the
            // double and string fields read back null, as the assertions below require.
            stream.SetScalarValue(Guids.NPhase, -32767);
            stream.SetScalarValue(Guids.Temperature, 1.0E38);
            stream.SetScalarValue(Guids.StreamName, "-32767");
            Assert.Equal(99999999, stream.ScalarValue(Guids.NPhase, out units));
            Assert.Null(stream.ScalarValue(Guids.Temperature, out units));
            Assert.Null(stream.ScalarValue(Guids.StreamName, out units));
        }

        [Fact]
        public void ReferencesGetterFieldsAndPaths()
        {
            IAdbTop top = NewDatabase();
            IAdbRecord stream = top.CreateRecord(Guids.TestStream);
            IAdbRecord other = top.CreateRecord(Guids.TestStream);
            // Methods are called by identifier string, with their arguments in an object array.
            // The assertion after this call requires that it leave other as the connected stream.
            stream.Execute("8B4989CE-1437-4E0D-8C62-7C6B58E17382", new object[] { other });
            Assert.Same(other, stream.ScalarReference(AdbTestStream.ConnectedStreamIdent));

            // Reading this field does not return the stored number unchanged: 5.0 written is
            // expected back as 7.0.
            stream.SetScalarValue(Guids.Getter, 5.0);
            string units;
            Assert.Equal(7.0, stream.ScalarValue(Guids.Getter, out units));

            // A path is an object array of steps, where each step is a field name or a field
            // identifier. A reference step such as ConnectedStream carries the walk on into the
            // referenced record. An unknown name yields null.
            other.SetValue(new object[] { "StreamName" }, "PRODUCT");
            Assert.Equal("PRODUCT", stream.Value(new object[] { "ConnectedStream", Guids.StreamName }));
            Assert.Same(other, stream.Reference(new object[] { "ConnectedStream" }));
            Assert.Null(stream.Value(new object[] { "NoSuchField" }));
        }

        [Fact]
        public void ArraysAppendSetFindAndRemove()
        {
            IAdbTop top = NewDatabase();
            AdbTestStream stream = NewStream(top);
            // Trace of the array as ID:value. The appends give a:1, b:2, and setting b gives b:20.
            // Setting the missing c appends c:30. Location 0 becomes 10 and is renamed A.
            // Inserting before location 1 gives A:10, ab:15, b:20, c:30, hence length 4 and c at
            // location 3. Looking up a returns -1 because that ID was renamed.
            stream.ArrayAppend(Guids.TestArray, "a", 1);
            stream.ArrayAppend(Guids.TestArray, "b", 2);
            stream.ArraySetValueAt(Guids.TestArray, "b", 20);
            stream.ArraySetValueAt(Guids.TestArray, "c", 30);
            stream.ArraySetValueAtLocation(Guids.TestArray, 0, 10);
            stream.ArraySetID(Guids.TestArray, 0, "A");
            stream.ExecutePath(new object[] { Guids.TestArray, Guids.ArrayInsertBefore }, new object[] { 1, "ab", 15 });
            Assert.Equal(4, stream.ExecutePath(new object[] { Guids.TestArray, Guids.ArrayLength }, null));
            Assert.Equal(15, stream.ExecutePath(new object[] { Guids.TestArray, Guids.ArrayValueAtLocation }, new object[] { 1 }));
            Assert.Equal(10, stream.ExecutePath(new object[] { Guids.TestArray, Guids.ArrayValueAt }, new object[] { "A" }));
            Assert.Equal(3, stream.ArrayFindID(Guids.TestArray, "c"));
            Assert.Equal(-1, stream.ArrayFindID(Guids.TestArray, "a"));
            stream.SetValue(new object[] { Guids.TestArray, "c" }, 31);
            Assert.Equal(31, stream.Value(new object[] { Guids.TestArray, "c" }));

            // Removing ab by ID and then location 0 leaves b:20, c:31, so b moves to location 0
            // and c to location 1.
            stream.ArrayRemoveAt(Guids.TestArray, "ab");
            stream.ArrayRemoveAtLocation(Guids.TestArray, 0);
            Assert.Equal(20, stream.ExecutePath(new object[] { Guids.TestArray, Guids.ArrayValueAtLocation }, new object[] { 0 }));
            Assert.Equal(1, stream.ArrayFindID(Guids.TestArray, "c"));
            // Clearing with false only empties the array; the reference-array clear in the next
            // test passes true instead.
            stream.ArrayClear(Guids.TestArray, false);
            Assert.Equal(0, stream.ExecutePath(new object[] { Guids.TestArray, Guids.ArrayLength }, null));
        }

        [Fact]
        public void ArraysOfEveryValueKind()
        {
            IAdbTop top = NewDatabase();
            AdbTestStreamInherit stream = (AdbTestStreamInherit)NewStream(top, Guids.TestStreamInherit);
            AdbTestStream other = NewStream(top);
            // Each array kind is keyed by a string ID except NoIdArray. Its entries are appended
            // with null IDs and can only be reached by location.
            stream.ArrayAppend(Guids.TestStringArray, "k", "text");
            stream.ArrayAppend(Guids.TestDoubleArray, "t", 1.5);
            stream.ArrayAppend(Guids.TestRefArray, "r", other);
            stream.ArrayAppend(AdbTestStreamInherit.NoIdArrayIdent, null, 2.5);
            stream.ArrayAppend(AdbTestStreamInherit.NoIdArrayIdent, null, 3.5);

            Assert.Equal("text", stream.ExecutePath(new object[] { Guids.TestStringArray, Guids.ArrayValueAt }, new object[] { "k" }));
            Assert.Equal(1.5, stream.ExecutePath(new object[] { Guids.TestDoubleArray, Guids.ArrayValueAt }, new object[] { "t" }));
            Assert.Same(other, stream.Reference(new object[] { Guids.TestRefArray, "r" }));
            Assert.Equal(3.5, stream.ExecutePath(new object[] { AdbTestStreamInherit.NoIdArrayIdent, Guids.ArrayValueAtLocation }, new object[] { 1 }));

            // Clearing the reference array with true is expected to delete the referenced record
            // too, which the Dead flag on other confirms.
            stream.ArrayClear(Guids.TestRefArray, true);
            Assert.True(other.Dead);
        }

        [Fact]
        public void MethodsOfTheStreamAndOfAdbBase()
        {
            IAdbTop top = NewDatabase();
            IAdbRecord stream = top.CreateRecord(Guids.TestStream);
            IAdbRecord inherit = top.CreateRecord(Guids.TestStreamInherit);
            stream.SetScalarValue(Guids.StreamName, "S1");
            // Each identifier string here names a method of the stream or of AdbBase. Each
            // assertion fixes the result its identifier must return for these inputs.
            stream.Execute("192915A8-A480-4225-8437-AE072D69F302", new object[] { 3.5 });
            Assert.Equal(3.5, stream.Execute("3282CAE7-4E34-4482-82A5-51C31E5AFA6B", null));
            Assert.Equal("S1", stream.Execute("24CF9E5F-5A19-4E30-89F6-18FF6156FAB5", null));

            // The check runs one way only. The inheriting class counts as a TestStream, but a
            // plain TestStream does not count as the inheriting class.
            const string canCastTo = "5FF7AEE2-5679-46EB-A8E6-E205B961539E";
            Assert.Equal(true, inherit.Execute(canCastTo, new object[] { Guids.TestStream }));
            Assert.Equal(false, stream.Execute(canCastTo, new object[] { Guids.TestStreamInherit }));
            Assert.Equal("TestStream", stream.Execute("3458A085-2781-4D09-AF89-24C171C35D42", null));
            Assert.Equal(11, stream.Execute("21DE9BF1-C9A5-41E5-B3BE-2C8B63397A3C", null));

            // The lookup by field name returns an integer index that the later calls take. Looking
            // up by name or by field identifier must give the same index.
            int ioTemp = (int)stream.Execute("7A428B8A-C4AB-4A82-85CB-536C55E7BD0C", new object[] { "TestIOTemp" });
            Assert.Equal(ioTemp, stream.Execute("7A428B8A-C4AB-4A82-85CB-536C55E7BD0C", new object[] { Guids.TestIOTemp }));
            Assert.Equal("Acr", stream.Execute("A0DF097F-C7C9-4CA4-8052-426CDFC4450E", new object[] { ioTemp }));
            Assert.Equal("TestIOTemp", stream.Execute("E8F4019E-B756-4257-A889-CEB57B477AAB", new object[] { ioTemp }));
            Assert.Equal(Guids.TestIOTemp.ToLower(), stream.Execute("E931D7E9-BE61-434C-9776-1AFE6E76530C", new object[] { ioTemp }));
            Assert.Equal(typeof(AdbIOReal), stream.Execute("498F744D-B9B0-40AC-9A1D-4607D116B614", new object[] { ioTemp }));

            int name = (int)stream.Execute("7A428B8A-C4AB-4A82-85CB-536C55E7BD0C", new object[] { "StreamName" });
            Assert.Equal("c", stream.Execute("A0DF097F-C7C9-4CA4-8052-426CDFC4450E", new object[] { name }));
            Assert.Equal("S1", stream.Execute("8D807CF8-38E2-44F7-958B-4A56CFABCD31", new object[] { name }));
            // This lookup takes the field name in lower case and still finds the value S1 written
            // above.
            Assert.Equal("S1", stream.Execute("7625742A-12C9-4038-839C-EBADFF7BB126", new object[] { "streamname" }));
            int array = (int)stream.Execute("7A428B8A-C4AB-4A82-85CB-536C55E7BD0C", new object[] { "TestRefArray" });
            Assert.Equal("acf", stream.Execute("A0DF097F-C7C9-4CA4-8052-426CDFC4450E", new object[] { array }));
            Assert.Equal((int)PhysicalType.Temperature, stream.Execute("E418B3BF-CE7E-4158-93C8-4D4E7DB6FC56", new object[] { Guids.Temperature }));
            Assert.Null(stream.Execute("A289FA90-F614-480E-899A-7225ADFC53C1", null));
            // These two calls have no assertion; the test only needs them to finish without an
            // exception.
            stream.Execute("BD37CE8C-9366-4395-8DCC-7E640809A931", null);
            stream.Execute("C4443BDC-1196-427D-82B0-BD4B9F85249C", null);
            // An AdbBase made directly, outside any database, has no Top.
            Assert.Null(new AdbBase().Top);
        }

        [Fact]
        public void DeletedRecordIsDeadAndNotFound()
        {
            AdbTop top = NewDatabase();
            IAdbRecord stream = top.CreateRecord(Guids.TestStream);
            // Deleting must both mark the record dead and drop it from the top's lookup, so
            // FindRecord by its identifier gives null.
            stream.Execute(Guids.DeleteRecord, null);
            Assert.True(((AdbBaseRecord)stream).Dead);
            Assert.Null(top.FindRecord(stream.RecordGuid()));
        }

        [Fact]
        public void TraceArrayGrowthWritesToTheDebugLogOnlyWhenLoggingIsOn()
        {
            string log = TempFile(".log");
            AdbTestStream stream = NewStream(NewDatabase());
            // Only this first append runs inside the debug option, so the log holds a single line
            // naming the new length 1.
            WithOptions("debug:file=" + log, () => stream.ArrayAppend(Guids.TestArray, "a", 1));
            string[] lines = File.ReadAllLines(log);
            Assert.Single(lines);
            Assert.Contains("Appending with id Length 1", lines[0]);

            // The append without the option and the string-array append inside it must both leave
            // the log at exactly one line.
            WithOptions("", () => stream.ArrayAppend(Guids.TestArray, "b", 2));
            WithOptions("debug:file=" + log, () => stream.ArrayAppend(Guids.TestStringArray, "b", "x"));
            Assert.Single(File.ReadAllLines(log));
        }
    }
}

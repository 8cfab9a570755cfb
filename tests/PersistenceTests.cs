/*
 * Checks that a database saved to a file and opened again through a new top gives back its records
 * and values. SaveAndReopen saves and then opens the same path without the create flag, so the
 * reopened database comes only from the written file. Records are matched across the two tops by
 * their identifiers. Output marks, deleted records, fields no class declares and the trace log are
 * all checked through the same save and reopen steps.
 */
using System;
using System.IO;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.Interfaces;
using Xunit;
using static AdbCsLayer.Tests.TestSupport;

namespace AdbCsLayer.Tests
{
    public class PersistenceTests
    {
        /// <summary>
        /// The original top stays open; the result is a separate top read from the file.
        /// </summary>
        private static IAdbTop SaveAndReopen(IAdbTop top, string path)
        {
            top.Save();
            return new AdbManager().OpenDatabase(path, false);
        }

        [Fact]
        public void EveryKindOfValueComesBack()
        {
            string path = TempFile();
            IAdbTop top = new AdbManager().CreateDatabase(path);
            AdbTestStreamInherit stream = (AdbTestStreamInherit)NewStream(top, Guids.TestStreamInherit);
            AdbTestStream other = NewStream(top);
            // The values include XML-special characters and a tab, so saving must escape them and
            // reopening must restore them.
            stream.SetScalarValue(Guids.Temperature, 300.25);
            stream.SetScalarValue(Guids.NPhase, 3);
            stream.SetScalarValue(Guids.FreeWater, true);
            stream.SetScalarValue(Guids.StreamName, "a<b & c\td");
            stream.SetScalarValue(AdbTestStream.ConnectedStreamIdent, other);
            // The IO real field holds a calculated part and an input part, set and read separately
            // through two-step paths.
            stream.SetValue(new object[] { Guids.TestIOTemp, AdbIOReal.CalculatedPart }, 10.5);
            stream.SetValue(new object[] { Guids.TestIOTemp, AdbIOReal.InputPart }, 11.5);
            stream.ArrayAppend(Guids.TestArray, "i", 7);
            stream.ArrayAppend(Guids.TestStringArray, "s", "x&y");
            stream.ArrayAppend(Guids.TestDoubleArray, "d", 0.1);
            stream.ArrayAppend(Guids.TestRefArray, "r", other);
            stream.ArrayAppend(AdbTestStreamInherit.NoIdArrayIdent, null, 4.5);
            other.SetScalarValue(Guids.FreeWater, false);

            IAdbTop reopened = SaveAndReopen(top, path);
            // The reopened top keeps the top record's identifier.
            Assert.Equal(top.TopRecord().RecordGuid(), reopened.TopRecord().RecordGuid());
            IAdbRecord back = ((AdbTop)reopened).FindRecord(stream.RecordGuid());
            IAdbRecord otherBack = ((AdbTop)reopened).FindRecord(other.RecordGuid());
            string units;
            Assert.Equal(300.25, back.ScalarValue(Guids.Temperature, out units));
            // A value never written must come back missing, not as zero.
            Assert.Null(otherBack.ScalarValue(Guids.Temperature, out units));
            Assert.Equal(3, back.ScalarValue(Guids.NPhase, out units));
            Assert.Equal(true, back.ScalarValue(Guids.FreeWater, out units));
            Assert.Equal(false, otherBack.ScalarValue(Guids.FreeWater, out units));
            Assert.Equal("a<b & c\td", back.ScalarValue(Guids.StreamName, out units));
            // References resolve to the record in the reopened top, not to the object from the
            // first top.
            Assert.Same(otherBack, back.ScalarReference(AdbTestStream.ConnectedStreamIdent));
            Assert.Equal(10.5, back.Value(new object[] { Guids.TestIOTemp, AdbIOReal.CalculatedPart }));
            Assert.Equal(11.5, back.Value(new object[] { Guids.TestIOTemp, AdbIOReal.InputPart }));
            Assert.Equal(7, back.ExecutePath(new object[] { Guids.TestArray, Guids.ArrayValueAt }, new object[] { "i" }));
            Assert.Equal("x&y", back.ExecutePath(new object[] { Guids.TestStringArray, Guids.ArrayValueAt }, new object[] { "s" }));
            Assert.Equal(0.1, back.ExecutePath(new object[] { Guids.TestDoubleArray, Guids.ArrayValueAt }, new object[] { "d" }));
            Assert.Same(otherBack, back.Reference(new object[] { Guids.TestRefArray, "r" }));
            Assert.Equal(4.5, back.ExecutePath(new object[] { AdbTestStreamInherit.NoIdArrayIdent, Guids.ArrayValueAtLocation }, new object[] { 0 }));
        }

        [Fact]
        public void OutputMarksSurviveAndDeletedRecordsDoNotComeBack()
        {
            string path = TempFile();
            AdbTop top = (AdbTop)new AdbManager().CreateDatabase(path);
            AdbTestStream input = NewStream(top);
            AdbTestStream deleted = NewStream(top);
            // IsReadingOutput marks what happens while it is set. The stream created and the
            // NPhase value written then both carry 2, while the StreamName write after the reset
            // carries 0.
            top.IsReadingOutput = 2;
            AdbTestStream output = NewStream(top);
            input.SetScalarValue(Guids.NPhase, 4);
            top.IsReadingOutput = 0;
            input.SetScalarValue(Guids.StreamName, "in");
            // The record is deleted before the save, so it is not written and the reopened top
            // cannot find it.
            deleted.Execute(Guids.DeleteRecord, null);

            AdbTop reopened = (AdbTop)SaveAndReopen(top, path);
            AdbBaseRecord inputBack = (AdbBaseRecord)reopened.FindRecord(input.RecordGuid());
            AdbBaseRecord outputBack = (AdbBaseRecord)reopened.FindRecord(output.RecordGuid());
            Assert.Equal(2, inputBack.IsOutput(new Guid(Guids.NPhase)));
            Assert.Equal(0, inputBack.IsOutput(new Guid(Guids.StreamName)));
            Assert.Equal(0, inputBack.CreatedForOutput);
            Assert.Equal(2, outputBack.CreatedForOutput);
            Assert.Null(reopened.FindRecord(deleted.RecordGuid()));
        }

        [Fact]
        public void FieldsTheClassDoesNotHaveAreKeptAndWrittenBack()
        {
            string path = TempFile();
            IAdbTop top = new AdbManager().CreateDatabase(path);
            AdbTestStream stream = NewStream(top);
            stream.SetScalarValue(Guids.StreamName, "a<b & c");
            stream.ArrayAppend(Guids.TestStringArray, "k&l", "x<y");
            top.Save();
            // The saved file is edited so that two field identifiers become fresh ones that no
            // class declares. The replace only matches because the identifiers are searched for in
            // lower case.
            string foreignValue = Guid.NewGuid().ToString(), foreignArray = Guid.NewGuid().ToString();
            File.WriteAllText(path, File.ReadAllText(path).Replace(Guids.StreamName.ToLower(), foreignValue).Replace(Guids.TestStringArray.ToLower(), foreignArray));

            AdbTop reopened = (AdbTop)new AdbManager().OpenDatabase(path, false);
            // On load such fields are collected in UnknownFieldGuids, and the record's StreamName
            // reads back missing.
            Assert.Contains(new Guid(foreignValue), reopened.UnknownFieldGuids);
            Assert.Contains(new Guid(foreignArray), reopened.UnknownFieldGuids);
            string units;
            Assert.Null(reopened.FindRecord(stream.RecordGuid()).ScalarValue(Guids.StreamName, out units));

            // Saving the reopened top writes the unknown fields back unchanged. Swapping the
            // identifiers back then restores the original values, escaped characters included.
            SaveAndReopen(reopened, path);
            File.WriteAllText(path, File.ReadAllText(path).Replace(foreignValue, Guids.StreamName.ToLower()).Replace(foreignArray, Guids.TestStringArray.ToLower()));
            IAdbRecord restored = ((AdbTop)new AdbManager().OpenDatabase(path, false)).FindRecord(stream.RecordGuid());
            Assert.Equal("a<b & c", restored.ScalarValue(Guids.StreamName, out units));
            Assert.Equal("x<y", restored.ExecutePath(new object[] { Guids.TestStringArray, Guids.ArrayValueAt }, new object[] { "k&l" }));
        }

        [Fact]
        public void TracePersistVarLogsWritesAndReads()
        {
            string path = TempFile(), log = TempFile(".log");
            IAdbTop top = new AdbManager().CreateDatabase(path);
            NewStream(top).SetScalarValue(Guids.NPhase, 8);
            // Save and reopen both run with logging on, so the log must hold both a write entry
            // and a read entry for the variable.
            WithOptions("debug:file=" + log, () => SaveAndReopen(top, path));
            string text = File.ReadAllText(log);
            Assert.Contains("Write Variable:  Value = 8 Output 0", text);
            Assert.Contains("Read Variable:  Value =  Output 0", text);
        }

        [Fact]
        public void MissingFileIsCreatedByOpenDatabaseOnlyWhenAskedTo()
        {
            string path = TempFile();
            // Opening a path with no file throws unless the create flag is set. With the flag, a
            // new database with a top record is made.
            Assert.Throws<FileNotFoundException>(() => new AdbManager().OpenDatabase(path, false));
            IAdbTop top = new AdbManager().OpenDatabase(path, true);
            Assert.NotNull(top.TopRecord());
        }
    }
}

/*
 * Tests AdbSynchronizer by opening one database file twice, as _a and _b, and giving each handle a
 * synchronizer pointed at that file. A change made on one side reaches the other only through
 * SyncOut on the writer followed by SyncIn on the reader. The tests check both directions, a
 * repeated SyncIn with nothing new, ShutDown, orphan removal, NumComponents and the sync debug
 * log.
 */
using System;
using System.IO;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.Interfaces;
using Xunit;
using static AdbCsLayer.Tests.TestSupport;

namespace AdbCsLayer.Tests
{
    public class SynchronizerTests
    {
        private const string SynchronizerClass = "BBBB9796-3B88-465E-B815-33371D7E9320";
        private const string ComponentsField = "6139AB55-36B8-4F11-B965-BE9AF1398548";

        private readonly AdbTop _a, _b;
        private readonly AdbSynchronizer _syncA, _syncB;
        private readonly AdbTestStream _shared, _deleted;

        public SynchronizerTests()
        {
            // The two streams are created and saved through a first handle, so both later handles
            // open a file that already holds them. _shared and _deleted are then looked up in _a
            // by record GUID, so the tests change A's copies.
            string path = TempFile();
            IAdbTop top = new AdbManager().CreateDatabase(path);
            AdbTestStream shared = NewStream(top);
            AdbTestStream deleted = NewStream(top);
            top.Save();
            _a = (AdbTop)new AdbManager().OpenDatabase(path, false);
            _b = (AdbTop)new AdbManager().OpenDatabase(path, false);
            _syncA = (AdbSynchronizer)_a.CreateRecord(SynchronizerClass);
            _syncB = (AdbSynchronizer)_b.CreateRecord(SynchronizerClass);
            _syncA.PathToFile = path;
            _syncB.PathToFile = path;
            _shared = (AdbTestStream)_a.FindRecord(shared.RecordGuid());
            _deleted = (AdbTestStream)_a.FindRecord(deleted.RecordGuid());
        }

        [Fact]
        public void ChangesOfOneSideShowInTheOtherBothWays()
        {
            // A creation, a scalar, a reference to the new record, an array element keyed "x" and
            // a deletion are all made on A before a single SyncOut.
            IAdbRecord created = _a.CreateRecord(Guids.TestStream);
            _shared.SetScalarValue(Guids.StreamName, "from A");
            _shared.SetScalarValue(AdbTestStream.ConnectedStreamIdent, created);
            _shared.ArrayAppend(Guids.TestArray, "x", 5);
            _deleted.Execute(Guids.DeleteRecord, null);
            _syncA.SyncOut();
            _syncB.SyncIn();

            IAdbRecord sharedInB = _b.FindRecord(_shared.RecordGuid());
            string units;
            Assert.Equal("from A", sharedInB.ScalarValue(Guids.StreamName, out units));
            // The reference resolves to B's own copy of the created record, which has the same
            // record GUID.
            Assert.Same(_b.FindRecord(created.RecordGuid()), sharedInB.ScalarReference(AdbTestStream.ConnectedStreamIdent));
            Assert.Equal(5, sharedInB.ExecutePath(new object[] { Guids.TestArray, Guids.ArrayValueAt }, new object[] { "x" }));
            Assert.Null(_b.FindRecord(_deleted.RecordGuid()));

            // In the reverse direction, B's NPhase change reaches A, and A's earlier StreamName is
            // kept.
            sharedInB.SetScalarValue(Guids.NPhase, 9);
            _syncB.SyncOut();
            _syncA.SyncIn();
            Assert.Equal(9, _shared.NPhase);
            Assert.Equal("from A", _shared.StreamName);

            // A second SyncIn with nothing new written leaves NextChangeNumber and the values
            // unchanged.
            long next = _a.NextChangeNumber;
            _syncA.SyncIn();
            Assert.Equal(next, _a.NextChangeNumber);
            Assert.Equal(9, _shared.NPhase);
        }

        [Fact]
        public void ShutDownLeavesNothingToReadAndRemoveOrphanRecordsCounts()
        {
            // After A's ShutDown, B's SyncIn receives nothing, so the "lost" name never reaches B
            // and B's StreamName stays null.
            _shared.SetScalarValue(Guids.StreamName, "lost");
            _syncA.SyncOut();
            _syncA.ShutDown();
            _syncB.SyncIn();
            string units;
            Assert.Null(_b.FindRecord(_shared.RecordGuid()).ScalarValue(Guids.StreamName, out units));
            Assert.Equal(2, _syncA.RemoveOrphanRecords());
        }

        [Fact]
        public void NumComponentsGivesTheLengthOfTheComponentsArray()
        {
            // NumComponents gives 0 while the top record has no components record. After one is
            // attached and one entry is appended through ExecutePath, it gives 1.
            Assert.Equal(0, AdbSynchronizer.NumComponents(_a));
            IAdbRecord components = _a.CreateRecord("E44746EA-FB18-47FA-8D47-975D3ABFBE06");
            _a.TopRecord().SetScalarValue(ComponentsField, components);
            components.ExecutePath(new object[] { "C833291D-678B-43FB-BEE6-DDA52261EFCC", Guids.ArrayAppend }, new object[] { "WATER", "H2O" });
            Assert.Equal(1, AdbSynchronizer.NumComponents(_a));
        }

        [Fact]
        public void SyncOptionWritesTheStepsToTheDebugLog()
        {
            string log = TempFile(".log");
            _shared.SetScalarValue(Guids.NPhase, 1);
            // The sync debug option writes the synchronizer's steps to the given log, and one
            // SyncOut writes section number 0.
            WithOptions("debug:sync,file=" + log, () => _syncA.SyncOut());
            Assert.Contains("Wrote section number 0", File.ReadAllText(log));
        }
    }
}

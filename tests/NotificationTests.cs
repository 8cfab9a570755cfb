/*
 * Checks the change notifications sent to a target registered on the top. xUnit makes a new class
 * instance for each test, so each test gets its own database, watched stream and bucket. The
 * callback gathers delivered holders in _received, and Changes flattens them into change objects
 * in delivery order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.Interfaces;
using Xunit;
using static AdbCsLayer.Tests.TestSupport;

namespace AdbCsLayer.Tests
{
    public class NotificationTests
    {
        private readonly List<IAdbNotificationHolder> _received = new List<IAdbNotificationHolder>();
        private readonly IAdbTop _top = NewDatabase();
        private readonly AdbTestStream _stream;
        private readonly AdbNotifyBucket _bucket;

        public NotificationTests()
        {
            _stream = NewStream(_top);
            // The bucket hands each holder to the callback. AddNotify watches only this stream,
            // with the tag that comes back on each notification.
            _bucket = _top.AddNotifyTarget(holder => _received.Add(holder));
            _bucket.AddNotify(_stream, "tag");
        }

        private IAdbChange[] Changes
        {
            get { return _received.SelectMany(h => h.GetNotifications()).Select(n => n.Change).ToArray(); }
        }

        [Fact]
        public void EachChangeOfAWatchedRecordIsSent()
        {
            _stream.SetScalarValue(Guids.StreamName, "old");
            _stream.SetScalarValue(Guids.StreamName, "a<b&c");
            _stream.ArrayAppend(Guids.TestArray, "a", 1);
            _stream.ExecutePath(new object[] { Guids.TestArray, Guids.ArrayInsertBefore }, new object[] { 0, "b", 2 });
            _stream.ArraySetValueAtLocation(Guids.TestArray, 1, 3);
            _stream.ArraySetID(Guids.TestArray, 1, "c");
            _stream.ArrayRemoveAtLocation(Guids.TestArray, 0);
            _stream.Execute(Guids.DeleteRecord, null);

            // With notifies not held, every change arrives in a holder of its own.
            Assert.All(_received, h => Assert.Equal(1, h.NotificationCount));
            IAdbNotification first = _received[0].GetNotifications()[0];
            Assert.Same(_top, first.Top);
            Assert.Same(_stream, first.Record);
            Assert.Equal("tag", first.notifyTag);
            Assert.Equal(new[] { AdbChangeType.ValueChanged, AdbChangeType.ValueChanged, AdbChangeType.ArrayAppendValued, AdbChangeType.ArrayInsertBeforeValued,
                AdbChangeType.ArraySetValueAt, AdbChangeType.ArraySetIdAt, AdbChangeType.ArrayRemove, AdbChangeType.RecordDeleted },
                Changes.Select(c => c.changeType));
            // Descriptions are XML, with special characters escaped and the previous value
            // included.
            Assert.Contains("<NewValue datatype=\"string\">a&lt;b&amp;c</NewValue><OldValue datatype=\"string\">old</OldValue>", Changes[1].Description);
            Assert.Equal("TestArray", Changes[2].VariableName);
            // Trace: inserting before 0 gives b:2, a:1. Location 1 then becomes 3 and is renamed
            // c, so the ID change reports location 1. Removing location 0 then reports the ID b.
            Assert.Equal(1, Changes[5].currentLocation);
            Assert.Contains("<Id datatype=\"string\">b</Id>", Changes[6].Description);
        }

        [Fact]
        public void HeldChangesAreSentTogetherOnReleaseWithTheLastValue()
        {
            // While notifies are held nothing is delivered. On release one holder arrives, and the
            // two NPhase writes merge into one change carrying the last value 2.
            _top.NotifiesHeld = true;
            _stream.SetScalarValue(Guids.NPhase, 1);
            _stream.SetScalarValue(Guids.NPhase, 2);
            _stream.ArrayAppend(Guids.TestArray, "a", 1);
            Assert.Empty(_received);

            _top.NotifiesHeld = false;
            Assert.Single(_received);
            Assert.Equal(new[] { AdbChangeType.ValueChanged, AdbChangeType.ArrayAppendValued }, Changes.Select(c => c.changeType));
            Assert.Contains("<NewValue datatype=\"int\">2</NewValue>", Changes[0].Description);
        }

        [Fact]
        public void PullDataAsksForARefresh()
        {
            const string pullData = "5494D083-A7A0-4CA4-9F49-8874D95ABA1F";
            _stream.Execute(pullData, null);
            // The call with true between the two pulls is what turns the second refresh into
            // RecordRefreshNoDirty.
            _stream.Execute("0617F15E-5D0B-4D9B-B43B-E14FF917AF5E", new object[] { true });
            _stream.Execute(pullData, null);
            Assert.Equal(new[] { AdbChangeType.RecordRefresh, AdbChangeType.RecordRefreshNoDirty }, Changes.Select(c => c.changeType));
        }

        [Fact]
        public void UnwatchedRecordsAndRemovedBucketsSendNothing()
        {
            // The new stream was never added to the bucket, and after Dispose the watched stream's
            // change must not arrive either.
            NewStream(_top).SetScalarValue(Guids.NPhase, 1);
            _bucket.Dispose();
            _stream.SetScalarValue(Guids.NPhase, 1);
            Assert.Empty(_received);
        }
    }
}

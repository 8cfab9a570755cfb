using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BelneLia.Adb.Interfaces;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// Changes queued for one record while notifications are held. Pending keeps send order. The
    /// two dictionaries point at the latest queued change per variable, and per variable and index,
    /// so an older one can be removed from Pending.
    /// </summary>
    public class AdbRecordNotifyList
    {
        public AdbRecordNotifyList()
        {
            Pending = new List<AdbChange>();
            ValueChanges = new Dictionary<Guid, AdbChange>();
            ArrayValueChanges = new Dictionary<KeyValuePair<Guid, int>, AdbChange>();
        }

        public List<AdbChange> Pending { get; private set; }
        public Dictionary<Guid, AdbChange> ValueChanges { get; private set; }
        public Dictionary<KeyValuePair<Guid, int>, AdbChange> ArrayValueChanges { get; private set; }
        public object Tag { get; set; }

        /// <summary>
        /// Add a change to this record list, holding (possibly) the last instance of every 
        /// regular value or array value for subsequent playback
        /// </summary>
        public void Add(AdbChange change)
        {
            // A new ValueChanged replaces the earlier queued one for the same variable and goes to
            // the end. For example, A=1, B=2, A=3 leaves [B=2, A=3]. ArraySetValueAt coalesces the
            // same way per (guid, index). RecordDeleted drops everything queued before it, so only
            // the deletion is sent. All other types are always appended.
            switch (change.changeType)
            {
                case AdbChangeType.ValueChanged:
                    if (ValueChanges.ContainsKey(change.VariableGuid))
                    {
                        Pending.Remove(ValueChanges[change.VariableGuid]);
                    }
                    ValueChanges[change.VariableGuid] = change;
                    break;
                case AdbChangeType.ArraySetValueAt:
                    {
                        var key = new KeyValuePair<Guid, int>(change.VariableGuid, change.currentLocation);
                        if (ArrayValueChanges.ContainsKey(key))
                        {
                            Pending.Remove(ArrayValueChanges[key]);
                            ArrayValueChanges.Remove(key);
                        }
                        ArrayValueChanges.Add(key, change);
                    }
                    break;
                case AdbChangeType.RecordDeleted:
                    Pending.Clear();
                    ValueChanges.Clear();
                    break;
            }
            Pending.Add(change);
        }

    }

    /// <summary>
    /// Notification management
    /// </summary>
    public class AdbNotifyBucket : IDisposable
    {
        // the target to notify
        private AdbNotifyTarget _target;

        // database
        private AdbTop _top;

        // Notifies
        private Dictionary<IAdbRecord, AdbRecordNotifyList> _list = new Dictionary<IAdbRecord, AdbRecordNotifyList>();

        /// <summary>
        /// construct a notification bucket with a database pointer
        /// and a target 
        /// </summary>
        /// <param name="top">top database</param>
        /// <param name="target">target</param>
        public AdbNotifyBucket(AdbTop top, AdbNotifyTarget target)
        {
            // Each bucket gets a fresh GUID string as its key.
            _top = top;
            this._target = target;
            this.Key = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// get key for this notification
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Add a record to the notification bucket
        /// </summary>
        /// <param name="record">record to add</param>
        /// <param name="notifyTag">tag for notification</param>
        /// <returns>success flag</returns>
        public bool AddNotify(IAdbRecord record, object notifyTag)
        {
            // A record registers once; a second call keeps the first tag and returns false. The
            // lookup uses the record's own Equals and GetHashCode.
            if (_list.ContainsKey(record))
                return false;
            _list.Add(record, new AdbRecordNotifyList()
            {
                Tag = notifyTag
            });
            return true;
        }

        /// <summary>
        /// Send all pending notifications
        /// </summary>
        public void SendPending()
        {
            // With no target, for example after Dispose, held changes stay queued.
            if (_target == null)
            {
                return;
            }
            var notifies = new AdbNotificationHolder();
            // Collects every held change from all live records into one holder, so the target is
            // called once. Dead records are skipped and keep their queue. Keys are expected to be
            // AdbBaseRecord instances.
            foreach (var i in _list)
            {
                // dont send for dead records
                if ((i.Key as AdbBaseRecord).Dead)
                    continue;
                if (i.Value.Pending.Count > 0)
                {
                    foreach (var change in i.Value.Pending)
                    {
                        var notify = new AdbNotification()
                        {
                            Top = _top,
                            Record = i.Key,
                            notifyTag = i.Value.Tag,
                            Change = change,
                        };
                        notifies.AddNotify(notify);
                    }
                    // All three collections are cleared together so the coalescing indexes never
                    // point at changes already sent.
                    i.Value.Pending.Clear();
                    i.Value.ValueChanges.Clear();
                    i.Value.ArrayValueChanges.Clear();
                }
            }
            // The target is called even when nothing was queued, with an empty holder.
            _target(notifies);
        }

        /// <summary>
        /// dispose of this notify bucket
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// dispose with a flag
        /// </summary>
        /// <param name="disposing">flag for disposing</param>
        public void Dispose(bool disposing)
        {
            // Clearing _list means every On* handler ignores all records afterwards, and
            // SendPending returns at once because the target is null.
            if (disposing)
            {
                _target = null;
                _list.Clear();
            }
        }

        /// <summary>
        /// handler method for an adb record requesting no dirty flag
        /// </summary>
        /// <param name="record">record</param>
        public void OnRequestDataNoDirtyFlag(IAdbRecord record)
        {
            DoRequestData(record, false);
        }

        /// <summary>
        /// handler method for an adb record requesting a data refresh
        /// </summary>
        /// <param name="record">record</param>
        public void OnRequestData(IAdbRecord record)
        {
            DoRequestData(record, true);
        }

        /// <summary>
        /// Only registered records produce a change. useDirtyFlag chooses RecordRefresh or
        /// RecordRefreshNoDirty.
        /// </summary>
        private void DoRequestData(IAdbRecord record, bool useDirtyFlag)
        {
            if (_list.ContainsKey(record))
            {
                var change = new AdbChange
                {
                    changeType = (useDirtyFlag) ? AdbChangeType.RecordRefresh : AdbChangeType.RecordRefreshNoDirty,
                    record = record,
                };
                // While the database holds notifications, the change is queued and coalesced;
                // otherwise a one-change holder goes to the target at once. The target is not
                // null-checked here, but only registered records reach this point, and Dispose
                // clears registrations along with the target.
                if (_top.NotifiesHeld)    // if Notifies Hold then just add this change to the list
                {
                    _list[record].Add(change);
                }
                else                      // create, send and exit notification
                {
                    var notify = new AdbNotification
                    {
                        Top = _top,
                        Record = record,
                        notifyTag = _list[record].Tag,
                        Change = change,
                    };
                    AdbNotificationHolder notifies = new AdbNotificationHolder();
                    notifies.AddNotify(notify);
                    _target(notifies);
                }
            }
        }

        /// <summary>
        /// Refresh all
        /// </summary>
        public void OnRequestAllData()
        {
            // Queues or sends a refresh for every registered record, dead ones included. When not
            // held, the target is called once per record.
            foreach (var record in _list.Keys)
            {
                var change = new AdbChange
                {
                    changeType = AdbChangeType.RecordRefresh,
                    record = record,
                };
                if (_top.NotifiesHeld)    // if Notifies Hold then just add this change to the list
                {
                    _list[record].Add(change);
                }
                else                      // create, send and exit notification
                {
                    var notify = new AdbNotification
                    {
                        Top = _top,
                        Record = record,
                        notifyTag = _list[record].Tag,
                        Change = change,
                    };
                    AdbNotificationHolder notifies = new AdbNotificationHolder();
                    notifies.AddNotify(notify);
                    _target(notifies);
                }
            }
        }

        /// <summary>
        /// handler method for an adb record wishing to notify a value change
        /// </summary>
        /// <param name="record">record</param>
        /// <param name="field">name of value</param>
        /// <param name="value">value that changed</param>
        /// <param name="oldValue">value before change - may be null</param>
        public void OnValueChange(IAdbRecord record, string field, object value, object oldValue)
        {
            // field must be the variable's GUID as text. A plain name, or a GUID missing from the
            // record's ClassInfo.fields, is ignored without notice.
            Guid guid;
            if (_list.ContainsKey(record))
            {
                if ((Guid.TryParse(field, out guid)) &&
                    ((record as AdbBaseRecord).ClassInfo.fields.ContainsKey(guid)))
                {
                    var attr = (record as AdbBaseRecord).ClassInfo.fields[guid];
                    var change = new AdbChange
                    {
                        changeType = AdbChangeType.ValueChanged,
                        VariableGuid = guid,
                        VariableName = attr.F.Name,
                        record = record,
                        attr = attr,
                        value = value,
                        old = oldValue,
                    };
                    if (_top.NotifiesHeld)    // if Notifies Hold then just add this change to the list
                    {
                        _list[record].Add(change);
                    }
                    else                      // create, send and exit notification
                    {
                        var notify = new AdbNotification
                        {
                            Top = _top,
                            Record = record,
                            notifyTag = _list[record].Tag,
                            Change = change,
                        };
                        AdbNotificationHolder notifies = new AdbNotificationHolder();
                        notifies.AddNotify(notify);
                        _target(notifies);
                    }
                }
            }
        }

        /// <summary>
        /// handler method for an adb record wishing to notify a value being added to an array
        /// </summary>
        /// <param name="record">record</param>
        /// <param name="field">name of array</param>
        /// <param name="id">id for value</param>
        /// <param name="value">value</param>
        public void OnArrayAppend(IAdbRecord record, string field, object id, object value)
        {
            // Appends are never coalesced; each one is queued in order.
            Guid guid;
            if (_list.ContainsKey(record))
            {
                if ((Guid.TryParse(field, out guid)) &&
                    ((record as AdbBaseRecord).ClassInfo.fields.ContainsKey(guid)))
                {
                    var attr = (record as AdbBaseRecord).ClassInfo.fields[guid];
                    var change = new AdbChange
                    {
                        changeType = AdbChangeType.ArrayAppendValued,
                        VariableGuid = guid,
                        VariableName = attr.F.Name,
                        record = record,
                        attr = attr,
                        value = value,
                        id = id,
                    };
                    if (_top.NotifiesHeld)      // if Notifies Hold then just add this change to the list
                    {
                        _list[record].Add(change);
                    }
                    else                        // create, send and exit notification
                    {
                        var notify = new AdbNotification
                        {
                            Top = _top,
                            Record = record,
                            notifyTag = _list[record].Tag,
                            Change = change,
                        };
                        AdbNotificationHolder notifies = new AdbNotificationHolder();
                        notifies.AddNotify(notify);
                        _target(notifies);
                    }
                }
            }
        }

        /// <summary>
        /// handler method for an adb record wishing to notify a value being inserted into an array
        /// </summary>
        /// <param name="record">record</param>
        /// <param name="field">name of array</param>
        /// <param name="location">location (array index) for change</param>
        /// <param name="id">id for value</param>
        /// <param name="value">value</param>
        public void OnArrayInsertBefore(IAdbRecord record, string field, int? location, object id, object value)
        {
            // A null location is recorded as 0.
            Guid guid;
            if (_list.ContainsKey(record))
            {
                if ((Guid.TryParse(field, out guid)) &&
                    ((record as AdbBaseRecord).ClassInfo.fields.ContainsKey(guid)))
                {
                    var attr = (record as AdbBaseRecord).ClassInfo.fields[guid];
                    var change = new AdbChange
                    {
                        changeType = AdbChangeType.ArrayInsertBeforeValued,
                        VariableGuid = guid,
                        VariableName = attr.F.Name,
                        currentLocation = location ?? 0,
                        record = record,
                        attr = attr,
                        id = id,
                        value = value,
                    };
                    if (_top.NotifiesHeld)      // if Notifies Hold then just add this change to the list
                    {
                        _list[record].Add(change);
                    }
                    else                        // create, send and exit notification
                    {
                        var notify = new AdbNotification
                        {
                            Top = _top,
                            Record = record,
                            notifyTag = _list[record].Tag,
                            Change = change,
                        };
                        AdbNotificationHolder notifies = new AdbNotificationHolder();
                        notifies.AddNotify(notify);
                        _target(notifies);
                    }
                }
            }
        }

        /// <summary>
        /// handler method for an adb record wishing to notify a value changing
        /// </summary>
        /// <param name="record">record</param>
        /// <param name="field">name of array</param>
        /// <param name="location">location (array index) for change</param>
        /// <param name="value">value</param>
        public void OnArraySetValueAt(IAdbRecord record, string field, int? location, object value)
        {
            // A null location becomes 0, so while held, a null-location set and an index-0 set on
            // the same array replace each other.
            Guid guid;
            if (_list.ContainsKey(record))
            {
                if ((Guid.TryParse(field, out guid)) &&
                    ((record as AdbBaseRecord).ClassInfo.fields.ContainsKey(guid)))
                {
                    var attr = (record as AdbBaseRecord).ClassInfo.fields[guid];
                    var change = new AdbChange
                    {
                        changeType = AdbChangeType.ArraySetValueAt,
                        VariableGuid = guid,
                        VariableName = attr.F.Name,
                        currentLocation = location ?? 0,
                        record = record,
                        attr = attr,
                        value = value,
                    };
                    if (_top.NotifiesHeld)      // if Notifies Hold then just add this change to the list
                    {
                        _list[record].Add(change);
                    }
                    else                        // create, send and exit notification
                    {
                        var notify = new AdbNotification
                        {
                            Top = _top,
                            Record = record,
                            notifyTag = _list[record].Tag,
                            Change = change,
                        };
                        AdbNotificationHolder notifies = new AdbNotificationHolder();
                        notifies.AddNotify(notify);
                        _target(notifies);
                    }
                }
            }
        }

        /// <summary>
        /// handler method for an adb record wishing to notify a setting of the id of an array
        /// element
        /// </summary>
        /// <param name="record">record</param>
        /// <param name="field">name of array</param>
        /// <param name="location">location (array index) for change</param>
        /// <param name="id">id for value</param>
        public void OnArraySetId(IAdbRecord record, string field, int? location, object id)
        {
            // Id changes are not coalesced; every one is queued.
            Guid guid;
            if (_list.ContainsKey(record))
            {
                if ((Guid.TryParse(field, out guid)) &&
                    ((record as AdbBaseRecord).ClassInfo.fields.ContainsKey(guid)))
                {
                    var attr = (record as AdbBaseRecord).ClassInfo.fields[guid];
                    var change = new AdbChange
                    {
                        changeType = AdbChangeType.ArraySetIdAt,
                        VariableGuid = guid,
                        VariableName = attr.F.Name,
                        currentLocation = location ?? 0,
                        record = record,
                        attr = attr,
                        id = id,
                    };
                    if (_top.NotifiesHeld)      // if Notifies Hold then just add this change to the list
                    {
                        _list[record].Add(change);
                    }
                    else                        // create, send and exit notification
                    {
                        var notify = new AdbNotification
                        {
                            Top = _top,
                            Record = record,
                            notifyTag = _list[record].Tag,
                            Change = change,
                        };
                        AdbNotificationHolder notifies = new AdbNotificationHolder();
                        notifies.AddNotify(notify);
                        _target(notifies);
                    }
                }
            }
        }

        /// <summary>
        /// handler method for an adb record wishing to notify that a single element has been removed
        /// from an array
        /// </summary>
        /// <param name="record">record</param>
        /// <param name="field">name of array</param>
        /// <param name="location">location (array index) for change</param>
        /// <param name="id">id for value that was removed</param>
        public void OnArrayRemoveAt(IAdbRecord record, string field, int? location, object id)
        {
            // Removals are not coalesced; each keeps the location it had when it was raised.
            Guid guid;
            if (_list.ContainsKey(record))
            {
                if ((Guid.TryParse(field, out guid)) &&
                    ((record as AdbBaseRecord).ClassInfo.fields.ContainsKey(guid)))
                {
                    var attr = (record as AdbBaseRecord).ClassInfo.fields[guid];
                    var change = new AdbChange
                    {
                        changeType = AdbChangeType.ArrayRemove,
                        VariableGuid = guid,
                        VariableName = attr.F.Name,
                        currentLocation = location ?? 0,
                        record = record,
                        attr = attr,
                        id = id,
                    };
                    if (_top.NotifiesHeld)      // if Notifies Hold then just add this change to the list
                    {
                        _list[record].Add(change);
                    }
                    else                        // create, send and exit notification
                    {
                        var notify = new AdbNotification
                        {
                            Top = _top,
                            Record = record,
                            notifyTag = _list[record].Tag,
                            Change = change,
                        };
                        AdbNotificationHolder notifies = new AdbNotificationHolder();
                        notifies.AddNotify(notify);
                        _target(notifies);
                    }
                }
            }
        }

        #region _Record_

        /// <summary>
        /// handler method for an adb record being deleted
        /// </summary>
        /// <param name="record">record that is being deleted</param>
        public void OnRecordDelete(IAdbRecord record)
        {
            // Held: the deletion drops the record's earlier queued changes, and the record stays
            // registered. Not held: the registration is removed before the target runs.
            if (_list.ContainsKey(record))
            {
                var change = new AdbChange
                {
                    changeType = AdbChangeType.RecordDeleted,
                    record = record,
                };
                if (_top.NotifiesHeld)      // if Notifies Hold then just add this change to the list
                {
                    _list[record].Add(change);
                }
                else                        // create, send and exit notification
                {
                    var notify = new AdbNotification
                    {
                        Top = _top,
                        Record = record,
                        notifyTag = _list[record].Tag,
                        Change = change,
                    };
                    // Unregistering first means any notification the target triggers for this
                    // record is ignored.
                    if (_list.ContainsKey(record))
                        _list.Remove(record);

                    AdbNotificationHolder notifies = new AdbNotificationHolder();
                    notifies.AddNotify(notify);
                    _target(notifies);
                }
            }
        }

        #endregion
    }
}

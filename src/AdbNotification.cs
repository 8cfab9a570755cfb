using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.Adb.Interfaces;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// Holder for a single notification event
    /// </summary>
    public class AdbNotification : IAdbNotification
    {
        public AdbNotification()
        {
        }

        /// <summary>
        /// top level database pointer
        /// </summary>
        public IAdbTop Top { get; set; }

        /// <summary>
        /// Record this applies to
        /// </summary>
        public IAdbRecord Record { get; set; }

        /// <summary>
        /// change details
        /// </summary>
        public IAdbChange Change { get; set; }

        /// <summary>
        /// tag used to decide what to do with this notify
        /// </summary>
        public object notifyTag { get; set; }
    }

    /// <summary>
    /// Holder containing multiple notification events
    /// </summary>
    public class AdbNotificationHolder : IAdbNotificationHolder
    {
        // Notifications
        private List<IAdbNotification> _notifies;

        public AdbNotificationHolder()
        {
            // The list is created here and never replaced, so Notifications is never null.
            _notifies = new List<IAdbNotification>();
        }

        /// <summary>
        /// Count of all notifications in this holder
        /// </summary>
        public int NotificationCount
        {
            get { return _notifies.Count(); }
        }

        /// <summary>
        /// Return all notifications as an enumerable
        /// </summary>
        public IEnumerable<IAdbNotification> Notifications 
        {
            // This returns the live list rather than a copy, so later AddNotify and ClearNotifies
            // calls show through, and changing the holder while enumerating throws
            // InvalidOperationException.
            get { return _notifies; }
        }

        /// <summary>
        /// Return all Notifications as an array
        /// </summary>
        /// <returns>array of notifications</returns>
        public IAdbNotification[] GetNotifications()
        {
            // This is a snapshot copy, so later adds or clears do not change an array already
            // handed out.
            return _notifies.ToArray();
        }

        /// <summary>
        /// Add a notification to this holder
        /// </summary>
        /// <param name="newNotify">notify to add</param>
        public void AddNotify(AdbNotification newNotify)
        {
            // No null or duplicate check is made, so the same notify added twice is counted twice.
            _notifies.Add(newNotify);
        }

        /// <summary>
        /// Clear out all notifications in this holder
        /// </summary>
        public void ClearNotifies()
        {
            _notifies.Clear();
        }
    }
}

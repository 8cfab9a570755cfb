using System;
using System.Collections.Generic;
using BelneLia.Adb.CsLayer;

namespace BelneLia.Adb.Interfaces
{
    /// <summary>
    /// A record of the database: its values, references and methods, reached by guid or by path
    /// </summary>
    public interface IAdbRecord
    {
        void Traverse();
        object Value(object[] path);
        IAdbRecord Reference(object[] path);
        void SetValue(object[] path, object newValue);
        object ScalarValue(string guid, out string units);
        IAdbRecord ScalarReference(string guid);
        void SetScalarValue(string guid, object newValue);
        object Execute(string guid, object[] arguments);
        object ExecutePath(object[] path, object[] arguments);
        string RecordGuid();
    }

    /// <summary>
    /// The database
    /// </summary>
    public interface IAdbTop
    {
        IAdbRecord TopRecord();
        IAdbRecord CreateRecord(string classGuid);

        /// <summary>
        /// Writes the database to the file of its connection string
        /// </summary>
        void Save();

        /// <summary>
        /// The records of the class of that guid
        /// </summary>
        IEnumerable<IAdbRecord> RecordsOfClass(string classGuid);

        bool NotifiesHeld { get; set; }
        AdbNotifyBucket AddNotifyTarget(AdbNotifyTarget target);
    }

    /// <summary>
    /// Opens and creates databases
    /// </summary>
    public interface IAdbManager
    {
        IAdbTop OpenDatabase(string connectionString, bool createIfNecessary);
        IAdbTop CreateDatabase(string connectionString);
    }

    /// <summary>
    /// One change of a record
    /// </summary>
    public interface IAdbChange
    {
        string VariableName { get; }
        Guid VariableGuid { get; }
        AdbChangeType changeType { get; }
        int currentLocation { get; }
        string Description { get; }
    }

    /// <summary>
    /// One notification: the database, the record, its tag and the change
    /// </summary>
    public interface IAdbNotification
    {
        IAdbTop Top { get; }
        IAdbRecord Record { get; }
        IAdbChange Change { get; }
        object notifyTag { get; }
    }

    /// <summary>
    /// The notifications sent to a target at once
    /// </summary>
    public interface IAdbNotificationHolder
    {
        int NotificationCount { get; }
        IEnumerable<IAdbNotification> Notifications { get; }
        IAdbNotification[] GetNotifications();
    }

    /// <summary>
    /// Data moved into or out of a record: a scalar in all its forms, or values with ids
    /// </summary>
    public interface IArgumentData
    {
        string sVal { get; }
        int? iVal { get; }
        double? rVal { get; }
        bool? bVal { get; }
        bool IsScalar { get; }
        object ScalarValue { get; }
        IEnumerable<KeyValuePair<string, IArgumentData>> IdValues { get; }
    }
}

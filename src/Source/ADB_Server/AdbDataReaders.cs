using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// Rows for SqlBulkCopy, column for column as their table is created
    /// </summary>
    public abstract class AdbRowDataReader : DbDataReader
    {
        protected string[] _columns;
        protected List<object[]> _rows = new List<object[]>();
        private int _current = -1;

        protected AdbRowDataReader(params string[] columns)
        {
            _columns = columns;
        }

        public int count
        {
            get { return _rows.Count; }
        }

        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override int Depth { get { return 0; } }
        public override int FieldCount { get { return _columns.Length; } }
        public override bool HasRows { get { return _rows.Count > 0; } }
        public override bool IsClosed { get { return false; } }
        public override int RecordsAffected { get { return -1; } }

        public override bool Read()
        {
            return ++_current < _rows.Count;
        }

        public override bool NextResult()
        {
            return false;
        }

        public override object GetValue(int ordinal)
        {
            return _rows[_current][ordinal] ?? DBNull.Value;
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++)
            {
                values[i] = GetValue(i);
            }
            return n;
        }

        public override bool IsDBNull(int ordinal) { return _rows[_current][ordinal] == null; }
        public override string GetName(int ordinal) { return _columns[ordinal]; }
        public override int GetOrdinal(string name) { return Array.FindIndex(_columns, c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)); }
        public override Type GetFieldType(int ordinal) { return _rows.Select(r => r[ordinal]).FirstOrDefault(v => v != null)?.GetType() ?? typeof(object); }
        public override string GetDataTypeName(int ordinal) { return GetFieldType(ordinal).Name; }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        public override bool GetBoolean(int ordinal) { return (bool)GetValue(ordinal); }
        public override byte GetByte(int ordinal) { return (byte)GetValue(ordinal); }
        public override char GetChar(int ordinal) { return (char)GetValue(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return (DateTime)GetValue(ordinal); }
        public override decimal GetDecimal(int ordinal) { return (decimal)GetValue(ordinal); }
        public override double GetDouble(int ordinal) { return (double)GetValue(ordinal); }
        public override float GetFloat(int ordinal) { return (float)GetValue(ordinal); }
        public override Guid GetGuid(int ordinal) { return (Guid)GetValue(ordinal); }
        public override short GetInt16(int ordinal) { return (short)GetValue(ordinal); }
        public override int GetInt32(int ordinal) { return (int)GetValue(ordinal); }
        public override long GetInt64(int ordinal) { return (long)GetValue(ordinal); }
        public override string GetString(int ordinal) { return (string)GetValue(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }
    }

    public class AdbInstanceDataReader : AdbRowDataReader
    {
        public AdbInstanceDataReader(Dictionary<Guid, List<AdbBaseRecord>> adbRecordsForTypeMap, AdbDataSet.SimCaseInfo caseInfo,
            Dictionary<Guid, int> recordGuidToId, int recordId)
        {
            throw new NotImplementedException("SQL case store");
        }
    }

    public class AdbFieldValueReader : AdbRowDataReader
    {
        public AdbFieldValueReader(AdbTop adbTop, Dictionary<Guid, List<AdbBaseRecord>> adbRecordsForTypeMap, Dictionary<Guid, AdbTop.typeTable> classTypes,
            AdbDataSet.SimCaseInfo caseInfo, Dictionary<Guid, int> recordGuidToId)
        {
            throw new NotImplementedException("SQL case store");
        }
    }

    public class AdbArrayValueReader : AdbRowDataReader
    {
        public AdbArrayValueReader(AdbTop adbTop, Dictionary<Guid, List<AdbBaseRecord>> adbRecordsForTypeMap, Dictionary<Guid, AdbTop.typeTable> classTypes,
            AdbDataSet.SimCaseInfo caseInfo, Dictionary<Guid, int> recordGuidToId)
        {
            throw new NotImplementedException("SQL case store");
        }
    }

    public class DeletedRecordDataReader : AdbRowDataReader
    {
        public DeletedRecordDataReader(AdbDataSet.SimCaseInfo caseInfo, Dictionary<Guid, int> recordGuidToId, HashSet<Guid> deletedRecordGuids)
        {
            throw new NotImplementedException("SQL case store");
        }
    }
}

/*
 * Builds in-memory row sets for SqlBulkCopy, one reader per target table, served through the
 * DbDataReader interface. Each derived reader fills _rows in its constructor, one object array per
 * row in the order of the column names it hands the base, and the base serves them forward-only
 * through Read and the typed getters. The readers share recordGuidToId: AdbInstanceDataReader adds
 * ids for records that lack one, and the field and array readers look ids up with the indexer,
 * which throws for a missing guid, so the instance reader must be built first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// Rows for SqlBulkCopy, column for column as their table is created
    /// </summary>
    public abstract class AdbRowDataReader : DbDataReader
    {
        /// <summary>
        /// Column names in row order; GetOrdinal matches them ignoring case and returns -1 when
        /// none matches.
        /// </summary>
        protected string[] _columns;
        protected List<object[]> _rows = new List<object[]>();
        /// <summary>
        /// Starts before the first row, so Read must be called before any getter.
        /// </summary>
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
            // Advances, then compares: with two rows the calls return true, true, then false, and
            // the reader stays past the end after that.
            return ++_current < _rows.Count;
        }

        public override bool NextResult()
        {
            return false;
        }

        public override object GetValue(int ordinal)
        {
            // A null cell is reported as DBNull.Value; IsDBNull tests the stored null directly.
            return _rows[_current][ordinal] ?? DBNull.Value;
        }

        /// <summary>
        /// Copies as many cells as both the buffer and the row hold: a 3-slot buffer on a 5-column
        /// row gets the first 3, and 3 is returned.
        /// </summary>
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
        /// <summary>
        /// The runtime type of the column's first non-null value, scanning rows in order; a column
        /// that is null throughout reports object.
        /// </summary>
        public override Type GetFieldType(int ordinal) { return _rows.Select(r => r[ordinal]).FirstOrDefault(v => v != null)?.GetType() ?? typeof(object); }
        public override string GetDataTypeName(int ordinal) { return GetFieldType(ordinal).Name; }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        /// <summary>
        /// The typed getters unbox the stored value, so they throw when the stored type differs,
        /// including DBNull for a null cell; GetInt32 on a boxed long fails, for example.
        /// </summary>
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

    /// <summary>
    /// The rows of AdbRecords: Id, Guid, ClassGuid, CaseId, LastChangeNumber; a record without an id gets the next one after recordId
    /// </summary>
    public class AdbInstanceDataReader : AdbRowDataReader
    {
        /// <summary>
        /// recordId is the highest id already in use; each record whose guid is not yet in
        /// recordGuidToId gets the next one and is added to it. With recordId 10 and two new
        /// records, they get 11 and 12; known records keep their id.
        /// </summary>
        public AdbInstanceDataReader(Dictionary<Guid, List<AdbBaseRecord>> adbRecordsForTypeMap, AdbDataSet.SimCaseInfo caseInfo,
            Dictionary<Guid, int> recordGuidToId, int recordId)
            : base("Id", "Guid", "ClassGuid", "CaseId", "LastChangeNumber")
        {
            foreach (KeyValuePair<Guid, List<AdbBaseRecord>> pr in adbRecordsForTypeMap)
            {
                foreach (AdbBaseRecord record in pr.Value)
                {
                    int id;
                    if (!recordGuidToId.TryGetValue(record.MyGuid, out id))
                    {
                        id = ++recordId;
                        recordGuidToId[record.MyGuid] = id;
                    }
                    _rows.Add(new object[] { id, record.MyGuid.ToString(), pr.Key.ToString(), caseInfo.caseId, record.LastChangeNumber });
                }
            }
        }
    }

    /// <summary>
    /// The rows of ScalarFields: RecordId, CaseId, FieldGuid, IntegerValue, DoubleValue, StringValue, for each stored scalar
    /// with a value; a reference as the id of its record, a bool as 1 or 0
    /// </summary>
    public class AdbFieldValueReader : AdbRowDataReader
    {
        /// <summary>
        /// For each class, only fields IsStoredScalar accepts are taken, each giving one row per
        /// record with a value; the value goes to the integer, double or string column by its
        /// runtime type, leaving the other two null.
        /// </summary>
        public AdbFieldValueReader(AdbTop adbTop, Dictionary<Guid, List<AdbBaseRecord>> adbRecordsForTypeMap, Dictionary<Guid, AdbTop.typeTable> classTypes,
            AdbDataSet.SimCaseInfo caseInfo, Dictionary<Guid, int> recordGuidToId)
            : base("RecordId", "CaseId", "FieldGuid", "IntegerValue", "DoubleValue", "StringValue")
        {
            foreach (KeyValuePair<Guid, List<AdbBaseRecord>> pr in adbRecordsForTypeMap)
            {
                // Every class guid in adbRecordsForTypeMap needs an entry in classTypes, or the
                // indexer throws.
                foreach (KeyValuePair<Guid, AdbFieldAttribute> field in classTypes[pr.Key].classInfo.fields.Where(f => IsStoredScalar(f.Value)))
                {
                    foreach (AdbBaseRecord record in pr.Value)
                    {
                        object value = field.Value.F.GetValue(record);
                        AdbBaseRecord reference = value as AdbBaseRecord;
                        int referenceId = 0;
                        // A null value gives no row, and neither does a reference to a record
                        // without an id in recordGuidToId; referenceId is filled only when the
                        // value is a record.
                        if (value != null && (reference == null || recordGuidToId.TryGetValue(reference.MyGuid, out referenceId)))
                        {
                            object[] row = new object[] { recordGuidToId[record.MyGuid], caseInfo.caseId, field.Key.ToString(), null, null, null };
                            if (reference != null)
                            {
                                row[3] = referenceId;
                            }
                            else if (value is bool)
                            {
                                row[3] = (bool)value ? 1 : 0;
                            }
                            else if (value is int)
                            {
                                row[3] = value;
                            }
                            else if (value is double)
                            {
                                row[4] = value;
                            }
                            else
                            {
                                // Any other type, an enum or a Guid for example, is stored as its
                                // ToString text.
                                row[5] = value.ToString();
                            }
                            _rows.Add(row);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts fields whose attribute has neither getter nor setter, that are not AdbIOReal,
        /// and whose type is non-generic or Nullable&lt;T&gt;; generic types such as
        /// AdbBaseArray&lt;,&gt; are left to the array reader.
        /// </summary>
        private static bool IsStoredScalar(AdbFieldAttribute field)
        {
            Type type = field.F.FieldType;
            return field.Attribute.Getter == null && field.Attribute.Setter == null && type != typeof(AdbIOReal)
                && (!type.IsGenericType || type.GetGenericTypeDefinition() == typeof(Nullable<>));
        }
    }

    /// <summary>
    /// The rows of ArrayValues: RecordId, CaseId, FieldGuid, Idx, IntegerId, StringId, IntegerValue, DoubleValue, StringValue,
    /// for each element of each array; a record as its id
    /// </summary>
    public class AdbArrayValueReader : AdbRowDataReader
    {
        /// <summary>
        /// Only fields of a constructed AdbBaseArray&lt;,&gt; type are taken; each element of each
        /// record's array gives one row with its index in Idx, its id and value placed by Put. A
        /// null array counts as empty.
        /// </summary>
        public AdbArrayValueReader(AdbTop adbTop, Dictionary<Guid, List<AdbBaseRecord>> adbRecordsForTypeMap, Dictionary<Guid, AdbTop.typeTable> classTypes,
            AdbDataSet.SimCaseInfo caseInfo, Dictionary<Guid, int> recordGuidToId)
            : base("RecordId", "CaseId", "FieldGuid", "Idx", "IntegerId", "StringId", "IntegerValue", "DoubleValue", "StringValue")
        {
            foreach (KeyValuePair<Guid, List<AdbBaseRecord>> pr in adbRecordsForTypeMap)
            {
                foreach (KeyValuePair<Guid, AdbFieldAttribute> field in classTypes[pr.Key].classInfo.fields)
                {
                    Type type = field.Value.F.FieldType;
                    if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(AdbBaseArray<,>))
                    {
                        continue;
                    }
                    // The accessors are found by reflection on the field's closed generic type,
                    // once per field rather than per record.
                    MethodInfo idAt = type.GetMethod("IDAtLocation");
                    MethodInfo valueAt = type.GetMethod("ValueAtLocation");
                    foreach (AdbBaseRecord record in pr.Value)
                    {
                        object array = field.Value.F.GetValue(record);
                        int length = array == null ? 0 : (int)type.GetProperty("Length").GetValue(array);
                        for (int i = 0; i < length; i++)
                        {
                            object[] row = new object[] { recordGuidToId[record.MyGuid], caseInfo.caseId, field.Key.ToString(), i, null, null, null, null, null };
                            Put(row, 4, idAt.Invoke(array, new object[] { i }), recordGuidToId);
                            Put(row, 6, valueAt.Invoke(array, new object[] { i }), recordGuidToId);
                            _rows.Add(row);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// integerColumn picks the group: 4 for the id (IntegerId, StringId at 5), 6 for the value
        /// (IntegerValue, DoubleValue at 7, StringValue at 8). A record becomes its id, an int or
        /// bool an integer with true as 1, a double is kept only in the value group, and a string
        /// goes to column 5 or 8; any other type or null leaves the group empty.
        /// </summary>
        private static void Put(object[] row, int integerColumn, object value, Dictionary<Guid, int> recordGuidToId)
        {
            AdbBaseRecord record = value as AdbBaseRecord;
            if (record != null)
            {
                row[integerColumn] = recordGuidToId[record.MyGuid];
            }
            else if (value is int || value is bool)
            {
                row[integerColumn] = Convert.ToInt32(value);
            }
            else if (value is double && integerColumn == 6)
            {
                row[7] = value;
            }
            else if (value is string)
            {
                row[integerColumn + (integerColumn == 4 ? 1 : 2)] = value;
            }
        }
    }

    /// <summary>
    /// The rows of #AdbRecordsToDelete: the Id of each deleted record that has one
    /// </summary>
    public class DeletedRecordDataReader : AdbRowDataReader
    {
        /// <summary>
        /// Guids of deleted records that never got an id in recordGuidToId give no row.
        /// </summary>
        public DeletedRecordDataReader(AdbDataSet.SimCaseInfo caseInfo, Dictionary<Guid, int> recordGuidToId, HashSet<Guid> deletedRecordGuids)
            : base("Id")
        {
            foreach (Guid guid in deletedRecordGuids.Where(recordGuidToId.ContainsKey))
            {
                _rows.Add(new object[] { recordGuidToId[guid] });
            }
        }
    }
}

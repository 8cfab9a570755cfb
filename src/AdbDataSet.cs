/*
 * Saves an in-memory graph of records held by an AdbTop into SQL Server tables and rebuilds that
 * graph from them, using reflection over each record class's field map to pick out scalar fields
 * and array-like generic fields. CreateDataBaseTables sets up the schema and the MergeRecordData
 * procedure. SaveAdbDataToDB bulk-copies records, scalar values and array elements through reader
 * objects: straight into the main tables for a new case, or into session temp tables that the
 * procedure merges for a later save. LoadAdbDataFromDB creates the records, assigns their values
 * and queues reference assignments that run once every row is read. Static maps of record Ids and
 * change numbers, filled by a load or by a new-case save, let a later save write only records that
 * changed. The remaining members manage the case row and the version row, and write diagnostic
 * text dumps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Text;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// All working members are static, so the counters and maps declared below are shared by every
    /// caller in the process; two saves or loads running at once would overwrite each other's
    /// state.
    /// </summary>
    public class AdbDataSet
    {
        /// <summary>
        /// Opens a connection and disposes it at once, so the only effect is that a bad connection
        /// string or an unreachable server surfaces as the exception thrown by Open.
        /// </summary>
        public static void Test(string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
            }
        }

        /** Test routine for changing record field values: every non-empty scalar value
         * gets a new value, and every non-empty array gets two elements appended.
         */
        public static void Test(AdbTop adbTop, Dictionary<Guid, List<AdbBaseRecord>> adbRecordsForTypeMap,
            Dictionary<Guid, AdbTop.typeTable> classTypes)
        {
            // Each list in the map must hold at least one record, because the type name below is
            // read from element zero.
            foreach (Guid classGuid in adbRecordsForTypeMap.Keys)
            {
                List<AdbBaseRecord> adbRecords = adbRecordsForTypeMap[classGuid];
                String adbTypeName = adbRecords[0].GetType().Name;

                AdbClassInfo classInfo = classTypes[classGuid].classInfo;

                // Records are visited in MyGuid order, so repeated runs over the same data change
                // the same records in the same order.
                foreach (AdbBaseRecord adbRecord in adbRecords.OrderBy(t => t.MyGuid))
                {
                    foreach (Guid fieldGuid in classInfo.fields.Keys)
                    {
                        FieldInfo fieldInfo = classInfo.fields[fieldGuid].F;
                        // Generic types other than Nullable are the array containers; they are
                        // left to the second pass, while Nullable scalars are treated like plain
                        // scalars here.
                        if (fieldInfo.FieldType.IsGenericType && fieldInfo.FieldType.GetGenericTypeDefinition() != typeof(Nullable<>))
                        {
                            continue;
                        }

                        Object value = fieldInfo.GetValue(adbRecord);
                        // Null values are skipped, and so are references to other records, so only
                        // value-typed and string fields change. A boxed Nullable carries its
                        // underlying type, so an int? holding 4 still matches "Int32" below.
                        if (value != null && !fieldInfo.FieldType.IsSubclassOf(typeof(AdbBaseRecord)))
                        {
                            // The branch is chosen by the runtime type name; a value of any type
                            // other than these four is left untouched.
                            if (value.GetType().Name.Equals("Int32"))
                            {
                                // Zero counts as empty and is kept; a stored 5 is written back as
                                // 6 through SetScalarValue, which is keyed by the field's guid
                                // string.
                                if ((int)value != 0)
                                {
                                    adbRecord.SetScalarValue(fieldGuid.ToString(), (int)value + 1);
                                }
                            }
                            else if (value.GetType().Name.Equals("Double"))
                            {
                                if ((double)value != 0)
                                {
                                    adbRecord.SetScalarValue(fieldGuid.ToString(), (double)value + 1);
                                }
                            }
                            else if (value.GetType().Name.Equals("String"))
                            {
                                // An empty string is kept; any other string is replaced by the
                                // same fixed text, so every non-empty string field ends up equal.
                                if (!((String)value).Equals(""))
                                {
                                    adbRecord.SetScalarValue(fieldGuid.ToString(), "Foobar");
                                }
                            }
                            else if (value.GetType().Name.Equals("Boolean"))
                            {
                                // Booleans have no empty value, so every boolean field is flipped,
                                // including false ones.
                                adbRecord.SetScalarValue(fieldGuid.ToString(), !(bool)value);
                            }
                        }
                    } // END for all fieldInfo
                } // END for all adbRecord

                // Do array modification test
                foreach (AdbBaseRecord adbRecord in adbRecordsForTypeMap[classGuid].OrderBy(p => p.MyGuid))
                {
                    // Fields are walked in the order of their guid strings so the appended
                    // elements land in a repeatable sequence.
                    foreach (Guid fieldGuid in classInfo.fields.Keys.OrderBy(p => p.ToString()))
                    {
                        AdbFieldAttribute fieldAttribute = classInfo.fields[fieldGuid];
                        FieldInfo fieldInfo = fieldAttribute.F;

                        if (fieldInfo.FieldType.IsGenericType && fieldInfo.FieldType.GetGenericTypeDefinition() != typeof(Nullable<>))
                        {
                            // For an array field the first generic argument is the key type and
                            // the second is the element value type.
                            Type[] argTypes = fieldInfo.FieldType.GetGenericArguments();
                            // A key type named AdbNoId marks a plain list with no keys; any other
                            // key type means each element carries an id.
                            bool keyIsAnId = !argTypes[0].Name.Equals("AdbNoId");

                            // The one-argument Append takes only a value and is used for lists
                            // without keys.
                            MethodInfo appendMethod1 = fieldInfo.FieldType.GetMethod("Append", new Type[] { typeof(object) });
                            MethodInfo appendMethod2 = null;
                            MethodInfo[] methods = fieldInfo.FieldType.GetMethods();
                            // The two-argument Append (key, value) is found by scanning, taking
                            // the first public method named Append with two parameters, since its
                            // parameter types vary with the generic arguments.
                            for (int i = 0; i < methods.Count(); i++)
                            {
                                MethodInfo info = methods[i];
                                if (info.Name.Equals("Append") && info.GetParameters().Length == 2)
                                {
                                    appendMethod2 = methods[i];
                                    break;
                                }
                            }

                            Object array = fieldInfo.GetValue(adbRecord);
                            if (array != null)
                            {
                                Type arrayType = array.GetType();

                                int length = (int)arrayType.GetProperty("Length").GetValue(array);
                                // Empty arrays are skipped because the new elements are built from
                                // element 0.
                                if (length > 0)
                                {
                                    MethodInfo valuAtLocationMethod = arrayType.GetMethod("ValueAtLocation");
                                    MethodInfo idAtLocationMethod = keyIsAnId ? arrayType.GetMethod("IDAtLocation") : null;

                                    // get the element at location 0
                                    Object valuAtLoc0 = valuAtLocationMethod.Invoke(array, new object[] { 0 });
                                    Object idAtLoc0 = keyIsAnId ? idAtLocationMethod.Invoke(array, new object[] { 0 }) : null;

                                    // add a couple of values
                                    Object val1 = null;
                                    Object val2 = null;
                                    // New values come from element 0: "abc" gives "abcMOD1" and
                                    // "abcMOD2", an int 7 gives 8 and 9, and a double 1.5 gives
                                    // 2.5 and 3.5. Any other value type, such as a record
                                    // reference, is appended twice unchanged.
                                    if (argTypes[1].Name.Equals("String"))
                                    {
                                        val1 = (String)valuAtLoc0 + "MOD1";
                                        val2 = (String)valuAtLoc0 + "MOD2";
                                    }
                                    else if (argTypes[1].Name.Equals("Int32"))
                                    {
                                        val1 = (int)valuAtLoc0 + 1;
                                        val2 = (int)valuAtLoc0 + 2;
                                    }
                                    else if (argTypes[1].Name.Equals("Double"))
                                    {
                                        val1 = (double)valuAtLoc0 + 1;
                                        val2 = (double)valuAtLoc0 + 2;
                                    }
                                    else
                                    {
                                        val1 = valuAtLoc0;
                                        val2 = valuAtLoc0;
                                    }

                                    if (keyIsAnId)
                                    {
                                        // When the key type is itself a record class, nothing is
                                        // appended for that array.
                                        if (!argTypes[0].IsSubclassOf(typeof(AdbBaseRecord)))
                                        {
                                            Object key1 = null;
                                            Object key2 = null;
                                            // Keys follow the same pattern as values: key "k"
                                            // gives "kMOD1" and "kMOD2", key 10 gives 11 and 12.
                                            // For a key type outside these three both keys stay
                                            // null and are still passed to Append.
                                            if (argTypes[0].Name.Equals("String"))
                                            {
                                                key1 = (String)idAtLoc0 + "MOD1";
                                                key2 = (String)idAtLoc0 + "MOD2";
                                            }
                                            else if (argTypes[0].Name.Equals("Int32"))
                                            {
                                                key1 = (int)idAtLoc0 + 1;
                                                key2 = (int)idAtLoc0 + 2;
                                            }
                                            else if (argTypes[0].Name.Equals("Double"))
                                            {
                                                key1 = (double)idAtLoc0 + 1;
                                                key2 = (double)idAtLoc0 + 2;
                                            }
                                            appendMethod2.Invoke(array, new object[] { key1, val1 });
                                            appendMethod2.Invoke(array, new object[] { key2, val2 });
                                        }
                                    }
                                    else
                                    {
                                        // Lists without keys get the two derived values through
                                        // the one-argument Append.
                                        appendMethod1.Invoke(array, new object[] { val1 });
                                        appendMethod1.Invoke(array, new object[] { val2 });
                                    }
                                } // END if there are array elements
                            } // END if array is not null
                        } // END if it's an array
                    } // END for all fields of this type.
                } // END for all instances of this type
            } // END for all types
        }

        /// <summary>
        /// The counters below are reset at the start of each save or load and report how many rows
        /// the last such run wrote or read.
        /// </summary>
        public static bool LogPerformance = true;
        public static int numRecordsSaved = 0;
        public static int numScalarsSaved = 0;
        public static int numArrayElementsSaved = 0;
        public static int numRecordsLoaded = 0;
        public static int numScalarsLoaded = 0;
        public static int numArrayElementsLoaded = 0;

        /// <summary>
        /// Last change number seen for each record guid, taken from every record on a new-case save
        /// or a load, and updated for each record written by a later save. It stays null until one
        /// of those runs in this process.
        /// </summary>
        private static Dictionary<Guid, long> recordGuidToLastChangeNumber;
        /// <summary>
        /// Maps each record guid to its integer Id in AdbRecords; rebuilt after a load and replaced
        /// by an empty map on a new-case save, then handed to the bulk-copy readers.
        /// </summary>
        private static Dictionary<Guid, int> recordGuidToId;
        /// <summary>
        /// Set true at the end of a load and false in the finally block of every save.
        /// </summary>
        private static bool isDataFromDB = false;

        /// <summary>
        /// Class guid handed to CreateRecord when the top record has no case record yet.
        /// </summary>
        private static Guid AdbCaseGuid = new Guid("cb4da740-f76b-47f8-bfc5-824bffbc77dc");
        /// <summary>
        /// Class guid compared against each loaded AdbRecords row to recognise the row that becomes
        /// the top record.
        /// </summary>
        private static Guid AdbTopRecordGuid = new Guid("fb058446-e81c-4e84-a1c6-57d0a3202bbe");

        /// <summary>
        /// In-memory copy of one SimCase row: caseId is the integer stored as CaseId in the record,
        /// scalar and array tables.
        /// </summary>
        public class SimCaseInfo
        {
            public int caseId;
            public String caseFilePath;
            public Guid caseGuid;
            public Guid caseDBGuid;
            public long nextChangeNumber;
        }

        /// <summary>
        /// Must run once on an empty database before any case is saved; rerunning it fails because
        /// the tables already exist.
        /// </summary>
        public static void CreateDataBaseTables(String connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                StringBuilder sqlBuilder = null;
                SqlCommand sqlCommand = null;

                // The Version table holds a single row, which SaveVersion later overwrites with an
                // UPDATE that has no WHERE clause.
                sqlCommand = new SqlCommand("CREATE TABLE Version (" +
                    "Version varchar(30) NOT NULL)", connection);
                sqlCommand.ExecuteNonQuery();

                // Save version information

                String fileVersion = GetAssemblyFileVersion();
                sqlBuilder = new StringBuilder();
                sqlBuilder.Append("INSERT INTO Version (Version) VALUES (@Version)");
                sqlCommand = new SqlCommand(sqlBuilder.ToString(), connection);
                // A null file version is stored as an empty string because the column is NOT NULL.
                sqlCommand.Parameters.AddWithValue("@Version", fileVersion ?? String.Empty);
                sqlCommand.ExecuteNonQuery();


                // SimCase is keyed by CaseGuid, while its integer Id is what links the other
                // tables to a case.
                sqlCommand = new SqlCommand("CREATE TABLE SimCase (" +
                    "Id int NOT NULL, " +
                    "CaseFilePath NVARCHAR(MAX) NOT NULL, " +
                    "CaseGuid char(36) NOT NULL, " +
                    "CaseDBGuid char(36) NOT NULL, " +
                    "NextChangeNumber bigint NOT NULL, " +
                    "PRIMARY KEY (CaseGuid))", connection);
                sqlCommand.ExecuteNonQuery();

                sqlBuilder = new StringBuilder();
                // AdbRecords Id is the primary key across all cases, which is why a save numbers
                // new records after the current maximum Id of the whole table.
                sqlBuilder.Append("CREATE TABLE \"AdbRecords\" (" +
                    "Id int NOT NULL, " +
                    "Guid char(36) NOT NULL, " +
                    "ClassGuid char(36) NOT NULL, " +
                    "CaseId int NOT NULL, ");
                sqlBuilder.Append("LastChangeNumber bigint NULL, " +
                        "PRIMARY KEY (Id))");
                sqlCommand = new SqlCommand(sqlBuilder.ToString(), connection);
                sqlCommand.ExecuteNonQuery();

                sqlBuilder = new StringBuilder();
                // One row per record and field; a value sits in whichever of IntegerValue,
                // DoubleValue or StringValue fits its type, and the loader reads the columns by
                // position in this order.
                sqlBuilder.Append("CREATE TABLE \"ScalarFields\" (" +
                    "RecordId int NOT NULL, " +
                    "CaseId int NOT NULL, " +
                    "FieldGuid char(36) NOT NULL, " +
                    "IntegerValue int NULL, " +
                    "DoubleValue float NULL, " +
                    "StringValue nvarchar(max) NULL");
                sqlBuilder.Append(",PRIMARY KEY (RecordId, FieldGuid))");
                sqlCommand = new SqlCommand(sqlBuilder.ToString(), connection);
                sqlCommand.ExecuteNonQuery();

                sqlBuilder = new StringBuilder();
                // One row per array element, keyed by record, field and position Idx; the
                // element's id goes in IntegerId or StringId and its value in one of the three
                // value columns.
                sqlBuilder.Append("CREATE TABLE \"ArrayValues\" (" +
                    "RecordId int NOT NULL, " +
                    "CaseId int NOT NULL, " +
                    "FieldGuid char(36) NOT NULL, " +
                    "Idx int NOT NULL, " +
                    "IntegerId int NULL, " +
                    "StringId nvarchar(max) NULL, " +
                    "IntegerValue int NULL, " +
                    "DoubleValue float NULL, " +
                    "StringValue nvarchar(max) NULL");
                sqlBuilder.Append(",PRIMARY KEY (RecordId, FieldGuid, Idx))");
                sqlCommand = new SqlCommand(sqlBuilder.ToString(), connection);
                sqlCommand.ExecuteNonQuery();


                // The body is a string literal passed to exec, so any single quote added to the
                // procedure text must be doubled. It refers to temp tables that exist only on the
                // calling connection; SQL Server resolves those names when the procedure runs, so
                // CreateTemporaryTables must have run on the same connection first.
                StringBuilder builder = new StringBuilder();
                builder.Append("exec('CREATE PROCEDURE MergeRecordData AS ");
                builder.Append("MERGE INTO AdbRecords as Target ");
                builder.Append("USING #AdbRecords AS Source ");
                builder.Append("ON Target.Id = Source.Id ");
                // A record that already exists only gets its LastChangeNumber updated; a new
                // record is inserted without LastChangeNumber, so that column starts out NULL for
                // rows added by the merge.
                builder.Append("WHEN MATCHED ");
                builder.Append("THEN UPDATE SET Target.LastChangeNumber = Source.LastChangeNumber ");
                builder.Append("WHEN NOT MATCHED BY TARGET THEN INSERT (Id, Guid, ClassGuid, CaseId) ");
                builder.Append("VALUES (Source.Id, Source.Guid, Source.ClassGuid, Source.CaseId) ");
                builder.Append("; ");
                builder.Append("MERGE INTO ScalarFields as Target ");
                builder.Append("USING #ScalarFields AS Source ");
                // Scalars match on record and field, so a changed field overwrites all three value
                // columns and a new field adds a row.
                builder.Append("ON Target.RecordId = Source.RecordId AND Target.FieldGuid = Source.FieldGuid ");
                builder.Append("WHEN MATCHED ");
                builder.Append("THEN ");
                builder.Append("UPDATE SET Target.IntegerValue = Source.IntegerValue, Target.DoubleValue = Source.DoubleValue, Target.StringValue = Source.StringValue ");
                builder.Append("WHEN NOT MATCHED BY TARGET THEN INSERT (RecordId, CaseId, FieldGuid, IntegerValue, DoubleValue, StringValue) ");
                builder.Append("VALUES (Source.RecordId, Source.CaseId, Source.FieldGuid, Source.IntegerValue, Source.DoubleValue, Source.StringValue) ");
                builder.Append("; ");
                builder.Append("MERGE INTO ArrayValues as Target ");
                builder.Append("USING #ArrayValues AS Source ");
                // Array elements match on record, field and index, so an element whose index
                // already exists is overwritten in place; rows for indexes beyond the new length
                // are not removed by this merge.
                builder.Append("ON Target.RecordId = Source.RecordId AND Target.FieldGuid = Source.FieldGuid AND Target.Idx = Source.Idx ");
                builder.Append("WHEN MATCHED ");
                builder.Append("THEN ");
                builder.Append("UPDATE SET Target.IntegerId = Source.IntegerId, Target.StringId = Source.StringId, Target.IntegerValue = Source.IntegerValue, Target.DoubleValue = Source.DoubleValue, Target.StringValue = Source.StringValue ");
                builder.Append("WHEN NOT MATCHED BY TARGET THEN INSERT (RecordId, CaseId, FieldGuid, Idx, IntegerId, StringId, IntegerValue, DoubleValue, StringValue) ");
                builder.Append("VALUES (Source.RecordId, Source.CaseId, Source.FieldGuid, Source.Idx, Source.IntegerId, Source.StringId, Source.IntegerValue, Source.DoubleValue, Source.StringValue) ");
                builder.Append("; ");
                // Deletes run after the three merges and clear a deleted record's row and all of
                // its scalar and array rows. #AdbRecordsToDelete must exist even when it is empty.
                builder.Append("DELETE FROM AdbRecords WHERE Id IN(SELECT Id FROM #AdbRecordsToDelete) ");
                builder.Append("DELETE FROM ScalarFields WHERE RecordId IN(SELECT Id FROM #AdbRecordsToDelete) ");
                builder.Append("DELETE FROM ArrayValues WHERE RecordId IN(SELECT Id FROM #AdbRecordsToDelete) ");
                builder.Append("')");

                sqlCommand = new SqlCommand(builder.ToString(), connection);
                sqlCommand.CommandType = CommandType.Text;
                sqlCommand.ExecuteNonQuery();

                connection.Close();
            }
        }

        public static void DeleteDataBaseTables(String connectionString)
        {
            // sysobjects rows with xtype 'U' are the user tables, and the first column is the
            // table name.
            String query = "SELECT * FROM sysobjects WHERE xtype = 'U'";
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    SqlCommand command = new SqlCommand(query, sqlConnection);
                    List<String> list = new List<String>();
                    SqlDataReader reader = command.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            String tableName = reader.GetString(0);
                            list.Add(tableName);
                        }
                    }
                    // The reader is closed before the DROP commands because the connection cannot
                    // run another command while a reader is open on it.
                    reader.Close();

                    foreach (String tableName in list)
                    {
                        // The name is wrapped in brackets so table names with spaces or special
                        // characters still drop.
                        command = new SqlCommand("DROP TABLE [" + tableName + "]", sqlConnection);
                        command.ExecuteNonQuery();
                    }


                    // The procedure is dropped only if it exists, so this runs cleanly both before
                    // and after CreateDataBaseTables.
                    StringBuilder builder = new StringBuilder();
                    builder.Append("if exists ( select * from sys.objects ");
                    builder.Append("  where name='MergeRecordData' and objectproperty(object_id,'IsProcedure')=1 ) ");
                    builder.Append("  DROP PROCEDURE MergeRecordData;");
                    SqlCommand sqlCommand = new SqlCommand(builder.ToString(), sqlConnection);
                    sqlCommand.CommandType = CommandType.Text;
                    sqlCommand.ExecuteNonQuery();
                }
            }
            catch (IOException) { }
        }

        /// <summary>
        /// The executing assembly must carry an AssemblyFileVersionAttribute, because the result of
        /// the lookup is dereferenced directly.
        /// </summary>
        public static String GetAssemblyFileVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var attribute = (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyFileVersionAttribute));
            String version = attribute.Version;
            return version;
        }

        public static int ParseVersion(String version)
        {
            int periodIndex1 = version.IndexOf(".");
            int periodIndex2 = version.IndexOf(".", periodIndex1 + 1);
            int periodIndex3 = version.IndexOf(".", periodIndex2 + 1);

            int major = UInt16.Parse(version.Substring(0, periodIndex1));
            int minor = UInt16.Parse(version.Substring(periodIndex1 + 1, periodIndex2 - periodIndex1 - 1));
            int point = UInt16.Parse(version.Substring(periodIndex2 + 1, periodIndex3 - periodIndex2 - 1));
            int seq = UInt16.Parse(version.Substring(periodIndex3 + 1));
            return (10000000 * major) + (1000000 * minor) + (100000 * point) + seq;
        }

        /// <summary>
        /// The caller passes a closed connection; this opens it, updates the one version row and
        /// closes it again.
        /// </summary>
        public static void SaveVersion(String version, SqlConnection connection)
        {
            connection.Open();
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.Append("UPDATE Version SET Version = @Version");
            SqlCommand command = new SqlCommand(sqlBuilder.ToString(), connection);
            command.Parameters.AddWithValue("@Version", version ?? String.Empty);
            command.ExecuteNonQuery();
            connection.Close();
        }

        /// <summary>
        /// Returns the Version column of the first row, or null when the table has no rows, since
        /// ExecuteScalar returns null for an empty result; the connection must be closed on entry.
        /// </summary>
        public static String LoadVersion(SqlConnection connection)
        {
            connection.Open();
            SqlCommand cmd = new SqlCommand("SELECT Version FROM Version", connection);
            String version = (String)cmd.ExecuteScalar();
            connection.Close();
            return version;
        }

        /// <summary>
        /// Scans every field of the record's class for one whose field name is exactly "Case"; if
        /// several match the last one wins, and null is returned when none does.
        /// </summary>
        public static FieldInfo GetCaseFieldInfo(AdbBaseRecord topRecord)
        {
            // find the field attribute that has the Name "Case"
            FieldInfo caseField = null;
            foreach (AdbFieldAttribute fieldAttribute in topRecord.ClassInfo.fieldList)
            {
                FieldInfo fieldInfo = fieldAttribute.F;
                if (fieldInfo.Name.Equals("Case"))
                {
                    caseField = fieldInfo;
                }
            }
            return caseField;
        }
    

        /// <summary>
        /// The top record's class must have a field named Case, because the looked-up field is used
        /// without a null check.
        /// </summary>
        public static AdbBaseRecord FindSimCaseRecord(AdbTop adbTop)
        {
            AdbBaseRecord topRecord = (AdbBaseRecord)adbTop.TopRecord();
            PropertyInfo pinfo;
            AdbBaseRecord adbCase;

            FieldInfo caseField = GetCaseFieldInfo(topRecord);
            adbCase = (AdbBaseRecord)caseField.GetValue(topRecord);
            if (adbCase == null)
            {
                // A missing case gets a new record with a fresh guid; it is returned to the caller
                // but not stored into the Case field here.
                adbCase = adbTop.CreateRecord(AdbCaseGuid, Guid.NewGuid());
            }

            // Is there a DBGuid field
            pinfo = adbCase.GetType().GetProperty("DBGuid");
            if (((String)pinfo.GetValue(adbCase)) == null)
            {
                pinfo.SetValue(adbCase, Guid.NewGuid().ToString());
            }

            return adbCase;
        }

        /// <summary>
        /// Returns the stored DBGuid, creating and storing a new guid string first when it is null,
        /// so repeated calls on the same record return the same value.
        /// </summary>
        public static String GetCaseDBGuid(AdbBaseRecord adbCase)
        {
            PropertyInfo pinfo = adbCase.GetType().GetProperty("DBGuid");
            String caseDBGuid = (String)pinfo.GetValue(adbCase);
            if (caseDBGuid == null)
            {
                caseDBGuid = Guid.NewGuid().ToString();
                pinfo.SetValue(adbCase, caseDBGuid);
            }

            return caseDBGuid;
        }

        /// <summary>
        /// Overwrites DBGuid without a check, so a null value passed in clears it and the next
        /// GetCaseDBGuid call generates a new one.
        /// </summary>
        public static void SetCaseDBGuid(AdbBaseRecord adbCase, String dbGuid)
        {
            PropertyInfo caseDBGuidProperty = adbCase.GetType().GetProperty("DBGuid");
            caseDBGuidProperty.SetValue(adbCase, dbGuid);
        }

        /// <summary>
        /// Returns -1 when no SimCase row has this path, because ExecuteScalar yields null, which
        /// the int? cast turns into -1. With duplicate paths the first row returned wins.
        /// </summary>
        public static int GetSimCaseId(String caseFilePath, SqlConnection connection)
        {
            connection.Open();
            StringBuilder builder = new StringBuilder();
            builder.Append("SELECT ID FROM SimCase WHERE CaseFilePath = @CaseFilePath");
            SqlCommand command = new SqlCommand(builder.ToString(), connection);
            command.Parameters.AddWithValue("@CaseFilePath", caseFilePath ?? String.Empty);
            int caseId = (int?)command.ExecuteScalar() ?? -1;
            connection.Close();
            return caseId;
        }

        /// <summary>
        /// Returns null when no row matches; otherwise the first matching row fills a SimCaseInfo,
        /// converting the char(36) guid columns back into Guid values. The connection must be
        /// closed on entry and is closed again before returning.
        /// </summary>
        public static SimCaseInfo LoadSimCaseInfo(SqlConnection connection, String caseFilePath)
        {
            SimCaseInfo caseInfo = null;

            connection.Open();

            StringBuilder builder = new StringBuilder();
            builder.Append("SELECT Id, CaseGuid, CaseDBGuid, NextChangeNumber ")
                .Append("FROM SimCase WHERE CaseFilePath = @CaseFilePath");
            SqlCommand command = new SqlCommand(builder.ToString(), connection);
            command.Parameters.AddWithValue("@CaseFilePath", caseFilePath ?? String.Empty);
            SqlDataReader sqlDataReader = command.ExecuteReader();


            if (sqlDataReader.Read())
            {
                int caseId = sqlDataReader.GetInt32(0);
                String caseGuidStr = sqlDataReader.GetString(1);
                String caseDBGuidStr = sqlDataReader.GetString(2);
                long nextChangeNumber = sqlDataReader.GetInt64(3);

                caseInfo = new SimCaseInfo();
                caseInfo.caseId = caseId;
                caseInfo.caseFilePath = caseFilePath;
                caseInfo.caseGuid = new Guid(caseGuidStr);
                caseInfo.caseDBGuid = new Guid(caseDBGuidStr);
                caseInfo.nextChangeNumber = nextChangeNumber;
            }
            connection.Close();
            return caseInfo;
        }

        /// <summary>
        /// For a new case, writes every record straight into the main tables. Otherwise, writes
        /// only records whose change number rose or that are not yet known, then merges them and
        /// applies deletions. A non-new save needs recordGuidToLastChangeNumber and recordGuidToId
        /// filled by an earlier load or new-case save in this process. The connection must be
        /// closed on entry.
        /// </summary>
        public static void SaveAdbDataToDB(SqlConnection connection, SimCaseInfo caseInfo, AdbTop adbTop,
            Dictionary<Guid, AdbTop.typeTable> classTypes,
            Dictionary<Guid, List<AdbBaseRecord>> adbRecordsForTypeMap,
            List<KeyValuePair<long, Guid>> deletedRecords,
            bool isNewSimCase)
        {
            numRecordsSaved = 0;
            numScalarsSaved = 0;
            numArrayElementsSaved = 0;
            HashSet<Guid> deletedRecordGuids = new HashSet<Guid>();

            // A new case starts an empty Id map; it is passed, with the current maximum Id, to the
            // record, scalar and array readers and to the deletion reader.
            if (isNewSimCase)
            {
                recordGuidToId = new Dictionary<Guid, int>();
            }

            // A new case has nothing to merge with, so its rows are bulk-copied into the main
            // tables; a later save copies into the session temp tables that MergeRecordData reads.
            String adbRecordsTableName = isNewSimCase ? "AdbRecords" : "#AdbRecords";
            String scalarFieldsTableName = isNewSimCase ? "ScalarFields" : "#ScalarFields";
            String arrayValuesTableName = isNewSimCase ? "ArrayValues" : "#ArrayValues";

            connection.Open();

            try
            {
                if (isNewSimCase)
                {
                    // Every record's current change number becomes the baseline for the next save
                    // of this case.
                    recordGuidToLastChangeNumber = new Dictionary<Guid, long>();
                    foreach (List<AdbBaseRecord> typeRecords in adbRecordsForTypeMap.Values)
                    {
                        foreach (AdbBaseRecord adbRecord in typeRecords)
                        {
                            recordGuidToLastChangeNumber[adbRecord.MyGuid] = adbRecord.LastChangeNumber;
                        }
                    }
                }
                else
                {
                    // Only the record guid of each deleted entry is used; the long key of each
                    // pair is ignored here.
                    foreach (var deleteRecordEntry in deletedRecords)
                    {
                        deletedRecordGuids.Add(deleteRecordEntry.Value);
                    }

                    Dictionary<Guid, List<AdbBaseRecord>> newAdbRecordsForTypeMap = new Dictionary<Guid, List<AdbBaseRecord>>();
                    foreach (Guid typeGuid in adbRecordsForTypeMap.Keys)
                    {
                        foreach (AdbBaseRecord adbRecord in adbRecordsForTypeMap[typeGuid])
                        {
                            // A record is written if it is unknown, or if its change number rose,
                            // and it is not being deleted. For example, with a stored 12, a record
                            // now at 15 is written and its stored value becomes 15, while a record
                            // still at 12 is skipped.
                            if ((!recordGuidToLastChangeNumber.ContainsKey(adbRecord.MyGuid) ||
                                (recordGuidToLastChangeNumber.ContainsKey(adbRecord.MyGuid) && adbRecord.LastChangeNumber > recordGuidToLastChangeNumber[adbRecord.MyGuid])) &&
                                !deletedRecordGuids.Contains(adbRecord.MyGuid))
                            {

                                if (!newAdbRecordsForTypeMap.ContainsKey(typeGuid))
                                {
                                    newAdbRecordsForTypeMap[typeGuid] = new List<AdbBaseRecord>();
                                }
                                newAdbRecordsForTypeMap[typeGuid].Add(adbRecord);
                                recordGuidToLastChangeNumber[adbRecord.MyGuid] = adbRecord.LastChangeNumber;
                            }
                        }
                    }
                    // From here on only the filtered records are written, so an unchanged case
                    // produces no record, scalar or array rows.
                    adbRecordsForTypeMap = newAdbRecordsForTypeMap;
                    // The temp tables belong to this connection's session, which is why every
                    // later step, including the procedure call, runs on the same open connection.
                    CreateTemporaryTables(connection, true);
                }


                // When nothing changed and nothing was deleted, no bulk copy or merge runs at all.
                if (adbRecordsForTypeMap.Count > 0 || deletedRecordGuids.Count > 0)
                {
                    // COALESCE turns an empty table into -1; the maximum is taken over all cases
                    // because Id is unique across the whole table.
                    int recordId = (int)new SqlCommand("SELECT COALESCE(MAX(Id), -1) FROM AdbRecords", connection).ExecuteScalar();
                    AdbInstanceDataReader adbInstanceDataReader = new AdbInstanceDataReader(adbRecordsForTypeMap, caseInfo, recordGuidToId, recordId);
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        numRecordsSaved = adbInstanceDataReader.count;
                        // The batch size equals the row count, so each table is sent in a single
                        // batch; a count of zero also means one batch to SqlBulkCopy.
                        bulkCopy.BatchSize = adbInstanceDataReader.count;
                        bulkCopy.DestinationTableName = adbRecordsTableName;
                        bulkCopy.WriteToServer(adbInstanceDataReader);
                    }

                    // The scalar and array readers get the same Id map as the record reader and
                    // are written after it, in the same order the tables were created.
                    AdbFieldValueReader adbFieldValueReader = new AdbFieldValueReader(adbTop, adbRecordsForTypeMap, classTypes, caseInfo, recordGuidToId);
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        numScalarsSaved = adbFieldValueReader.count;
                        bulkCopy.BatchSize = adbFieldValueReader.count;
                        bulkCopy.DestinationTableName = scalarFieldsTableName;
                        bulkCopy.WriteToServer(adbFieldValueReader);
                    }

                    AdbArrayValueReader adbArrayValueReader = new AdbArrayValueReader(adbTop, adbRecordsForTypeMap, classTypes, caseInfo, recordGuidToId);
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        numArrayElementsSaved = adbArrayValueReader.count;
                        bulkCopy.BatchSize = adbArrayValueReader.count;
                        bulkCopy.DestinationTableName = arrayValuesTableName;
                        bulkCopy.WriteToServer(adbArrayValueReader);
                    }

                    if (!isNewSimCase)
                    {
                        // Copy the temporary table values into the main tables
                        if (deletedRecordGuids.Count > 0)
                        {
                            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                            {
                                // The deletion reader turns the deleted guids into AdbRecords Ids
                                // through the Id map, and the procedure deletes by those Ids.
                                DeletedRecordDataReader deletedRecordsDataReader = new DeletedRecordDataReader(caseInfo, recordGuidToId, deletedRecordGuids);
                                bulkCopy.BatchSize = deletedRecordsDataReader.count;
                                bulkCopy.DestinationTableName = "#AdbRecordsToDelete";
                                bulkCopy.WriteToServer(deletedRecordsDataReader);
                            }
                        }

                        // Runs the three merges and then the deletions inside the server, against
                        // the temp tables filled above.
                        SqlCommand cmd = new SqlCommand("MergeRecordData");
                        cmd.Connection = connection;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
                // Rethrowing keeps the original stack trace, and the finally block still closes
                // the connection on both paths.
                throw;
            }
            finally
            {
                connection.Close();
                isDataFromDB = false;
            }
        }

        /// <summary>
        /// Creates the session temp tables with the same columns as AdbRecords, ScalarFields and
        /// ArrayValues, so MERGE can copy them by name. Calling it twice on one session fails
        /// because the tables already exist.
        /// </summary>
        public static void CreateTemporaryTables(SqlConnection connection, bool createDeletedRecordsTable)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append("CREATE TABLE \"#AdbRecords\" (" +
                "Id int NOT NULL, " +
                "Guid char(36) NOT NULL, " +
                "ClassGuid char(36) NOT NULL, " +
                "CaseId int NOT NULL, ");
            builder.Append("LastChangeNumber bigint NULL, PRIMARY KEY (Id))");
            new SqlCommand(builder.ToString(), connection).ExecuteNonQuery();

            builder = new StringBuilder();
            builder.Append("CREATE TABLE \"#ScalarFields\" (" +
                "RecordId int NOT NULL, " +
                "CaseId int NOT NULL, " +
                "FieldGuid char(36) NOT NULL, " +
                "IntegerValue int NULL, " +
                "DoubleValue float NULL, " +
                "StringValue nvarchar(max) NULL");
            builder.Append(",PRIMARY KEY (RecordId, FieldGuid))");
            new SqlCommand(builder.ToString(), connection).ExecuteNonQuery();

            builder = new StringBuilder();
            builder.Append("CREATE TABLE \"#ArrayValues\" (" +
                "RecordId int NOT NULL, " +
                "CaseId int NOT NULL, " +
                "FieldGuid char(36) NOT NULL, " +
                "Idx int NOT NULL, " +
                "IntegerId int NULL, " +
                "StringId nvarchar(max) NULL, " +
                "IntegerValue int NULL, " +
                "DoubleValue float NULL, " +
                "StringValue nvarchar(max) NULL");
            builder.Append(",PRIMARY KEY (RecordId, FieldGuid, Idx))");
            new SqlCommand(builder.ToString(), connection).ExecuteNonQuery();

            // The deletion table is needed only when MergeRecordData will run, because the
            // procedure's DELETE statements read it.
            if (createDeletedRecordsTable)
            {
                builder = new StringBuilder();
                builder.Append("CREATE TABLE \"#AdbRecordsToDelete\" (" +
                    "Id int NOT NULL");
                builder.Append(")");
                new SqlCommand(builder.ToString(), connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rebuilds every record of one case in three passes: records, then scalar values, then
        /// array elements. Any assignment that points at another record is queued as a fixup and
        /// applied after all rows are read. On success the static Id and change-number maps
        /// describe the loaded data, so a following save can be incremental.
        /// </summary>
        public static void LoadAdbDataFromDB(String connectionString, int caseId, AdbTop adbTop, Dictionary<Guid, AdbTop.typeTable> classTypes)
        {
            numRecordsLoaded = 0;
            numScalarsLoaded = 0;
            numArrayElementsLoaded = 0;

            // The guid cache shares the same fixup list as adbTop, so references queued through
            // either one run together in DoFixups.
            AdbGuidCache adbGuidCache = new AdbGuidCache();

            // Use a new instance of the Fixup class to store information that is used for fixing up adbTop.
            adbTop.Fixups = new AdbReferenceFixups(adbTop);

            adbGuidCache.Fixups = adbTop.Fixups;

            // recordIdToGuid turns the integer Ids stored in value columns back into record guids;
            // recordGuidToRecord finds the record created for each guid.
            Dictionary<Int32, String> recordIdToGuid = new Dictionary<Int32, String>();
            Dictionary<String, AdbBaseRecord> recordGuidToRecord = new Dictionary<String, AdbBaseRecord>();


            // Create all records of the case
            String commandString = "SELECT * FROM AdbRecords WHERE CaseId=" + caseId;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(commandString, connection);

                SqlDataReader reader = command.ExecuteReader();

                // Columns are read by position from SELECT *, so the order is Id, Guid, ClassGuid
                // as created by CreateDataBaseTables.
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Int32 id = reader.GetInt32(0);
                        String recordGuidStr = reader.GetString(1); // Guid for AdbObject
                        String classGuidStr = reader.GetString(2);

                        // Records are created with their stored guid, so references saved as Ids
                        // map back onto the same identities.
                        AdbBaseRecord baseRecord = adbTop.CreateRecord(new Guid(classGuidStr), new Guid(recordGuidStr));
                        recordGuidToRecord[recordGuidStr] = baseRecord;
                        recordIdToGuid[id] = recordGuidStr;
                        // The loaded top record replaces the one adbTop already holds; the old one
                        // is removed from the record map and from its class's map first, so only
                        // one top record remains.
                        if (classGuidStr.Equals(AdbTopRecordGuid.ToString()))
                        {
                            adbTop.RecordMap.Remove(adbTop._topRecord.MyGuid);
                            adbTop._topRecord.ClassInfo.classRecordMap.Remove(adbTop._topRecord.MyGuid);
                            adbTop._topRecord = baseRecord;
                        }
                        numRecordsLoaded++;
                    }
                }
                reader.Close();


                // Fill in the scalar field values
                command = new SqlCommand("SELECT * FROM ScalarFields WHERE CaseId=" + caseId, connection);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        numScalarsLoaded++;
                        // Positions are RecordId, CaseId, FieldGuid, IntegerValue, DoubleValue,
                        // StringValue; every RecordId must belong to a record read above or the
                        // dictionary lookup throws.
                        Int32 recordId = reader.GetInt32(0);
                        String fieldGuid = reader.GetString(2);

                        String recordGuidStr = recordIdToGuid[recordId];
                        AdbBaseRecord record = recordGuidToRecord[recordGuidStr];
                        AdbFieldAttribute fieldAttribute = record.ClassInfo.fields[new Guid(fieldGuid)];
                        FieldInfo field = fieldAttribute.F;

                        // Generic scalar fields here are Nullable types; the type argument picks
                        // the column to read.
                        if (field.FieldType.IsGenericType)
                        {
                            Type[] argTypes = field.FieldType.GetGenericArguments();
                            if (argTypes[0].Name.Equals("Boolean"))
                            {
                                // Booleans are stored as integers: 1 gives true and any other
                                // number gives false.
                                bool val = reader.GetInt32(3) == 1 ? true : false;
                                field.SetValue(record, val);
                            }
                            else if (argTypes[0].Name.Equals("Int32"))
                            {
                                field.SetValue(record, reader.GetInt32(3));
                            }
                            else if (argTypes[0].Name.Equals("Double"))
                            {
                                field.SetValue(record, reader.GetDouble(4));
                            }
                        }
                        else if (field.FieldType.Name.Equals("Boolean"))
                        {
                            bool val = reader.GetInt32(3) == 1 ? true : false;
                            field.SetValue(record, val);
                        }
                        else if (field.FieldType.Name.Equals("Int32"))
                        {
                            field.SetValue(record, reader.GetInt32(3));
                        }
                        else if (field.FieldType.IsSubclassOf(typeof(AdbBaseRecord)) && !reader.IsDBNull(3))
                        {
                            int targetRecordId = reader.GetInt32(3);
                            if (recordIdToGuid.ContainsKey(targetRecordId))
                            {
                                Guid targetRecordGuid = new Guid(recordIdToGuid[targetRecordId]);
                                adbGuidCache.Fixups.AddReferenceFixup(targetRecordGuid, o =>
                                {
                                    field.SetValue(record, o);
                                }, null);
                            }
                        }
                        else if (field.FieldType.Name.Equals("Double"))
                        {
                            field.SetValue(record, reader.GetDouble(4));
                        }
                        else if (!reader.IsDBNull(5)) // String
                        {
                            field.SetValue(record, reader.GetString(5));
                        }
                    }
                }
                reader.Close();


                // For each array object, records the highest index written in place rather than
                // appended; it is filled only within this method.
                Dictionary<Object, int> arrayHighestIndex = new Dictionary<object, int>();
                // Fill in the array field values
                command = new SqlCommand("SELECT * FROM ArrayValues WHERE CaseId=" + caseId, connection);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        numArrayElementsLoaded++;
                        Int32 recordId = reader.GetInt32(0);
                        String fieldGuid = reader.GetString(2);
                        // Positions are RecordId, CaseId, FieldGuid, Idx, IntegerId, StringId,
                        // IntegerValue, DoubleValue, StringValue.
                        int idx = reader.GetInt32(3);

                        String recordGuidStr = recordIdToGuid[recordId];
                        AdbBaseRecord record = recordGuidToRecord[recordGuidStr];
                        FieldInfo fieldInfo = record.ClassInfo.fields[new Guid(fieldGuid)].F;
                        Type type = fieldInfo.FieldType;
                        Type[] argTypes = fieldInfo.FieldType.GetGenericArguments();
                        bool keyIsAnId = !argTypes[0].Name.Equals("AdbNoId");

                        // The methods are looked up again for every row, because each row can
                        // belong to a different field and container type.
                        MethodInfo setValueAtLocationMethod = type.GetMethod("SetValueAtLocation");
                        MethodInfo setIdMethod = (keyIsAnId) ? type.GetMethod("SetID") : null;
                        MethodInfo appendMethod1 = type.GetMethod("Append", new Type[] { typeof(object) });
                        MethodInfo appendMethod2 = null;
                        MethodInfo[] methods = type.GetMethods();
                        for (int i = 0; i < methods.Count(); i++)
                        {
                            MethodInfo info = methods[i];
                            if (info.Name.Equals("Append") && info.GetParameters().Length == 2)
                            {   // If there are 2 parameters
                                appendMethod2 = methods[i];
                                break;
                            }
                        }

                        Object array = fieldInfo.GetValue(record);
                        // A missing container is built through its (AdbTop, record) constructor
                        // and stored in the field, so later rows for the same field reuse it.
                        if (array == null)
                        {
                            ConstructorInfo constructor = type.GetConstructor(new Type[] { typeof(AdbTop), record.GetType() });
                            array = constructor.Invoke(new Object[] { adbTop, record });
                            fieldInfo.SetValue(record, array);
                        }

                        PropertyInfo lengthProperty = array.GetType().GetProperty("Length");
                        // Length is read before this row is applied and decides between appending
                        // and setting in place.
                        int length = (int)lengthProperty.GetValue(array);
                        // Find out what kind of value is stored for this element.
                        object val = null;
                        // The value is the first non-NULL of the integer, double and string
                        // columns, and stays null when all three are NULL.
                        if (!reader.IsDBNull(6)) // Integer
                        {
                            val = reader.GetInt32(6);
                        }
                        else if (!reader.IsDBNull(7)) // Double
                        {
                            val = reader.GetDouble(7);
                        }
                        else if (!reader.IsDBNull(8)) // String
                        {
                            val = reader.GetString(8);
                        }

                        if (keyIsAnId)
                        {
                            object id = null;
                            // The id is taken the same way from IntegerId, then StringId, and
                            // stays null when both are NULL.
                            if (!reader.IsDBNull(4))  // Integer id
                            {
                                id = reader.GetInt32(4);
                            }
                            else if (!reader.IsDBNull(5)) // String id
                            {
                                id = reader.GetString(5);
                            }

                            // An index at or past the current length is appended, so rows for one
                            // array must arrive in ascending, gap-free order to land at their
                            // stored Idx. For example, with length 3, Idx 3 becomes element 3.
                            if (length <= idx)
                            {
                                // Since we can't predetermine the index of a particular record, we assume the array is monotonically increasing
                                // and do a simple append to fill in the array values
                                if (argTypes[0].IsSubclassOf(typeof(AdbBaseRecord)))
                                {
                                    // When both key and value are records, both Ids are mapped to
                                    // guids: the value append is queued on the value record and
                                    // the key set at idx on the key record. Because the append
                                    // waits for DoFixups, Length does not grow while rows are
                                    // read, so later rows of this array also take this path.
                                    if (argTypes[1].IsSubclassOf(typeof(AdbBaseRecord)))
                                    {
                                        Guid recordGuidForRecordId = new Guid(recordIdToGuid[(int)id]);
                                        Guid recordGuidForValue = new Guid(recordIdToGuid[(int)val]);

                                        adbGuidCache.Fixups.AddReferenceFixup(recordGuidForValue, o =>
                                        {
                                            appendMethod1.Invoke(array, new object[] { o });

                                        }, null);
                                        adbGuidCache.Fixups.AddReferenceFixup(recordGuidForRecordId, o =>
                                        {
                                            setIdMethod.Invoke(array, new object[] { idx, o});
                                        }, null);
                                    }
                                    else
                                    {
                                        // A record key with a plain value becomes one queued
                                        // two-argument Append that runs once the key record is
                                        // resolved.
                                        Guid recordGuidForRecordId = new Guid(recordIdToGuid[(int)id]);
                                        adbGuidCache.Fixups.AddReferenceFixup(recordGuidForRecordId, o =>
                                        {
                                            appendMethod2.Invoke(array, new object[] { o, val });
                                        }, null);
                                    }
                                }
                                else if (argTypes[1].IsSubclassOf(typeof(AdbBaseRecord)) && val != null)
                                {
                                    Guid recordGuidForValue = new Guid(recordIdToGuid[(int)val]);
                                    adbGuidCache.Fixups.AddReferenceFixup(recordGuidForValue, o =>
                                    {
                                        appendMethod2.Invoke(array, new object[] { id, o });
                                    }, null);
                                }
                                else
                                {
                                    // Plain keys and values are appended at once, so Length grows
                                    // for the next row of the same array.
                                    appendMethod2.Invoke(array, new object[] { id, val });
                                }
                            }
                            else // array is not monotonically increasing, so need to explicitly set value at index
                            {
                                // An existing index is overwritten: the key is set at idx, queued
                                // when it is a record, and the value is set the same way below.
                                if (argTypes[0].IsSubclassOf(typeof(AdbBaseRecord)) && id != null)
                                {
                                    Guid recordGuidForRecordId = new Guid(recordIdToGuid[(int)id]);
                                    adbGuidCache.Fixups.AddReferenceFixup(recordGuidForRecordId, o =>
                                    {
                                        setIdMethod.Invoke(array, new object[] { idx, o});
                                    }, null);
                                }
                                else
                                {
                                    setIdMethod.Invoke(array, new object[] { idx, id });
                                }

                                if (argTypes[1].IsSubclassOf(typeof(AdbBaseRecord)) && val != null)
                                {
                                    Guid recordGuidForValue = new Guid(recordIdToGuid[(int)val]);
                                    adbGuidCache.Fixups.AddReferenceFixup(recordGuidForValue, o =>
                                    {
                                        setValueAtLocationMethod.Invoke(array, new object[] { idx, o });
                                    }, null);
                                }
                                else
                                {
                                    setValueAtLocationMethod.Invoke(array, new object[] { idx, val });
                                }
                                // If the array is already tracked, the stored mark becomes the
                                // larger of the current Length and idx; otherwise it becomes idx.
                                // For example, a first in-place set at index 2 stores 2.
                                int highestId = (arrayHighestIndex.ContainsKey(array)) ? (int)lengthProperty.GetValue(array) : -1;
                                arrayHighestIndex[array] = Math.Max(highestId, idx);
                            }
                        }
                        else
                        {
                            // Lists without keys follow the same split: a record value is queued,
                            // appended when idx is at or past Length, and set in place otherwise.
                            if (argTypes[1].IsSubclassOf(typeof(AdbBaseRecord)) && val != null)
                            {
                                Guid recordGuidForValue = new Guid(recordIdToGuid[(int)val]);
                                if (length <= idx)
                                {
                                    adbGuidCache.Fixups.AddReferenceFixup(recordGuidForValue, o =>
                                    {
                                        appendMethod1.Invoke(array, new object[] { o });
                                    }, null);
                                }
                                else
                                {
                                    adbGuidCache.Fixups.AddReferenceFixup(recordGuidForValue, o =>
                                    {
                                        setValueAtLocationMethod.Invoke(array, new object[] { idx, o });
                                    }, null);
                                    int highestId = (arrayHighestIndex.ContainsKey(array)) ? (int)lengthProperty.GetValue(array) : -1;
                                    arrayHighestIndex[array] = Math.Max(highestId, idx);
                                }
                            }
                            else
                            {                                
                                if (length <= idx)
                                {
                                    // Assume array values are loaded in order
                                    appendMethod1.Invoke(array, new object[] { val });
                                }
                                else
                                {
                                    setValueAtLocationMethod.Invoke(array, new object[] { idx, val });
                                    int highestId = (arrayHighestIndex.ContainsKey(array)) ? (int)lengthProperty.GetValue(array) : -1;
                                    arrayHighestIndex[array] = Math.Max(highestId, idx);
                                }
                            }
                        }
                    }
                }
                reader.Close();
            }

            // Runs every queued reference assignment now that every record of the case exists.
            adbTop.Fixups.DoFixups(true);

            // Rebuilds the static maps from the loaded rows, making this load the baseline that
            // the next non-new save compares against.
            recordGuidToId = recordIdToGuid.ToDictionary(p => new Guid(p.Value), p => p.Key);
            // Change numbers are taken after the fixups ran, so they reflect each record's state
            // after loading.
            recordGuidToLastChangeNumber = recordGuidToRecord.Values.ToDictionary(r => r.MyGuid, r => r.LastChangeNumber);
            isDataFromDB = true;
        }

        /// <summary>
        /// Store the length of an array for a table
        /// </summary>
        /// <param name="arrayFieldLengthMap"></param>
        /// <param name="arrayTableName"></param>
        /// <param name="guid"></param>
        /// <param name="len"></param>
        public static void SetArrayFieldLengthForRecord(Dictionary<String, Dictionary<String, int>> arrayFieldLengthMap, String arrayTableName, String guid, int len)
        {
            // Keeps a two-level map from table name to record guid to length, creating the inner
            // map on first use; a second call for the same pair overwrites the earlier length.
            Dictionary<String, int> guidToLen = null;
            if (arrayFieldLengthMap.ContainsKey(arrayTableName))
            {
                guidToLen = arrayFieldLengthMap[arrayTableName];
            }
            else
            {
                guidToLen = new Dictionary<string, int>();
                arrayFieldLengthMap[arrayTableName] = guidToLen;
            }
            guidToLen[guid] = len;
        }

        /// <summary>
        /// Check to see what the array length is for a particular record.
        /// If it isn't in the table, return -1;
        /// </summary>
        /// <param name="arrayFieldLengthMap"></param>
        /// <param name="arrayTableName"></param>
        /// <param name="guid"></param>
        /// <returns>The length of the array for the record for this table.  -1 if this table doesn't have an entry for the guid.</returns>
        public static int GetArrayFieldLengthForRecord(Dictionary<String, Dictionary<String, int>> arrayFieldLengthMap, String arrayTableName, String guid)
        {
            // For example, a table name that is present but a guid that was never stored still
            // returns -1.
            int len = -1;
            if (arrayFieldLengthMap.ContainsKey(arrayTableName))
            {
                Dictionary<String, int> guidToLen = arrayFieldLengthMap[arrayTableName];
                if (guidToLen.ContainsKey(guid))
                {
                    len = guidToLen[guid];
                }
            }
            return len;
        }

        public static SimCaseInfo CreateSimCaseInfo(SqlConnection connection, String caseFilePath, AdbBaseRecord adbCase, long nextChangeNumber)
        {
            connection.Open();
            // The new case Id is one more than the current maximum, so an empty SimCase table
            // gives the first case Id 1.
            int caseId = (int)new SqlCommand("SELECT COALESCE(MAX(Id), 0) FROM SimCase", connection).ExecuteScalar() + 1;
            String caseDBGuid = (String)adbCase.GetType().GetProperty("DBGuid").GetValue(adbCase);

            SimCaseInfo caseInfo = new SimCaseInfo();
            caseInfo.caseFilePath = caseFilePath;
            caseInfo.caseId = caseId;
            caseInfo.caseGuid = adbCase.MyGuid;
            // When the case has no DBGuid, GetCaseDBGuid creates and stores one, so the SimCase
            // row and the record agree.
            caseInfo.caseDBGuid = new Guid(caseDBGuid ?? GetCaseDBGuid(adbCase));
            caseInfo.nextChangeNumber = nextChangeNumber;

            StringBuilder builder = new StringBuilder();
            builder.Append("INSERT INTO SimCase (Id, CaseFilePath, CaseGuid, CaseDBGuid, NextChangeNumber) ");
            // Guid values are written in their default 36-character form, which matches the
            // char(36) columns; only the path is passed as a parameter.
            builder.Append("VALUES (").Append(caseInfo.caseId.ToString()).Append(",@CaseFilePath,'").Append(caseInfo.caseGuid).Append("','");
            builder.Append(caseInfo.caseDBGuid).Append("',").Append(caseInfo.nextChangeNumber).Append(")");

            SqlCommand insertCommand = new SqlCommand(builder.ToString(), connection);
            insertCommand.Parameters.AddWithValue("@CaseFilePath", caseInfo.caseFilePath ?? String.Empty);
            insertCommand.ExecuteNonQuery();

            connection.Close();

            return caseInfo;
        }

        /// <summary>
        /// Joins the class guid and field guid with an "@", giving a name unique to one field of
        /// one class.
        /// </summary>
        private static String getArrayTableName(Guid classGuid, Guid fieldGuid)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(classGuid.ToString()).Append("@").Append(fieldGuid.ToString());
            return builder.ToString();
        }

        /// <summary>
        /// Booleans are stored as int, and any type not listed, such as a record reference, maps to
        /// char(36), the width of a guid string.
        /// </summary>
        private static String getSqlDataType(String csType)
        {
            String sqlType = null;
            if (csType.Equals("Boolean"))
            {
                sqlType = "int";
            }
            else if (csType.Equals("Double"))
            {
                sqlType = "float";
            }
            else if (csType.Equals("Int32"))
            {
                sqlType = "int";
            }
            else if (csType.Equals("String"))
            {
                sqlType = "nvarchar(max)";
            }
            else
            {
                sqlType = "char(36)";
            }
            return sqlType;
        }

        /// <summary>
        /// Returns null for strings, guids and every other type, so the caller falls back to the
        /// default column type.
        /// </summary>
        private static Type GetDataColumnDataType(String adbType)
        {
            Type dataType = null;
            if (adbType.Equals("Double"))
            {
                dataType = typeof(Double);
            }
            else if (adbType.Equals("Boolean"))
            {
                dataType = typeof(int);
            }
            else if (adbType.Equals("Int32"))
            {
                dataType = typeof(int);
            }
            else
            {
                dataType = null; // For Guids and strings, we will use most the default SqlType
            }
            return dataType;
        }

        /// <summary>
        /// Writes two text files per record class into a folder named after the case: one with the
        /// scalar fields of each record, one with the array elements. Records are ordered by
        /// MyGuid, so dumps of the same data can be compared line by line.
        /// </summary>
        public static void PrintAdbClasses(String caseFilePath, String directory, Dictionary<Guid, AdbTop.typeTable> classTypes,
            Dictionary<Guid, List<AdbBaseRecord>> adbRecordsForTypeMap)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Everything from the first dot on is cut, so "plant.v2.case" becomes the folder
            // "plant".
            if (caseFilePath.Contains("."))
            {
                caseFilePath = caseFilePath.Substring(0, caseFilePath.IndexOf("."));
            }
            String caseDirectory = directory + "\\" + caseFilePath + "\\";

            if (!Directory.Exists(caseDirectory))
            {
                Directory.CreateDirectory(caseDirectory);
            }

            foreach (Guid classGuid in adbRecordsForTypeMap.Keys)
            {
                List<AdbBaseRecord> adbRecords = adbRecordsForTypeMap[classGuid];
                // Each list must be non-empty, since the file name comes from the type of element
                // zero.
                String adbTypeName = adbRecords[0].GetType().Name;

                StringBuilder sb = new StringBuilder();
                int id = 0;

                AdbClassInfo classInfo = classTypes[classGuid].classInfo;
                foreach (AdbBaseRecord adbRecord in adbRecords.OrderBy(t => t.MyGuid))
                {
                    // Records are numbered from 1 in MyGuid order, the same numbering the array
                    // file uses.
                    sb.Append("\r\n" + adbTypeName + (++id) + "\r\n");
                    sb.Append("Guid " + adbRecord.MyGuid + "\r\n");
                    sb.Append("LastChangeNumber " + adbRecord.LastChangeNumber + "\r\n");

                    // Scalar fields are printed in field-name order; array fields are skipped here
                    // and printed in the second file.
                    foreach (AdbFieldAttribute field in classInfo.fields.Values.OrderBy(p => p.F.Name))
                    {
                        FieldInfo fieldInfo = field.F;
                        if (fieldInfo.FieldType.IsGenericType && fieldInfo.FieldType.GetGenericTypeDefinition() != typeof(Nullable<>))
                        {
                            continue;
                        }

                        sb.Append(fieldInfo.Name + " ");

                        // A Nullable field prints its underlying type name, and a record reference
                        // prints char(36), the form it would take in the database.
                        if (fieldInfo.FieldType.IsGenericType)
                        {
                            String genericType = fieldInfo.FieldType.GetGenericArguments()[0].Name;
                            sb.Append(genericType);
                        }
                        else if (fieldInfo.FieldType.IsSubclassOf(typeof(AdbBaseRecord)))
                        {
                            sb.Append("char(36)");
                        }
                        else
                        {
                            String genericType = fieldInfo.FieldType.Name;
                            sb.Append(genericType);
                        }

                        Object val = fieldInfo.GetValue(adbRecord);
                        if (val == null)
                        {
                            sb.Append(" null");
                        }
                        else if (fieldInfo.FieldType.IsSubclassOf(typeof(AdbBaseRecord)))
                        {
                            sb.Append(" " + ((AdbBaseRecord)val).MyGuid);
                        }
                        else if (fieldInfo.FieldType.Equals(typeof(AdbIOReal)))
                        {
                            AdbIOReal ior = (AdbIOReal)val;
                            double calculated = (double)ior.Value(new object[] { "Calculated" }, 0);
                            sb.Append("\r\n  Calculated: " + calculated + "\r\n");
                            double input = (double)ior.Value(new object[] { "Input" }, 0);
                            sb.Append("  Input: " + input);
                        }
                        else
                        {
                            sb.Append(" " + val.ToString());
                        }
                        sb.Append("\r\n");
                    }
                }
                if (sb.Length > 0)
                {
                    File.WriteAllText(caseDirectory + adbTypeName + ".txt", sb.ToString());
                }

                sb = new StringBuilder();
                id = 1;
                foreach (AdbBaseRecord adbRecord in adbRecordsForTypeMap[classGuid].OrderBy(p => p.MyGuid))
                {
                    sb.Append("\r\n" + adbTypeName + id + "\r\n");
                    // Array fields are printed in field-guid order; each element prints its index,
                    // its id when the list has keys, and its value, with record keys and values
                    // shown as their MyGuid.
                    foreach (Guid fieldGuid in classInfo.fields.Keys.OrderBy(p => p.ToString()))
                    {
                        AdbFieldAttribute fieldAttribute = classInfo.fields[fieldGuid];
                        FieldInfo fieldInfo = fieldAttribute.F;
                        String name = fieldInfo.Name;

                        if (fieldInfo.FieldType.IsGenericType && fieldInfo.FieldType.GetGenericTypeDefinition() != typeof(Nullable<>))
                        {
                            Type[] argTypes = fieldInfo.FieldType.GetGenericArguments();
                            bool keyIsAnId = !argTypes[0].Name.Equals("AdbNoId");

                            Object array = fieldInfo.GetValue(adbRecord);
                            if (array != null)
                            {
                                Type arrayType = array.GetType();

                                int length = (int)arrayType.GetProperty("Length").GetValue(array);
                                if (length > 0)
                                {
                                    sb.Append(name + "\r\n");
                                    if (sb.Length > 0)
                                    {
                                        MethodInfo valuAtLocationMethod = arrayType.GetMethod("ValueAtLocation");
                                        MethodInfo idAtLocationMethod = keyIsAnId ? arrayType.GetMethod("IDAtLocation") : null;

                                        for (int i = 0; i < length; i++)
                                        {
                                            Object val = valuAtLocationMethod.Invoke(array, new object[] { i });
                                            if (argTypes[1].IsSubclassOf(typeof(AdbBaseRecord)))
                                            {
                                                val = ((AdbBaseRecord)val).MyGuid;
                                            }
                                            if (keyIsAnId)
                                            {
                                                Object key = idAtLocationMethod.Invoke(array, new object[] { i });
                                                if (argTypes[0].IsSubclassOf(typeof(AdbBaseRecord)))
                                                {
                                                    key = ((AdbBaseRecord)key).MyGuid;
                                                }
                                                sb.Append(i + "  Id: " + key + " Value: " + val + "\r\n");
                                            }
                                            else
                                            {
                                                sb.Append(i + "  Value: " + val + "\r\n");
                                            }
                                        } // END for each element of array
                                    }
                                } // END if there are array elements
                            } // END if array is not null
                        } // END if it's an array
                    } // END for all fields of this type.
                    id++;
                } // END for all instances of this type
                if (sb.Length > 0)
                {
                    File.WriteAllText(caseDirectory + adbTypeName + "-Arrays.txt", sb.ToString());
                }
            } // END for all types
        }

        /// <summary>
        /// Print the scalar and array values stored for a case, showing field names in place of field guids.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="caseId"></param>
        /// <param name="caseName"></param>
        /// <param name="adbTop"></param>
        /// <param name="adbRecordsForTypeMap"></param>
        public static void PrintDBables(String connectionString, string caseId, String caseName,
            AdbTop adbTop, Dictionary<Guid, List<AdbBaseRecord>> adbRecordsForTypeMap)
        {
            List<String> guids = new List<String>();
            Dictionary<String, String> recordGuidToAdbClass = new Dictionary<String, String>();
            Dictionary<String, int> recordGuidToId = new Dictionary<String, int>();
            Dictionary<String, String> fieldGuidToName = new Dictionary<String, String>();

            String commandString = "SELECT * FROM AdbRecords WHERE CaseId=@CaseId";
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                SqlCommand command = new SqlCommand(commandString, connection);
                command.Parameters.AddWithValue("@CaseId", caseId);

                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Int32 id = reader.GetInt32(0);
                        String recordGuidStr = reader.GetString(1); // Guid for AdbObject
                        String classGuidStr = reader.GetString(2);
                        Type adbType = adbTop.GetTypeForGuid(classGuidStr);

                        guids.Add(recordGuidStr);
                        recordGuidToId[recordGuidStr] = id;
                        recordGuidToAdbClass[recordGuidStr] = adbType.Name;
                    }
                }
                reader.Close();
                // Guids are grouped by class name; List.Sort is not stable, so records of the same
                // class come out in no set order.
                guids.Sort(delegate (string o1, string o2)
                {
                    return recordGuidToAdbClass[o1].CompareTo(recordGuidToAdbClass[o2]);
                });

                StringBuilder builder = new StringBuilder();

                foreach (String recordGuidStr in guids)
                {
                    // The field-name map is filled from each record's class before its rows are
                    // read, so every FieldGuid in its rows can be named.
                    foreach (KeyValuePair<Guid, AdbFieldAttribute> fieldEntry in ((AdbBaseRecord)adbTop.FindRecord(recordGuidStr)).ClassInfo.fields)
                    {
                        fieldGuidToName[fieldEntry.Key.ToString()] = fieldEntry.Value.F.Name;
                    }
                    String adbTypeName = recordGuidToAdbClass[recordGuidStr];
                    int recordId = recordGuidToId[recordGuidStr];

                    builder.Append(adbTypeName + " " + recordId + "\r\n");

                    command = new SqlCommand("SELECT * FROM ScalarFields WHERE CaseId=@CaseId"
                        + " AND RecordId = '" + recordId + "'", connection);
                    command.Parameters.AddWithValue("@CaseId", caseId);
                    reader = command.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            String fieldGuid = reader.GetString(2);
                            String fieldName = fieldGuidToName[fieldGuid];

                            // Only the first non-NULL value column is printed; a row whose three
                            // value columns are all NULL prints nothing.
                            for (int i = 3; i < 6; i++)
                            {
                                String val = null;
                                if (!reader.IsDBNull(i))
                                {
                                    if (i == 3)
                                    {
                                        val = reader.GetInt32(i).ToString();
                                    }
                                    else if (i == 4)
                                    {
                                        val = reader.GetDouble(i).ToString();
                                    }
                                    else
                                    {
                                        val = reader.GetString(i);
                                    }

                                    builder.Append("  " + fieldName + ": " + val + "\r\n");
                                    break;
                                }
                            }
                        }
                    }
                    reader.Close();
                }
                File.WriteAllText("C:\\Users\\devuser\\Desktop\\MDF Database\\" + caseName + "-Scalars.txt", builder.ToString());


                builder = new StringBuilder();
                foreach (String recordGuidStr in guids)
                {
                    foreach (KeyValuePair<Guid, AdbFieldAttribute> fieldEntry in ((AdbBaseRecord)adbTop.FindRecord(recordGuidStr)).ClassInfo.fields)
                    {
                        fieldGuidToName[fieldEntry.Key.ToString()] = fieldEntry.Value.F.Name;
                    }
                    int recordId = recordGuidToId[recordGuidStr];
                    String adbTypeName = recordGuidToAdbClass[recordGuidStr];

                    builder.Append(adbTypeName + " " + recordId + "\r\n");

                    command = new SqlCommand("SELECT * FROM ArrayValues WHERE CaseId=@CaseId AND RecordId = " + recordId, connection);
                    command.Parameters.AddWithValue("@CaseId", caseId);
                    reader = command.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            String fieldGuid = reader.GetString(2);
                            String fieldName = fieldGuidToName[fieldGuid];
                            int idx = reader.GetInt32(3);

                            String id = null;
                            String val = null;
                            // All five columns are scanned; id ends up from StringId when set,
                            // else IntegerId, and the value from the last non-NULL value column. A
                            // keyless element prints as name[idx]: value.
                            for (int i = 4; i < 9; i++)
                            {
                                if (!reader.IsDBNull(i))
                                {
                                    if (i == 4)
                                    {
                                        id = reader.GetInt32(i).ToString();
                                    }
                                    else if (i == 5)
                                    {
                                        id = reader.GetString(i);
                                    }
                                    else if (i == 6)
                                    {
                                        val = reader.GetInt32(i).ToString();
                                    }
                                    else if (i == 7)
                                    {
                                        val = reader.GetDouble(i).ToString();
                                    }
                                    else if (i == 8)
                                    {
                                        val = reader.GetString(i);
                                    }
                                }
                            }
                            if (id != null)
                            {
                                builder.Append("  " + fieldName + "[" + idx + "]: " + id + " --> " + val + "\r\n");
                            }
                            else
                            {
                                builder.Append("  " + fieldName + "[" + idx + "]: " + val + "\r\n");
                            }
                        }
                    }
                    reader.Close();
                }
                File.WriteAllText("C:\\Users\\devuser\\Desktop\\MDF Database\\" + caseName + "-Arrays.txt", builder.ToString());
            } // END using connection
        }

        /// <summary>
        /// Column 1 of SimCase is CaseFilePath; each path is also written to the console before the
        /// list is returned.
        /// </summary>
        public static List<String> ListSimCases(String connectionString)
        {
            List<String> list = new List<String>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("SELECT * FROM ");
                builder.Append("SimCase");

                connection.Open();
                SqlCommand command = new SqlCommand(builder.ToString(), connection);

                SqlDataReader reader = command.ExecuteReader();

                while (reader.Read())
                {
                    String caseFilePath = reader.GetString(1);
                    list.Add(caseFilePath);
                }
            }
            foreach (String caseFilePath in list)
            {
                System.Console.WriteLine(caseFilePath);
            }
            return list;
        }

        /// <summary>
        /// Does nothing when no SimCase row has this path. LoadSimCaseInfo opens and closes the
        /// connection, so it is closed again before being reopened below.
        /// </summary>
        public static void DeleteCaseFromDB(SqlConnection connection, String caseFilePath)
        {
            SimCaseInfo caseInfo = LoadSimCaseInfo(connection, caseFilePath);
            if (caseInfo == null)
            {
                return;
            }
            String caseGuidStr = caseInfo.caseGuid.ToString();

            String query = "SELECT * FROM sysobjects WHERE xtype = 'U'";
            try
            {
                connection.Open();
                SqlCommand command = new SqlCommand(query, connection);
                List<String> list = new List<String>();
                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        String tableName = reader.GetString(0);
                        list.Add(tableName);
                    }
                }
                reader.Close();

                // Every user table except Version and SimCase is cleared by CaseId, so any such
                // table must have a CaseId column or its DELETE throws.
                foreach (String tableName in list)
                {
                    if (!tableName.Equals("Version") && !tableName.Equals("SimCase"))
                    {
                        SqlCommand deleteCmd = new SqlCommand("DELETE FROM \"" + tableName + "\" WHERE CaseId=@CaseId", connection);
                        deleteCmd.Parameters.AddWithValue("@CaseId", caseInfo.caseId);
                        deleteCmd.ExecuteNonQuery();
                    }
                }

                // The SimCase row is removed last, by CaseGuid, after all other rows of the case
                // are gone.
                SqlCommand deleteCmd2 = new SqlCommand("DELETE FROM SimCase WHERE CaseGuid =@CaseGuid", connection);
                deleteCmd2.Parameters.AddWithValue("@CaseGuid", caseGuidStr);
                deleteCmd2.ExecuteNonQuery();
                connection.Close();
            }
            catch (IOException) { }
        }

        public AdbDataSet() { }
    }
}

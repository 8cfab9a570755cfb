// Stand-in for System.Data.SqlClient (SQL Server cannot be had here): only the members that AdbDataSet calls.
// The connection string names a database file, stored through Microsoft.Data.Sqlite; the T-SQL that AdbDataSet
// sends is carried out as SQL Server would (see TSql below).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        private string _connectionString;

        public SqlConnection(string connectionString)
        {
            // A bare file name is taken as the data source here, while SqlConnection throws
            // ArgumentException on a string that is not key=value pairs.
            _connectionString = new SqliteConnectionStringBuilder(connectionString.Contains('=') ? connectionString : "Data Source=" + connectionString)
            {
                Pooling = false
            }.ToString();
        }

        internal SqliteConnection Connection { get; private set; }

        /// <summary>
        /// Opens the database; its # tables live until Close, as SQL Server's temporary tables do
        /// </summary>
        public void Open()
        {
            Connection = new SqliteConnection(_connectionString);
            Connection.Open();
            new SqliteCommand("CREATE TABLE IF NOT EXISTS " + TSql.Procedures + " (Name TEXT PRIMARY KEY, Body TEXT)", Connection).ExecuteNonQuery();
        }

        public void Close()
        {
            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class SqlParameterCollection
    {
        internal List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();

        public void AddWithValue(string parameterName, object value)
        {
            Values.Add(new KeyValuePair<string, object>(parameterName, value));
        }
    }

    public class SqlCommand
    {
        public SqlCommand(string commandText)
        {
            CommandText = commandText;
            CommandType = CommandType.Text;
            Parameters = new SqlParameterCollection();
        }

        public SqlCommand(string commandText, SqlConnection connection)
            : this(commandText)
        {
            Connection = connection;
        }

        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public CommandType CommandType { get; set; }
        public SqlParameterCollection Parameters { get; private set; }

        private string Text
        {
            get
            {
                string ret = CommandText;
                if (CommandType == CommandType.StoredProcedure)
                {
                    SqliteCommand body = new SqliteCommand("SELECT Body FROM " + TSql.Procedures + " WHERE Name = @Name", Connection.Connection);
                    body.Parameters.AddWithValue("@Name", CommandText);
                    ret = (string)body.ExecuteScalar() ?? throw new SqlException("Could not find stored procedure '" + CommandText + "'.");
                }
                return ret;
            }
        }

        private List<SqliteCommand> Commands()
        {
            List<SqliteCommand> ret = new List<SqliteCommand>();
            foreach (string statement in TSql.Translate(Text))
            {
                SqliteCommand command = new SqliteCommand(statement, Connection.Connection);
                foreach (KeyValuePair<string, object> parameter in Parameters.Values.Where(p => statement.Contains(p.Key)))
                {
                    // A null value is sent as NULL here, while SqlClient treats a parameter whose
                    // value is null as not supplied.
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
                ret.Add(command);
            }
            return ret;
        }

        public int ExecuteNonQuery()
        {
            int ret = 0;
            try
            {
                foreach (SqliteCommand command in Commands())
                {
                    // A batch made only of statements such as CREATE TABLE gives 0 here, where SQL
                    // Server gives -1.
                    ret += Math.Max(0, command.ExecuteNonQuery());
                }
            }
            catch (SqliteException e)
            {
                throw new SqlException(e.Message);
            }
            return ret;
        }

        public SqlDataReader ExecuteReader()
        {
            try
            {
                // Single() makes a batch of more than one statement throw
                // InvalidOperationException, where SqlClient returns each result set through
                // NextResult.
                return new SqlDataReader(Commands().Single().ExecuteReader());
            }
            catch (SqliteException e)
            {
                throw new SqlException(e.Message);
            }
        }

        public object ExecuteScalar()
        {
            object ret = null;
            using (SqlDataReader reader = ExecuteReader())
            {
                if (reader.Read())
                {
                    ret = reader.GetValue(0);
                }
            }
            return ret;
        }
    }

    /// <summary>
    /// Rows of a query, integers as int unless their column is declared bigint
    /// </summary>
    public class SqlDataReader : IDisposable
    {
        private SqliteDataReader _reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public bool HasRows { get { return _reader.HasRows; } }
        public bool Read() { return _reader.Read(); }
        public bool IsDBNull(int i) { return _reader.IsDBNull(i); }
        /// <summary>
        /// These getters convert any convertible value, while SqlDataReader's typed getters throw
        /// InvalidCastException when the column's type differs.
        /// </summary>
        public int GetInt32(int i) { return Convert.ToInt32(_reader.GetValue(i)); }
        public long GetInt64(int i) { return Convert.ToInt64(_reader.GetValue(i)); }
        public double GetDouble(int i) { return Convert.ToDouble(_reader.GetValue(i)); }
        public string GetString(int i) { return Convert.ToString(_reader.GetValue(i)); }

        public object GetValue(int i)
        {
            object ret = _reader.GetValue(i);
            if (ret is long && !string.Equals(_reader.GetDataTypeName(i), "bigint", StringComparison.OrdinalIgnoreCase))
            {
                ret = Convert.ToInt32(ret);
            }
            // SQL NULL comes back as null here, and so from ExecuteScalar too, where
            // SqlDataReader.GetValue and SqlCommand.ExecuteScalar give DBNull.Value.
            return ret == DBNull.Value ? null : ret;
        }

        public void Close()
        {
            _reader.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// Inserts the rows of a data reader into the destination table, column by column
    /// </summary>
    public class SqlBulkCopy : IDisposable
    {
        private SqlConnection _connection;

        public SqlBulkCopy(SqlConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// BatchSize is ignored, and WriteToServer runs one INSERT per row.
        /// </summary>
        public int BatchSize { get; set; }
        public string DestinationTableName { get; set; }

        public void WriteToServer(IDataReader reader)
        {
            string values = string.Join(", ", Enumerable.Range(0, reader.FieldCount).Select(i => "@p" + i));
            SqliteCommand insert = new SqliteCommand("INSERT INTO \"" + DestinationTableName + "\" VALUES (" + values + ")", _connection.Connection);
            while (reader.Read())
            {
                insert.Parameters.Clear();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    insert.Parameters.AddWithValue("@p" + i, reader.GetValue(i));
                }
                insert.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// This class holds only a message, while the real SqlException is sealed, has no public
    /// constructor and also carries Number and Errors.
    /// </summary>
    public class SqlException : Exception
    {
        public SqlException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The T-SQL of AdbDataSet in SQLite's words: # tables are temporary, NVARCHAR(MAX) is NVARCHAR,
    /// procedures are kept in a table, sysobjects lists the tables, MERGE is an UPDATE and an INSERT,
    /// and statements may follow each other without ';'
    /// </summary>
    internal static class TSql
    {
        public const string Procedures = "\"__Procedures\"";
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static IEnumerable<string> Translate(string sql)
        {
            Match create = Regex.Match(sql, @"^\s*exec\s*\(\s*'CREATE PROCEDURE (\w+) AS (.*)'\s*\)\s*$", Options);
            Match drop = Regex.Match(sql, @"DROP PROCEDURE (\w+)", Options);
            if (create.Success)
            {
                yield return "INSERT OR REPLACE INTO " + Procedures + " (Name, Body) VALUES ('" + create.Groups[1].Value + "', '" + create.Groups[2].Value + "')";
            }
            else if (drop.Success)
            {
                yield return "DELETE FROM " + Procedures + " WHERE Name = '" + drop.Groups[1].Value + "'";
            }
            else
            {
                sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", Options);
                sql = Regex.Replace(sql, @"CREATE TABLE ""#", "CREATE TEMP TABLE \"#", Options);
                sql = Regex.Replace(sql, @"(?<![""\[\w])#(\w+)", "\"#$1\"");
                sql = Regex.Replace(sql, @"SELECT \* FROM sysobjects WHERE xtype = 'U'",
                    "SELECT name FROM sqlite_master WHERE type = 'table' AND name <> " + Procedures.Replace('"', '\''), Options);
                foreach (string statement in Regex.Split(sql, @";|(?=\bDELETE FROM\b)", Options).Where(s => !string.IsNullOrWhiteSpace(s)))
                {
                    Match merge = Regex.Match(statement, @"MERGE INTO (\w+) as Target USING (\S+) AS Source ON (.*?) WHEN MATCHED THEN UPDATE SET (.*?) " +
                        @"WHEN NOT MATCHED BY TARGET THEN INSERT (\(.*?\)) VALUES \((.*?)\)", Options);
                    if (merge.Success)
                    {
                        string target = merge.Groups[1].Value, source = merge.Groups[2].Value, on = merge.Groups[3].Value;
                        yield return "UPDATE " + target + " AS Target SET " + Regex.Replace(merge.Groups[4].Value, @"Target\.(\w+)\s*=", "$1 =") +
                            " FROM " + source + " AS Source WHERE " + on;
                        yield return "INSERT INTO " + target + " " + merge.Groups[5].Value + " SELECT " + merge.Groups[6].Value + " FROM " + source +
                            " AS Source WHERE NOT EXISTS (SELECT 1 FROM " + target + " AS Target WHERE " + on + ")";
                    }
                    else
                    {
                        yield return statement;
                    }
                }
            }
        }
    }
}

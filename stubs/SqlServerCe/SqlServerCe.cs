// Stand-in for SQL Server Compact's System.Data.SqlServerCe provider, which runs only on Win32.
// It holds just the members ConvertSCE calls and hands the work on to System.Data.SQLite, so an
// .sdf file here is an SQLite database.
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        readonly SQLiteConnection _connection;

        /// <summary>
        /// Takes the provider's keys: Data Source, File Mode (Read Only opens the file read-only)
        /// and Temp File Directory (SQLite keeps no temporary database copy, so it is not needed).
        /// As with the provider, a database file that does not exist is an error.
        /// </summary>
        public SqlCeConnection(string connectionString)
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            SQLiteConnectionStringBuilder sqlite = new SQLiteConnectionStringBuilder();
            sqlite.DataSource = ((string)given["Data Source"]).Trim();
            sqlite.FailIfMissing = true;
            object mode;
            if (given.TryGetValue("File Mode", out mode))
            {
                // Only "Read Only" is honoured here. Any other File Mode value, such as the
                // provider's Exclusive or Shared Read, opens the SQLite file read-write without
                // the locking that SQL Server Compact applies for those modes.
                sqlite.ReadOnly = string.Equals(((string)mode).Trim(), "Read Only", StringComparison.OrdinalIgnoreCase);
            }
            _connection = new SQLiteConnection(sqlite.ConnectionString);
        }

        public void Open() { _connection.Open(); }
        public void Close() { _connection.Close(); }
        public SqlCeCommand CreateCommand() { return new SqlCeCommand(_connection.CreateCommand()); }
        public void Dispose() { _connection.Dispose(); }
    }

    public sealed class SqlCeCommand
    {
        readonly SQLiteCommand _command;

        internal SqlCeCommand(SQLiteCommand command)
        {
            _command = command;
            Parameters = new SqlCeParameterCollection(command.Parameters);
        }

        public string CommandText { get { return _command.CommandText; } set { _command.CommandText = value; } }
        public SqlCeParameterCollection Parameters { get; private set; }
        public SqlCeParameter CreateParameter() { return new SqlCeParameter(_command.CreateParameter()); }
        public void Prepare() { _command.Prepare(); }
        public SqlCeDataReader ExecuteReader() { return new SqlCeDataReader(_command.ExecuteReader()); }
        public SqlCeDataReader ExecuteReader(CommandBehavior behavior) { return new SqlCeDataReader(_command.ExecuteReader(behavior)); }
    }

    public sealed class SqlCeParameter
    {
        internal readonly SQLiteParameter Inner;

        internal SqlCeParameter(SQLiteParameter inner) { Inner = inner; }

        public DbType DbType { get { return Inner.DbType; } set { Inner.DbType = value; } }
        public ParameterDirection Direction { get { return Inner.Direction; } set { Inner.Direction = value; } }
        public string ParameterName { get { return Inner.ParameterName; } set { Inner.ParameterName = value; } }
        public int Size { get { return Inner.Size; } set { Inner.Size = value; } }
        public object Value { get { return Inner.Value; } set { Inner.Value = value; } }
    }

    public sealed class SqlCeParameterCollection
    {
        readonly SQLiteParameterCollection _parameters;

        internal SqlCeParameterCollection(SQLiteParameterCollection parameters) { _parameters = parameters; }

        public SqlCeParameter Add(SqlCeParameter parameter)
        {
            _parameters.Add(parameter.Inner);
            return parameter;
        }

        public SqlCeParameter AddWithValue(string parameterName, object value)
        {
            return new SqlCeParameter(_parameters.AddWithValue(parameterName, value));
        }

        public void Clear() { _parameters.Clear(); }
    }

    public sealed class SqlCeDataReader : IDisposable
    {
        readonly SQLiteDataReader _reader;

        internal SqlCeDataReader(SQLiteDataReader reader) { _reader = reader; }

        public bool Read() { return _reader.Read(); }
        public long GetInt64(int ordinal) { return _reader.GetInt64(ordinal); }
        public int GetInt32(int ordinal) { return _reader.GetInt32(ordinal); }
        public string GetString(int ordinal) { return _reader.GetString(ordinal); }
        public bool GetBoolean(int ordinal) { return _reader.GetBoolean(ordinal); }
        public DateTime GetDateTime(int ordinal) { return _reader.GetDateTime(ordinal); }
        public void Dispose() { _reader.Dispose(); }
    }
}

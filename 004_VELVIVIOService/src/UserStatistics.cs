/*
 * Keeps per-user statistics in a SQLite database with, for each category, a detail table of
 * per-file rows and a totals table whose rows triggers keep equal to the sums of the matching
 * detail rows. Create builds that schema on its own short-lived connection, while the public
 * methods work through the shared _connection. SetStatistic and DeleteStatistic first make sure a
 * zero totals row exists for the key, then insert, update or delete a detail row using prepared
 * commands that are built on first use and cached per category. Writes accumulate in one open
 * transaction that is committed after more than 20000 writes or on Close, and each commit discards
 * the cached write commands so they are rebuilt against the next transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Runtime.InteropServices;

partial class UserStatistics : IDisposable
{
    // Helper class.
    protected class Commands
    {
        /// <summary>
        /// Cached per category: each command is created and prepared on first use, and its
        /// parameter objects are kept so later calls only assign Value. The insert, insertTotal,
        /// update and delete commands are bound to the transaction current when they were built,
        /// which is why ResetCommands drops them after a commit; the exists and totals queries are
        /// never given a transaction and stay cached.
        /// </summary>
        public SQLiteCommand _existsCommand;
        public SQLiteParameter _existsFileIDParam;
        public SQLiteParameter _existsSourceIDParam;
        public SQLiteParameter _existsDestinationIDParam;
        public SQLiteCommand _existsTotalCommand;
        public SQLiteParameter _existsTotalSourceIDParam;
        public SQLiteParameter _existsTotalDestinationIDParam;
        public SQLiteCommand _insertTotalCommand;
        public SQLiteParameter _insertTotalSourceIDParam;
        public SQLiteParameter _insertTotalDestinationIDParam;
        public SQLiteCommand _insertCommand;
        public SQLiteParameter _insertFileIDParam;
        public SQLiteParameter _insertSourceIDParam;
        public SQLiteParameter _insertDestinationIDParam;
        public SQLiteParameter _insertFileParam;
        public SQLiteParameter _insertBytesParam;
        public SQLiteCommand _updateCommand;
        public SQLiteParameter _updateFileIDParam;
        public SQLiteParameter _updateSourceIDParam;
        public SQLiteParameter _updateDestinationIDParam;
        public SQLiteParameter _updateFileParam;
        public SQLiteParameter _updateBytesParam;
        public SQLiteCommand _deleteCommand;
        public SQLiteParameter _deleteFileIDParam;
        public SQLiteParameter _deleteSourceIDParam;
        public SQLiteParameter _deleteDestinationIDParam;
        public SQLiteCommand _totalsCommand;
        public SQLiteParameter _totalsSourceIDParam;
        public SQLiteParameter _totalsDestinationIDParam;

        public Commands()
        {
        }
    }

    protected int _userID;
    /// <summary>
    /// Number of counted writes in the current transaction; set to 0 when a transaction really
    /// begins and checked by IncrementTransactionCount.
    /// </summary>
    protected uint _transactionCount;
    /// <summary>
    /// Category ID to its cached commands; entries are added on demand by the public methods and
    /// InitializeTotals, so any category string can get an entry.
    /// </summary>
    protected Dictionary<string, Commands> _mapCategoryToCommands;
    protected SQLiteConnection _connection;
    protected string _connectionString;
    /// <summary>
    /// Null whenever no transaction is open; the Transaction property begins one on demand.
    /// </summary>
    protected SQLiteTransaction _transaction;

    /// <summary>
    /// Called after each detail-table write and commits once the count exceeds 20000, that is on
    /// the 20001st write since the transaction began. The next write command built afterwards reads
    /// the Transaction property, which begins a fresh transaction and resets the count to 0.
    /// Totals-row inserts made by InitializeTotals are not counted.
    /// </summary>
    protected void IncrementTransactionCount()
    {
        this._transactionCount++;
        if (_transactionCount > 20000)
        {
            this.CommitTransaction();
        }
    }

    /// <summary>
    /// Disposes and nulls the four transaction-bound write commands for each of the seven listed
    /// category IDs so the next call rebuilds them against the current transaction. Other keys in
    /// the map are not visited, and the exists and totals queries are left as they are.
    /// </summary>
    protected void ResetCommands()
    {
        if (null != _mapCategoryToCommands)
        {
            Commands commands = null;
            string[] cats = new string[] { VELVIVIO.Category.Mail.ID, VELVIVIO.Category.Documents.ID,
				VELVIVIO.Category.Pictures.ID, VELVIVIO.Category.Music.ID, VELVIVIO.Category.Movies.ID,
				VELVIVIO.Category.Other.ID, VELVIVIO.Category.All.ID };
            for (int i = 0, len = cats.Length; i < len; ++i)
                if (_mapCategoryToCommands.ContainsKey(cats[i]))
                {
                    commands = _mapCategoryToCommands[cats[i]];
                    foreach (SQLiteCommand command in new SQLiteCommand[] { commands._deleteCommand, commands._updateCommand, commands._insertCommand, commands._insertTotalCommand })
                        if (null != command)
                            command.Dispose();
                    commands._deleteCommand = null;
                    commands._updateCommand = null;
                    commands._insertCommand = null;
                    commands._insertTotalCommand = null;
                }
        }
    }

    /// <summary>
    /// Builds the schema on a separate connection that is opened and closed here, independent of
    /// _connection. The statements run without a transaction, so if one fails, for example because
    /// a table already exists, the error propagates after the finally block closes the connection,
    /// and whatever was created before the failure remains.
    /// </summary>
    protected void Create()
    {
        SQLiteCommand command = null;

        // Create the database.
        SQLiteConnection connection = new SQLiteConnection(this.ConnectionString);
        try
        {
            connection.Open();
            command = connection.CreateCommand();

            // Create tables and indices.
            string[] cats = new string[] { VELVIVIO.Category.Mail.ID, VELVIVIO.Category.Documents.ID,
				VELVIVIO.Category.Pictures.ID, VELVIVIO.Category.Music.ID, VELVIVIO.Category.Movies.ID,
				VELVIVIO.Category.Other.ID, VELVIVIO.Category.All.ID };
            for (int i = 0, len = cats.Length; i < len; ++i)
            {
                // Totals table: one row per (Source_ID, Destination_ID) pair holding the running
                // Files count and Bytes sum.
                command.CommandText = string.Format("CREATE TABLE [{0}-Totals] ([Source_ID] [bigint] NOT NULL, [Destination_ID] [bigint] NOT NULL, [Files] [bigint] NOT NULL, [Bytes] [bigint] NOT NULL, CONSTRAINT [IDX_TotalStat] PRIMARY KEY ([Source_ID], [Destination_ID]))", cats[i]);
                command.ExecuteNonQuery();

                // Detail table: one row per (File_ID, Source_ID, Destination_ID); its File column
                // is the count that row adds to the totals' Files.
                command.CommandText = string.Format("CREATE TABLE [{0}] ([File_ID] [bigint] NOT NULL, [Source_ID] [bigint] NOT NULL, [Destination_ID] [bigint] NOT NULL, [File] [bigint] NOT NULL, [Bytes] [bigint] NOT NULL, CONSTRAINT [IDX_Stat] PRIMARY KEY ([File_ID], [Source_ID], [Destination_ID]))", cats[i]);
                command.ExecuteNonQuery();

                // Each trigger only UPDATEs an existing totals row; when the matching row is
                // missing it changes nothing and the totals no longer match the detail rows, which
                // is why the writers call InitializeTotals first. Example: inserting File=1,
                // Bytes=500 for a pair whose totals are (0, 0) leaves them at (1, 500).
                command.CommandText = string.Format("CREATE TRIGGER [{0}-INS] AFTER INSERT ON [{0}] BEGIN UPDATE [{0}-Totals] SET [Bytes] = [Bytes] + NEW.[Bytes], [Files] = [Files] + NEW.[File] WHERE [Source_ID] = NEW.[Source_ID] AND [Destination_ID] = NEW.[Destination_ID]; END", cats[i]);
                command.ExecuteNonQuery();

                // Adds the difference: changing a row's Bytes from 500 to 800 adds 300, taking the
                // totals' Bytes from 500 to 800. UpdateStatistic's SET names both File and Bytes,
                // so both UPD1 and UPD2 fire on every update, adding 0 when a value is unchanged.
                command.CommandText = string.Format("CREATE TRIGGER [{0}-UPD1] AFTER UPDATE OF [Bytes] ON [{0}] BEGIN UPDATE [{0}-Totals] SET [Bytes] = [Bytes] + NEW.[Bytes] - OLD.[Bytes] WHERE [Source_ID] = NEW.[Source_ID] AND [Destination_ID] = NEW.[Destination_ID]; END", cats[i]);
                command.ExecuteNonQuery();

                // Same difference rule for File into Files; a row going from File=1 to File=0
                // lowers Files by 1.
                command.CommandText = string.Format("CREATE TRIGGER [{0}-UPD2] AFTER UPDATE OF [File] ON [{0}] BEGIN UPDATE [{0}-Totals] SET [Files] = [Files] + NEW.[File] - OLD.[File] WHERE [Source_ID] = NEW.[Source_ID] AND [Destination_ID] = NEW.[Destination_ID]; END", cats[i]);
                command.ExecuteNonQuery();

                // Subtracts the whole row: deleting the File=1, Bytes=800 row takes the totals
                // from (1, 800) back to (0, 0).
                command.CommandText = string.Format("CREATE TRIGGER [{0}-DEL] AFTER DELETE ON [{0}] BEGIN UPDATE [{0}-Totals] SET [Bytes] = [Bytes] - OLD.[Bytes], [Files] = [Files] - OLD.[File] WHERE [Source_ID] = OLD.[Source_ID] AND [Destination_ID] = OLD.[Destination_ID]; END", cats[i]);
                command.ExecuteNonQuery();
            }
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Begins a transaction on _connection when none is open. Only the write commands read this, at
    /// the moment they are built, so a new transaction starts with the first write after a commit.
    /// </summary>
    protected SQLiteTransaction Transaction
    {
        get
        {
            if (null == _transaction)
                this.BeginTransaction();
            return _transaction;
        }
    }

    /// <summary>
    /// Built once per instance and then reused; the file is DataFile plus .db3, followed by the
    /// fixed options string.
    /// </summary>
    protected string ConnectionString
    {
        get
        {
            if (null == _connectionString)
            {
                _connectionString = string.Format("Data Source = {0}.db3; {1}",
                    this.DataFile, "Default Timeout = 60; Synchronous = Full; Journal Mode = Persist; UseUTF16Encoding = True;");
            }
            return _connectionString;
        }
    }

    /// <summary>
    /// Controller.StatisticsDataPath followed directly by U and the user ID with no separator
    /// added; user 42 gives a path ending in U42, so ConnectionString opens U42.db3 there.
    /// </summary>
    protected string DataFile
    {
        get
        {
            return string.Format("{0}{1}", Controller.StatisticsDataPath, string.Format("U{0}", _userID));
        }
    }

    /// <summary>
    /// Makes sure the totals row for (SourceID, DestinationID) exists, inserting Files 0 and Bytes
    /// 0 when COUNT(*) returns 0. The primary key allows at most one such row, so the count is 0 or
    /// 1. _connection must be open.
    /// </summary>
    protected void InitializeTotals(string category, long SourceID, long DestinationID)
    {
        Commands commands = null;
        object value = null;
        if (_mapCategoryToCommands.ContainsKey(category) == false)
            _mapCategoryToCommands.Add(category, new Commands());
        commands = _mapCategoryToCommands[category];

        if (null == commands._existsTotalCommand)
        {
            // Create the command, and parameters.
            commands._existsTotalCommand = _connection.CreateCommand();

            commands._existsTotalSourceIDParam = commands._existsTotalCommand.CreateParameter();
            commands._existsTotalSourceIDParam.DbType = DbType.Int64;
            commands._existsTotalSourceIDParam.Direction = ParameterDirection.Input;
            commands._existsTotalSourceIDParam.ParameterName = "@SourceID";
            // Marshal.SizeOf(typeof(Int64)) is 8, the width of the bigint key.
            commands._existsTotalSourceIDParam.Size = Marshal.SizeOf(typeof(Int64));

            commands._existsTotalDestinationIDParam = commands._existsTotalCommand.CreateParameter();
            commands._existsTotalDestinationIDParam.DbType = DbType.Int64;
            commands._existsTotalDestinationIDParam.Direction = ParameterDirection.Input;
            commands._existsTotalDestinationIDParam.ParameterName = "@DestinationID";
            commands._existsTotalDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));

            commands._existsTotalCommand.Parameters.Add(commands._existsTotalSourceIDParam);
            commands._existsTotalCommand.Parameters.Add(commands._existsTotalDestinationIDParam);

            // Prepare the command text.
            commands._existsTotalCommand.CommandText = string.Format("SELECT COUNT(*) FROM [{0}-Totals] WHERE Source_ID = @SourceID AND Destination_ID = @DestinationID", category);
            commands._existsTotalCommand.Prepare();
        }

        // Specify parameters.
        commands._existsTotalSourceIDParam.Value = SourceID;
        commands._existsTotalDestinationIDParam.Value = DestinationID;

        // Invoke the command.
        value = commands._existsTotalCommand.ExecuteScalar();
        // A null scalar is treated as a count of 0 and leads to an insert.
        int Exists = 0;
        if (null != value)
            Exists = Convert.ToInt32(value);

        if (0 == Exists)
        {
            if (null == commands._insertTotalCommand)
            {
                // Create the command, and parameters.
                commands._insertTotalCommand = _connection.CreateCommand();

                commands._insertTotalSourceIDParam = commands._insertTotalCommand.CreateParameter();
                commands._insertTotalSourceIDParam.DbType = DbType.Int64;
                commands._insertTotalSourceIDParam.Direction = ParameterDirection.Input;
                commands._insertTotalSourceIDParam.ParameterName = "@SourceID";
                commands._insertTotalSourceIDParam.Size = Marshal.SizeOf(typeof(Int64));

                commands._insertTotalDestinationIDParam = commands._insertTotalCommand.CreateParameter();
                commands._insertTotalDestinationIDParam.DbType = DbType.Int64;
                commands._insertTotalDestinationIDParam.Direction = ParameterDirection.Input;
                commands._insertTotalDestinationIDParam.ParameterName = "@DestinationID";
                commands._insertTotalDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));

                commands._insertTotalCommand.Parameters.Add(commands._insertTotalSourceIDParam);
                commands._insertTotalCommand.Parameters.Add(commands._insertTotalDestinationIDParam);

                // Prepare the command text.
                commands._insertTotalCommand.CommandText = string.Format("INSERT INTO [{0}-Totals] ([Files], [Bytes], [Source_ID], [Destination_ID]) VALUES (0, 0, @SourceID, @DestinationID)", category);
                commands._insertTotalCommand.Prepare();
                // Bound to the transaction current now; after a commit ResetCommands drops this
                // command so it is rebuilt with the new transaction.
                commands._insertTotalCommand.Transaction = this.Transaction;
            }

            // Specify parameters.
            commands._insertTotalSourceIDParam.Value = SourceID;
            commands._insertTotalDestinationIDParam.Value = DestinationID;

            // Invoke the command.
            commands._insertTotalCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds a new detail row, and the INS trigger folds File and Bytes into the totals row that
    /// InitializeTotals ensured. The category entry must already be in _mapCategoryToCommands
    /// (SetStatistic adds it), otherwise the indexer throws KeyNotFoundException.
    /// </summary>
    protected void InsertStatistic(string category, long FileID, long SourceID, long DestinationID, long File, long Bytes)
    {
        Commands commands = _mapCategoryToCommands[category];
        if (null == commands._insertCommand)
        {
            // Create the command, and parameters.
            commands._insertCommand = _connection.CreateCommand();

            commands._insertFileIDParam = commands._insertCommand.CreateParameter();
            commands._insertFileIDParam.DbType = DbType.Int64;
            commands._insertFileIDParam.Direction = ParameterDirection.Input;
            commands._insertFileIDParam.ParameterName = "@FileID";
            commands._insertFileIDParam.Size = Marshal.SizeOf(typeof(Int64));
            commands._insertSourceIDParam = commands._insertCommand.CreateParameter();
            commands._insertSourceIDParam.DbType = DbType.Int64;
            commands._insertSourceIDParam.Direction = ParameterDirection.Input;
            commands._insertSourceIDParam.ParameterName = "@SourceID";
            commands._insertSourceIDParam.Size = Marshal.SizeOf(typeof(Int64));
            commands._insertDestinationIDParam = commands._insertCommand.CreateParameter();
            commands._insertDestinationIDParam.DbType = DbType.Int64;
            commands._insertDestinationIDParam.Direction = ParameterDirection.Input;
            commands._insertDestinationIDParam.ParameterName = "@DestinationID";
            commands._insertDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));

            commands._insertFileParam = commands._insertCommand.CreateParameter();
            commands._insertFileParam.DbType = DbType.Int32;
            commands._insertFileParam.Direction = ParameterDirection.Input;
            commands._insertFileParam.ParameterName = "@File";
            commands._insertFileParam.Size = Marshal.SizeOf(typeof(Int32));
            commands._insertBytesParam = commands._insertCommand.CreateParameter();
            commands._insertBytesParam.DbType = DbType.Int64;
            commands._insertBytesParam.Direction = ParameterDirection.Input;
            commands._insertBytesParam.ParameterName = "@Bytes";
            commands._insertBytesParam.Size = Marshal.SizeOf(typeof(Int64));

            commands._insertCommand.Parameters.Add(commands._insertFileIDParam);
            commands._insertCommand.Parameters.Add(commands._insertSourceIDParam);
            commands._insertCommand.Parameters.Add(commands._insertDestinationIDParam);
            commands._insertCommand.Parameters.Add(commands._insertFileParam);
            commands._insertCommand.Parameters.Add(commands._insertBytesParam);

            // Prepare the command text.
            commands._insertCommand.CommandText = string.Format("INSERT INTO [{0}] (File_ID, Source_ID, Destination_ID, File, Bytes) VALUES (@FileID, @SourceID, @DestinationID, @File, @Bytes)", category);
            commands._insertCommand.Prepare();
            commands._insertCommand.Transaction = this.Transaction;
        }

        // Specify parameters.
        commands._insertFileIDParam.Value = FileID;
        commands._insertSourceIDParam.Value = SourceID;
        commands._insertDestinationIDParam.Value = DestinationID;
        commands._insertFileParam.Value = File;
        commands._insertBytesParam.Value = Bytes;

        // Invoke the command.
        commands._insertCommand.ExecuteNonQuery();

        // Counted after the insert executes, so the write that reaches 20001 is itself included in
        // the commit.
        this.IncrementTransactionCount();
    }

    /// <summary>
    /// Overwrites File and Bytes of the row matching all three keys; UPD1 and UPD2 add the
    /// differences to the totals. If no row matches, nothing changes but the write is still
    /// counted. Same map-entry precondition as InsertStatistic.
    /// </summary>
    protected void UpdateStatistic(string category, long FileID, long SourceID, long DestinationID, long File, long Bytes)
    {
        Commands commands = _mapCategoryToCommands[category];
        if (null == commands._updateCommand)
        {
            // Create the command, and parameters.
            commands._updateCommand = _connection.CreateCommand();

            commands._updateFileIDParam = commands._updateCommand.CreateParameter();
            commands._updateFileIDParam.DbType = DbType.Int64;
            commands._updateFileIDParam.Direction = ParameterDirection.Input;
            commands._updateFileIDParam.ParameterName = "@FileID";
            commands._updateFileIDParam.Size = Marshal.SizeOf(typeof(Int64));
            commands._updateSourceIDParam = commands._updateCommand.CreateParameter();
            commands._updateSourceIDParam.DbType = DbType.Int64;
            commands._updateSourceIDParam.Direction = ParameterDirection.Input;
            commands._updateSourceIDParam.ParameterName = "@SourceID";
            commands._updateSourceIDParam.Size = Marshal.SizeOf(typeof(Int64));
            commands._updateDestinationIDParam = commands._updateCommand.CreateParameter();
            commands._updateDestinationIDParam.DbType = DbType.Int64;
            commands._updateDestinationIDParam.Direction = ParameterDirection.Input;
            commands._updateDestinationIDParam.ParameterName = "@DestinationID";
            commands._updateDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));

            commands._updateFileParam = commands._updateCommand.CreateParameter();
            commands._updateFileParam.DbType = DbType.Int32;
            commands._updateFileParam.Direction = ParameterDirection.Input;
            commands._updateFileParam.ParameterName = "@File";
            commands._updateFileParam.Size = Marshal.SizeOf(typeof(Int32));
            commands._updateBytesParam = commands._updateCommand.CreateParameter();
            commands._updateBytesParam.DbType = DbType.Int64;
            commands._updateBytesParam.Direction = ParameterDirection.Input;
            commands._updateBytesParam.ParameterName = "@Bytes";
            commands._updateBytesParam.Size = Marshal.SizeOf(typeof(Int64));

            commands._updateCommand.Parameters.Add(commands._updateFileIDParam);
            commands._updateCommand.Parameters.Add(commands._updateSourceIDParam);
            commands._updateCommand.Parameters.Add(commands._updateDestinationIDParam);
            commands._updateCommand.Parameters.Add(commands._updateFileParam);
            commands._updateCommand.Parameters.Add(commands._updateBytesParam);

            // Prepare the command text.
            commands._updateCommand.CommandText = string.Format("UPDATE [{0}] SET File = @File, Bytes = @Bytes WHERE File_ID = @FileID AND Source_ID = @SourceID AND Destination_ID = @DestinationID", category);
            commands._updateCommand.Prepare();
            commands._updateCommand.Transaction = this.Transaction;
        }

        // Specify parameters.
        commands._updateFileIDParam.Value = FileID;
        commands._updateSourceIDParam.Value = SourceID;
        commands._updateDestinationIDParam.Value = DestinationID;
        commands._updateFileParam.Value = File;
        commands._updateBytesParam.Value = Bytes;

        // Invoke the command.
        commands._updateCommand.ExecuteNonQuery();

        this.IncrementTransactionCount();
    }

    /// <summary>
    /// Only records the user and creates an empty command cache; no connection or database file is
    /// touched here.
    /// </summary>
    public UserStatistics(int UserID)
    {
        this._userID = UserID;
        this._transactionCount = 0;
        _mapCategoryToCommands = new Dictionary<string, Commands>();
    }

    /// <summary>
    /// Does nothing while a transaction is open, so the count resets only when a new transaction
    /// actually starts. _connection must be open.
    /// </summary>
    public void BeginTransaction()
    {
        if (null == _transaction)
        {
            this._transactionCount = 0;
            _transaction = _connection.BeginTransaction();
        }
    }

    /// <summary>
    /// Commits and clears _transaction, then drops the cached write commands because they still
    /// refer to the finished transaction; the next write begins a new one through the Transaction
    /// property. Does nothing when no transaction is open.
    /// </summary>
    public void CommitTransaction()
    {
        if (null != _transaction)
        {
            _transaction.Commit();
            _transaction = null;
            this.ResetCommands();
        }
    }

    /// <summary>
    /// Commits pending writes before closing; _connection is closed and nulled only when its state
    /// is Open.
    /// </summary>
    public void Close()
    {
        if (null != _connection)
        {
            this.CommitTransaction();
            if (ConnectionState.Open == _connection.State)
            {
                _connection.Close();
                _connection = null;
                this.ResetCommands();
            }
        }
    }

    /// <summary>
    /// Reads the running totals for one (SourceID, DestinationID) pair directly from the totals
    /// table, so no detail rows are summed. Both outputs are zeroed before the query, so a pair
    /// without a totals row reads as Files 0, Bytes 0. The pointers must be valid for writing.
    /// </summary>
    public unsafe void GetStatistic(string category, long SourceID, long DestinationID, long* Files, long* Bytes)
    {
        Commands commands = null;
        SQLiteDataReader reader = null;

        this.Open();
        *Files = 0;
        *Bytes = 0;

        if (_mapCategoryToCommands.ContainsKey(category) == false)
            _mapCategoryToCommands.Add(category, new Commands());
        commands = _mapCategoryToCommands[category];

        if (null == commands._totalsCommand)
        {
            // Create the command, and parameters.
            commands._totalsCommand = _connection.CreateCommand();

            commands._totalsSourceIDParam = commands._totalsCommand.CreateParameter();
            commands._totalsSourceIDParam.DbType = DbType.Int64;
            commands._totalsSourceIDParam.Direction = ParameterDirection.Input;
            commands._totalsSourceIDParam.ParameterName = "@SourceID";
            commands._totalsSourceIDParam.Size = Marshal.SizeOf(typeof(Int64));
            commands._totalsDestinationIDParam = commands._totalsCommand.CreateParameter();
            commands._totalsDestinationIDParam.DbType = DbType.Int64;
            commands._totalsDestinationIDParam.Direction = ParameterDirection.Input;
            commands._totalsDestinationIDParam.ParameterName = "@DestinationID";
            commands._totalsDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));

            commands._totalsCommand.Parameters.Add(commands._totalsSourceIDParam);
            commands._totalsCommand.Parameters.Add(commands._totalsDestinationIDParam);

            // Prepare the command text.
            commands._totalsCommand.CommandText = string.Format("SELECT [Files], [Bytes] FROM [{0}-Totals] WHERE [Source_ID] = @SourceID AND [Destination_ID] = @DestinationID", category);
            commands._totalsCommand.Prepare();
        }

        // Specify parameters.
        commands._totalsSourceIDParam.Value = SourceID;
        commands._totalsDestinationIDParam.Value = DestinationID;

        reader = null;
        try
        {
            // Invoke the command.
            reader = commands._totalsCommand.ExecuteReader();
            // At most one row can match because (Source_ID, Destination_ID) is the totals key;
            // when none does, Read returns false and the zeros stay.
            if (reader.Read())
            {
                *Files = reader.GetInt64(0);
                *Bytes = reader.GetInt64(1);
            }
        }
        finally
        {
            // Closed in finally so the reader is released even when GetInt64 throws.
            if (null != reader)
                reader.Close();
        }
    }

    /// <summary>
    /// Upserts one detail row: ensures the totals row, counts rows with the same three keys, then
    /// inserts when the count is 0 and updates otherwise. Example: two calls with the same keys and
    /// Bytes 500 then 800 first insert (totals +500) and then update (totals +300), ending at 800,
    /// not 1300.
    /// </summary>
    public void SetStatistic(string category, long FileID, long SourceID, long DestinationID, long File, long Bytes)
    {
        Commands commands = null;
        object value = null;
        this.Open();

        if (_mapCategoryToCommands.ContainsKey(category) == false)
            _mapCategoryToCommands.Add(category, new Commands());
        commands = _mapCategoryToCommands[category];

        // First, be sure there's a Totals record for this key
        this.InitializeTotals(category, SourceID, DestinationID);

        if (null == commands._existsCommand)
        {
            // Create the command, and parameters.
            commands._existsCommand = _connection.CreateCommand();

            commands._existsFileIDParam = commands._existsCommand.CreateParameter();
            commands._existsFileIDParam.DbType = DbType.Int64;
            commands._existsFileIDParam.Direction = ParameterDirection.Input;
            commands._existsFileIDParam.ParameterName = "@FileID";
            commands._existsFileIDParam.Size = Marshal.SizeOf(typeof(Int64));
            commands._existsSourceIDParam = commands._existsCommand.CreateParameter();
            commands._existsSourceIDParam.DbType = DbType.Int64;
            commands._existsSourceIDParam.Direction = ParameterDirection.Input;
            commands._existsSourceIDParam.ParameterName = "@SourceID";
            commands._existsSourceIDParam.Size = Marshal.SizeOf(typeof(Int64));
            commands._existsDestinationIDParam = commands._existsCommand.CreateParameter();
            commands._existsDestinationIDParam.DbType = DbType.Int64;
            commands._existsDestinationIDParam.Direction = ParameterDirection.Input;
            commands._existsDestinationIDParam.ParameterName = "@DestinationID";
            commands._existsDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));

            commands._existsCommand.Parameters.Add(commands._existsFileIDParam);
            commands._existsCommand.Parameters.Add(commands._existsSourceIDParam);
            commands._existsCommand.Parameters.Add(commands._existsDestinationIDParam);

            // Prepare the command text.
            commands._existsCommand.CommandText = string.Format("SELECT COUNT(*) FROM [{0}] WHERE File_ID = @FileID AND Source_ID = @SourceID AND Destination_ID = @DestinationID", category);
            commands._existsCommand.Prepare();
        }

        // Specify parameters.
        commands._existsFileIDParam.Value = FileID;
        commands._existsSourceIDParam.Value = SourceID;
        commands._existsDestinationIDParam.Value = DestinationID;

        // Invoke the command.
        value = commands._existsCommand.ExecuteScalar();
        // A null scalar counts as 0, so that case takes the insert path.
        int Exists = 0;
        if (null != value)
            Exists = Convert.ToInt32(value);

        if (0 == Exists)
            this.InsertStatistic(category, FileID, SourceID, DestinationID, File, Bytes);
        else
            this.UpdateStatistic(category, FileID, SourceID, DestinationID, File, Bytes);
    }

    /// <summary>
    /// Removes one detail row, and the DEL trigger subtracts its File and Bytes from the totals row
    /// ensured just before. Deleting a key with no detail row changes nothing but still counts
    /// toward the 20000-write threshold. This method does not call Open, so _connection must
    /// already be open.
    /// </summary>
    public void DeleteStatistic(string category, long FileID, long SourceID, long DestinationID)
    {
        Commands commands = null;

        if (_mapCategoryToCommands.ContainsKey(category) == false)
            _mapCategoryToCommands.Add(category, new Commands());
        commands = _mapCategoryToCommands[category];

        // First, be sure there's a Totals record for this key
        this.InitializeTotals(category, SourceID, DestinationID);

        if (null == commands._deleteCommand)
        {
            // Create the command, and parameters.
            commands._deleteCommand = _connection.CreateCommand();

            commands._deleteFileIDParam = commands._deleteCommand.CreateParameter();
            commands._deleteFileIDParam.DbType = DbType.Int64;
            commands._deleteFileIDParam.Direction = ParameterDirection.Input;
            commands._deleteFileIDParam.ParameterName = "@FileID";
            commands._deleteFileIDParam.Size = Marshal.SizeOf(typeof(Int64));
            commands._deleteSourceIDParam = commands._deleteCommand.CreateParameter();
            commands._deleteSourceIDParam.DbType = DbType.Int64;
            commands._deleteSourceIDParam.Direction = ParameterDirection.Input;
            commands._deleteSourceIDParam.ParameterName = "@SourceID";
            commands._deleteSourceIDParam.Size = Marshal.SizeOf(typeof(Int64));
            commands._deleteDestinationIDParam = commands._deleteCommand.CreateParameter();
            commands._deleteDestinationIDParam.DbType = DbType.Int64;
            commands._deleteDestinationIDParam.Direction = ParameterDirection.Input;
            commands._deleteDestinationIDParam.ParameterName = "@DestinationID";
            commands._deleteDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));

            commands._deleteCommand.Parameters.Add(commands._deleteFileIDParam);
            commands._deleteCommand.Parameters.Add(commands._deleteSourceIDParam);
            commands._deleteCommand.Parameters.Add(commands._deleteDestinationIDParam);

            // Prepare the command text.
            commands._deleteCommand.CommandText = string.Format("DELETE FROM [{0}] WHERE File_ID = @FileID AND Source_ID = @SourceID AND Destination_ID = @DestinationID", category);
            commands._deleteCommand.Prepare();
            commands._deleteCommand.Transaction = this.Transaction;
        }

        // Specify parameters.
        commands._deleteFileIDParam.Value = FileID;
        commands._deleteSourceIDParam.Value = SourceID;
        commands._deleteDestinationIDParam.Value = DestinationID;

        // Invoke the command.
        commands._deleteCommand.ExecuteNonQuery();
        // Counted like inserts and updates, so deletes also move the transaction toward its
        // periodic commit.
        IncrementTransactionCount();
    }

    #region IDisposable Members

    /// <summary>
    /// Both branches end in Close, which commits any open transaction and closes the connection;
    /// disposing only selects which private helper leads there.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.ReleaseManagedObjects();
        }
        else
        {
            this.DisposeManagedObjects();
        }
    }

    private void ReleaseManagedObjects()
    {
        this.DisposeManagedObjects();
    }

    private void DisposeManagedObjects()
    {
        this.Close();
    }

    /// <summary>
    /// Runs Dispose(true), so disposal commits pending writes and closes the connection.
    /// </summary>
    public void Dispose()
    {
        // Dispose of the managed objects.
        this.Dispose(true);

        // This object will be cleaned up by the Dispose method. Therefore, you should
        // call GC.SupressFinalize to take this object off the finalization queue and
        // prevent finalization code for this object from executing a second time.
        GC.SuppressFinalize(this);
    }

    #endregion
}

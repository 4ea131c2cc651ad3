/*
 * Persists the backup service's setup in a SQLite file: backup rules with their file-extension
 * filters, users, upgrade bundles and per-user retrieve-contents folders. Every path is stored as
 * a chain of Directories rows linked by Parent_Directory_ID, with -1 marking a root, and GetPath
 * rebuilds a path by walking that chain upward. CacheRules loads all rules into the static _rules
 * list and _ruleCacheSource index, and GetRules, FindRule and GetRulesForSourcePath answer only
 * from that cache, so rule writes are seen there only after the next CacheRules. SQL commands are
 * built on first use, kept in fields and reused. Threads share the connection and cache through
 * lock(_connection) and lock(_ruleCacheSource), taken in that order when both are needed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Management;

namespace VELVIVIO
{
	/// <summary>
	/// This class keeps the state of the setup for the file manager engine that
	/// can be persisted. This will keep the settings for the backup.
	/// </summary>
	internal partial class Settings : IDisposable
	{
		/// <summary>
		/// The one shared instance, built and opened lazily by the synchronized Singleton getter.
		/// </summary>
		protected static Settings _instance = null;
		/// <summary>
		/// Rule index keyed first by user ID and then by source path, compared case-insensitively
		/// with the invariant culture; each entry holds every cached rule for that user and path,
		/// in _rules' sorted order. Static and shared by all callers; every read and rebuild
		/// happens under lock(_ruleCacheSource).
		/// </summary>
		protected static Dictionary<int, Dictionary<string, List<BackupRule>>> _ruleCacheSource = new Dictionary<int, Dictionary<string, List<BackupRule>>>();
		/// <summary>
		/// Flat list of every cached rule, sorted by BackupRule's own comparison in CacheRules; the
		/// GetRules overloads and FindRule scan it under lock(_ruleCacheSource) in that order.
		/// </summary>
		protected static List<BackupRule> _rules = new List<BackupRule>();

		/// <summary>
		/// Protected so that instances come only through Singleton.
		/// </summary>
		protected Settings()
		{
			// Null means the retrieve-folder map has not been loaded yet; the retrieve-contents
			// methods test for null and call LoadRetrievePaths on first use.
			_mapUserID2RetrievePathID = null;
		}

		/// <summary>
		/// Fills the user-to-retrieve-folder map from the RetrieveContents table; the map is
		/// created only when absent and is never cleared, so a repeat call only adds users not
		/// already present.
		/// </summary>
		protected void LoadRetrievePaths()
		{
			SQLiteDataReader reader = null;
			SQLiteCommand command = null;

			reader = null;
			// Creating the map under the connection lock lets only one thread see the null and
			// create it; a second caller finds the map already made and reuses it.
			lock (_connection)
			{
				if (null == _mapUserID2RetrievePathID)
				{
					_mapUserID2RetrievePathID = new Dictionary<int, long>();
				}
			}

			// Holding the map's lock while reading keeps SetRetrieveContentsFolder and
			// GetRetrieveContentsFolders from seeing a half-filled map.
			lock (_mapUserID2RetrievePathID)
			{
				command = _connection.CreateCommand();
				command.CommandText = "SELECT [Directory_ID], [User_ID] FROM [RetrieveContents]";
				reader = null;
				try
				{
					reader = command.ExecuteReader();
					while (reader.Read())
					{
						Int64 directoryID = reader.GetInt64(0);
						int userID = reader.GetInt32(1);
						// If a user appears in more than one row, the first row read wins and
						// later ones are ignored, so the map holds one folder per user.
						if (!_mapUserID2RetrievePathID.ContainsKey(userID))
						{
							_mapUserID2RetrievePathID.Add(userID, directoryID);
						}
					}
				}
				finally
				{
					if (null != reader)
					{
						reader.Close();
					}
				}
			}
		}

		/// <summary>
		/// Maps a user ID to the Directories row ID of that user's retrieve-contents folder;
		/// GetPath turns the value back into a path string.
		/// </summary>
		protected Dictionary<int, Int64> _mapUserID2RetrievePathID = null;

		/// <summary>
		/// Drops every cached command so that each is rebuilt on the next call; Close needs this
		/// because the commands were created on a connection that no longer exists.
		/// </summary>
		protected void ResetCommands()
		{
			_selectUpgradeExistCommand = null;
			_getPathCommand = null;
			_selectRulesExistCommand = null;
			_insertUserIDCommand = null;
			_selectUserIDCommand = null;
			_selectRuleFileExtensionCommand = null;
			_deleteRuleFileExtensionCommand = null;
			_insertRuleFileExtensionCommand = null;
			_updateRuleCommand = null;
			_insertRuleCommand = null;
			_getRuleIDCommand = null;
			_setDirectoryIDCommand = null;
			_selectRootsCommand = null;
			_getDirectoryIDsCommand = null;
			_getDirectoryIDCommand = null;
			_deleteRuleForDestinationIDCommand = null;
			_selectDestinationScanPathsCommand = null;
			_selectScanPathsCommand = null;
			_selectUsersCommand = null;
			_selectIdentityCommand = null;
		}

		/// <summary>
		/// Each command below is created, given its parameters and prepared the first time its
		/// method runs, then reused; only the parameter Values change between calls. A null field
		/// means rebuild on the next use.
		/// </summary>
		protected SQLiteCommand _selectIdentityCommand = null;
		protected SQLiteCommand _selectUsersCommand = null;
		protected SQLiteCommand _selectScanPathsCommand = null;
		protected SQLiteCommand _selectDestinationScanPathsCommand = null;
		protected SQLiteParameter _selectDestinationScanPathsIDParam = null;
		protected SQLiteCommand _deleteRuleForDestinationIDCommand = null;
		protected SQLiteParameter _deleteRuleForDestinationDestinationIDParam = null;
		protected SQLiteCommand _getDirectoryIDCommand = null;
		protected SQLiteParameter _getDirectoryIDNameParam = null;
		protected SQLiteParameter _getDirectoryIDParentParam = null;
		protected SQLiteCommand _getDirectoryIDsCommand = null;
		protected SQLiteParameter _getDirectoryIDsParam = null;
		protected SQLiteCommand _selectRootsCommand = null;
		protected SQLiteParameter _selectRootsIsSourceParam = null;
		protected SQLiteCommand _setDirectoryIDCommand = null;
		protected SQLiteParameter _setDirectoryIDNameParam = null;
		protected SQLiteParameter _setDirectoryIDParentParam = null;
		protected SQLiteParameter _setDirectoryIDIsSourceParam = null;
		protected SQLiteCommand _getRuleIDCommand = null;
		protected SQLiteParameter _getRuleIDSourceIDParam = null;
		protected SQLiteParameter _getRuleIDDestinationIDParam = null;
		protected SQLiteParameter _getRuleIDUserIDParam = null;
		protected SQLiteCommand _insertRuleCommand = null;
		protected SQLiteParameter _insertRuleSourceIDParam = null;
		protected SQLiteParameter _insertRuleDestinationIDParam = null;
		protected SQLiteParameter _insertRuleUserIDParam = null;
		protected SQLiteParameter _insertRuleIncludeParam = null;
		protected SQLiteParameter _insertRuleIncludeSubPathsParam = null;
		protected SQLiteParameter _insertRuleEnabledParam = null;
		protected SQLiteParameter _insertRuleIncludeAttributesParam = null;
		protected SQLiteParameter _insertRuleExcludeAttributesParam = null;
		protected SQLiteCommand _updateRuleCommand = null;
		protected SQLiteParameter _updateRuleRuleIDParam = null;
		protected SQLiteParameter _updateRuleSourceIDParam = null;
		protected SQLiteParameter _updateRuleDestinationIDParam = null;
		protected SQLiteParameter _updateRuleUserIDParam = null;
		protected SQLiteParameter _updateRuleIncludeParam = null;
		protected SQLiteParameter _updateRuleIncludeSubPathsParam = null;
		protected SQLiteParameter _updateRuleEnabledParam = null;
		protected SQLiteParameter _updateRuleIncludeAttributesParam = null;
		protected SQLiteParameter _updateRuleExcludeAttributesParam = null;
		protected SQLiteCommand _insertRuleFileExtensionCommand = null;
		protected SQLiteParameter _insertRuleFileExtensionRuleIDParam = null;
		protected SQLiteParameter _insertRuleFileExtensionExtensionParam = null;
		protected SQLiteParameter _insertRuleFileExtensionIncludeParam = null;
		protected SQLiteParameter _insertRuleFileExtensionIncludeAttributesParam = null;
		protected SQLiteParameter _insertRuleFileExtensionExcludeAttributesParam = null;
		protected SQLiteCommand _deleteRuleFileExtensionCommand = null;
		protected SQLiteParameter _deleteRuleFileExtensionRuleIDParam = null;
		protected SQLiteCommand _selectRuleFileExtensionCommand = null;
		protected SQLiteParameter _selectRuleFileExtensionRuleIDParam = null;
		protected SQLiteCommand _selectUserIDCommand = null;
		protected SQLiteParameter _selectUserIDNameParam = null;
		protected SQLiteCommand _insertUserIDCommand = null;
		protected SQLiteParameter _insertUserIDNameParam = null;
		protected SQLiteCommand _selectRulesExistCommand = null;
		protected SQLiteParameter _selectRulesExistSourceParam = null;
		protected SQLiteParameter _selectRulesExistDestinationParam = null;
		protected SQLiteCommand _getPathCommand = null;
		protected SQLiteParameter _getPathIDParam = null;
		protected SQLiteCommand _selectUpgradeExistCommand = null;
		protected SQLiteParameter _selectUpgradeExistSourceParam = null;
		protected SQLiteParameter _selectUpgradeExistDestinationParam = null;
        /// <summary>
        /// The single connection that every cached command is bound to; it also serves as the main
        /// lock object for all database work.
        /// </summary>
        protected SQLiteConnection _connection = null;
		protected string _connectionString = null;
		/// <summary>
		/// The explicit transaction from BeginTransaction, or null when none is open; the commands
		/// that write rules or users bind to it when they are created.
		/// </summary>
		protected SQLiteTransaction _transaction = null;

        /// <summary>
        /// Represents the active transaction
        /// </summary>
        protected SQLiteTransaction Transaction
		{
			get
			{
				return _transaction;
			}
		}

		/// <summary>
        /// If the database settings file does not already exist, creates it.
		/// </summary>
		protected void Create()
		{
			SQLiteCommand command;
			SQLiteConnection connection = null;

			command = null;
			// Uses its own short-lived connection rather than _connection, and closes it in the
			// finally even when a CREATE fails.
			connection = new SQLiteConnection(ConnectionString);
			try
			{
				connection.Open();
				command = connection.CreateCommand();

				// Directories holds one row per path component; Parent_Directory_ID points at the
				// row above it or is -1 for a root, and IsSource separates source trees from
				// destination trees.
				command.CommandText = "CREATE TABLE [Directories] ([Directory_ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Parent_Directory_ID] [bigint] NOT NULL, [DirectoryName] [nvarchar](255) NOT NULL, [IsSource] [bit] NOT NULL)";
				command.ExecuteNonQuery();
				command.CommandText = "CREATE INDEX [Idx_ParentID] ON [Directories] ([Parent_Directory_ID], [DirectoryName])";
				command.ExecuteNonQuery();
				// Plan is the primary key, so each plan belongs to at most one bundle and
				// GetBundleID can return a single value.
				command.CommandText = "CREATE TABLE [Upgrade] ([BundleID] [bigint] NOT NULL, [Plan] [nvarchar](40) PRIMARY KEY NOT NULL, [Path] [nvarchar](40), [SourceID] [bigint] NOT NULL, [DestinationID] [bigint] NOT NULL)";
				command.ExecuteNonQuery();
				command.CommandText = "CREATE INDEX [IDX_Upgrade] ON [Upgrade] ([BundleID])";
				command.ExecuteNonQuery();
				command.CommandText = "CREATE TABLE [UpgradeRules] ([BundleID] INTEGER NOT NULL, [Rule] [ntext] NOT NULL)";
				command.ExecuteNonQuery();
				command.CommandText = "CREATE INDEX [IDX_UpgradeRules] ON [UpgradeRules] ([BundleID])";
				command.ExecuteNonQuery();
				// The unique index on Name means a user name maps to exactly one User_ID, which
				// GetUserID depends on when it looks up a name before inserting it.
				command.CommandText = "CREATE TABLE [Users] ([User_ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] [nvarchar](255) NOT NULL)";
				command.ExecuteNonQuery();
				command.CommandText = "CREATE UNIQUE INDEX [Idx_UserNames] ON [Users] ([Name])";
				command.ExecuteNonQuery();
				// User_ID defaults to -1; rules with -1 are the global rules that
				// RemoveGlobalRules deletes. The unique (Directory_ID, Destination_ID, User_ID)
				// constraint matches the lookup in SetBackupRule, so each source, destination and
				// user combination has at most one rule.
				command.CommandText = "CREATE TABLE [Rules] ([Rule_ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Directory_ID] [bigint] NOT NULL, [Destination_ID] [bigint] NOT NULL, [User_ID] [INTEGER] NOT NULL DEFAULT (-1), [Include] [bit] NOT NULL, [IncludeSubPaths] [bit] NOT NULL, [Enabled] [bit] NOT NULL, [IncludeAttributes] [int] NOT NULL, [ExcludeAttributes] [int] NOT NULL, CONSTRAINT [IDX_Rule] UNIQUE ([Directory_ID], [Destination_ID], [User_ID]))";
				command.ExecuteNonQuery();
				// The (Rule_ID, Extension) primary key makes an extension appear at most once per
				// rule; inserting the same extension twice for one rule fails.
				command.CommandText = "CREATE TABLE [FileExtensions] ([Rule_ID] [int] NOT NULL, [Extension] [nvarchar](25) NOT NULL, [Include] [bit] NOT NULL, [IncludeAttributes] [int] NOT NULL, [ExcludeAttributes] [int] NOT NULL, CONSTRAINT [PK_FileExtensions] PRIMARY KEY ([Rule_ID], [Extension]))";
				command.ExecuteNonQuery();
				command.CommandText = "PRAGMA read_uncommitted = ON";
				command.ExecuteNonQuery();
			}
			finally
			{
				connection.Close();
			}
		}

		/// <summary>
		/// Gets the connection string for SQLite.
		/// </summary>
		protected string ConnectionString
		{
			get
			{
				if (null == _connectionString)
				{
					// Built once and then reused. For example, if DataFile is X then Data Source
					// is X.db3, with synchronous writes set to full, a persistent journal and
					// UTF-16 text.
					_connectionString = string.Format("Data Source = {0}.db3; Default Timeout = 60; Synchronous = Full; Journal Mode = Persist; UseUTF16Encoding = True;", DataFile);
				}
				return _connectionString;
			}
		}

		/// <summary>
		/// Gets the path to the database file, kept in the volume data path.
		/// </summary>
		protected string DataFile
		{
			get
			{
				// Concatenates the two parts with no separator between them, so the Controller
				// path must already end in a directory separator for the file to land inside that
				// folder.
				return string.Format("{0}{1}", Controller.VolumeDataPath, "Settings");
			}
		}

		/// <summary>
		/// Common routine used to add or retrieve a directory in memory-managed form.  In
		/// otherwords, all databases inserts must go through this routine so that there is
		/// no memory-managed leakage.  Once a statement is compiled in SQLite, it will NEVER
		/// release the memory associated with it until the database is completely closed.
		/// So, statements must be re-used everywhere.
		/// </summary>
		/// <param name="Name">The name of the directory</param>
		/// <param name="Parent">The parent's directory ID</param>
		/// <param name="isSource">True if this directory is a file system entry, false if it's a destination scan path</param>
		/// <returns>The ID for the directory in the Directories table</returns>
		protected Int64 SetDirectoryID(string Name, Int64 Parent, bool isSource)
		{
			// Takes no lock of its own, so the INSERT and the following last_insert_rowid read
			// must not be interleaved with another insert on the same connection, or the wrong ID
			// is returned.
			object id = null;
			if (null == _setDirectoryIDCommand)
			{
				_setDirectoryIDCommand = _connection.CreateCommand();
				_setDirectoryIDNameParam = _setDirectoryIDCommand.CreateParameter();
				_setDirectoryIDNameParam.DbType = DbType.String;
				_setDirectoryIDNameParam.Direction = ParameterDirection.Input;
				_setDirectoryIDNameParam.ParameterName = "@Name";
				_setDirectoryIDNameParam.Size = 255;
				_setDirectoryIDParentParam = _setDirectoryIDCommand.CreateParameter();
				_setDirectoryIDParentParam.DbType = DbType.Int64;
				_setDirectoryIDParentParam.Direction = ParameterDirection.Input;
				_setDirectoryIDParentParam.ParameterName = "@Parent";
				_setDirectoryIDParentParam.Size = Marshal.SizeOf(typeof(Int64));
				_setDirectoryIDIsSourceParam = _setDirectoryIDCommand.CreateParameter();
				_setDirectoryIDIsSourceParam.DbType = DbType.Boolean;
				_setDirectoryIDIsSourceParam.Direction = ParameterDirection.Input;
				_setDirectoryIDIsSourceParam.ParameterName = "@IsSource";
				_setDirectoryIDIsSourceParam.Size = Marshal.SizeOf(typeof(bool));
				_setDirectoryIDCommand.Parameters.Add(_setDirectoryIDNameParam);
				_setDirectoryIDCommand.Parameters.Add(_setDirectoryIDParentParam);
				_setDirectoryIDCommand.Parameters.Add(_setDirectoryIDIsSourceParam);
				_setDirectoryIDCommand.CommandText = "INSERT INTO [Directories] ([DirectoryName], [Parent_Directory_ID], [IsSource]) VALUES (@Name, @Parent, @IsSource)";
				_setDirectoryIDCommand.Prepare();
			}
			// Stays -1 if the identity query yields nothing.
			Int64 directoryID = -1;
			_setDirectoryIDNameParam.Value = Name;
			_setDirectoryIDParentParam.Value = Parent;
			_setDirectoryIDIsSourceParam.Value = isSource;
			// The new row's ID comes from last_insert_rowid on the same connection, because the
			// INSERT returns no value itself.
			_setDirectoryIDCommand.ExecuteNonQuery();
			if (null == _selectIdentityCommand)
			{
				_selectIdentityCommand = _connection.CreateCommand();
				_selectIdentityCommand.CommandText = "SELECT last_insert_rowid()";
				_selectIdentityCommand.Prepare();
			}
			id = _selectIdentityCommand.ExecuteScalar();
			if (null != id)
			{
				directoryID = Convert.ToInt32(id);
			}
			return directoryID;
		}

		/// <summary>
		/// Gets the file extensions (for ALL file extension rules) for the given rule
		/// </summary>
		/// <param name="RuleID">The rule id</param>
		/// <returns>A list of extensions with "always include" flags</returns>
		protected FileExtension[] GetRuleFileExtensions(int RuleID)
		{
			// Returns an empty array, not null, when the rule has no extension rows.
			SQLiteDataReader reader;
			List<FileExtension> extensions = null;

			reader = null;
			extensions = new List<FileExtension>();
			Open();
			if (null == _selectRuleFileExtensionCommand)
			{
				_selectRuleFileExtensionCommand = _connection.CreateCommand();
				_selectRuleFileExtensionRuleIDParam = _selectRuleFileExtensionCommand.CreateParameter();
				_selectRuleFileExtensionRuleIDParam.DbType = DbType.Int32;
				_selectRuleFileExtensionRuleIDParam.Direction = ParameterDirection.Input;
				_selectRuleFileExtensionRuleIDParam.ParameterName = "@RuleID";
				_selectRuleFileExtensionRuleIDParam.Size = Marshal.SizeOf(typeof(Int32));
				_selectRuleFileExtensionCommand.Parameters.Add(_selectRuleFileExtensionRuleIDParam);
				_selectRuleFileExtensionCommand.CommandText = "SELECT [Extension], [Include], [IncludeAttributes], [ExcludeAttributes] FROM [FileExtensions] WHERE [Rule_ID] = @RuleID";
				_selectRuleFileExtensionCommand.Prepare();
			}
			// The rule ID is the only parameter; the reader then walks every FileExtensions row
			// for that rule.
			_selectRuleFileExtensionRuleIDParam.Value = RuleID;
			lock (_connection)
			{
				reader = null;
				try
				{
					reader = _selectRuleFileExtensionCommand.ExecuteReader();
					while (reader.Read())
					{
						// The two attribute columns hold FileAttributes flags stored as integers;
						// for example 2 casts back to FileAttributes.Hidden.
						extensions.Add(new FileExtension(reader.GetString(0), reader.GetBoolean(1), (FileAttributes)reader.GetInt32(2), (FileAttributes)reader.GetInt32(3)));
					}
				}
				finally
				{
					if (null != reader)
					{
						reader.Close();
					}
				}
			}
			// The list is copied into a new array, so callers can't change the list used here.
			return extensions.ToArray();
		}

		/// <summary>
		/// Adds rule file extensions to a rule
		/// </summary>
		/// <param name="RuleID">The rule id</param>
		/// <param name="Extensions">The extensions to add</param>
		protected void InsertRuleFileExtensions(int RuleID, FileExtension[] Extensions)
		{
			// Extensions must not be null; an empty array inserts nothing. A duplicate extension
			// within one rule breaks the primary key and throws, and rows already inserted by the
			// loop stay unless a transaction is later rolled back.
			Open();
			if (null == _insertRuleFileExtensionCommand)
			{
				_insertRuleFileExtensionCommand = _connection.CreateCommand();
				_insertRuleFileExtensionCommand.Transaction = Transaction;
				_insertRuleFileExtensionRuleIDParam = _insertRuleFileExtensionCommand.CreateParameter();
				_insertRuleFileExtensionRuleIDParam.DbType = DbType.Int32;
				_insertRuleFileExtensionRuleIDParam.Direction = ParameterDirection.Input;
				_insertRuleFileExtensionRuleIDParam.ParameterName = "@RuleID";
				_insertRuleFileExtensionRuleIDParam.Size = Marshal.SizeOf(typeof(Int32));
				_insertRuleFileExtensionExtensionParam = _insertRuleFileExtensionCommand.CreateParameter();
				_insertRuleFileExtensionExtensionParam.DbType = DbType.String;
				_insertRuleFileExtensionExtensionParam.Direction = ParameterDirection.Input;
				_insertRuleFileExtensionExtensionParam.ParameterName = "@Extension";
				_insertRuleFileExtensionExtensionParam.Size = 55;
				_insertRuleFileExtensionIncludeParam = _insertRuleFileExtensionCommand.CreateParameter();
				_insertRuleFileExtensionIncludeParam.DbType = DbType.Boolean;
				_insertRuleFileExtensionIncludeParam.Direction = ParameterDirection.Input;
				_insertRuleFileExtensionIncludeParam.ParameterName = "@Include";
				_insertRuleFileExtensionIncludeParam.Size = Marshal.SizeOf(typeof(bool));
				_insertRuleFileExtensionIncludeAttributesParam = _insertRuleFileExtensionCommand.CreateParameter();
				_insertRuleFileExtensionIncludeAttributesParam.DbType = DbType.Int32;
				_insertRuleFileExtensionIncludeAttributesParam.Direction = ParameterDirection.Input;
				_insertRuleFileExtensionIncludeAttributesParam.ParameterName = "@IncludeAttributes";
				_insertRuleFileExtensionIncludeAttributesParam.Size = Marshal.SizeOf(typeof(Int32));
				_insertRuleFileExtensionExcludeAttributesParam = _insertRuleFileExtensionCommand.CreateParameter();
				_insertRuleFileExtensionExcludeAttributesParam.DbType = DbType.Int32;
				_insertRuleFileExtensionExcludeAttributesParam.Direction = ParameterDirection.Input;
				_insertRuleFileExtensionExcludeAttributesParam.ParameterName = "@ExcludeAttributes";
				_insertRuleFileExtensionExcludeAttributesParam.Size = Marshal.SizeOf(typeof(Int32));
				_insertRuleFileExtensionCommand.Parameters.Add(_insertRuleFileExtensionRuleIDParam);
				_insertRuleFileExtensionCommand.Parameters.Add(_insertRuleFileExtensionExtensionParam);
				_insertRuleFileExtensionCommand.Parameters.Add(_insertRuleFileExtensionIncludeParam);
				_insertRuleFileExtensionCommand.Parameters.Add(_insertRuleFileExtensionIncludeAttributesParam);
				_insertRuleFileExtensionCommand.Parameters.Add(_insertRuleFileExtensionExcludeAttributesParam);
				_insertRuleFileExtensionCommand.CommandText = "INSERT INTO [FileExtensions] ([Rule_ID], [Extension], [Include], [IncludeAttributes], [ExcludeAttributes]) VALUES (@RuleID, @Extension, @Include, @IncludeAttributes, @ExcludeAttributes)";
				_insertRuleFileExtensionCommand.Prepare();
			}
			// The rule ID is set once outside the loop because every row in this call belongs to
			// the same rule; only the per-extension parameters change in each pass.
			_insertRuleFileExtensionRuleIDParam.Value = RuleID;
			lock (_connection)
			{
				for (int i = 0, l = Extensions.Length; i < l; ++i)
				{
					_insertRuleFileExtensionExtensionParam.Value = Extensions[i].Extension;
					_insertRuleFileExtensionIncludeParam.Value = Extensions[i].Include;
					_insertRuleFileExtensionIncludeAttributesParam.Value = (Int32)Extensions[i].IncludeAttributes;
					_insertRuleFileExtensionExcludeAttributesParam.Value = (Int32)Extensions[i].ExcludeAttributes;
					_insertRuleFileExtensionCommand.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Inserts a new backup rule into the database
		/// </summary>
		/// <param name="rule"></param>
		protected void InsertRule(BackupRule rule)
		{
			// Receives the new Rule_ID in rule.ID and then writes the rule's extensions under that
			// ID. The caller must have checked that no rule exists yet for the same source,
			// destination and user, or the unique constraint rejects the insert.
			object obj = null;

			Open();
			if (null == _insertRuleCommand)
			{
				_insertRuleCommand = _connection.CreateCommand();
				_insertRuleCommand.Transaction = Transaction;
				_insertRuleSourceIDParam = _insertRuleCommand.CreateParameter();
				_insertRuleSourceIDParam.DbType = DbType.Int64;
				_insertRuleSourceIDParam.Direction = ParameterDirection.Input;
				_insertRuleSourceIDParam.ParameterName = "@SourceID";
				_insertRuleSourceIDParam.Size = Marshal.SizeOf(typeof(Int64));
				_insertRuleDestinationIDParam = _insertRuleCommand.CreateParameter();
				_insertRuleDestinationIDParam.DbType = DbType.Int64;
				_insertRuleDestinationIDParam.Direction = ParameterDirection.Input;
				_insertRuleDestinationIDParam.ParameterName = "@DestinationID";
				_insertRuleDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));
				_insertRuleUserIDParam = _insertRuleCommand.CreateParameter();
				_insertRuleUserIDParam.DbType = DbType.Int32;
				_insertRuleUserIDParam.Direction = ParameterDirection.Input;
				_insertRuleUserIDParam.ParameterName = "@UserID";
				_insertRuleUserIDParam.Size = Marshal.SizeOf(typeof(Int32));
				_insertRuleIncludeParam = _insertRuleCommand.CreateParameter();
				_insertRuleIncludeParam.DbType = DbType.Boolean;
				_insertRuleIncludeParam.Direction = ParameterDirection.Input;
				_insertRuleIncludeParam.ParameterName = "@Include";
				_insertRuleIncludeParam.Size = Marshal.SizeOf(typeof(bool));
				_insertRuleIncludeSubPathsParam = _insertRuleCommand.CreateParameter();
				_insertRuleIncludeSubPathsParam.DbType = DbType.Boolean;
				_insertRuleIncludeSubPathsParam.Direction = ParameterDirection.Input;
				_insertRuleIncludeSubPathsParam.ParameterName = "@IncludeSubPaths";
				_insertRuleIncludeSubPathsParam.Size = Marshal.SizeOf(typeof(bool));
				_insertRuleEnabledParam = _insertRuleCommand.CreateParameter();
				_insertRuleEnabledParam.DbType = DbType.Boolean;
				_insertRuleEnabledParam.Direction = ParameterDirection.Input;
				_insertRuleEnabledParam.ParameterName = "@Enabled";
				_insertRuleEnabledParam.Size = Marshal.SizeOf(typeof(bool));
				_insertRuleIncludeAttributesParam = _insertRuleCommand.CreateParameter();
				_insertRuleIncludeAttributesParam.DbType = DbType.Int32;
				_insertRuleIncludeAttributesParam.Direction = ParameterDirection.Input;
				_insertRuleIncludeAttributesParam.ParameterName = "@IncludeAttributes";
				_insertRuleIncludeAttributesParam.Size = Marshal.SizeOf(typeof(Int32));
				_insertRuleExcludeAttributesParam = _insertRuleCommand.CreateParameter();
				_insertRuleExcludeAttributesParam.DbType = DbType.Int32;
				_insertRuleExcludeAttributesParam.Direction = ParameterDirection.Input;
				_insertRuleExcludeAttributesParam.ParameterName = "@ExcludeAttributes";
				_insertRuleExcludeAttributesParam.Size = Marshal.SizeOf(typeof(Int32));
				_insertRuleCommand.Parameters.Add(_insertRuleSourceIDParam);
				_insertRuleCommand.Parameters.Add(_insertRuleDestinationIDParam);
				_insertRuleCommand.Parameters.Add(_insertRuleUserIDParam);
				_insertRuleCommand.Parameters.Add(_insertRuleIncludeParam);
				_insertRuleCommand.Parameters.Add(_insertRuleIncludeSubPathsParam);
				_insertRuleCommand.Parameters.Add(_insertRuleEnabledParam);
				_insertRuleCommand.Parameters.Add(_insertRuleIncludeAttributesParam);
				_insertRuleCommand.Parameters.Add(_insertRuleExcludeAttributesParam);
				_insertRuleCommand.CommandText = "INSERT INTO [Rules] ([Directory_ID], [Destination_ID], [Include], [IncludeSubPaths], [Enabled], [IncludeAttributes], [ExcludeAttributes], [User_ID]) VALUES (@SourceID, @DestinationID, @Include, @IncludeSubPaths, @Enabled, @IncludeAttributes, @ExcludeAttributes, @UserID)";
				_insertRuleCommand.Prepare();
			}
			// IncludeAttributes and ExcludeAttributes are bound as plain integers, the same way
			// CacheRules reads them back.
			_insertRuleSourceIDParam.Value = rule.SourceID;
			_insertRuleDestinationIDParam.Value = rule.DestinationID;
			_insertRuleUserIDParam.Value = rule.UserID;
			_insertRuleIncludeParam.Value = rule.Include;
			_insertRuleIncludeSubPathsParam.Value = rule.IncludeSubPaths;
			_insertRuleEnabledParam.Value = rule.Enabled;
			_insertRuleIncludeAttributesParam.Value = rule.IncludeAttributes;
			_insertRuleExcludeAttributesParam.Value = rule.ExcludeAttributes;

			// The insert, the identity read and the extension inserts share one lock, so no other
			// insert on the connection can change last_insert_rowid between them.
			lock (_connection)
			{
				_insertRuleCommand.ExecuteNonQuery();
				if (null == _selectIdentityCommand)
				{
					_selectIdentityCommand = _connection.CreateCommand();
					_selectIdentityCommand.CommandText = "SELECT last_insert_rowid()";
					_selectIdentityCommand.Prepare();
				}
				// last_insert_rowid returns the INTEGER PRIMARY KEY of the row just inserted,
				// which is Rule_ID; the FileExtensions rows are keyed to it.
				obj = _selectIdentityCommand.ExecuteScalar();
				if (null != obj)
				{
					rule.ID = Convert.ToInt32(obj);
				}

				// InsertRuleFileExtensions takes lock(_connection) again, which is allowed because
				// Monitor locks are re-entrant on the same thread.
				InsertRuleFileExtensions(rule.ID, rule.Extensions);
			}
		}

		/// <summary>
		/// Updates an existing backup rule.  Assumes that the ID field is set and
		/// valid
		/// </summary>
		/// <param name="rule"></param>
		protected void UpdateRule(BackupRule rule)
		{
			// Expects rule.ID to be an existing Rule_ID. Every stored extension row is deleted and
			// the current set written again, so the result matches rule.Extensions exactly,
			// including extensions that were removed.
			Open();
			if (null == _deleteRuleFileExtensionCommand)
			{
				_deleteRuleFileExtensionCommand = _connection.CreateCommand();
				_deleteRuleFileExtensionCommand.Transaction = Transaction;
				_deleteRuleFileExtensionRuleIDParam = _deleteRuleFileExtensionCommand.CreateParameter();
				_deleteRuleFileExtensionRuleIDParam.DbType = DbType.Int32;
				_deleteRuleFileExtensionRuleIDParam.Direction = ParameterDirection.Input;
				_deleteRuleFileExtensionRuleIDParam.ParameterName = "@RuleID";
				_deleteRuleFileExtensionRuleIDParam.Size = Marshal.SizeOf(typeof(Int32));
				_deleteRuleFileExtensionCommand.Parameters.Add(_deleteRuleFileExtensionRuleIDParam);
				_deleteRuleFileExtensionCommand.CommandText = "DELETE FROM [FileExtensions] WHERE [Rule_ID] = @RuleID";
				_deleteRuleFileExtensionCommand.Prepare();
			}
			if (null == _updateRuleCommand)
			{
				_updateRuleCommand = _connection.CreateCommand();
				_updateRuleCommand.Transaction = Transaction;
				_updateRuleRuleIDParam = _updateRuleCommand.CreateParameter();
				_updateRuleRuleIDParam.DbType = DbType.Int32;
				_updateRuleRuleIDParam.Direction = ParameterDirection.Input;
				_updateRuleRuleIDParam.ParameterName = "@RuleID";
				_updateRuleRuleIDParam.Size = Marshal.SizeOf(typeof(Int32));
				_updateRuleSourceIDParam = _updateRuleCommand.CreateParameter();
				_updateRuleSourceIDParam.DbType = DbType.Int64;
				_updateRuleSourceIDParam.Direction = ParameterDirection.Input;
				_updateRuleSourceIDParam.ParameterName = "@SourceID";
				_updateRuleSourceIDParam.Size = Marshal.SizeOf(typeof(Int64));
				_updateRuleDestinationIDParam = _updateRuleCommand.CreateParameter();
				_updateRuleDestinationIDParam.DbType = DbType.Int64;
				_updateRuleDestinationIDParam.Direction = ParameterDirection.Input;
				_updateRuleDestinationIDParam.ParameterName = "@DestinationID";
				_updateRuleDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));
				_updateRuleUserIDParam = _updateRuleCommand.CreateParameter();
				_updateRuleUserIDParam.DbType = DbType.Int32;
				_updateRuleUserIDParam.Direction = ParameterDirection.Input;
				_updateRuleUserIDParam.ParameterName = "@UserID";
				_updateRuleUserIDParam.Size = Marshal.SizeOf(typeof(Int32));
				_updateRuleIncludeParam = _updateRuleCommand.CreateParameter();
				_updateRuleIncludeParam.DbType = DbType.Boolean;
				_updateRuleIncludeParam.Direction = ParameterDirection.Input;
				_updateRuleIncludeParam.ParameterName = "@Include";
				_updateRuleIncludeParam.Size = Marshal.SizeOf(typeof(bool));
				_updateRuleIncludeSubPathsParam = _updateRuleCommand.CreateParameter();
				_updateRuleIncludeSubPathsParam.DbType = DbType.Boolean;
				_updateRuleIncludeSubPathsParam.Direction = ParameterDirection.Input;
				_updateRuleIncludeSubPathsParam.ParameterName = "@IncludeSubPaths";
				_updateRuleIncludeSubPathsParam.Size = Marshal.SizeOf(typeof(bool));
				_updateRuleEnabledParam = _updateRuleCommand.CreateParameter();
				_updateRuleEnabledParam.DbType = DbType.Boolean;
				_updateRuleEnabledParam.Direction = ParameterDirection.Input;
				_updateRuleEnabledParam.ParameterName = "@Enabled";
				_updateRuleEnabledParam.Size = Marshal.SizeOf(typeof(bool));
				_updateRuleIncludeAttributesParam = _updateRuleCommand.CreateParameter();
				_updateRuleIncludeAttributesParam.DbType = DbType.Int32;
				_updateRuleIncludeAttributesParam.Direction = ParameterDirection.Input;
				_updateRuleIncludeAttributesParam.ParameterName = "@IncludeAttributes";
				_updateRuleIncludeAttributesParam.Size = Marshal.SizeOf(typeof(Int32));
				_updateRuleExcludeAttributesParam = _updateRuleCommand.CreateParameter();
				_updateRuleExcludeAttributesParam.DbType = DbType.Int32;
				_updateRuleExcludeAttributesParam.Direction = ParameterDirection.Input;
				_updateRuleExcludeAttributesParam.ParameterName = "@ExcludeAttributes";
				_updateRuleExcludeAttributesParam.Size = Marshal.SizeOf(typeof(Int32));
				_updateRuleCommand.Parameters.Add(_updateRuleRuleIDParam);
				_updateRuleCommand.Parameters.Add(_updateRuleSourceIDParam);
				_updateRuleCommand.Parameters.Add(_updateRuleDestinationIDParam);
				_updateRuleCommand.Parameters.Add(_updateRuleUserIDParam);
				_updateRuleCommand.Parameters.Add(_updateRuleIncludeParam);
				_updateRuleCommand.Parameters.Add(_updateRuleIncludeSubPathsParam);
				_updateRuleCommand.Parameters.Add(_updateRuleEnabledParam);
				_updateRuleCommand.Parameters.Add(_updateRuleIncludeAttributesParam);
				_updateRuleCommand.Parameters.Add(_updateRuleExcludeAttributesParam);
				_updateRuleCommand.CommandText = "UPDATE [Rules] SET [Directory_ID] = @SourceID, [Destination_ID] = @DestinationID, [Include] = @Include, [IncludeSubPaths] = @IncludeSubPaths, [Enabled] = @Enabled, [IncludeAttributes] = @IncludeAttributes, [ExcludeAttributes] = @ExcludeAttributes, [User_ID] = @UserID WHERE [Rule_ID] = @RuleID";
				_updateRuleCommand.Prepare();
			}

			// The delete runs before the update and the re-insert inside one lock, so readers
			// under the same lock never see a rule with both its old and its new extensions.
			lock (_connection)
			{
				_deleteRuleFileExtensionRuleIDParam.Value = rule.ID;
				_deleteRuleFileExtensionCommand.ExecuteNonQuery();
				_updateRuleRuleIDParam.Value = rule.ID;
				_updateRuleSourceIDParam.Value = rule.SourceID;
				_updateRuleDestinationIDParam.Value = rule.DestinationID;
				_updateRuleIncludeParam.Value = rule.Include;
				_updateRuleIncludeSubPathsParam.Value = rule.IncludeSubPaths;
				_updateRuleEnabledParam.Value = rule.Enabled;
				_updateRuleIncludeAttributesParam.Value = rule.IncludeAttributes;
				_updateRuleExcludeAttributesParam.Value = rule.ExcludeAttributes;
				_updateRuleUserIDParam.Value = rule.UserID;
				_updateRuleCommand.ExecuteNonQuery();

				// Writes the new extension set under the unchanged rule ID; an empty Extensions
				// array leaves the rule with no extension rows.
				InsertRuleFileExtensions(rule.ID, rule.Extensions);
			}
		}

		/// <summary>
		/// Adds a file category to the database
		/// </summary>
		/// <param name="ID">The category ID</param>
		/// <param name="extensions">An array of file extensions for the category</param>
		protected void AddCategory(string ID, string[] extensions)
		{
			// Registers each extension of the category with Statistics, one call per extension,
			// all under the same category ID.
			for (int i = 0, l = extensions.Length; i < l; ++i)
			{
				Statistics.Singleton.SetFileExtensionToCategory(extensions[i], ID);
			}
		}

		/// <summary>
		/// Drops only the six commands that are bound to Transaction when created, so they are
		/// rebuilt against the transaction that is current at the time, or against none.
		/// </summary>
		protected void ResetPreparedStatements()
		{
			_deleteRuleForDestinationIDCommand = null;
			_insertRuleCommand = null;
			_updateRuleCommand = null;
			_insertRuleFileExtensionCommand = null;
			_deleteRuleFileExtensionCommand = null;
			_insertUserIDCommand = null;
		}

		/// <summary>
		/// Starts a transaction explicitly
		/// </summary>
		public void BeginTransaction()
		{
			// A second BeginTransaction while one is open does nothing, so calls don't nest and
			// one Commit or Rollback ends the whole transaction.
			if (null == _transaction)
			{
				ResetPreparedStatements();
				// The commands were reset first, so commands built after this point bind to the
				// new transaction.
				_transaction = _connection.BeginTransaction();
			}
		}

		public void CommitTransaction()
		{
			// Does nothing when no transaction is open, which lets Close call this method
			// unconditionally.
			if (null != _transaction)
			{
				_transaction.Commit();
				_transaction = null;
				// Reset after clearing _transaction, so the next write commands are rebuilt
				// without it.
				ResetPreparedStatements();
			}
		}

		public void RollbackTransaction()
		{
			if (null != _transaction)
			{
				_transaction.Rollback();
				_transaction = null;
				ResetPreparedStatements();
			}
		}

		// Flushes and saves the settings
		public void Close()
		{
			// Commits any open transaction before closing, so pending rule and user writes are
			// kept, not dropped.
			if (null != _connection)
			{
				CommitTransaction();

				if (ConnectionState.Open == _connection.State)
				{
					// The connection is closed and cleared only when it is open; a connection in
					// any other state is left as is.
					_connection.Close();
					_connection = null;
					// All cached commands belonged to the closed connection, so each is dropped to
					// be rebuilt on the next use.
					ResetCommands();
				}
			}
		}

		#region Interaction

		/// <summary>
		/// Gets a singleton instance to the file manager engine class.
		/// </summary>
		public static Settings Singleton
		{
			// One thread at a time, so only one instance is built and opened.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			get
			{
				if (null == _instance)
				{
					_instance = new Settings();
					// Open is called before the instance is returned, so the first caller already
					// gets an opened instance.
					_instance.Open();
				}
				return _instance;
			}
		}

		/// <summary>
		/// Initializes database with known categories
		/// </summary>
		public void InitializeStatistics()
		{
			// Add mail extensions
			AddCategory(Category.Mail.ID, Category.Mail.Extensions);
			// Add document extensions
			AddCategory(Category.Documents.ID, Category.Documents.Extensions);
			// Add picture extensions
			AddCategory(Category.Pictures.ID, Category.Pictures.Extensions);
			// Add music extensions
			AddCategory(Category.Music.ID, Category.Music.Extensions);
			// Add movie extensions
			AddCategory(Category.Movies.ID, Category.Movies.Extensions);
			// Add other extensions
			AddCategory(Category.Other.ID, Category.Other.Extensions);
		}

		/// <summary>
		/// Gets a directory ID for a path, searching directories or roots.
		/// </summary>
		/// <param name="path">A path or volume root</param>
		/// <param name="isSource">True to include searching FIRST sources, if this is a path</param>
		/// <returns>The directory ID</returns>
		public Int64 GetDirectoryID(string path, bool isSource)
		{
			// Returns -1 unless DirectoryID finds or yields an ID. The name-and-parent lookup
			// command is prepared here, before DirectoryID runs under the connection lock.
			Int64 id = -1;
			Open();
			if (null == _getDirectoryIDCommand)
			{
				_getDirectoryIDCommand = _connection.CreateCommand();
				_getDirectoryIDNameParam = _getDirectoryIDCommand.CreateParameter();
				_getDirectoryIDNameParam.DbType = DbType.String;
				_getDirectoryIDNameParam.Direction = ParameterDirection.Input;
				_getDirectoryIDNameParam.ParameterName = "@Name";
				_getDirectoryIDNameParam.Size = 255;
				_getDirectoryIDParentParam = _getDirectoryIDCommand.CreateParameter();
				_getDirectoryIDParentParam.DbType = DbType.Int64;
				_getDirectoryIDParentParam.Direction = ParameterDirection.Input;
				_getDirectoryIDParentParam.ParameterName = "@Parent";
				_getDirectoryIDParentParam.Size = Marshal.SizeOf(typeof(Int64));
				_getDirectoryIDCommand.Parameters.Add(_getDirectoryIDNameParam);
				_getDirectoryIDCommand.Parameters.Add(_getDirectoryIDParentParam);
				_getDirectoryIDCommand.CommandText = "SELECT [Directory_ID] FROM [Directories] WHERE [DirectoryName] = @Name AND [Parent_Directory_ID] = @Parent";
				_getDirectoryIDCommand.Prepare();
			}
			// The whole path resolution runs under one lock, so the cached commands it uses are
			// not changed by another thread partway through.
			lock (_connection)
			{
				id = DirectoryID(path, isSource);
			}
			return id;
		}

		/// <summary>
		/// Gets if backup rules exist for the given source and destination
		/// </summary>
		/// <param name="source">The source volume or path</param>
		/// <param name="destination">The destination volume or path</param>
		/// <returns>True if backup rules exist for the source to the given destination</returns>
		public bool RulesExist(string source, string destination)
		{
			// Matches only on each directory row's own DirectoryName, not on a rebuilt full path,
			// so source and destination must be given exactly as stored in those single rows.
			object o = null;
			bool rulesExist = false;
			Open();
			if (null == _selectRulesExistCommand)
			{
				_selectRulesExistCommand = _connection.CreateCommand();
				_selectRulesExistSourceParam = _selectRulesExistCommand.CreateParameter();
				_selectRulesExistSourceParam.DbType = DbType.String;
				_selectRulesExistSourceParam.Direction = ParameterDirection.Input;
				_selectRulesExistSourceParam.ParameterName = "@Source";
				_selectRulesExistSourceParam.Size = 255;
				_selectRulesExistDestinationParam = _selectRulesExistCommand.CreateParameter();
				_selectRulesExistDestinationParam.DbType = DbType.String;
				_selectRulesExistDestinationParam.Direction = ParameterDirection.Input;
				_selectRulesExistDestinationParam.ParameterName = "@Destination";
				_selectRulesExistDestinationParam.Size = 255;
				_selectRulesExistCommand.Parameters.Add(_selectRulesExistSourceParam);
				_selectRulesExistCommand.Parameters.Add(_selectRulesExistDestinationParam);
				_selectRulesExistCommand.CommandText = "SELECT COUNT(*) FROM Rules INNER JOIN Directories AS SourceDirectory ON Rules.Directory_ID = SourceDirectory.Directory_ID INNER JOIN Directories AS DestinationDirectory ON Rules.Destination_ID = DestinationDirectory.Directory_ID WHERE (SourceDirectory.DirectoryName = @Source) AND (DestinationDirectory.DirectoryName = @Destination)";
				_selectRulesExistCommand.Prepare();
			}
			_selectRulesExistSourceParam.Value = source;
			_selectRulesExistDestinationParam.Value = destination;
			lock (_connection)
			{
				o = _selectRulesExistCommand.ExecuteScalar();
				if (null != o)
				{
					// COUNT(*) always returns one row; any count above zero means at least one
					// rule links the two names.
					rulesExist = (Convert.ToInt32(o) > 0);
				}
			}
			return rulesExist;
		}

		/// <summary>
		/// Gets if an upgrade exists for the given plan
		/// </summary>
		/// <param name="source">The source volume of the upgrade</param>
		/// <param name="destination">The destination volume of the upgrade</param>
		/// <returns>True if an upgrade definition is found</returns>
		public bool UpgradeExist(string source, string destination)
		{
			object o = null;
			bool ret = false;
			Open();
			if (null == _selectUpgradeExistCommand)
			{
				_selectUpgradeExistCommand = _connection.CreateCommand();
				_selectUpgradeExistSourceParam = _selectUpgradeExistCommand.CreateParameter();
				_selectUpgradeExistSourceParam.DbType = DbType.String;
				_selectUpgradeExistSourceParam.Direction = ParameterDirection.Input;
				_selectUpgradeExistSourceParam.ParameterName = "@Source";
				_selectUpgradeExistSourceParam.Size = 255;
				_selectUpgradeExistDestinationParam = _selectUpgradeExistCommand.CreateParameter();
				_selectUpgradeExistDestinationParam.DbType = DbType.String;
				_selectUpgradeExistDestinationParam.Direction = ParameterDirection.Input;
				_selectUpgradeExistDestinationParam.ParameterName = "@Destination";
				_selectUpgradeExistDestinationParam.Size = 255;
				_selectUpgradeExistCommand.Parameters.Add(_selectUpgradeExistSourceParam);
				_selectUpgradeExistCommand.Parameters.Add(_selectUpgradeExistDestinationParam);
				// Same join as in RulesExist but over the Upgrade table, again comparing only the
				// single stored DirectoryName of each side.
				_selectUpgradeExistCommand.CommandText = "SELECT COUNT(*) FROM Upgrade INNER JOIN Directories AS SourceDirectory ON Upgrade.SourceID = SourceDirectory.Directory_ID INNER JOIN Directories AS DestinationDirectory ON Upgrade.DestinationID = DestinationDirectory.Directory_ID WHERE (SourceDirectory.DirectoryName = @Source) AND (DestinationDirectory.DirectoryName = @Destination)";
				_selectUpgradeExistCommand.Prepare();
			}
			_selectUpgradeExistSourceParam.Value = source;
			_selectUpgradeExistDestinationParam.Value = destination;
			lock (_connection)
			{
				o = _selectUpgradeExistCommand.ExecuteScalar();
				if (null != o)
				{
					ret = (Convert.ToInt32(o) > 0);
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns storage roots in the environment
		/// </summary>
		/// <param name="isSource">True to return storage roots of sources, false for destinations</param>
		/// <returns>An array of storage roots</returns>
		public string[] GetRoots(bool isSource)
		{
			// Returns a sorted list of distinct roots; several root rows that resolve to the same
			// root are listed once.
			SQLiteDataReader reader;
			List<string> roots = null;

			reader = null;
			string root;
			int index;
			string path = null;
			root = null;
            roots = new List<string>();

			Open();
			if (null == _selectRootsCommand)
			{
				_selectRootsCommand = _connection.CreateCommand();
				_selectRootsIsSourceParam = _selectRootsCommand.CreateParameter();
				_selectRootsIsSourceParam.DbType = DbType.Boolean;
				_selectRootsIsSourceParam.Direction = ParameterDirection.Input;
				_selectRootsIsSourceParam.ParameterName = "@IsSource";
				_selectRootsIsSourceParam.Size = Marshal.SizeOf(typeof(bool));
				_selectRootsCommand.Parameters.Add(_selectRootsIsSourceParam);
				// Root rows are those with Parent_Directory_ID -1; IsSource picks either the
				// source trees or the destination trees.
				_selectRootsCommand.CommandText = "SELECT [Directory_ID] FROM [Directories] WHERE [Parent_Directory_ID] = -1 AND [IsSource] = @IsSource";
				_selectRootsCommand.Prepare();
			}
			_selectRootsIsSourceParam.Value = isSource;
			lock (_connection)
			{
				reader = null;
				try
				{
					// GetPath runs its own command while this reader is open, which works because
					// both are on the same connection under the same re-entrant lock.
					reader = _selectRootsCommand.ExecuteReader();
					while (reader.Read())
					{
						path = GetPath(reader.GetInt64(0));
						root = BackupRule.RootFromPath(path);
						// BinarySearch returns the bitwise complement of the insertion point when
						// the root is absent. For example, with ["A","C"] a search for "B" returns
						// ~1, so "B" is inserted at 1 and the list stays sorted without
						// duplicates.
						index = roots.BinarySearch(root);
						if (index < 0)
						{
							roots.Insert(~index, root);
						}
					}
				}
				finally
				{
					if (null != reader)
					{
						reader.Close();
					}
				}
			}
			return roots.ToArray();
		}

		/// <summary>
		/// Given a path ID, resolves it to an actual path on the file system
		/// </summary>
		/// <param name="ID">The path ID</param>
		/// <returns>The actual path, on the file system or in destination</returns>
		public string GetPath(Int64 ID)
		{
			// Returns an empty string when ID is -1 or no row has that ID.
			SQLiteDataReader reader;
			StringBuilder path = null;

			reader = null;
			path = new StringBuilder();
			Open();
			if (null == _getPathCommand)
			{
				_getPathCommand = _connection.CreateCommand();
				_getPathIDParam = _getPathCommand.CreateParameter();
				_getPathIDParam.DbType = DbType.Int64;
				_getPathIDParam.Direction = ParameterDirection.Input;
				_getPathIDParam.ParameterName = "@DirectoryID";
				_getPathIDParam.Size = Marshal.SizeOf(typeof(Int64));
				_getPathCommand.Parameters.Add(_getPathIDParam);
				_getPathCommand.CommandText = "SELECT [Parent_Directory_ID], [DirectoryName] FROM [Directories] WHERE [Directory_ID] = @DirectoryID";
				_getPathCommand.Prepare();
			}
			lock (_connection)
			{
				// Walks from the given row up through Parent_Directory_ID until a root's -1 or a
				// missing row ends the loop, putting each name in front of the path built so far.
				while (-1 != ID)
				{
					_getPathIDParam.Value = ID;
					reader = null;
					try
					{
						// Directory_ID is the primary key, so one row at most is read.
						reader = _getPathCommand.ExecuteReader(CommandBehavior.SingleRow);
						if (reader.Read())
						{
							ID = reader.GetInt64(0);
							// Names are joined with no separator added, so any separator must
							// already be part of the stored names. For example, if row 7 has
							// parent 3 and name B, and row 3 has parent -1 and name A, then
							// GetPath(7) returns "AB".
							path.Insert(0, reader.GetString(1));
						}
						else
						{
							ID = -1;
						}
					}
					finally
					{
						if (null != reader)
						{
							reader.Close();
						}
					}
				}
			}
			// Returns the joined names.
			return path.ToString();
		}

		/// <summary>
		/// Caches all the rules in the database so that we don't have to do a query later
		/// </summary>
		public void CacheRules()
		{
			SQLiteDataReader reader;
			BackupRule rule;
			BackupRule ruleForBinding;
			int index;
			string root;
			Dictionary<string, List<BackupRule>> rules;
			SQLiteCommand command = null;

			reader = null;
			ruleForBinding = null;
			root = null;
			rules = null;
			// The connection first, as SetRules (which holds it and then finds rules) takes them.
			lock (_connection)
			lock (_ruleCacheSource)
			{
				// The flat list and the index are emptied under the locks, so readers never see a
				// mix of old and new rules.
				_ruleCacheSource.Clear();
				_rules.Clear();
				command = _connection.CreateCommand();
				// The LEFT OUTER JOIN keeps rules whose Destination_ID matches no directory, such
				// as -1; for those, Destination stays null.
				command.CommandText = "SELECT Rules.Rule_ID, Rules.Directory_ID, Rules.Destination_ID, Rules.Include, Rules.IncludeSubPaths, Rules.Enabled, Rules.IncludeAttributes, Rules.ExcludeAttributes, Rules.User_ID, Directories_1.DirectoryName AS Destination FROM Rules LEFT OUTER JOIN Directories AS Directories_1 ON Rules.Destination_ID = Directories_1.Directory_ID ";
				reader = null;
				try
				{
					reader = command.ExecuteReader();
					int ruleIDColumnIndex = reader.GetOrdinal("Rule_ID");
					int sourceIDColumnIndex = reader.GetOrdinal("Directory_ID");
					int destinationIDColumnIndex = reader.GetOrdinal("Destination_ID");
					int destinationColumnIndex = reader.GetOrdinal("Destination");
					int includeColumnIndex = reader.GetOrdinal("Include");
					int includeSubpathsColumnIndex = reader.GetOrdinal("IncludeSubPaths");
					int enabledColumnIndex = reader.GetOrdinal("Enabled");
					int includeAttributesColumnIndex = reader.GetOrdinal("IncludeAttributes");
					int excludeAttributesColumnIndex = reader.GetOrdinal("ExcludeAttributes");
					int userIDColumnIndex = reader.GetOrdinal("User_ID");
					while (reader.Read())
					{
						ruleForBinding = new BackupRule();
						ruleForBinding.ID = reader.GetInt32(ruleIDColumnIndex);
						ruleForBinding.SourceID = reader.GetInt64(sourceIDColumnIndex);
						ruleForBinding.DestinationID = reader.GetInt64(destinationIDColumnIndex);
						// Rules with no joined destination row are still cached; only the
						// Destination string stays unset.
						if (!reader.IsDBNull(destinationColumnIndex))
						{
							ruleForBinding.Destination = reader.GetString(destinationColumnIndex);
						}
						ruleForBinding.Include = reader.GetBoolean(includeColumnIndex);
						ruleForBinding.IncludeSubPaths = reader.GetBoolean(includeSubpathsColumnIndex);
						ruleForBinding.IncludeAttributes = reader.GetInt32(includeAttributesColumnIndex);
						ruleForBinding.ExcludeAttributes = reader.GetInt32(excludeAttributesColumnIndex);
						ruleForBinding.Enabled = reader.GetBoolean(enabledColumnIndex);
						ruleForBinding.UserID = reader.GetInt32(userIDColumnIndex);
						_rules.Add(ruleForBinding);
					}
				}
				finally
				{
					if (null != reader)
					{
						reader.Close();
					}
				}

				// Sorting comes before the index is built, so each per-path list in
				// _ruleCacheSource keeps the same relative order as _rules.
				_rules.Sort();
				for (int i = 0, l = _rules.Count; i < l; ++i)
				{
					rule = _rules[i];
					// GetPath turns the stored source ID into the full path; that path becomes the
					// key in the per-user index.
					rule.Path = GetPath(rule.SourceID);
					// The join above names only the destination's last folder; a folder destination
					// ("/media/usb/backup/") is its whole chain.
					if (-1 != rule.DestinationID)
					{
						rule.Destination = GetPath(rule.DestinationID);
					}
					// The per-user dictionary is created on first sight of a user, with a
					// case-insensitive invariant comparer, so paths that differ only in letter
					// case share one entry.
					if (!_ruleCacheSource.ContainsKey(rule.UserID))
					{
						_ruleCacheSource.Add(rule.UserID, new Dictionary<string, List<BackupRule>>(StringComparer.InvariantCultureIgnoreCase));
					}
					rules = _ruleCacheSource[rule.UserID];
					if (!rules.ContainsKey(rule.Path))
					{
						rules.Add(rule.Path, new List<BackupRule>());
					}
					List<BackupRule> ruleList = rules[rule.Path];
					// The same BackupRule object goes into both _rules and the index, so a change
					// made through one is seen through the other.
					ruleList.Add(rule);
					// Extensions are loaded per rule here, after the reader is closed, so each
					// lookup runs as a separate query on the shared connection.
					rule.Extensions = GetRuleFileExtensions(rule.ID);
				}
			}
		}

		/// <summary>
		/// Returns an array of backup rules defined in the environment
		/// </summary>
		/// <returns>An array of backup rules</returns>
		public BackupRule[] GetRules()
		{
			// Returns a new array that holds the cached rule objects themselves, not copies of
			// them.
			List<BackupRule> destinationRules = null;

			destinationRules = new List<BackupRule>();
			lock (_ruleCacheSource)
			{
				// Copied under the cache lock so that a CacheRules running at the same time can't
				// clear the list mid-copy.
				destinationRules.AddRange(_rules);
			}
			return destinationRules.ToArray();
		}

		/// <summary>
		/// Returns an array of backup rules defined in the environment
		/// </summary>
		/// <returns>An array of backup rules</returns>
		public BackupRule[] GetRules(int userID)
		{
			// Picks the cached rules whose UserID equals userID, keeping _rules' sorted order;
			// global rules with user -1 come back only when -1 is passed.
			int i;
			BackupRule rule;
			int userRuleID;
			int count;
			List<BackupRule> destinationRules = null;

			rule = null;
			destinationRules = new List<BackupRule>();
			lock (_ruleCacheSource)
			{
				for (i = 0, count = _rules.Count; i < count; ++i)
				{
					rule = _rules[i];
					userRuleID = rule.UserID;
					// Plain integer equality; a rule for one user is never returned for another.
					if (userRuleID.Equals(userID))
					{
						destinationRules.Add(rule);
					}
				}
			}
			return destinationRules.ToArray();
		}

        /// <summary>
        /// Returns a specific set of backup rules given a source, destination, and user
        /// </summary>
        /// <param name="source">The source</param>
        /// <param name="destination">The destination</param>
        /// <param name="userID">The user</param>
        /// <returns>An array of backup rules</returns>
        public BackupRule[] GetRules(string source, string destination,
            int userID)
        {
            BackupRule rule;
            int i, m;
            int userRuleID;
            List<BackupRule> destinationRules =
                new List<BackupRule>();
            string sourceVolume;
            string destinationVolume;

            rule = null;

            // Both arguments are reduced to their roots, so the match is by volume root rather
            // than by full path.
            sourceVolume = BackupRule.RootFromPath(source);
            destinationVolume = BackupRule.RootFromPath(destination);
            // If either root is null or empty, the loop is skipped and an empty array is returned.
            if (!String.IsNullOrEmpty(sourceVolume) &&
                !String.IsNullOrEmpty(destinationVolume))
            {
                lock (_ruleCacheSource)
                {
                    for (i = 0, m = _rules.Count; i < m; ++i)
                    {
                        rule = _rules[i];
                        userRuleID = rule.UserID;
                        // Both root tests are case-insensitive prefix checks under the invariant
                        // culture. Rules without a destination are skipped, so only rules that
                        // copy to the named destination root qualify.
                        if (userRuleID.Equals(userID) &&
                            rule.Path.StartsWith(sourceVolume,
                                true, CultureInfo.InvariantCulture) &&
                            null != rule.Destination &&
                            rule.Destination.StartsWith(destinationVolume,
                                true, CultureInfo.InvariantCulture))
                        {
                            destinationRules.Add(rule);
                        }
                    }
                }
            }
            return destinationRules.ToArray();
        }
		
		/// <summary>
		/// Establishes a backup rule between a source directory and a destination drive.
		/// This is the only method that adds backup rules.
		/// </summary>
		/// <param name="rule">The rule to add or update</param>
		public void SetBackupRule(BackupRule rule)
		{
			// The only path that writes a rule row: it resolves the IDs, looks for a rule with the
			// same source, destination and user, and updates that rule or inserts a new one. The
			// in-memory cache is not changed here; the next CacheRules picks the change up.
			object obj = null;
			Open();
			if (null == _getRuleIDCommand)
			{
				_getRuleIDCommand = _connection.CreateCommand();
				_getRuleIDSourceIDParam = _getRuleIDCommand.CreateParameter();
				_getRuleIDSourceIDParam.DbType = DbType.Int64;
				_getRuleIDSourceIDParam.Direction = ParameterDirection.Input;
				_getRuleIDSourceIDParam.ParameterName = "@SourceID";
				_getRuleIDSourceIDParam.Size = Marshal.SizeOf(typeof(Int64));
				_getRuleIDDestinationIDParam = _getRuleIDCommand.CreateParameter();
				_getRuleIDDestinationIDParam.DbType = DbType.Int64;
				_getRuleIDDestinationIDParam.Direction = ParameterDirection.Input;
				_getRuleIDDestinationIDParam.ParameterName = "@DestinationID";
				_getRuleIDDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));
				_getRuleIDUserIDParam = _getRuleIDCommand.CreateParameter();
				_getRuleIDUserIDParam.DbType = DbType.Int32;
				_getRuleIDUserIDParam.Direction = ParameterDirection.Input;
				_getRuleIDUserIDParam.ParameterName = "@UserID";
				_getRuleIDUserIDParam.Size = Marshal.SizeOf(typeof(Int32));
				_getRuleIDCommand.Parameters.Add(_getRuleIDSourceIDParam);
				_getRuleIDCommand.Parameters.Add(_getRuleIDDestinationIDParam);
				_getRuleIDCommand.Parameters.Add(_getRuleIDUserIDParam);
				_getRuleIDCommand.CommandText = "SELECT [Rule_ID] FROM Rules WHERE [Directory_ID] = @SourceID AND [Destination_ID] = @DestinationID AND [User_ID] = @UserID";
				_getRuleIDCommand.Prepare();
			}
			// The source path is resolved as a source tree and the destination as a destination
			// tree, the same split that IsSource records.
			rule.SourceID = GetDirectoryID(rule.Path, true);
			// A rule without a destination is stored with Destination_ID -1, the value CacheRules
			// and FindRule treat as no destination.
			if (String.IsNullOrEmpty(rule.Destination))
			{
				rule.DestinationID = -1;
			}
			else
			{
				rule.DestinationID = GetDirectoryID(rule.Destination, false);
			}
			_getRuleIDSourceIDParam.Value = rule.SourceID;
			_getRuleIDDestinationIDParam.Value = rule.DestinationID;
			_getRuleIDUserIDParam.Value = rule.UserID;
			// -1 is the not-found marker; it stays -1 when the lookup returns no row, and this
			// selects an insert below.
			rule.ID = -1;
			lock (_connection)
			{
				obj = _getRuleIDCommand.ExecuteScalar();
				if (null != obj)
				{
					rule.ID = Convert.ToInt32(obj);
				}
			}
			// Relies on the unique (Directory_ID, Destination_ID, User_ID) constraint. Because the
			// lookup used the same three values, an insert here does not collide with an existing
			// row.
			if (-1 == rule.ID)
			{
				InsertRule(rule);
			}
			else
			{
				UpdateRule(rule);
			}
		}

		/// <summary>
		/// Removes all backup rules for a give destination
		/// </summary>
		/// <param name="destination">A path or volume to remove backup rules for</param>
		public void RemoveBackupRules(string destination)
		{
			// Deletes the rules of every user whose destination resolves to the given path or
			// volume.
			Open();
			if (null == _deleteRuleForDestinationIDCommand)
			{
				_deleteRuleForDestinationIDCommand = _connection.CreateCommand();
				_deleteRuleForDestinationIDCommand.Transaction = Transaction;
				_deleteRuleForDestinationDestinationIDParam = _deleteRuleForDestinationIDCommand.CreateParameter();
				_deleteRuleForDestinationDestinationIDParam.DbType = DbType.Int64;
				_deleteRuleForDestinationDestinationIDParam.Direction = ParameterDirection.Input;
				_deleteRuleForDestinationDestinationIDParam.ParameterName = "@DestinationID";
				_deleteRuleForDestinationDestinationIDParam.Size = Marshal.SizeOf(typeof(Int64));
				_deleteRuleForDestinationIDCommand.Parameters.Add(_deleteRuleForDestinationDestinationIDParam);
				_deleteRuleForDestinationIDCommand.CommandText = "DELETE FROM Rules WHERE [Destination_ID] = @DestinationID";
				_deleteRuleForDestinationIDCommand.Prepare();
			}
			// Resolved as a destination tree (isSource false), the same way SetBackupRule stored
			// the destination.
			Int64 destinationID = GetDirectoryID(destination, false);
			_deleteRuleForDestinationDestinationIDParam.Value = destinationID;
			lock (_connection)
			{
				// ExecuteNonQuery runs under the connection lock so no other command on the
				// connection interleaves with it.
				_deleteRuleForDestinationIDCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Gets a user ID by name
		/// </summary>
		/// <param name="userName">The user name</param>
		/// <returns>The user ID</returns>
		public int GetUserID(string userName)
		{
			// Returns the existing ID for a known name, creates a Users row for a new name, and
			// returns -1 for a null or empty name without touching the database.
			object o;
			int ret;

			o = null;
			ret = -1;
			Open();
			if (null == _selectUserIDCommand)
			{
				_selectUserIDCommand = _connection.CreateCommand();
				_selectUserIDNameParam = _selectUserIDCommand.CreateParameter();
				_selectUserIDNameParam.DbType = DbType.String;
				_selectUserIDNameParam.Direction = ParameterDirection.Input;
				_selectUserIDNameParam.ParameterName = "@Name";
				_selectUserIDNameParam.Size = 255;
				_selectUserIDCommand.Parameters.Add(_selectUserIDNameParam);
				_selectUserIDCommand.CommandText = "SELECT [User_ID] FROM [Users] WHERE [Name] = @Name";
				_selectUserIDCommand.Prepare();
			}
			// A null or empty name is neither looked up nor inserted; the method returns -1.
			if (!String.IsNullOrEmpty(userName))
			{
				_selectUserIDNameParam.Value = userName;
				lock (_connection)
				{
					o = _selectUserIDCommand.ExecuteScalar();
					// A missing row comes back as null; the DBNull check also treats a database
					// null as not found.
					if ((null != o) && (typeof(DBNull) != o.GetType()))
					{
						ret = Convert.ToInt32(o);
					}
					else
					{
						// The lookup, the insert and the identity read stay in one lock, so two
						// threads can't both insert the same name, which the unique index on Name
						// would reject.
						if (null == _insertUserIDCommand)
						{
							_insertUserIDCommand = _connection.CreateCommand();
							_insertUserIDCommand.Transaction = Transaction;
							_insertUserIDNameParam = _insertUserIDCommand.CreateParameter();
							_insertUserIDNameParam.DbType = DbType.String;
							_insertUserIDNameParam.Direction = ParameterDirection.Input;
							_insertUserIDNameParam.ParameterName = "@Name";
							_insertUserIDNameParam.Size = 255;
							_insertUserIDCommand.Parameters.Add(_insertUserIDNameParam);
							_insertUserIDCommand.CommandText = "INSERT INTO [Users] ([Name]) VALUES (@Name)";
							_insertUserIDCommand.Prepare();
						}
						_insertUserIDNameParam.Value = userName;
						_insertUserIDCommand.ExecuteNonQuery();
						if (null == _selectIdentityCommand)
						{
							_selectIdentityCommand = _connection.CreateCommand();
							_selectIdentityCommand.CommandText = "SELECT last_insert_rowid()";
							_selectIdentityCommand.Prepare();
						}
						// last_insert_rowid gives the new User_ID because the insert ran on this
						// connection just before.
						o = _selectIdentityCommand.ExecuteScalar();
						if (null != o)
						{
							ret = Convert.ToInt32(o);
						}
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Gets an array of user names, one for each user that has backed up.  This enumerates the Users table regardless
		/// of whether or not a rule exists.
		/// </summary>
		/// <returns>An array of user names, one for each in the database</returns>
		public string[] GetUsers()
		{
			// Lists every stored user name whether or not it has rules, in the order the query
			// returns the rows.
			SQLiteDataReader reader;
			List<string> users = null;

			reader = null;
			users = new List<string>();
			Open();
			if (null == _selectUsersCommand)
			{
				_selectUsersCommand = _connection.CreateCommand();
				_selectUsersCommand.CommandText = "SELECT [Name] FROM [Users]";
				_selectUsersCommand.Prepare();
			}
			lock (_connection)
			{
				reader = null;
				try
				{
					reader = _selectUsersCommand.ExecuteReader();
					while (reader.Read())
					{
						users.Add(reader.GetString(0));
					}
				}
				finally
				{
					if (null != reader)
					{
						reader.Close();
					}
				}
			}
			return users.ToArray();
		}

		/// <summary>
		/// Tries to find a backup rule in the destination for a given file path.
		/// </summary>
		/// <param name="path">The path to search for</param>
		/// <param name="destination">The destination to search for</param>
		/// <param name="userID">The user to find the rules for</param>
		/// <returns>A backup rule that matches the file path</returns>
		public BackupRule FindRule(string path, string destination, int userID)
		{
			// Returns the first cached rule, in sorted order, whose path equals the given path
			// ignoring case, whose user matches, and whose destination fits the destination.
			// Returns null when nothing matches or the inputs are empty.
			BackupRule rule, perfectRule;
			int i, l;
			int userRuleID;
			string destinationRoot;
			perfectRule = null;
			rule = null;

			perfectRule = null;
			// With a destination given, only rules whose destination starts with that
			// destination's root can match; with none given, only rules without a destination can
			// match.
			if (!String.IsNullOrEmpty(destination))
			{
				destinationRoot = BackupRule.RootFromPath(destination);
				if (!String.IsNullOrEmpty(path) &&
					!String.IsNullOrEmpty(destinationRoot))
				{
					lock (_ruleCacheSource)
					{
						for (i = 0, l = _rules.Count; i < l; ++i)
						{
							rule = _rules[i];
							userRuleID = rule.UserID;
							// String.Compare with ignoreCase true uses the current culture, while
							// the destination check uses the invariant culture.
							if (userRuleID.Equals(userID) &&
								0 == String.Compare(rule.Path, path, true) &&
								null != rule.Destination &&
								rule.Destination.StartsWith(destinationRoot,
									true, CultureInfo.InvariantCulture))
							{
								perfectRule = rule;
								// Stops at the first match, so when several rules fit, the one
								// that sorts first in _rules is returned.
								break;
							}
						}
					}
				}
			}
			else if (!String.IsNullOrEmpty(path))
			{
				// This branch runs only when destination is null or empty; a rule whose
				// Destination is null or empty is the only kind that can match here.
				lock (_ruleCacheSource)
				{
					for (i = 0, l = _rules.Count; i < l; ++i)
					{
						rule = _rules[i];
						userRuleID = rule.UserID;
						if (userRuleID.Equals(userID) &&
							0 == String.Compare(rule.Path, path, true) &&
							String.IsNullOrEmpty(rule.Destination))
						{
							perfectRule = rule;
							break;
						}
					}
				}
			}
			return perfectRule;
		}

		/// <summary>
		/// Removes all global rules from the database
		/// </summary>
		public void RemoveGlobalRules()
		{
			// Runs in its own transaction: the extension rows and the rule rows of all global
			// rules (User_ID -1) are deleted together or not at all.
			SQLiteTransaction tran = null;
			SQLiteCommand command = null;

			tran = null;
			try
			{
				tran = _connection.BeginTransaction();
				command = _connection.CreateCommand();
				command.Transaction = tran;
				// Extension rows are deleted first because their subquery finds rules by User_ID;
				// after the rules are gone, the subquery would find nothing.
				command.CommandText = "DELETE FROM FileExtensions WHERE (Rule_ID IN (SELECT Rule_ID FROM Rules WHERE (User_ID = -1)))";
				command.ExecuteNonQuery();
				command.CommandText = "DELETE FROM Rules WHERE (User_ID = -1)";
				command.ExecuteNonQuery();
				tran.Commit();
				// Clearing the variable after Commit keeps the finally block from rolling back a
				// committed transaction.
				tran = null;
			}
			finally
			{
				// If either delete throws, tran is still set and the finally rolls both deletes
				// back.
				if (null != tran)
				{
					tran.Rollback();
				}
			}
		}

		/// <summary>
		/// Looks up rules for a source of files
		/// </summary>
		/// <param name="destinationID">The destination ID that will match rules</param>
		/// <param name="path">The path on disk to a file top find matches for</param>
		/// <param name="ruleMatch">A dictionary of user IDs and the best match for that user's rules</param>
		public void GetRulesForSourcePath(Int64 destinationID, string path,
			ref Dictionary<int, List<BackupRule>> ruleMatch)
		{
			// Fills ruleMatch with one list per cached user, holding that user's rules for the
			// deepest folder of path that has rules to destinationID, or for the root as a
			// fallback. ruleMatch must not be null; it is cleared first.
			string root = null;
			List<BackupRule> list;
			Dictionary<string, List<BackupRule>> sourceRules;
			int i, j, matchCount;
			string[] pathSplit = null;
			StringBuilder matchString;
			string match;
			List<BackupRule> ruleList;
            BackupRule rule;

            list = null;
			sourceRules = null;
			matchString = null;
			match = null;
            ruleList = null;
            // Earlier contents are removed, so the result reflects only this call.
            ruleMatch.Clear();

			// The root is taken from path by BackupRule.RootFromPath and is the prefix of every
			// key built below.
			root = BackupRule.RootFromPath(path);
			// Splits on both the root and the separator. For example, if the root is "C:\" and
			// path is "C:\a\b\f.txt", pathSplit becomes ["a","b","f.txt"]; the empty pieces left
			// by the split are dropped.
			pathSplit = new string[] { (root), (Path.DirectorySeparatorChar.ToString()) };
			pathSplit = path.Split(pathSplit, StringSplitOptions.RemoveEmptyEntries);

			lock (_ruleCacheSource)
			{
				// Every cached user gets an entry, even one whose list stays empty.
				foreach (KeyValuePair<int, Dictionary<string, List<BackupRule>>> kvp1 in _ruleCacheSource)
				{
                    list = new List<BackupRule>();
                    ruleMatch.Add(kvp1.Key, list);
					sourceRules = kvp1.Value;
					// Tries the longest prefix first and then shorter ones, stopping once a level
					// gives any rule. In the example above it tries "C:\a\b\f.txt\", then
					// "C:\a\b\", then "C:\a\".
					for (matchCount = pathSplit.Length; matchCount > 0 && list.Count <= 0; --matchCount)
					{
						matchString = new StringBuilder(root);
						for (i = 0, j = matchCount; i < j; ++i)
						{
							matchString.Append(pathSplit[i]);
							matchString.Append(Path.DirectorySeparatorChar);
						}
						match = matchString.ToString();
						// The keys are case-insensitive, so the built prefix matches a stored path
						// that differs only in letter case.
						if (sourceRules.ContainsKey(match))
						{
							ruleList = sourceRules[match];
							for (int k = 0, h = ruleList.Count; k < h; ++k)
							{
								rule = ruleList[k];
								// Only rules whose stored Destination_ID equals destinationID
								// count; a level whose rules all target other destinations does
								// not stop the search.
								if (destinationID == rule.DestinationID)
								{
									list.Add(rule);
								}
							}
						}
					}
					// The bare root ("C:\" in the example) is tried last, and only when no deeper
					// level gave a rule.
					if (sourceRules.ContainsKey(root) && list.Count <= 0)
					{
						ruleList = sourceRules[root];
						for (int k = 0, h = ruleList.Count; k < h; ++k)
						{
							rule = ruleList[k];
							if (destinationID == rule.DestinationID)
							{
								list.Add(rule);
							}
						}
					}
				}
			}
            // Each user's list is sorted after the cache lock is released; the lists hold
            // references to the cached rules.
            foreach (KeyValuePair<int, List<BackupRule>> kvp1 in ruleMatch)
            {
                kvp1.Value.Sort();
            }
		}

		/// <summary>
		/// Looks up rules for a source of files
		/// </summary>
		/// <param name="path">The path on disk to a file top find matches for</param>
		/// <param name="ruleMatch">A dictionary of user IDs and the best match for that user's rules</param>
		public void GetRulesForSourcePath(string path,
			ref Dictionary<int, List<BackupRule>> ruleMatch)
		{
			// Same deepest-match search as the destination overload, but with no destination
			// filter: every rule at the first matching level is taken for each user.
			string root = null;
			List<BackupRule> list;
			Dictionary<string, List<BackupRule>> sourceRules;
			int i, j, matchCount;
			string[] pathSplit = null;
			StringBuilder matchString;
			string match;
            List<BackupRule> ruleList;

            list = null;
			sourceRules = null;
			matchString = null;
			match = null;
            ruleList = null;
            ruleMatch.Clear();

			root = BackupRule.RootFromPath(path);
			pathSplit = new string[] { (root), (Path.DirectorySeparatorChar.ToString()) };
			pathSplit = path.Split(pathSplit, StringSplitOptions.RemoveEmptyEntries);

			lock (_ruleCacheSource)
			{
				foreach (KeyValuePair<int, Dictionary<string, List<BackupRule>>> kvp1 in _ruleCacheSource)
				{
					list = new List<BackupRule>();					
					ruleMatch.Add(kvp1.Key, list);
					sourceRules = kvp1.Value;
					// Starts at the full path and removes one component per pass until a level has
					// rules, as in the other overload.
					for (matchCount = pathSplit.Length; matchCount > 0 && list.Count <= 0; --matchCount)
					{
						matchString = new StringBuilder(root);
						for (i = 0, j = matchCount; i < j; ++i)
						{
							matchString.Append(pathSplit[i]);
							matchString.Append(Path.DirectorySeparatorChar);
						}
						match = matchString.ToString();
						if (sourceRules.ContainsKey(match))
						{
							ruleList = sourceRules[match];
                            // Adds the whole list for that path, so rules to every destination at
                            // that level are returned together.
                            list.AddRange(ruleList);
						}
					}
					// The bare root is tried only when no deeper level had rules for the user.
					if (sourceRules.ContainsKey(root) && list.Count <= 0)
					{
						ruleList = sourceRules[root];
                        list.AddRange(ruleList);
					}
				}
			}
			foreach (KeyValuePair<int, List<BackupRule>> kvp1 in ruleMatch)
			{
				kvp1.Value.Sort();
			}
		}

		#endregion Interaction

		#region Upgrade Bundle Management

		/// <summary>
		/// Gets a list of persisted upgrade bundles
		/// </summary>
		/// <returns>An array of upgrade bundles to format into xml</returns>
		public UpgradeBundle[] GetUpgradeBundles()
		{
			// Reads every distinct bundle ID in ascending order, rebuilds each with
			// GetUpgradeBundle, and leaves out bundles that come back null.
			SQLiteDataReader reader;
			List<UpgradeBundle> list = null;
			List<Int64> ids = null;
			int i, l;
			Int64 id;
			UpgradeBundle bundle;
			SQLiteCommand command;

			list = new List<UpgradeBundle>();
			ids = new List<Int64>();
			command = _connection.CreateCommand();
			// No Open or connection lock is used here; _connection must already be open.
			command.CommandText = "SELECT DISTINCT [BundleID] FROM [Upgrade]";
			reader = null;
			try
			{
				reader = command.ExecuteReader();
				while (reader.Read())
				{
					id = reader.GetInt64(0);
					// The sorted insert keeps ids ascending, so bundles are returned in ascending
					// ID order.
					i = ids.BinarySearch(id);
					if (i < 0)
					{
						ids.Insert(~i, id);
					}
				}
			}
			finally
			{
				if (null != reader)
				{
					reader.Close();
				}
			}

			for (i = 0, l = ids.Count; i < l; ++i)
			{
				// A bundle whose rows all fail the directory joins comes back null and is left
				// out.
				bundle = GetUpgradeBundle(ids[i]);
				if (null != bundle)
				{
					list.Add(bundle);
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Looks up the persisted bundle ID for a bundle
		/// </summary>
		/// <param name="plan">The plan name</param>
		/// <returns>An incrementing value that becomes unique for uniquely bundled items</returns>
		public Int64 GetBundleID(string plan)
		{
			// Plan is the primary key of Upgrade, so the query returns at most one row; -1 means
			// the plan is unknown.
			SQLiteCommand command = null;
			object o = null;
			Int64 ret = -1;

			command = _connection.CreateCommand();
			// Built fresh on each call rather than cached, with the plan bound through
			// AddWithValue.
			command.CommandText = "SELECT [BundleID] FROM [Upgrade] WHERE [Plan] = @Plan";
			command.Parameters.AddWithValue("@Plan", plan);
			o = command.ExecuteScalar();
			if (null != o)
			{
				ret = Convert.ToInt64(o);
			}
			return ret;
		}

		/// <summary>
		/// Adds a rule to a bundle
		/// </summary>
		/// <param name="ID">The bundle id</param>
		/// <param name="xml">The persisted xml of the rule to add</param>
		public void AddBundleRule(Int64 ID, string xml)
		{
			// Stores the rule text as given; GetUpgradeBundle turns each row back into a rule with
			// BackupRule.FromString.
			SQLiteCommand command = null;

			command = _connection.CreateCommand();
			command.CommandText = "INSERT INTO [UpgradeRules] ([BundleID], [Rule]) VALUES (@BundleID, @Rule)";
			command.Parameters.AddWithValue("@BundleID", ID);
			command.Parameters.AddWithValue("@Rule", xml);
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Adds an upgrade bundle
		/// </summary>
		/// <param name="ID">The bundle id</param>
		/// <param name="plan">The plan</param>
		/// <param name="path">The path</param>
		/// <param name="sourceID">The directory ID of the source</param>
		/// <param name="destinationID">The directory ID of the destination</param>
		public void AddBundle(Int64 ID, string plan, string path, Int64 sourceID, Int64 destinationID)
		{
			// Adds one plan row to a bundle; a bundle can have several rows, one per plan. Reusing
			// a plan name breaks Upgrade's primary key and throws.
			SQLiteCommand command = null;

			command = _connection.CreateCommand();
			command.CommandText = "INSERT INTO [Upgrade] ([BundleID], [Plan], [Path], [SourceID], [DestinationID]) VALUES (@BundleID, @Plan, @Path, @SourceID, @DestinationID)";
			command.Parameters.AddWithValue("@BundleID", ID);
			command.Parameters.AddWithValue("@Plan", plan);
			command.Parameters.AddWithValue("@Path", path);
			command.Parameters.AddWithValue("@SourceID", sourceID);
			command.Parameters.AddWithValue("@DestinationID", destinationID);
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Gets a persisted bundle by it's bundle ID
		/// </summary>
		/// <param name="ID">The bundle id to reconstruct</param>
		/// <returns>The fully reconstructed bundle, or null on error</returns>
		public UpgradeBundle GetUpgradeBundle(Int64 ID)
		{
			// Returns null when no Upgrade row for ID joins to both directory rows. Otherwise the
			// bundle holds the source and destination names, a path for each plan, and the parsed
			// rules.
			SQLiteDataReader reader;
			UpgradeBundle bundle = null;
			SQLiteCommand command = null;
			string plan = null;
			string path = null;

			reader = null;
			plan = null;
			path = null;
			bundle = null;
			command = _connection.CreateCommand();
			command.CommandText = "SELECT Upgrade.[Plan], Upgrade.Path, SourceDirectories.DirectoryName AS SourceVolume, DestinationDirectories.DirectoryName AS DestinationVolume FROM Upgrade INNER JOIN Directories AS SourceDirectories ON Upgrade.SourceID = SourceDirectories.Directory_ID INNER JOIN Directories AS DestinationDirectories ON Upgrade.DestinationID = DestinationDirectories.Directory_ID WHERE (Upgrade.BundleID = @BundleID)";
			command.Parameters.AddWithValue("@BundleID", ID);
			reader = null;
			try
			{
				reader = command.ExecuteReader();
				while (reader.Read())
				{
					// The first joined row creates the bundle and sets its source and destination
					// from that row; later rows only add plans.
					if (null == bundle)
					{
						bundle = new UpgradeBundle();
						bundle.ID = ID;
						bundle.source = reader.GetString(reader.GetOrdinal("SourceVolume"));
						bundle.destination = reader.GetString(reader.GetOrdinal("DestinationVolume"));
						bundle.mapPlanToPath = new Dictionary<string, string>();
						bundle.rules = new List<BackupRule>();
					}
					plan = reader.GetString(0);
					// If a plan name shows up more than once, only its first path is kept.
					if (!bundle.mapPlanToPath.ContainsKey(plan))
					{
						path = reader.GetString(1);
						bundle.mapPlanToPath.Add(plan, path);
					}
				}
			}
			finally
			{
				if (null != reader)
				{
					reader.Close();
				}
			}
			if (null != bundle)
			{
				// The @BundleID parameter added earlier stays on the command, so changing
				// CommandText alone reuses the same ID for the rules query.
				command.CommandText = "SELECT [Rule] FROM [UpgradeRules] WHERE [BundleID] = @BundleID";
				reader = command.ExecuteReader();
				while (reader.Read())
				{
					// Each stored rule string is parsed back with BackupRule.FromString.
					bundle.rules.Add(BackupRule.FromString(reader.GetString(0)));
				}
				reader.Close();
			}
			return bundle;
		}

		/// <summary>
		/// Removes an upgrde bundle from the database
		/// </summary>
		/// <param name="ID"></param>
		public void RemoveUpgradeBundle(Int64 ID)
		{
			// Both deletes reuse one command; @BundleID stays bound, so only CommandText changes
			// between them.
			SQLiteCommand command = null;

			command = _connection.CreateCommand();
			command.CommandText = "DELETE FROM [Upgrade] WHERE [BundleID] = @BundleID";
			command.Parameters.AddWithValue("@BundleID", ID);
			command.ExecuteNonQuery();
			command.CommandText = "DELETE FROM [UpgradeRules] WHERE [BundleID] = @BundleID";
			command.ExecuteNonQuery();
		}

		#endregion Upgrade Bundle Management

		#region Scannable Path Management

		/// <summary>
		/// Gets a list of places on the source to look for new files
		/// </summary>
		/// <returns>An array of fully qualified file system paths</returns>
		public string[] GetVolumeScanPaths(string volume)
		{
			// Returns a sorted, duplicate-free list of the source folders of all include rules,
			// for any user and destination, whose full path starts with volume, ignoring case.
			SQLiteDataReader reader;
			string fullpath;
			List<string> pathList = null;
			int index;

			reader = null;
			fullpath = null;
			pathList = new List<string>();
			Open();
			if (null == _selectScanPathsCommand)
			{
				_selectScanPathsCommand = _connection.CreateCommand();
				// @Include is fixed to true when the command is built and is never rebound, so
				// only include rules are scanned.
				_selectScanPathsCommand.CommandText = "SELECT DISTINCT [Directory_ID] FROM [Rules] WHERE [Include] = @Include";
				_selectScanPathsCommand.Parameters.AddWithValue("@Include", true);
				_selectScanPathsCommand.Prepare();
			}
			lock (_connection)
			{
				reader = null;
				try
				{
					reader = _selectScanPathsCommand.ExecuteReader();
					while (reader.Read())
					{
						fullpath = GetPath(reader.GetInt64(0));
						// An empty rebuilt path, such as from a directory ID that no longer
						// exists, is skipped.
						if (!String.IsNullOrEmpty(fullpath) &&
							fullpath.StartsWith(volume, StringComparison.InvariantCultureIgnoreCase))
						{
							// The sorted insert keeps the list ordered and drops a path already
							// present, as in GetRoots.
							index = pathList.BinarySearch(fullpath);
							if (index < 0)
							{
								pathList.Insert(~index, fullpath);
							}
						}
					}
				}
				finally
				{
					if (null != reader)
					{
						reader.Close();
					}
				}
			}
			return pathList.ToArray();
		}

		/// <summary>
		/// Gets an array of scannable paths that are common to all rules for a destination
		/// </summary>
		/// <param name="volume">The destination volume to look up alread existing files</param>
		/// <returns>A sorted array of volume relative paths</returns>
		public string[] GetDestinationVolumeScanPaths(string volume)
		{
			// Returns the sorted, distinct full source paths of all include rules that target the
			// given destination, for any user.
			SQLiteDataReader reader;
			string fullpath;
			List<string> pathList = null;
			int index;

			reader = null;
			fullpath = null;
			pathList = new List<string>();
			Open();
			if (null == _selectDestinationScanPathsCommand)
			{
				_selectDestinationScanPathsCommand = _connection.CreateCommand();
				_selectDestinationScanPathsIDParam = _selectDestinationScanPathsCommand.CreateParameter();
				_selectDestinationScanPathsIDParam.DbType = DbType.Int64;
				_selectDestinationScanPathsIDParam.Direction = ParameterDirection.Input;
				_selectDestinationScanPathsIDParam.ParameterName = "@DestinationID";
				_selectDestinationScanPathsIDParam.Size = Marshal.SizeOf(typeof(Int64));
				_selectDestinationScanPathsCommand.Parameters.Add(_selectDestinationScanPathsIDParam);
				_selectDestinationScanPathsCommand.Parameters.AddWithValue("@Include", true);
				_selectDestinationScanPathsCommand.CommandText = "SELECT DISTINCT [Directory_ID] FROM [Rules] WHERE [Include] = @Include AND [Destination_ID] = @DestinationID";
				_selectDestinationScanPathsCommand.Prepare();
			}
			lock (_connection)
			{
				// The destination is resolved as a destination tree inside the connection lock, so
				// the ID and the query that uses it are not split by another thread.
				Int64 id = GetDirectoryID(volume, false);
				_selectDestinationScanPathsIDParam.Value = id;
				reader = null;
				try
				{
					reader = _selectDestinationScanPathsCommand.ExecuteReader();
					while (reader.Read())
					{
						// Full paths from GetPath; an empty result is skipped.
						fullpath = GetPath(reader.GetInt64(0));
						if (!String.IsNullOrEmpty(fullpath))
						{
							index = pathList.BinarySearch(fullpath);
							if (index < 0)
							{
								pathList.Insert(~index, fullpath);
							}
						}
					}
				}
				finally
				{
					if (null != reader)
					{
						reader.Close();
					}
				}
			}
			return pathList.ToArray();
		}

		#endregion Scannable Path Management

		#region Priority Management
		/// <summary>
		/// Schedules the next message item file to be sent by the service
		/// </summary>
		/// <param name="item">The item to schedule</param>
		/// <param name="due">The time (a time_t value) that the item should be eligible for delivery</param>
		public void Schedule(MessageItem item, Int64 due)
		{
			// Wraps the single item in a one-element array and passes it to the array overload
			// with the same due time.
			Schedule(new MessageItem[] { item }, due);
		}
		#endregion Priority Management

		#region Lock Management
		/// <summary>
		/// Locks so that no other thread can steal this connection
		/// </summary>
		public void Lock()
		{
			// Uses the same object that every lock statement in this class uses, so holding it
			// blocks all of the class's database work on other threads until Unlock. Each Lock
			// needs a matching Unlock on the same thread.
			Monitor.Enter(_connection);
			Open();
		}

		/// <summary>
		/// Unlocks to allow other threads to use the connection
		/// </summary>
		public void Unlock()
		{
			// Releases one hold taken by Lock; it must run on the thread that called Lock.
			Monitor.Exit(_connection);
		}
		#endregion Lock Management

        #region Retrieve Contents Folder Management

        /// <summary>
        /// Records path as the retrieve-contents folder for userID, both in RetrieveContents and in
        /// the in-memory map, and then passes the replaced folder to FileSystemScan.EnqueuePath.
        /// </summary>
        public void SetRetrieveContentsFolder(int userID, string path)
        {
            SQLiteCommand command = null;
            string oldPath = null;

            // The map is loaded from the table on first use so that the update-or-insert choice
            // below sees the users already stored.
            if (null == _mapUserID2RetrievePathID)
            {
                LoadRetrievePaths();
            }
            // Stays empty for a user's first folder, so nothing is enqueued afterwards.
            oldPath = string.Empty;
            if (null != _mapUserID2RetrievePathID)
            {
                lock (_mapUserID2RetrievePathID)
                {
                    // Tally and FileSystemScan are notified before the database changes, inside
                    // the map lock.
                    Tally.SetRetrieveFoldersChanged();
                    FileSystemScan.SetRetrieveFoldersChanged();
                    Int64 directoryID = GetDirectoryID(path, true);
                    command = _connection.CreateCommand();
                    // A known user gets an UPDATE and a new user an INSERT; the map is changed in
                    // step, so it keeps one folder per user.
                    if (_mapUserID2RetrievePathID.ContainsKey(userID))
                    {
                        oldPath = GetPath(_mapUserID2RetrievePathID[userID]);
                        command.CommandText = "UPDATE [RetrieveContents] SET [Directory_ID] = @DirectoryID WHERE [User_ID] = @UserID";
                        _mapUserID2RetrievePathID[userID] = directoryID;
                    }
                    else
                    {
                        command.CommandText = "INSERT INTO [RetrieveContents] ([Directory_ID], [User_ID]) VALUES (@DirectoryID, @UserID)";
                        _mapUserID2RetrievePathID.Add(userID, directoryID);
                    }
                    command.Parameters.AddWithValue("@DirectoryID", directoryID);
                    command.Parameters.AddWithValue("@UserID", userID);
                    command.ExecuteNonQuery();
                }
            }
            // The old folder is passed to FileSystemScan.EnqueuePath after the map lock is
            // released.
            if (!String.IsNullOrEmpty(oldPath))
            {
                FileSystemScan.EnqueuePath(oldPath);
            }
        }

        /// <summary>
        /// Returns one rebuilt path per user with a retrieve folder, in the map's enumeration
        /// order, loading the map first if needed.
        /// </summary>
        public string[] GetRetrieveContentsFolders()
        {
            IEnumerator<KeyValuePair<int, Int64>> enumerator;
            List<string> folders = null;

            enumerator = null;
            folders = new List<string>();
            if (null == _mapUserID2RetrievePathID)
            {
                LoadRetrievePaths();
            }
            // Enumerated under the map's lock, so SetRetrieveContentsFolder can't change the map
            // during the loop.
            if (null != _mapUserID2RetrievePathID)
            {
                lock (_mapUserID2RetrievePathID)
                {
                    enumerator = _mapUserID2RetrievePathID.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<int, Int64> kvp = enumerator.Current;
                        // Each stored directory ID is turned back into a full path.
                        folders.Add(GetPath(kvp.Value));
                    }
                }
            }
            return folders.ToArray();
        }

        #endregion Retrieve Contents Folder Management

        #region Disposable implementation

		/// <summary>
		/// The finalizer calls Dispose(false).
		/// </summary>
		~Settings()
		{
			Dispose(false);
		}

		
		/// <summary>
		/// Both branches end in Close, which commits any open transaction and closes the
		/// connection.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Close();
			}
			else
			{
				Close();
			}
		}


		/// <summary>
		/// Runs Dispose(true) and then takes the object off the finalization queue, so the
		/// finalizer does not call Close a second time.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion Disposable implementation
    }
}

/*
 * Converts backup catalog data from SQL Server Compact databases into SQLite files: one settings
 * database that holds the migrated rules, plus one manifest database per root directory. Main
 * first reads the root directories that rules use as sources and as destinations. It then creates
 * the settings file and migrates the rules into it. Next it fills a manifest for each source root
 * from the main catalog, and a manifest for each destination root from that root's own read-only
 * catalog. Directories are stored as chains of name segments, each pointing to its parent ID, with
 * -1 at the top. The static command fields are shared state that each migration method rebinds to
 * its own target connection before resolving any directory.
 */
using System;

using System.Data;
using System.Data.SqlServerCe;
using System.Data.SQLite;

using System.Runtime.InteropServices;

using System.Collections.Generic;
using System.Text;

using System.IO;

namespace ConvertSCE
{
  /// <summary>
  /// Runs as a single pass from Main, and the static prepared commands below carry state between
  /// the helpers. Only one target SQLite connection can be served at a time, and the last method
  /// that set these fields owns them.
  /// </summary>
  class Program
  {
    /// <summary>
    /// Looks up a directory ID by segment name and parent ID. It is rebuilt against the current
    /// target connection by MigrateRules, AddDestinationFiles and AddSourceFiles.
    /// </summary>
    static SQLiteCommand _getDirectoryIDCommand;
    static SQLiteParameter _getDirectoryIDNameParam;
    static SQLiteParameter _getDirectoryIDParentParam;
    /// <summary>
    /// Inserts a directory row, and its Transaction must be the currently open one on the target
    /// connection. The batching loops reassign it after every intermediate commit.
    /// </summary>
    static SQLiteCommand _setDirectoryIDCommand;
    static SQLiteParameter _setDirectoryIDNameParam;
    static SQLiteParameter _setDirectoryIDParentParam;
    static SQLiteParameter _setDirectoryIDIsSourceParam;
    /// <summary>
    /// Runs last_insert_rowid() on the target connection, which returns the ID of the row the most
    /// recent insert on that connection added. Because Directory_ID and Rule_ID are INTEGER PRIMARY
    /// KEY columns, that rowid is the new key.
    /// </summary>
    static SQLiteCommand _selectIdentityCommand;

    /// <summary>
    /// Creates and opens the settings database and builds its full schema. The CREATE TABLE
    /// statements have no IF NOT EXISTS clause, so a file that already holds these tables makes the
    /// first statement throw.
    /// </summary>
    private static SQLiteConnection CreateSettings( string path )
    {
      // The path is concatenated directly in front of the file name, so it must end with a
      // separator. For example, "D:\out\" gives "D:\out\Settings.db3", while "D:\out" would give
      // "D:\outSettings.db3".
      SQLiteConnection settings = new SQLiteConnection( string.Format( "Data Source = {0}Settings.db3; Default Timeout = 60; Synchronous = Full; Journal Mode = Persist; UseUTF16Encoding = True;", path ) );
      settings.Open();

      SQLiteCommand settingsComm = settings.CreateCommand();
      // IsSource separates directory rows created for rule sources from rows created for
      // destinations. DirectoryID passes that flag down to SetDirectoryID.
      settingsComm.CommandText = @"CREATE TABLE [Directories] ([Directory_ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Parent_Directory_ID] [bigint] NOT NULL, [DirectoryName] [nvarchar](255) NOT NULL, [IsSource] [bit] NOT NULL)";
      settingsComm.ExecuteNonQuery();
      settingsComm.CommandText = "CREATE INDEX [Idx_ParentID] ON [Directories] ([Parent_Directory_ID], [DirectoryName])";
      settingsComm.ExecuteNonQuery();
      settingsComm.CommandText = @"CREATE TABLE [Upgrade] ([BundleID] [bigint] NOT NULL, [Plan] [nvarchar](40) PRIMARY KEY NOT NULL, [Path] [nvarchar](40), [SourceID] [bigint] NOT NULL, [DestinationID] [bigint] NOT NULL)";
      settingsComm.ExecuteNonQuery();
      settingsComm.CommandText = @"CREATE INDEX [IDX_Upgrade] ON [Upgrade] ([BundleID])";
      settingsComm.ExecuteNonQuery();
      settingsComm.CommandText = @"CREATE TABLE [UpgradeRules] ([BundleID] INTEGER NOT NULL, [Rule] [ntext] NOT NULL)";
      settingsComm.ExecuteNonQuery();
      settingsComm.CommandText = @"CREATE INDEX [IDX_UpgradeRules] ON [UpgradeRules] ([BundleID])";
      settingsComm.ExecuteNonQuery();
      settingsComm.CommandText = "CREATE TABLE [Users] ([User_ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] [nvarchar](255) NOT NULL)";
      settingsComm.ExecuteNonQuery();
      settingsComm.CommandText = @"CREATE UNIQUE INDEX [Idx_UserNames] ON [Users] ([Name])";
      settingsComm.ExecuteNonQuery();
      // IDX_Rule makes each (source, destination, user) triple unique. MigrateRules always writes
      // User_ID -1, so two catalog rules with the same source and destination paths would make the
      // second insert throw.
      settingsComm.CommandText = @"CREATE TABLE [Rules] ([Rule_ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Directory_ID] [bigint] NOT NULL, [Destination_ID] [bigint] NOT NULL, [User_ID] [INTEGER] NOT NULL DEFAULT (-1), [Include] [bit] NOT NULL, [IncludeSubPaths] [bit] NOT NULL, [Enabled] [bit] NOT NULL, [IncludeAttributes] [int] NOT NULL, [ExcludeAttributes] [int] NOT NULL, CONSTRAINT [IDX_Rule] UNIQUE ([Directory_ID], [Destination_ID], [User_ID]))";
      settingsComm.ExecuteNonQuery();
      settingsComm.CommandText = "CREATE TABLE [FileExtensions] ([Rule_ID] [int] NOT NULL, [Extension] [nvarchar](25) NOT NULL, [Include] [bit] NOT NULL, [IncludeAttributes] [int] NOT NULL, [ExcludeAttributes] [int] NOT NULL, CONSTRAINT [PK_FileExtensions] PRIMARY KEY ([Rule_ID], [Extension]))";
      settingsComm.ExecuteNonQuery();
      // Is applied on this connection after the schema is built, and the connection is returned
      // still open for the caller to use and dispose.
      settingsComm.CommandText = "PRAGMA read_uncommitted = ON";
      settingsComm.ExecuteNonQuery();
      
      return settings;
    }

    /// <summary>
    /// Creates and opens a manifest database named after a root directory, with tables for
    /// directories, files, errors and schedule. Only letters and digits of the name are kept for
    /// the file name, so "C:\" becomes "C.db3".
    /// </summary>
    private static SQLiteConnection CreateManifest( string path, string manifest )
    {
      // A null or empty name, or one with no letters or digits, leaves this empty, and the file is
      // then named just ".db3" under the path. Two names that differ only in other characters map
      // to the same file.
      StringBuilder safeName = new StringBuilder();

      if( !string.IsNullOrEmpty( manifest ) )
      {
        int manifestLength = manifest.Length;
        for( int i = 0; i < manifestLength; i++ )
        {
          if( char.IsLetterOrDigit( manifest[ i ] ) )
          {
            safeName.Append( manifest[ i ] );
          }
        }
      }

      // As in CreateSettings, the path must end with a separator because it is joined directly to
      // the cleaned name.
      SQLiteConnection connection = new SQLiteConnection( string.Format( "Data Source = {0}{1}.db3; Default Timeout = 60; Synchronous = Full; Journal Mode = Persist; UseUTF16Encoding = True;", path, safeName.ToString() ) );
      connection.Open();

      SQLiteCommand comm = connection.CreateCommand();
      comm.CommandText = "CREATE TABLE [Directories] ([Directory_ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Parent_Directory_ID] [bigint] NOT NULL, [DirectoryName] [nvarchar](255) NOT NULL)";
      comm.ExecuteNonQuery();
      comm.CommandText = "CREATE INDEX [Idx_ParentID] ON [Directories] ([Parent_Directory_ID], [DirectoryName])";
      comm.ExecuteNonQuery();
      comm.CommandText = "CREATE TABLE [Files] ([File_ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Directory_ID] [bigint] NOT NULL, [Root_ID] [bigint] NOT NULL, [FileName] [nvarchar](255) NOT NULL, [Extension] [nvarchar](25) NOT NULL, [Hash] [nvarchar](40) NULL, [GUID] [nvarchar](255) NULL, [Instance] [int] NOT NULL, [Bytes] [bigint] NOT NULL, [Attributes] [int] NOT NULL, [Created] [datetime] NOT NULL, [Modified] [datetime] NOT NULL, [Deleted] [bit] NOT NULL, [Blacklisted] [bit] NOT NULL, [Purgeable] [bit] NOT NULL)";
      comm.ExecuteNonQuery();
      comm.CommandText = "CREATE INDEX [Idx_Dir_ID] ON [Files] ([Directory_ID], [FileName], [Instance])";
      comm.ExecuteNonQuery();
      comm.CommandText = "CREATE TABLE [Errors] ([File_ID] [bigint] NOT NULL, [Bytes] [bigint] NOT NULL, [ErrorKey] [int] NOT NULL, [ErrorDate] [datetime] DEFAULT (CURRENT_TIMESTAMP), CONSTRAINT [PK_Errors] PRIMARY KEY ([File_ID]))";
      comm.ExecuteNonQuery();
      comm.CommandText = "CREATE TABLE [Schedule] ([File_ID] [bigint] NOT NULL, [Due] [bigint] NOT NULL, [Count] [int] NOT NULL, CONSTRAINT [PK_Schedule] PRIMARY KEY([File_ID]))";
      comm.ExecuteNonQuery();
      comm.CommandText = "CREATE INDEX [Idx_ScheduleDue] ON [Schedule] ([Due])";
      comm.ExecuteNonQuery();
      comm.CommandText = "PRAGMA read_uncommitted = ON";
      comm.ExecuteNonQuery();

      return connection;
    }

    /// <summary>
    /// Rebuilds a full path string from the SQL CE Directories table by walking parent links from
    /// the given ID up to the top. Each step prepends that row's DirectoryName. The stored names
    /// are expected to carry their own trailing separator, since nothing is inserted between
    /// segments.
    /// </summary>
    private static string GetPath( SqlCeConnection connection, long ID )
    {
      StringBuilder builder = new StringBuilder();
      SqlCeCommand comm = connection.CreateCommand();

      SqlCeParameter param = comm.CreateParameter();
      param.DbType = DbType.Int64;
      param.Direction = ParameterDirection.Input;
      param.ParameterName = "@ID";
      // A prepared command with one reusable parameter serves every step of the walk. Only its
      // Value changes per level.
      param.Size = Marshal.SizeOf( typeof( long ) );
      comm.Parameters.Add( param );

      comm.CommandText = "SELECT [Parent_Directory_ID], [DirectoryName] FROM [Directories] WHERE [Directory_ID] = @ID";

      comm.Prepare();

      // Stops when the parent ID is -1, which marks a root. A chain whose rows never reach -1 or a
      // missing row keeps the loop running.
      while( -1 != ID )
      {
        param.Value = ID;

        using( SqlCeDataReader reader = comm.ExecuteReader( CommandBehavior.SingleRow ) )
        {
          if( reader.Read() )
          {
            ID = reader.GetInt64( 0 );
            // Prepending builds the path from leaf to root. For example, ID 7 "Photos\" with
            // parent 3 "Data\" with parent 1 "C:\" with parent -1 yields "C:\Data\Photos\".
            builder.Insert( 0, reader.GetString( 1 ) );
          }
          else
          {
            // A missing row ends the walk with whatever was collected so far. An unknown starting
            // ID therefore returns an empty string rather than throwing.
            ID = -1;
          }
        }
      }

      return builder.ToString();
    }

    /// <summary>
    /// Inserts one directory segment through the shared insert command, then reads back its new ID.
    /// That command must already be bound to the target connection and its open transaction.
    /// </summary>
    private static long SetDirectoryID( string Name, long Parent, bool isSource )
    {
      long ret = -1;

      _setDirectoryIDNameParam.Value = Name;
      _setDirectoryIDParentParam.Value = Parent;
      _setDirectoryIDIsSourceParam.Value = isSource;

      _setDirectoryIDCommand.ExecuteNonQuery();

      // Must run right after the insert and on the same connection, because last_insert_rowid
      // reflects only the latest insert there.
      object query = _selectIdentityCommand.ExecuteScalar();

      // A null result leaves -1, which callers would then use as a parent ID. That is the same
      // value that marks a root.
      if( null != query )
      {
        ret = Convert.ToInt64( query );
      }

      return ret;
    }

    /// <summary>
    /// Finds or creates the chain of directory rows for a full path and returns the ID of its last
    /// segment. The root is looked up under parent -1. Each following segment is looked up under
    /// the previous ID and inserted when absent. Repeated calls with the same path reuse the
    /// existing rows.
    /// </summary>
    private static long DirectoryID( string Path, bool isSource )
    {
      long ParentID = -1;

      // Its length is cut off the front of Path below, so the root must be a prefix of Path.
      string Root = VELVIVIO.BackupRule.RootFromPath( Path );
      // What follows the root is split into segments below.
      string Residual = Path.Substring( Root.Length );

      // Root rows are keyed by name with parent -1, the same marker that GetPath uses to stop.
      _getDirectoryIDNameParam.Value = Root;
      _getDirectoryIDParentParam.Value = ParentID;
      object query = _getDirectoryIDCommand.ExecuteScalar();

      // A found root is reused, and otherwise a new root row is inserted with the isSource flag.
      if( null != query && typeof( DBNull ) != query.GetType() )
      {
        ParentID = Convert.ToInt64( query );
      }
      else
      {
        ParentID = SetDirectoryID( Root, ParentID, isSource );
      }

      // The root's last character is taken as the separator, so the root must not be empty. For a
      // root of "C:\", the path "C:\Data\Photos" splits on '\'.
      char[] separators = new char[] { Root[ Root.Length - 1 ] };

      foreach( string split in Residual.Split( separators, StringSplitOptions.RemoveEmptyEntries ) )
      {
        // Each segment is stored with a trailing separator, so "Data" becomes "Data\". GetPath can
        // then join names without adding anything, and lookups must use the same suffixed form.
        string sub = string.Format( "{0}{1}", split, split.EndsWith( separators[ 0 ].ToString() ) ? string.Empty : separators[ 0 ].ToString() );
        _getDirectoryIDNameParam.Value = sub;
        _getDirectoryIDParentParam.Value = ParentID;

        query = _getDirectoryIDCommand.ExecuteScalar();

        // Unlike the root lookup, this check tests only for null. A match moves down one level,
        // and a miss creates the segment under the current parent.
        if( null != query )
        {
          ParentID = Convert.ToInt64( query );
        }
        else
        {
          ParentID = SetDirectoryID( sub, ParentID, isSource );
        }
      }

      return ParentID;
    }

    /// <summary>
    /// Passes straight through to DirectoryID and needs the same prepared shared commands.
    /// </summary>
    private static long GetDirectoryID( string path, bool isSource )
    {
      return DirectoryID( path, isSource );
    }

    /// <summary>
    /// Holds one rule while it is copied, with the catalog's directory IDs, the paths they resolve
    /// to, and its extension filters. Because it is a struct, each assignment or argument passes a
    /// copy. Changes such as the new ID set in AddRule do not reach the list in MigrateRules.
    /// </summary>
    struct rule
    {
      public int ID;
      public long DirectoryID;
      public string Directory;
      public long DestinationID;
      public string Destination;
      public bool Include;
      public bool IncludeSubPaths;
      public bool Enabled;
      public int IncludeAttributes;
      public int ExcludeAttributes;
      /// <summary>
      /// A reference type, so every copy of the struct shares the same extension list.
      /// </summary>
      public List< ruleExt > Extensions;
    }

    /// <summary>
    /// Holds one file-extension filter of a rule, as read from the catalog's FileExtensions table.
    /// </summary>
    struct ruleExt
    {
      public string Extension;
      public bool Include;
      public int IncludeAttributes;
      public int ExcludeAttributes;
    }

    /// <summary>
    /// Writes every extension of the rule into FileExtensions, reusing one command and changing
    /// parameter values per row. r.ID must already hold the new SQLite Rule_ID, which AddRule sets
    /// before calling here. An empty list inserts nothing.
    /// </summary>
    private static void AddExtensions( SQLiteConnection lite, SQLiteTransaction transaction, rule r )
    {
      SQLiteCommand comm = lite.CreateCommand();
      comm.Transaction = transaction;
      comm.CommandText = "INSERT INTO [FileExtensions] ([Rule_ID], [Extension], [Include], [IncludeAttributes], [ExcludeAttributes]) VALUES (@RuleID, @Extension, @Include, @IncludeAttributes, @ExcludeAttributes)";

      SQLiteParameter paramRuleID = comm.CreateParameter();
      paramRuleID.DbType = DbType.String;
      paramRuleID.Direction = ParameterDirection.Input;
      paramRuleID.ParameterName = "@RuleID";
      paramRuleID.Size = Marshal.SizeOf( typeof( int ) );

      SQLiteParameter paramExt = comm.CreateParameter();
      paramExt.DbType = DbType.String;
      paramExt.Direction = ParameterDirection.Input;
      paramExt.ParameterName = "@Extension";
      paramExt.Size = 55;

      SQLiteParameter paramInclude = comm.CreateParameter();
      paramInclude.DbType = DbType.Boolean;
      paramInclude.Direction = ParameterDirection.Input;
      paramInclude.ParameterName = "@Include";
      paramInclude.Size = Marshal.SizeOf( typeof( bool ) );

      SQLiteParameter paramIncAttr = comm.CreateParameter();
      paramIncAttr.DbType = DbType.Int32;
      paramIncAttr.Direction = ParameterDirection.Input;
      paramIncAttr.ParameterName = "@IncludeAttributes";
      paramIncAttr.Size = Marshal.SizeOf( typeof( int ) );

      SQLiteParameter paramExcAttr = comm.CreateParameter();
      paramExcAttr.DbType = DbType.Int32;
      paramExcAttr.Direction = ParameterDirection.Input;
      paramExcAttr.ParameterName = "@ExcludeAttributes";
      paramExcAttr.Size = Marshal.SizeOf( typeof( int ) );

      comm.Parameters.Add( paramRuleID );
      comm.Parameters.Add( paramExt );
      comm.Parameters.Add( paramInclude );
      comm.Parameters.Add( paramIncAttr );
      comm.Parameters.Add( paramExcAttr );

      // Rule_ID is repeated for each row, and the (Rule_ID, Extension) primary key makes a
      // duplicate extension within one rule throw.
      foreach( ruleExt ext in r.Extensions )
      {
        paramRuleID.Value = r.ID;
        paramExt.Value = ext.Extension;
        paramInclude.Value = ext.Include;
        paramIncAttr.Value = ext.IncludeAttributes;
        paramExcAttr.Value = ext.ExcludeAttributes;

        comm.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Resolves the rule's source and destination paths to settings directory IDs, creating missing
    /// segments. Source paths are flagged IsSource true and destination paths false. It then
    /// inserts the rule row and copies its extensions under the rule's new ID.
    /// </summary>
    private static void AddRule( SQLiteConnection lite, SQLiteTransaction transaction, rule r )
    {
      // These calls go through the shared directory commands, which MigrateRules must already have
      // bound to the settings connection and to the same transaction.
      long BakFolder = GetDirectoryID( r.Directory, true );
      long DstFolder = GetDirectoryID( r.Destination, false );

      SQLiteCommand comm = lite.CreateCommand();
      comm.Transaction = transaction;
      comm.CommandText = "INSERT INTO [Rules] ([Directory_ID], [Destination_ID], [Include], [IncludeSubPaths], [Enabled], [IncludeAttributes], [ExcludeAttributes], [User_ID]) VALUES (@SourceID, @DestinationID, @Include, @IncludeSubPaths, @Enabled, @IncludeAttributes, @ExcludeAttributes, @UserID)";

      comm.Parameters.AddWithValue( "@SourceID", BakFolder );
      comm.Parameters.AddWithValue( "@DestinationID", DstFolder );
      comm.Parameters.AddWithValue( "@Include", r.Include );
      comm.Parameters.AddWithValue( "@IncludeSubPaths", r.IncludeSubPaths );
      comm.Parameters.AddWithValue( "@Enabled", r.Enabled );
      comm.Parameters.AddWithValue( "@IncludeAttributes", r.IncludeAttributes );
      comm.Parameters.AddWithValue( "@ExcludeAttributes", r.ExcludeAttributes );
      // Every migrated rule gets User_ID -1, which is also the column's default.
      comm.Parameters.AddWithValue( "@UserID", -1 );

      comm.ExecuteNonQuery();

      // The identity read follows the rule insert directly. Otherwise the directory inserts above
      // would be the latest insert, and their ID would be returned instead.
      object idOfInsertedRow = _selectIdentityCommand.ExecuteScalar();

      if( null != idOfInsertedRow )
      {
        // Replaces the catalog's Rule_ID with the new SQLite one on this local copy only. The
        // extensions are then keyed to the new rule.
        r.ID = Convert.ToInt32( idOfInsertedRow );

        AddExtensions( lite, transaction, r );
      }
    }

    /// <summary>
    /// Copies every rule and its extensions from the SQL CE catalog into the settings database. The
    /// shared commands are bound to the settings connection, and one transaction covers all
    /// directory, rule and extension inserts. That transaction is committed only at the end, so a
    /// failure part way leaves none of them committed.
    /// </summary>
    private static void MigrateRules( SqlCeConnection ce, SQLiteConnection lite )
    {
      // The lookup command is given no transaction. Only the insert command and the rule commands
      // are enlisted in tr.
      _getDirectoryIDCommand = lite.CreateCommand();
      _getDirectoryIDNameParam = _getDirectoryIDCommand.CreateParameter();
      _getDirectoryIDNameParam.DbType = DbType.String;
      _getDirectoryIDNameParam.Direction = ParameterDirection.Input;
      _getDirectoryIDNameParam.ParameterName = "@Name";
      _getDirectoryIDNameParam.Size = 255;
      _getDirectoryIDParentParam = _getDirectoryIDCommand.CreateParameter();
      _getDirectoryIDParentParam.DbType = DbType.Int64;
      _getDirectoryIDParentParam.Direction = ParameterDirection.Input;
      _getDirectoryIDParentParam.ParameterName = "@Parent";
      _getDirectoryIDParentParam.Size = Marshal.SizeOf( typeof( long ) );
      _getDirectoryIDCommand.Parameters.Add( _getDirectoryIDNameParam );
      _getDirectoryIDCommand.Parameters.Add( _getDirectoryIDParentParam );
      _getDirectoryIDCommand.CommandText = "SELECT [Directory_ID] FROM [Directories] WHERE [DirectoryName] = @Name AND [Parent_Directory_ID] = @Parent";

      // Setup must finish before AddRule runs, since DirectoryID and SetDirectoryID use these
      // static fields directly.
      _getDirectoryIDCommand.Prepare();

      _setDirectoryIDCommand = lite.CreateCommand();
      // Opened before the insert command is prepared, and passed on to AddRule so all writes join
      // it.
      SQLiteTransaction tr = lite.BeginTransaction();
      _setDirectoryIDCommand.Transaction = tr;
      _setDirectoryIDNameParam = _setDirectoryIDCommand.CreateParameter();
      _setDirectoryIDNameParam.DbType = DbType.String;
      _setDirectoryIDNameParam.Direction = ParameterDirection.Input;
      _setDirectoryIDNameParam.ParameterName = "@Name";
      _setDirectoryIDNameParam.Size = 255;
      _setDirectoryIDParentParam = _setDirectoryIDCommand.CreateParameter();
      _setDirectoryIDParentParam.DbType = DbType.Int64;
      _setDirectoryIDParentParam.Direction = ParameterDirection.Input;
      _setDirectoryIDParentParam.ParameterName = "@Parent";
      _setDirectoryIDParentParam.Size = Marshal.SizeOf( typeof( long ) );
      _setDirectoryIDIsSourceParam = _setDirectoryIDCommand.CreateParameter();
      _setDirectoryIDIsSourceParam.DbType = DbType.Boolean;
      _setDirectoryIDIsSourceParam.Direction = ParameterDirection.Input;
      _setDirectoryIDIsSourceParam.ParameterName = "@IsSource";
      _setDirectoryIDIsSourceParam.Size = Marshal.SizeOf( typeof( bool ) );
      _setDirectoryIDCommand.Parameters.Add( _setDirectoryIDNameParam );
      _setDirectoryIDCommand.Parameters.Add( _setDirectoryIDParentParam );
      _setDirectoryIDCommand.Parameters.Add( _setDirectoryIDIsSourceParam );
      // The settings Directories table has an IsSource column, so here the isSource flag reaches
      // the stored row.
      _setDirectoryIDCommand.CommandText = "INSERT INTO [Directories] ([DirectoryName], [Parent_Directory_ID], [IsSource]) VALUES (@Name, @Parent, @IsSource)";

      _setDirectoryIDCommand.Prepare();

      // Prepared once here and shared by SetDirectoryID and AddRule.
      _selectIdentityCommand = lite.CreateCommand();
      _selectIdentityCommand.CommandText = "SELECT last_insert_rowid()";
      _selectIdentityCommand.Prepare();

      SqlCeCommand comm = ce.CreateCommand();
      comm.CommandText = "SELECT Rule_ID, Directory_ID, Destination_ID, Include, IncludeSubPaths, Enabled, IncludeAttributes, ExcludeAttributes FROM Rules ORDER BY Rule_ID";

      List< rule > rules = new List< rule >();

      // All rules are read and the reader is closed first, because the same command object is
      // later reused with new text and parameters.
      using( SqlCeDataReader reader = comm.ExecuteReader() )
      {

        while( reader.Read() )
        {
          rule r = new rule();
          r.ID = reader.GetInt32( 0 );
          r.DirectoryID = reader.GetInt64( 1 );
          r.DestinationID = reader.GetInt64( 2 );
          r.Include = reader.GetBoolean( 3 );
          r.IncludeSubPaths = reader.GetBoolean( 4 );
          r.Enabled = reader.GetBoolean( 5 );
          r.IncludeAttributes = reader.GetInt32( 6 );
          r.ExcludeAttributes = reader.GetInt32( 7 );
          rules.Add( r );
        }
      }

      // Paths and extensions are filled per rule only after the rule list is complete. Rules are
      // written in ascending catalog Rule_ID order.
      int setCount = rules.Count;
      for( int index = 0; index < setCount; ++index )
      {
        // A copy of the list element. The fields filled below live only in this local value, which
        // is passed on to AddRule.
        rule r = rules[ index ];
        r.Directory = GetPath( ce, r.DirectoryID );
        r.Destination = GetPath( ce, r.DestinationID );

        r.Extensions = new List< ruleExt >();

        // Reuses the catalog command, so the old parameters are cleared before the current rule's
        // ID is bound.
        comm.CommandText = "SELECT Extension, Include, IncludeAttributes, ExcludeAttributes FROM FileExtensions WHERE Rule_ID = @ID";
        comm.Parameters.Clear();
        comm.Parameters.AddWithValue( "@ID", r.ID );

        using( SqlCeDataReader reader = comm.ExecuteReader() )
        {
          while( reader.Read() )
          {
            ruleExt ext = new ruleExt();
            ext.Extension = reader.GetString( 0 );
            ext.Include = reader.GetBoolean( 1 );
            ext.IncludeAttributes = reader.GetInt32( 2 );
            ext.ExcludeAttributes = reader.GetInt32( 3 );

            // A case-insensitive match on "*.sdb" is stored as "*.sbd", and every other extension
            // is copied unchanged.
            if( ext.Extension.Equals( "*.sdb", StringComparison.InvariantCultureIgnoreCase ) )
            {
              ext.Extension = "*.sbd";
            }

            r.Extensions.Add( ext );
          }
        }

        Console.WriteLine( "Rule {0} has {1} extensions.", r.Directory, r.Extensions.Count );

        // Each rule is written as soon as its data is gathered, inside the single transaction tr.
        AddRule( lite, tr, r );
      }

      // Commits all rules, extensions and the directory rows created for them at once.
      tr.Commit();
    }

    /// <summary>
    /// Copies every row of a destination catalog's Files table into a manifest, keeping the stored
    /// flags, attributes and instance numbers. Directory IDs are mapped by rebuilding each catalog
    /// path and resolving it in the manifest. Inserts run in transactions that are committed after
    /// about every 10,000 counted operations.
    /// </summary>
    private static void AddDestinationFiles( SqlCeConnection source, SQLiteConnection manifest )
    {
      _getDirectoryIDCommand = manifest.CreateCommand();
      _getDirectoryIDNameParam = _getDirectoryIDCommand.CreateParameter();
      _getDirectoryIDNameParam.DbType = DbType.String;
      _getDirectoryIDNameParam.Direction = ParameterDirection.Input;
      _getDirectoryIDNameParam.ParameterName = "@Name";
      _getDirectoryIDNameParam.Size = 255;
      _getDirectoryIDParentParam = _getDirectoryIDCommand.CreateParameter();
      _getDirectoryIDParentParam.DbType = DbType.Int64;
      _getDirectoryIDParentParam.Direction = ParameterDirection.Input;
      _getDirectoryIDParentParam.ParameterName = "@Parent";
      _getDirectoryIDParentParam.Size = Marshal.SizeOf( typeof( long ) );
      _getDirectoryIDCommand.Parameters.Add( _getDirectoryIDNameParam );
      _getDirectoryIDCommand.Parameters.Add( _getDirectoryIDParentParam );
      _getDirectoryIDCommand.CommandText = "SELECT [Directory_ID] FROM [Directories] WHERE [DirectoryName] = @Name AND [Parent_Directory_ID] = @Parent";

      _getDirectoryIDCommand.Prepare();

      _setDirectoryIDCommand = manifest.CreateCommand();
      SQLiteTransaction tr = manifest.BeginTransaction();
      _setDirectoryIDCommand.Transaction = tr;
      _setDirectoryIDNameParam = _setDirectoryIDCommand.CreateParameter();
      _setDirectoryIDNameParam.DbType = DbType.String;
      _setDirectoryIDNameParam.Direction = ParameterDirection.Input;
      _setDirectoryIDNameParam.ParameterName = "@Name";
      _setDirectoryIDNameParam.Size = 255;
      _setDirectoryIDParentParam = _setDirectoryIDCommand.CreateParameter();
      _setDirectoryIDParentParam.DbType = DbType.Int64;
      _setDirectoryIDParentParam.Direction = ParameterDirection.Input;
      _setDirectoryIDParentParam.ParameterName = "@Parent";
      _setDirectoryIDParentParam.Size = Marshal.SizeOf( typeof( long ) );
      _setDirectoryIDIsSourceParam = _setDirectoryIDCommand.CreateParameter();
      _setDirectoryIDIsSourceParam.DbType = DbType.Boolean;
      _setDirectoryIDIsSourceParam.Direction = ParameterDirection.Input;
      _setDirectoryIDIsSourceParam.ParameterName = "@IsSource";
      _setDirectoryIDIsSourceParam.Size = Marshal.SizeOf( typeof( bool ) );
      _setDirectoryIDCommand.Parameters.Add( _setDirectoryIDNameParam );
      _setDirectoryIDCommand.Parameters.Add( _setDirectoryIDParentParam );
      // The manifest Directories table has no IsSource column, and the IsSource parameter is not
      // added to this command. The isSource value passed to DirectoryID therefore has no effect
      // here.
      _setDirectoryIDCommand.CommandText = "INSERT INTO [Directories] ([DirectoryName], [Parent_Directory_ID]) VALUES (@Name, @Parent)";

      _setDirectoryIDCommand.Prepare();

      _selectIdentityCommand = manifest.CreateCommand();
      _selectIdentityCommand.CommandText = "SELECT last_insert_rowid()";
      _selectIdentityCommand.Prepare();

      SqlCeCommand comm = source.CreateCommand();
      // Ordering by Directory_ID lets the loop rebuild a directory path only when the ID changes.
      // Rows of one root may still be interleaved with rows of other roots.
      comm.CommandText = "SELECT Directory_ID, FileName, Extension, Hash, Instance, GUID, Bytes, Attributes, Created, Modified, Deleted, Blacklisted, Purgeable, Root_ID FROM Files ORDER BY Directory_ID";

      // Counts file inserts plus directory and root resolutions, and is used only to decide when
      // to commit a batch.
      int statementCount = 0;

      SQLiteCommand sqlComm = manifest.CreateCommand();
      sqlComm.Transaction = tr;

      SQLiteParameter dirID = sqlComm.CreateParameter();
      dirID.DbType = DbType.Int64;
      dirID.Direction = ParameterDirection.Input;
      dirID.ParameterName = "@Directory_ID";
      dirID.Size = Marshal.SizeOf( typeof( long ) );

      SQLiteParameter rootID = sqlComm.CreateParameter();
      rootID.DbType = DbType.Int64;
      rootID.Direction = ParameterDirection.Input;
      rootID.ParameterName = "@Root_ID";
      rootID.Size = Marshal.SizeOf( typeof( long ) );

      SQLiteParameter fileName = sqlComm.CreateParameter();
      fileName.DbType = DbType.String;
      fileName.Direction = ParameterDirection.Input;
      fileName.ParameterName = "@FileName";
      fileName.Size = 255;

      SQLiteParameter uid = sqlComm.CreateParameter();
      uid.DbType = DbType.String;
      uid.Direction = ParameterDirection.Input;
      uid.ParameterName = "@UID";
      uid.Size = 255;

      SQLiteParameter extension = sqlComm.CreateParameter();
      extension.DbType = DbType.String;
      extension.Direction = ParameterDirection.Input;
      extension.ParameterName = "@Extension";
      extension.Size = 25;

      SQLiteParameter attributes = sqlComm.CreateParameter();
      attributes.DbType = DbType.Int32;
      attributes.Direction = ParameterDirection.Input;
      attributes.ParameterName = "@Attributes";
      attributes.Size = Marshal.SizeOf( typeof( int ) );

      SQLiteParameter instance = sqlComm.CreateParameter();
      instance.DbType = DbType.Int32;
      instance.Direction = ParameterDirection.Input;
      instance.ParameterName = "@Instance";
      instance.Size = Marshal.SizeOf( typeof( int ) );

      SQLiteParameter hash = sqlComm.CreateParameter();
      hash.DbType = DbType.String;
      hash.Direction = ParameterDirection.Input;
      hash.ParameterName = "@Hash";
      hash.Size = 40;

      SQLiteParameter bytes = sqlComm.CreateParameter();
      bytes.DbType = DbType.Int64;
      bytes.Direction = ParameterDirection.Input;
      bytes.ParameterName = "@Bytes";
      bytes.Size = Marshal.SizeOf( typeof( long ) );

      SQLiteParameter created = sqlComm.CreateParameter();
      created.DbType = DbType.DateTime;
      created.Direction = ParameterDirection.Input;
      created.ParameterName = "@Created";

      SQLiteParameter modified = sqlComm.CreateParameter();
      modified.DbType = DbType.DateTime;
      modified.Direction = ParameterDirection.Input;
      modified.ParameterName = "@Modified";

      SQLiteParameter deleted = sqlComm.CreateParameter();
      deleted.DbType = DbType.Boolean;
      deleted.Direction = ParameterDirection.Input;
      deleted.ParameterName = "@Deleted";
      deleted.Size = Marshal.SizeOf( typeof( bool ) );

      SQLiteParameter blacklisted = sqlComm.CreateParameter();
      blacklisted.DbType = DbType.Boolean;
      blacklisted.Direction = ParameterDirection.Input;
      blacklisted.ParameterName = "@Blacklisted";
      blacklisted.Size = Marshal.SizeOf( typeof( bool ) );

      SQLiteParameter purgeable = sqlComm.CreateParameter();
      purgeable.DbType = DbType.Boolean;
      purgeable.Direction = ParameterDirection.Input;
      purgeable.ParameterName = "@Purgeable";
      purgeable.Size = Marshal.SizeOf( typeof( bool ) );

      sqlComm.Parameters.Add( dirID );
      sqlComm.Parameters.Add( fileName );
      sqlComm.Parameters.Add( uid );
      sqlComm.Parameters.Add( extension );
      sqlComm.Parameters.Add( hash );
      sqlComm.Parameters.Add( bytes );
      sqlComm.Parameters.Add( created );
      sqlComm.Parameters.Add( modified );
      sqlComm.Parameters.Add( rootID );
      sqlComm.Parameters.Add( attributes );
      sqlComm.Parameters.Add( deleted );
      sqlComm.Parameters.Add( blacklisted );
      sqlComm.Parameters.Add( purgeable );
      sqlComm.Parameters.Add( instance );

      sqlComm.CommandText = "INSERT INTO [Files] ([Root_ID], [Directory_ID], [FileName], [GUID], [Extension], [Hash], [Instance], [Bytes], [Attributes], [Created], [Modified], [Deleted], [Blacklisted], [Purgeable]) VALUES (@Root_ID, @Directory_ID, @FileName, @UID, @Extension, @Hash, @Instance, @Bytes, @Attributes, @Created, @Modified, @Deleted, @Blacklisted, @Purgeable)";
      sqlComm.Prepare();

      // These hold the last resolved catalog directory, its manifest ID and the manifest root ID.
      // They act as caches across rows, and -1 means not yet resolved.
      using( SqlCeDataReader reader = comm.ExecuteReader() )
      {
        long root = -1;
        long currentDir = -1;
        long currentDirID = -1;
        long currentRootID = -1;
        string currentFolder = string.Empty;

        while( reader.Read() )
        {
          // Because rows are ordered by directory rather than by root, Root_ID can change back and
          // forth. Each change forces the root to be resolved again.
          long currentRootFileID = reader.GetInt64( 13 );
          if( currentRootID != currentRootFileID )
          {
            currentRootID = currentRootFileID;
            //we need to lookup the original root folder as it may come before any child folders in the set!!!
            root = -1;
          }

          // Runs before the root check, so a root reset on this row is derived from this row's own
          // folder.
          long fileDirID = reader.GetInt64( 0 );
          if( fileDirID != currentDirID )
          {
            currentDirID = fileDirID;
            currentFolder = GetPath( source, fileDirID );
            currentDir = GetDirectoryID( currentFolder, true );
            statementCount++;
          }

          // The root is not read from the catalog's root row. It is derived from the current
          // folder's path and resolved or created under parent -1 in the manifest.
          if( -1 == root )
          {
            root = GetDirectoryID( VELVIVIO.BackupRule.RootFromPath( currentFolder ), true );
            statementCount++;
          }

          dirID.Value = currentDir;
          rootID.Value = root;
          fileName.Value = reader.GetString( 1 );
          uid.Value = reader.GetString( 5 );
          extension.Value = reader.GetString( 2 );
          hash.Value = reader.GetString( 3 );
          instance.Value = reader.GetInt32( 4 );
          bytes.Value = reader.GetInt64( 6 );
          attributes.Value = reader.GetInt32( 7 );
          created.Value = reader.GetDateTime( 8 );
          modified.Value = reader.GetDateTime( 9 );
          deleted.Value = reader.GetBoolean( 10 );
          blacklisted.Value = reader.GetBoolean( 11 );
          purgeable.Value = reader.GetBoolean( 12 );

          sqlComm.ExecuteNonQuery();

          statementCount++;

          // The 10,001st counted operation triggers a commit. A new transaction is then opened,
          // and both enlisted insert commands are moved to it, because the committed transaction
          // can no longer be used.
          if( 10000 < statementCount )
          {
            statementCount = 0;
            tr.Commit();
            tr = manifest.BeginTransaction();
            _setDirectoryIDCommand.Transaction = tr;
            sqlComm.Transaction = tr;
          }
        }
      }

      // Commits the remaining batch, even if it is empty.
      tr.Commit();
    }

    /// <summary>
    /// Copies the files of one source root from the main catalog into that root's manifest. It
    /// resolves directories the same way as AddDestinationFiles. Fields the query does not read are
    /// set to fixed values: Instance 0, Attributes 0, and the Deleted, Blacklisted and Purgeable
    /// flags false.
    /// </summary>
    private static void AddSourceFiles( SqlCeConnection source, SQLiteConnection manifest, long rootID )
    {
      _getDirectoryIDCommand = manifest.CreateCommand();
      _getDirectoryIDNameParam = _getDirectoryIDCommand.CreateParameter();
      _getDirectoryIDNameParam.DbType = DbType.String;
      _getDirectoryIDNameParam.Direction = ParameterDirection.Input;
      _getDirectoryIDNameParam.ParameterName = "@Name";
      _getDirectoryIDNameParam.Size = 255;
      _getDirectoryIDParentParam = _getDirectoryIDCommand.CreateParameter();
      _getDirectoryIDParentParam.DbType = DbType.Int64;
      _getDirectoryIDParentParam.Direction = ParameterDirection.Input;
      _getDirectoryIDParentParam.ParameterName = "@Parent";
      _getDirectoryIDParentParam.Size = Marshal.SizeOf( typeof( long ) );
      _getDirectoryIDCommand.Parameters.Add( _getDirectoryIDNameParam );
      _getDirectoryIDCommand.Parameters.Add( _getDirectoryIDParentParam );
      _getDirectoryIDCommand.CommandText = "SELECT [Directory_ID] FROM [Directories] WHERE [DirectoryName] = @Name AND [Parent_Directory_ID] = @Parent";

      _getDirectoryIDCommand.Prepare();

      _setDirectoryIDCommand = manifest.CreateCommand();
      SQLiteTransaction tr = manifest.BeginTransaction();
      _setDirectoryIDCommand.Transaction = tr;
      _setDirectoryIDNameParam = _setDirectoryIDCommand.CreateParameter();
      _setDirectoryIDNameParam.DbType = DbType.String;
      _setDirectoryIDNameParam.Direction = ParameterDirection.Input;
      _setDirectoryIDNameParam.ParameterName = "@Name";
      _setDirectoryIDNameParam.Size = 255;
      _setDirectoryIDParentParam = _setDirectoryIDCommand.CreateParameter();
      _setDirectoryIDParentParam.DbType = DbType.Int64;
      _setDirectoryIDParentParam.Direction = ParameterDirection.Input;
      _setDirectoryIDParentParam.ParameterName = "@Parent";
      _setDirectoryIDParentParam.Size = Marshal.SizeOf( typeof( long ) );
      _setDirectoryIDIsSourceParam = _setDirectoryIDCommand.CreateParameter();
      _setDirectoryIDIsSourceParam.DbType = DbType.Boolean;
      _setDirectoryIDIsSourceParam.Direction = ParameterDirection.Input;
      _setDirectoryIDIsSourceParam.ParameterName = "@IsSource";
      _setDirectoryIDIsSourceParam.Size = Marshal.SizeOf( typeof( bool ) );
      _setDirectoryIDCommand.Parameters.Add( _setDirectoryIDNameParam );
      _setDirectoryIDCommand.Parameters.Add( _setDirectoryIDParentParam );
      // As for destination manifests, there is no IsSource column, and the flag parameter is not
      // attached.
      _setDirectoryIDCommand.CommandText = "INSERT INTO [Directories] ([DirectoryName], [Parent_Directory_ID]) VALUES (@Name, @Parent)";

      _setDirectoryIDCommand.Prepare();

      _selectIdentityCommand = manifest.CreateCommand();
      _selectIdentityCommand.CommandText = "SELECT last_insert_rowid()";
      _selectIdentityCommand.Prepare();

      SqlCeCommand comm = source.CreateCommand();
      // Limited to one Root_ID, so the root needs resolving only once for the whole call.
      comm.CommandText = "SELECT Directory_ID, FileName, Extension, Hash, Bytes, GUID, Created, Modified FROM Files WHERE Root_ID = @ID ORDER BY Directory_ID";
      comm.Parameters.AddWithValue( "@ID", rootID );

      int statementCount = 0;

      SQLiteCommand sqlComm = manifest.CreateCommand();
      sqlComm.Transaction = tr;

      SQLiteParameter dirID = sqlComm.CreateParameter();
      dirID.DbType = DbType.Int64;
      dirID.Direction = ParameterDirection.Input;
      dirID.ParameterName = "@Directory_ID";
      dirID.Size = Marshal.SizeOf( typeof( long ) );

      SQLiteParameter rootFid = sqlComm.CreateParameter();
      rootFid.DbType = DbType.Int64;
      rootFid.Direction = ParameterDirection.Input;
      rootFid.ParameterName = "@Root_ID";
      rootFid.Size = Marshal.SizeOf( typeof( long ) );

      SQLiteParameter fileName = sqlComm.CreateParameter();
      fileName.DbType = DbType.String;
      fileName.Direction = ParameterDirection.Input;
      fileName.ParameterName = "@FileName";
      fileName.Size = 255;

      SQLiteParameter uid = sqlComm.CreateParameter();
      uid.DbType = DbType.String;
      uid.Direction = ParameterDirection.Input;
      uid.ParameterName = "@UID";
      uid.Size = 255;

      SQLiteParameter extension = sqlComm.CreateParameter();
      extension.DbType = DbType.String;
      extension.Direction = ParameterDirection.Input;
      extension.ParameterName = "@Extension";
      extension.Size = 25;

      SQLiteParameter attributes = sqlComm.CreateParameter();
      attributes.DbType = DbType.Int32;
      attributes.Direction = ParameterDirection.Input;
      attributes.ParameterName = "@Attributes";
      attributes.Size = Marshal.SizeOf( typeof( int ) );

      SQLiteParameter hash = sqlComm.CreateParameter();
      hash.DbType = DbType.String;
      hash.Direction = ParameterDirection.Input;
      hash.ParameterName = "@Hash";
      hash.Size = 40;

      SQLiteParameter bytes = sqlComm.CreateParameter();
      bytes.DbType = DbType.Int64;
      bytes.Direction = ParameterDirection.Input;
      bytes.ParameterName = "@Bytes";
      bytes.Size = Marshal.SizeOf( typeof( long ) );

      SQLiteParameter created = sqlComm.CreateParameter();
      created.DbType = DbType.DateTime;
      created.Direction = ParameterDirection.Input;
      created.ParameterName = "@Created";

      SQLiteParameter modified = sqlComm.CreateParameter();
      modified.DbType = DbType.DateTime;
      modified.Direction = ParameterDirection.Input;
      modified.ParameterName = "@Modified";

      SQLiteParameter deleted = sqlComm.CreateParameter();
      deleted.DbType = DbType.Boolean;
      deleted.Direction = ParameterDirection.Input;
      deleted.ParameterName = "@Deleted";
      deleted.Size = Marshal.SizeOf( typeof( bool ) );

      SQLiteParameter blacklisted = sqlComm.CreateParameter();
      blacklisted.DbType = DbType.Boolean;
      blacklisted.Direction = ParameterDirection.Input;
      blacklisted.ParameterName = "@Blacklisted";
      blacklisted.Size = Marshal.SizeOf( typeof( bool ) );

      SQLiteParameter purgeable = sqlComm.CreateParameter();
      purgeable.DbType = DbType.Boolean;
      purgeable.Direction = ParameterDirection.Input;
      purgeable.ParameterName = "@Purgeable";
      purgeable.Size = Marshal.SizeOf( typeof( bool ) );

      sqlComm.Parameters.Add( dirID );
      sqlComm.Parameters.Add( fileName );
      sqlComm.Parameters.Add( uid );
      sqlComm.Parameters.Add( extension );
      sqlComm.Parameters.Add( hash );
      sqlComm.Parameters.Add( bytes );
      sqlComm.Parameters.Add( created );
      sqlComm.Parameters.Add( modified );
      sqlComm.Parameters.Add( rootFid );
      sqlComm.Parameters.Add( attributes );
      sqlComm.Parameters.Add( deleted );
      sqlComm.Parameters.Add( blacklisted );
      sqlComm.Parameters.Add( purgeable );

      // Instance is written as the literal 0, so no Instance parameter is bound.
      sqlComm.CommandText = "INSERT INTO [Files] ([Root_ID], [Directory_ID], [FileName], [GUID], [Extension], [Hash], [Instance], [Bytes], [Attributes], [Created], [Modified], [Deleted], [Blacklisted], [Purgeable]) VALUES (@Root_ID, @Directory_ID, @FileName, @UID, @Extension, @Hash, 0, @Bytes, @Attributes, @Created, @Modified, @Deleted, @Blacklisted, @Purgeable)";
      sqlComm.Prepare();

      using( SqlCeDataReader reader = comm.ExecuteReader() )
      {
        // root is never reset in this loop, because every row shares the Root_ID passed in.
        long root = -1;
        long currentDir = -1;
        long currentDirID = -1;
        string currentFolder = string.Empty;

        while( reader.Read() )
        {
          long fileDirID = reader.GetInt64( 0 );
          // The path is rebuilt only when the directory changes, which works because rows are
          // ordered by Directory_ID.
          if( fileDirID != currentDirID )
          {
            currentDirID = fileDirID;
            currentFolder = GetPath( source, fileDirID );
            currentDir = GetDirectoryID( currentFolder, true );
            statementCount++;
          }

          // Resolved from the first row's folder only. It is derived from that path rather than
          // from the rootID argument.
          if( -1 == root )
          {
            root = GetDirectoryID( VELVIVIO.BackupRule.RootFromPath( currentFolder ), true );
            statementCount++;
          }

          dirID.Value = currentDir;
          rootFid.Value = root;
          fileName.Value = reader.GetString( 1 );
          uid.Value = reader.GetString( 5 );
          extension.Value = reader.GetString( 2 );
          hash.Value = reader.GetString( 3 );
          bytes.Value = reader.GetInt64( 4 );
          // These columns are not selected from the source catalog, so fixed values are stored for
          // them.
          attributes.Value = 0;
          created.Value = reader.GetDateTime( 6 );
          modified.Value = reader.GetDateTime( 7 );
          deleted.Value = false;
          blacklisted.Value = false;
          purgeable.Value = false;

          sqlComm.ExecuteNonQuery();

          statementCount++;

          // Same batching as in AddDestinationFiles: commit after more than 10,000 counted
          // operations, then rebind both insert commands to the new transaction.
          if( 10000 < statementCount )
          {
            statementCount = 0;
            tr.Commit();
            tr = manifest.BeginTransaction();
            _setDirectoryIDCommand.Transaction = tr;
            sqlComm.Transaction = tr;
          }
        }
      }

      tr.Commit();
    }

    /// <summary>
    /// Expects two arguments: the folder holding the SQL CE files, and the folder for the SQLite
    /// output. Each must end with a separator, because file names are appended directly. Settings
    /// go first, then source manifests, then destination manifests, and any exception ends the
    /// whole run.
    /// </summary>
    static void Main( string[] args )
    {
      // These lines run before the try, so fewer than two arguments throws here without writing
      // conversion.log.
      Console.WriteLine( args[ 0 ] );
      Console.WriteLine( args[ 1 ] );

      try
      {
        Dictionary< long, string > sources = new Dictionary< long, string >();
        Dictionary< long, string > dest = new Dictionary< long, string >();

        // The main catalog supplies the root lists, the rules and the source files. It stays open
        // until all of those steps finish.
        using( SqlCeConnection catalog = new SqlCeConnection( string.Format( "Data Source = {0}VELVIVIO.sdf;", args[ 0 ] ) ) )
        {
          catalog.Open();

          SqlCeCommand comm = catalog.CreateCommand();
          // Picks roots (parent -1) that rules use as sources. The IDs are unique keys, so Add
          // does not meet a duplicate.
          comm.CommandText = "SELECT DISTINCT Directories.Directory_ID, Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.Directory_ID = Directories.Directory_ID WHERE (Directories.Parent_Directory_ID = - 1)";

          using( SqlCeDataReader reader = comm.ExecuteReader() )
          {
            while( reader.Read() )
            {
              long key = reader.GetInt64( 0 );
              string value = reader.GetString( 1 );

              sources.Add( key, value );
              Console.WriteLine( "Source: {0} - {1}", key, value );
            }
          }

          // The same query joined on Destination_ID gives the roots that rules use as
          // destinations.
          comm.CommandText = "SELECT DISTINCT Directories.Directory_ID, Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.Destination_ID = Directories.Directory_ID WHERE (Directories.Parent_Directory_ID = - 1)";

          using( SqlCeDataReader reader = comm.ExecuteReader() )
          {
            while( reader.Read() )
            {
              long key = reader.GetInt64( 0 );
              string value = reader.GetString( 1 );

              dest.Add( key, value );
              Console.WriteLine( "Destination: {0} - {1}", key, value );
            }
          }

          // Rules are migrated before any manifest is created, and the settings connection is
          // disposed when done.
          using( SQLiteConnection settings = CreateSettings( args[ 1 ] ) )
          {
            MigrateRules( catalog, settings );
            settings.Close();
          }

          // Each source root gets its own manifest, named from the letters and digits of the root
          // name, and filled with files whose Root_ID is that root's catalog ID.
          foreach( KeyValuePair< long, string > source in sources )
          {
            using( SQLiteConnection manifest = CreateManifest( args[ 1 ], source.Value ) )
            {
              AddSourceFiles( catalog, manifest, source.Key );
              manifest.Close();
            }
          }

          catalog.Close();
        }

        // Runs after the main catalog is closed, because each destination's files come from a
        // separate catalog file.
        foreach( KeyValuePair< long, string > destination in dest )
        {
          // Uses the same letter-and-digit filter as CreateManifest, so the catalog read here and
          // the manifest written match by name. For example, "E:\" maps to "E.sdf" and "E.db3".
          StringBuilder safeName = new StringBuilder();

          if( !string.IsNullOrEmpty( destination.Value ) )
          {
            int manifestLength = destination.Value.Length;
            for( int i = 0; i < manifestLength; i++ )
            {
              if( char.IsLetterOrDigit( destination.Value[ i ] ) )
              {
                safeName.Append( destination.Value[ i ] );
              }
            }
          }

          // Opened read-only, with temporary files placed in the input folder.
          using( SqlCeConnection catalog = new SqlCeConnection( string.Format( "Data Source = {0}{1}.sdf;File Mode=Read Only;Temp File Directory={2}", args[ 0 ], safeName.ToString(), args[ 0 ] ) ) )
          {
            catalog.Open();

            using( SQLiteConnection manifest = CreateManifest( args[ 1 ], destination.Value ) )
            {
              AddDestinationFiles( catalog, manifest );
              manifest.Close();
            }

            catalog.Close();
          }
        }
      }
      catch( Exception ex )
      {
        // Any failure inside the try is printed, then written to conversion.log in the input
        // folder, replacing an earlier log.
        Console.WriteLine( ex.ToString() );
        try
        {
          // A failure while writing the log is swallowed, so the console output above is then the
          // only record.
          using( StreamWriter writer = File.CreateText( string.Format( "{0}conversion.log", args[ 0 ] ) ) )
          {
            writer.Write( ex.ToString() );
            writer.Close();
          }
        }
        catch { }
      }
    }
  }
}

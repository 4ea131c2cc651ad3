using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using VELVIVIO;

/// <summary>
/// The manifest of a source or destination volume: its directories, files, versions and errors,
/// in an SQLite database of its own, with the schema ConvertSCE writes. The file is
/// {VolumeDataPath}{letters and digits of the volume}.db3, the name ConvertSCE gives it: "C:\"
/// gives C.db3, a destination folder "/media/usb/backup/" mediausbbackup.db3.
/// </summary>
partial class Manifest
{
    protected string _volume;
    protected SQLiteConnection _connection;

    public Manifest(string volume)
    {
        _volume = volume;
    }

    protected static string DataFile(string volume)
    {
        StringBuilder safeName = new StringBuilder(Controller.VolumeDataPath);
        foreach (char c in volume)
        {
            if (char.IsLetterOrDigit(c))
            {
                safeName.Append(c);
            }
        }
        return safeName.Append(".db3").ToString();
    }

    public static bool StoreHasManifest(string root)
    {
        return File.Exists(DataFile(root));
    }

    public static void DeleteManifest(string destination)
    {
        ManifestManager.Singleton.Close(destination);
        File.Delete(DataFile(destination));
        File.Delete(DataFile(destination) + "-journal");
    }

    /// <summary>
    /// Opens the manifest unless it is open, creating it first when the file is missing.
    /// </summary>
    public void Open()
    {
        if (null == _connection)
        {
            Directory.CreateDirectory(Controller.VolumeDataPath);
            bool create = !File.Exists(DataFile(_volume));
            _connection = new SQLiteConnection(string.Format("Data Source = {0}; Default Timeout = 60; Synchronous = Full; Journal Mode = Persist; UseUTF16Encoding = True;", DataFile(_volume)));
            _connection.Open();
            if (create)
            {
                Execute("CREATE TABLE [Directories] ([Directory_ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Parent_Directory_ID] [bigint] NOT NULL, [DirectoryName] [nvarchar](255) NOT NULL)");
                Execute("CREATE INDEX [Idx_ParentID] ON [Directories] ([Parent_Directory_ID], [DirectoryName])");
                Execute("CREATE TABLE [Files] ([File_ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Directory_ID] [bigint] NOT NULL, [Root_ID] [bigint] NOT NULL, [FileName] [nvarchar](255) NOT NULL, [Extension] [nvarchar](25) NOT NULL, [Hash] [nvarchar](40) NULL, [GUID] [nvarchar](255) NULL, [Instance] [int] NOT NULL, [Bytes] [bigint] NOT NULL, [Attributes] [int] NOT NULL, [Created] [datetime] NOT NULL, [Modified] [datetime] NOT NULL, [Deleted] [bit] NOT NULL, [Blacklisted] [bit] NOT NULL, [Purgeable] [bit] NOT NULL)");
                Execute("CREATE INDEX [Idx_Dir_ID] ON [Files] ([Directory_ID], [FileName], [Instance])");
                Execute("CREATE TABLE [Errors] ([File_ID] [bigint] NOT NULL, [Bytes] [bigint] NOT NULL, [ErrorKey] [int] NOT NULL, [ErrorDate] [datetime] DEFAULT (CURRENT_TIMESTAMP), CONSTRAINT [PK_Errors] PRIMARY KEY ([File_ID]))");
                Execute("CREATE TABLE [Schedule] ([File_ID] [bigint] NOT NULL, [Due] [bigint] NOT NULL, [Count] [int] NOT NULL, CONSTRAINT [PK_Schedule] PRIMARY KEY([File_ID]))");
                Execute("CREATE INDEX [Idx_ScheduleDue] ON [Schedule] ([Due])");
            }
            Execute("PRAGMA read_uncommitted = ON");
        }
    }

    public void Close()
    {
        if (null != _connection)
        {
            _connection.Close();
            _connection = null;
        }
    }

    /// <summary>
    /// Runs a statement with its values given as name, value pairs and returns its first column
    /// of the first row (null when there is none).
    /// </summary>
    protected object Execute(string sql, params object[] parameters)
    {
        using (SQLiteCommand command = _connection.CreateCommand())
        {
            command.CommandText = sql;
            for (int i = 0; i < parameters.Length; i += 2)
            {
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
            }
            return command.ExecuteScalar();
        }
    }

    /// <summary>
    /// Finds or creates the chain of Directories rows of a path, as Settings keeps its own: the
    /// root with parent -1, then each segment with the root's separator after it. Returns the id
    /// of the deepest one.
    /// </summary>
    public long DirectoryID(string path)
    {
        string root = BackupRule.RootFromPath(path);
        char separator = root[root.Length - 1];
        long id = DirectoryID(root, -1);
        foreach (string split in path.Substring(root.Length).Split(new char[] { separator }, StringSplitOptions.RemoveEmptyEntries))
        {
            id = DirectoryID(split + separator, id);
        }
        return id;
    }

    protected long DirectoryID(string name, long parent)
    {
        object id = Execute("SELECT [Directory_ID] FROM [Directories] WHERE [DirectoryName] = @Name AND [Parent_Directory_ID] = @Parent", "@Name", name, "@Parent", parent);
        if (null == id)
        {
            id = Execute("INSERT INTO [Directories] ([Parent_Directory_ID], [DirectoryName]) VALUES (@Parent, @Name); SELECT last_insert_rowid()", "@Name", name, "@Parent", parent);
        }
        return Convert.ToInt64(id);
    }

    public string GetPath(long id)
    {
        StringBuilder path = new StringBuilder();
        while (-1 != id)
        {
            using (SQLiteCommand command = _connection.CreateCommand())
            {
                command.CommandText = "SELECT [Parent_Directory_ID], [DirectoryName] FROM [Directories] WHERE [Directory_ID] = @ID";
                command.Parameters.AddWithValue("@ID", id);
                using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    id = -1;
                    if (reader.Read())
                    {
                        id = reader.GetInt64(0);
                        path.Insert(0, reader.GetString(1));
                    }
                }
            }
        }
        return path.ToString();
    }

    public string GetFileName(long fileID)
    {
        object name = Execute("SELECT [FileName] FROM [Files] WHERE [File_ID] = @FileID", "@FileID", fileID);
        return null == name ? string.Empty : (string)name;
    }

    /// <summary>
    /// The newest instance (Instance 0) of a file in a folder: its id, or -1 when the manifest
    /// does not hold it.
    /// </summary>
    public long FindFile(long pathID, string file, out long bytes, out DateTime created, out DateTime modified, out string hash)
    {
        long fileID = -1;
        bytes = 0;
        created = modified = DateTime.MinValue;
        hash = string.Empty;
        using (SQLiteCommand command = _connection.CreateCommand())
        {
            command.CommandText = "SELECT [File_ID], [Bytes], [Created], [Modified], [Hash] FROM [Files] WHERE [Directory_ID] = @PathID AND [FileName] = @File ORDER BY [Instance]";
            command.Parameters.AddWithValue("@PathID", pathID);
            command.Parameters.AddWithValue("@File", file);
            using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
            {
                if (reader.Read())
                {
                    fileID = reader.GetInt64(0);
                    bytes = reader.GetInt64(1);
                    created = reader.GetDateTime(2);
                    modified = reader.GetDateTime(3);
                    hash = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
                }
            }
        }
        return fileID;
    }

    public long InsertFile(long rootID, long pathID, string file, string uid, string hash, int attribs, long bytes, DateTime created, DateTime modified)
    {
        return Convert.ToInt64(Execute("INSERT INTO [Files] ([Root_ID], [Directory_ID], [FileName], [GUID], [Extension], [Hash], [Instance], [Bytes], [Attributes], [Created], [Modified], [Deleted], [Blacklisted], [Purgeable]) VALUES (@RootID, @PathID, @File, @UID, @Extension, @Hash, 0, @Bytes, @Attributes, @Created, @Modified, 0, 0, 0); SELECT last_insert_rowid()",
            "@RootID", rootID, "@PathID", pathID, "@File", file, "@UID", uid, "@Extension", FileHelpers.GetExtension(file), "@Hash", hash, "@Bytes", bytes, "@Attributes", attribs, "@Created", created, "@Modified", modified));
    }

    public long InsertFile(long rootID, long pathID, string file, string uid, string hash, FileAttributes attribs, long bytes, DateTime created, DateTime modified)
    {
        return InsertFile(rootID, pathID, file, uid, hash, (int)attribs, bytes, created, modified);
    }

    public void UpdateFile(long pathID, long fileID, string file, string uid, string hash, long bytes, DateTime created, DateTime modified)
    {
        Execute("UPDATE [Files] SET [Directory_ID] = @PathID, [FileName] = @File, [Extension] = @Extension, [GUID] = @UID, [Hash] = @Hash, [Bytes] = @Bytes, [Created] = @Created, [Modified] = @Modified WHERE [File_ID] = @FileID",
            "@PathID", pathID, "@File", file, "@Extension", FileHelpers.GetExtension(file), "@UID", uid, "@Hash", hash, "@Bytes", bytes, "@Created", created, "@Modified", modified, "@FileID", fileID);
    }

    public void DeleteFile(long fileID)
    {
        Execute("DELETE FROM [Files] WHERE [File_ID] = @FileID", "@FileID", fileID);
    }

    /// <summary>
    /// Makes room for a new instance 0 of a file: every instance kept of it moves one up.
    /// </summary>
    public void IncrementFileInstance(long pathID, string file)
    {
        Execute("UPDATE [Files] SET [Instance] = [Instance] + 1 WHERE [Directory_ID] = @PathID AND [FileName] = @File", "@PathID", pathID, "@File", file);
    }

    public void UpdateHash(long fileID, string hash)
    {
        Execute("UPDATE [Files] SET [Hash] = @Hash WHERE [File_ID] = @FileID", "@Hash", hash, "@FileID", fileID);
    }

    /// <summary>
    /// Records the latest error of a file; the manifest has no column for recheck, so it is not
    /// kept.
    /// </summary>
    public void InsertError(long fileID, int hrError, long bytes, string recheck)
    {
        Execute("INSERT OR REPLACE INTO [Errors] ([File_ID], [Bytes], [ErrorKey]) VALUES (@FileID, @Bytes, @Error)", "@FileID", fileID, "@Bytes", bytes, "@Error", hrError);
    }

    public void DeleteError(long fileID)
    {
        Execute("DELETE FROM [Errors] WHERE [File_ID] = @FileID", "@FileID", fileID);
    }

    /// <summary>
    /// Schedules a file for no earlier than due (a time_t value), counting how often it was.
    /// </summary>
    public void Schedule(long fileID, long due)
    {
        Execute("INSERT OR REPLACE INTO [Schedule] ([File_ID], [Due], [Count]) VALUES (@FileID, @Due, COALESCE((SELECT [Count] FROM [Schedule] WHERE [File_ID] = @FileID), 0) + 1)", "@FileID", fileID, "@Due", due);
    }

    /// <summary>
    /// Whether the newest instance of a file has this size and date (to the second) and is not
    /// marked deleted.
    /// </summary>
    public bool Holds(long pathID, string file, long bytes, DateTime modified)
    {
        using (SQLiteCommand command = _connection.CreateCommand())
        {
            command.CommandText = "SELECT [Bytes], [Modified], [Deleted] FROM [Files] WHERE [Directory_ID] = @PathID AND [FileName] = @File ORDER BY [Instance]";
            command.Parameters.AddWithValue("@PathID", pathID);
            command.Parameters.AddWithValue("@File", file);
            using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
            {
                return reader.Read() && bytes == reader.GetInt64(0) && Module1.SameSecond(modified, reader.GetDateTime(1)) && !reader.GetBoolean(2);
            }
        }
    }

    /// <summary>
    /// Marks the newest instance of a file deleted; its row and the older ones stay.
    /// </summary>
    public void MarkDeleted(long pathID, string file)
    {
        Execute("UPDATE [Files] SET [Deleted] = 1 WHERE [Directory_ID] = @PathID AND [FileName] = @File AND [Instance] = 0", "@PathID", pathID, "@File", file);
    }

    /// <summary>
    /// The newest instance of every file not marked deleted, as items with their id, folder,
    /// name, size and dates.
    /// </summary>
    public List<MessageItem> CurrentFiles()
    {
        List<MessageItem> items = new List<MessageItem>();
        using (SQLiteCommand command = _connection.CreateCommand())
        {
            command.CommandText = "SELECT [File_ID], [Directory_ID], [FileName], [Bytes], [Created], [Modified] FROM [Files] WHERE [Instance] = 0 AND [Deleted] = 0";
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    MessageItem item = new MessageItem();
                    item.fileID = reader.GetInt64(0);
                    item.pathID = reader.GetInt64(1);
                    item.file = reader.GetString(2);
                    item.bytes = reader.GetInt64(3);
                    item.Created = reader.GetDateTime(4);
                    item.Modified = reader.GetDateTime(5);
                    items.Add(item);
                }
            }
        }
        foreach (MessageItem item in items)
        {
            item.path = GetPath(item.pathID);
        }
        return items;
    }
}

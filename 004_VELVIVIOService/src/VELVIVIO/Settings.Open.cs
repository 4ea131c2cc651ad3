using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace VELVIVIO
{
	internal partial class Settings
	{
		/// <summary>
		/// Opens the connection to Settings.db3 unless it is open already, creating the database
		/// first when the file is missing. RetrieveContents, which a database converted from an
		/// older version lacks, is added when missing. Reading uncommitted data is a setting of the
		/// connection, so it is made here.
		/// </summary>
		protected void Open()
		{
			SQLiteCommand command = null;

			if (null == _connection)
			{
				Directory.CreateDirectory(Controller.VolumeDataPath);
				if (!File.Exists(string.Format("{0}.db3", DataFile)))
				{
					Create();
				}
				_connection = new SQLiteConnection(ConnectionString);
				_connection.Open();
				command = _connection.CreateCommand();
				command.CommandText = "CREATE TABLE IF NOT EXISTS [RetrieveContents] ([Directory_ID] [bigint] NOT NULL, [User_ID] [int] PRIMARY KEY NOT NULL)";
				command.ExecuteNonQuery();
				command.CommandText = "PRAGMA read_uncommitted = ON";
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Finds or creates the chain of Directories rows for a path and returns the id of the
		/// deepest one. The root is stored with parent -1, and each further segment under the
		/// previous id with a trailing separator, the root's own: "C:\A\B" is stored as "C:\",
		/// "A\" and "B\", "/home/ann" as "/", "home/" and "ann/". GetPath rebuilds the path by
		/// joining the names.
		/// </summary>
		protected Int64 DirectoryID(string path, bool isSource)
		{
			Int64 parentID = -1;
			object query = null;

			string root = BackupRule.RootFromPath(path);
			string residual = path.Substring(root.Length);

			_getDirectoryIDNameParam.Value = root;
			_getDirectoryIDParentParam.Value = parentID;
			query = _getDirectoryIDCommand.ExecuteScalar();
			if (null != query && typeof(DBNull) != query.GetType())
			{
				parentID = Convert.ToInt64(query);
			}
			else
			{
				parentID = SetDirectoryID(root, parentID, isSource);
			}

			char[] separators = new char[] { root[root.Length - 1] };
			foreach (string split in residual.Split(separators, StringSplitOptions.RemoveEmptyEntries))
			{
				string sub = string.Format("{0}{1}", split, separators[0]);
				_getDirectoryIDNameParam.Value = sub;
				_getDirectoryIDParentParam.Value = parentID;
				query = _getDirectoryIDCommand.ExecuteScalar();
				if (null != query)
				{
					parentID = Convert.ToInt64(query);
				}
				else
				{
					parentID = SetDirectoryID(sub, parentID, isSource);
				}
			}
			return parentID;
		}

		/// <summary>
		/// Schedules message items to be sent no earlier than due (a time_t value), in the
		/// Schedule table of their source volume's manifest.
		/// </summary>
		public void Schedule(MessageItem[] items, Int64 due)
		{
			foreach (MessageItem item in items)
			{
				Manifest manifest = null;
				try
				{
					manifest = ManifestManager.Singleton.Lock(item.root);
					manifest.Schedule(item.fileID, due);
				}
				finally
				{
					ManifestManager.Singleton.Unlock(manifest);
				}
			}
		}
	}
}

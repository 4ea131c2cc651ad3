using System;
using System.Data.SQLite;

/// <summary>
/// The BackupQueue table of the queue database, one row per file and destination, which Dequeue
/// reads back in order.
/// </summary>
internal partial class Backup
{
	protected static SQLiteConnection Connect()
	{
		return Connect(ref _connection);
	}

	protected static void CreateQueue()
	{
		Execute(_connection, "CREATE TABLE IF NOT EXISTS [BackupQueue] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [File_ID] [bigint] NOT NULL, [Path_ID] [bigint] NOT NULL, [Root_ID] [bigint] NOT NULL, [File] [nvarchar](255) NOT NULL, [Path] [ntext] NOT NULL, [Root] [ntext] NULL, [Hash] [nvarchar](40) NULL, [GUID] [nvarchar](255) NULL, [Bytes] [bigint] NOT NULL, [Created] [bigint] NOT NULL, [Modified] [bigint] NOT NULL, [Attributes] [int] NOT NULL, [ShadowCount] [int] NOT NULL, [InitialScan] [bit] NOT NULL, [Destination_ID] [bigint] NOT NULL, [Destination] [ntext] NOT NULL, [Manifest_File_ID] [bigint] NOT NULL, [Manifest_Path_ID] [bigint] NOT NULL, [Manifest_Root_ID] [bigint] NOT NULL, [Manifest_Hash] [nvarchar](40) NULL, [Manifest_Bytes] [bigint] NOT NULL)");
	}

	// Each item is queued for the destination it holds first; the backup thread is woken.
	public static unsafe void Enqueue(MessageItem[] items)
	{
		lock (Connect())
		{
			OpenQueue();
			Insert(_connection, "BackupQueue", new string[] { "File_ID", "Path_ID", "Root_ID", "File", "Path", "Root", "Hash", "GUID", "Bytes", "Created", "Modified", "Attributes", "ShadowCount", "InitialScan", "Destination_ID", "Destination", "Manifest_File_ID", "Manifest_Path_ID", "Manifest_Root_ID", "Manifest_Hash", "Manifest_Bytes" }, items,
				item => new object[] { item.fileID, item.pathID, item.rootID, item.file, item.path, item.root, item.hash, item.uid, item.bytes, item.Created.ToFileTime(), item.Modified.ToFileTime(), (int)item.attribs, item.shadowCount, item.initialScan, item.destinationID, item.destination, item.manifestFileID, item.manifestPathID, item.manifestRootID, item.manifestHash, item.manifestBytes });
		}
		NativeMethods.SetEvent(_hEvent);
	}

	// Whether this version of the file (its size and date) waits in the queue for the destination.
	internal static bool Queued(long destinationID, MessageItem item)
	{
		lock (Connect())
		{
			OpenQueue();
			using (SQLiteCommand cmd = _connection.CreateCommand())
			{
				cmd.CommandText = "SELECT COUNT(*) FROM [BackupQueue] WHERE [Destination_ID] = @Destination AND [Path] = @Path AND [File] = @File AND [Bytes] = @Bytes AND [Modified] = @Modified";
				cmd.Parameters.AddWithValue("@Destination", destinationID);
				cmd.Parameters.AddWithValue("@Path", item.path);
				cmd.Parameters.AddWithValue("@File", item.file);
				cmd.Parameters.AddWithValue("@Bytes", item.bytes);
				cmd.Parameters.AddWithValue("@Modified", item.Modified.ToFileTime());
				return 0 < Convert.ToInt64(cmd.ExecuteScalar());
			}
		}
	}
}

using System.Data.SQLite;

/// <summary>
/// The TallyQueue table of the queue database, one row per file to tally, which Dequeue reads
/// back in order.
/// </summary>
internal partial class Tally
{
	protected static SQLiteConnection Connect()
	{
		return Connect(ref _connection);
	}

	protected static void CreateQueue()
	{
		Execute(_connection, "CREATE TABLE IF NOT EXISTS [TallyQueue] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [File_ID] [bigint] NOT NULL, [Path_ID] [bigint] NOT NULL, [File] [nvarchar](255) NULL, [Path] [ntext] NOT NULL, [Bytes] [bigint] NOT NULL, [Created] [bigint] NOT NULL, [Modified] [bigint] NOT NULL, [Attributes] [int] NOT NULL, [ShadowCount] [int] NOT NULL, [Operation] [int] NOT NULL, [InitialScan] [bit] NOT NULL)");
	}

	// The items are queued in one transaction; the tally thread is woken.
	public static unsafe void Enqueue(MessageItem[] items)
	{
		lock (Connect())
		{
			OpenQueue();
			Insert(_connection, "TallyQueue", new string[] { "File_ID", "Path_ID", "File", "Path", "Bytes", "Created", "Modified", "Attributes", "ShadowCount", "Operation", "InitialScan" }, items,
				item => new object[] { item.fileID, item.pathID, item.file, item.path, item.bytes, item.Created.ToFileTime(), item.Modified.ToFileTime(), (int)item.attribs, item.shadowCount, (int)item.op, item.initialScan });
		}
		NativeMethods.SetEvent(_hEvent);
	}
}

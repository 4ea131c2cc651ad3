using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using VELVIVIO;

internal partial class Tally : Throttle
{
	protected static SQLiteConnection _connection;
	protected static unsafe void* _hEvent;
	protected static unsafe void* _hRulesChangedEvent;
	protected static unsafe void* _hRetrieveFoldersChangedEvent;
	protected List<string> _unavailableDestinations;
	protected Controller _controller;
	protected bool _bScheduleRefreshStatistics;

	// Open the queue if it is closed.
	protected static void OpenQueue()
	{
		// Connecting counts as open; any other state reopens the connection and runs CreateQueue
		// before use.
		switch (_connection.State)
		{
			case ConnectionState.Open:
			case ConnectionState.Connecting:
				break;
			default:
				_connection.Open();
				CreateQueue();
				break;
		}
	}

	// Dequeue an item and delete it from the queue.
	protected static MessageItem Dequeue()
	{
		SQLiteDataReader reader = null;
		MessageItem item = null;
		SQLiteCommand cmd = null;

		item = null;
		lock (_connection)
		{
			Int64 rowID = -1;
			OpenQueue();
			cmd = _connection.CreateCommand();
			// Oldest row first by ID; SingleRow fetches just that one.
			cmd.CommandText = "SELECT [ID], [File_ID], [Path_ID], [File], [Path], [Bytes], [Created], [Modified], [Attributes], [ShadowCount], [Operation], [InitialScan] FROM [TallyQueue] ORDER BY [ID]";
			reader = null;
			try
			{
				reader = cmd.ExecuteReader(CommandBehavior.SingleRow);
				if (reader.Read())
				{
					item = new MessageItem();
					rowID = reader.GetInt64(0);
					item.fileID = reader.GetInt64(1);
					item.pathID = reader.GetInt64(2);
					if (reader.IsDBNull(3))
					{
						item.file = string.Empty;
					}
					else
					{
						item.file = reader.GetString(3);
					}
					item.path = reader.GetString(4);
					item.bytes = reader.GetInt64(5);
					// Times are stored as FILETIME values; FromFileTime converts them to local
					// time.
					item.Created = DateTime.FromFileTime(reader.GetInt64(6));
					item.Modified = DateTime.FromFileTime(reader.GetInt64(7));
					item.attribs = (FileAttributes)reader.GetInt32(8);
					item.shadowCount = reader.GetInt32(9);
					item.op = (ItemOp)reader.GetInt32(10);
					item.initialScan = reader.GetBoolean(11);
				}
				else
				{
					// Queue empty: CreateQueue runs and null is returned.
					CreateQueue();
				}
			}
			finally
			{
				if (null != reader)
				{
					reader.Close();
				}
				// The reader is closed first because the same command is reused. The row is
				// deleted once its ID was read, even if a later column throws, so that row is not
				// dequeued again.
				if (-1 != rowID)
				{
					cmd.CommandText = "DELETE FROM [TallyQueue] WHERE [ID] = @ID";
					cmd.Parameters.AddWithValue("@ID", rowID);
					cmd.ExecuteNonQuery();
				}
				cmd.Dispose();
			}
		}
		return item;
	}

	// Insert a new file into the manifest.
	protected void InsertTally(MessageItem item, Manifest manifest)
	{
		string uid = null;
		uid = Utility.CreateUID(item.file);
		item.fileID = manifest.InsertFile(item.rootID, item.pathID, item.file, uid, item.hash, (int)item.attribs, item.bytes, item.Created, item.Modified);
	}

	// Update an existing file in the manifest.
	protected void UpdateTally(MessageItem item, Manifest manifest)
	{
		string uid = null;
		uid = Utility.CreateUID(item.file);
		manifest.UpdateFile(item.pathID, item.fileID, item.file, uid, item.hash, item.bytes, item.Created, item.Modified);
	}


	// Delete an existing file from the manifest.
	protected void DeleteTally(MessageItem item, Manifest manifest)
	{
		manifest.DeleteFile(item.fileID);
	}

	protected void ScheduleForBackup(MessageItem a)
	{
	}

	// We enqueue the item for backup processing, or record an error
	// in the manifest if its destination is unavailable.
	protected void EnqueueForBackup(MessageItem a)
	{
		bool isAvailable = true;
		Manifest manifest = null;
		Int32 hr;

		lock (_unavailableDestinations)
		{
			// Destinations starting with "uuid:" (any case) skip the check and are always treated
			// as available.
			if (!a.destination.ToLower().StartsWith("uuid:"))
			{
				// BinarySearch needs the list sorted with the default string comparer;
				// OnDeviceRemovalComplete keeps that by inserting at ~i. Names must match
				// RootFromPath's form exactly.
				int i = _unavailableDestinations.BinarySearch(BackupRule.RootFromPath(a.destination));
				if (0 <= i)
				{
					isAvailable = false;
				}
			}
		}
		if (!isAvailable)
		{
			// The item is recorded in the manifest as a path-not-found error instead of being
			// queued.
			hr = unchecked((Int32)0x80070003);	// HRESULT_FROM_WIN32(ERROR_PATH_NOT_FOUND)

			manifest = null;
			try
			{
				manifest = ManifestManager.Singleton.Lock(a.destination);
				manifest.InsertError(a.fileID, hr, a.bytes, string.Empty);
			}
			finally
			{
				// Runs even if Lock threw, in which case manifest is null.
				ManifestManager.Singleton.Unlock(manifest);
			}
		}
		else
		{
			CountToBackup(a);
			Backup.Enqueue(a);
		}
	}

	// We enqueue the manifest tally queue item
	// and schedule it for upgrade processing.
	protected void EnqueueForUpgrade(MessageItem a)
	{
		Upgrade.Enqueue(a);
	}

	// Two dates are equal when they match down to the second.
	[return: MarshalAs(UnmanagedType.U1)]
	protected bool DatesAreEqual(DateTime a, DateTime b)
	{
		bool equal = false;
		// Example: 10:15:30.9 and 10:15:30.1 are equal; 10:15:59.9 and 10:16:00.0 are not.
		// DateTime Kind is ignored.
		if (a.Year == b.Year
		 && a.DayOfYear == b.DayOfYear
		 && a.Hour == b.Hour
		 && a.Minute == b.Minute
		 && a.Second == b.Second)
		{
			equal = true;
		}
		return equal;
	}

	// Enqueue the specified item for tally processing.
	public static void Enqueue(MessageItem item)
	{
		Enqueue(new MessageItem[] { item });
	}

	// Set an event to tell this service that the configured backup sources have changed.
	public static unsafe void SetRulesChanged()
	{
		NativeMethods.SetEvent(_hRulesChangedEvent);
	}

	public static unsafe void SetRetrieveFoldersChanged()
	{
		NativeMethods.SetEvent(_hRetrieveFoldersChangedEvent);
	}

	// A device has arrived; its destination is available again.
	public void OnDeviceArrival(DeviceEventArgs e)
	{
		int i;
		string root = null;
		lock (_unavailableDestinations)
		{
			root = BackupRule.RootFromPath(e.Volume);
			i = _unavailableDestinations.BinarySearch(root);
			// A root not in the list is ignored.
			if (0 <= i)
			{
				_unavailableDestinations.RemoveAt(i);
			}
		}
	}

	// A device has been removed; its destination is unavailable.
	public void OnDeviceRemovalComplete(DeviceEventArgs e)
	{
		string root = null;
		lock (_unavailableDestinations)
		{
			root = BackupRule.RootFromPath(e.Volume);
			int i = _unavailableDestinations.BinarySearch(root);
			// Inserting at ~i keeps the list sorted; a root already listed is not added twice.
			if (0 > i)
			{
				_unavailableDestinations.Insert(~i, root);
			}
		}
	}

	// Constructor
	public Tally(Controller controller)
	{
		_controller = controller;
		_unavailableDestinations = new List<string>();
		_bScheduleRefreshStatistics = false;
	}

	// Static constructor
	static unsafe Tally()
	{
		_connection = null;
		// Queue event is manual-reset; rules and retrieve-folders events are auto-reset.
		_hEvent = NativeMethods.CreateEventW(null, 1, 0, null);
		_hRulesChangedEvent = NativeMethods.CreateEventW(null, 0, 0, null);
		_hRetrieveFoldersChangedEvent = NativeMethods.CreateEventW(null, 0, 0, null);
	}
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using VELVIVIO;

// This class implements the backup task for the service.
internal partial class Backup : Throttle, IDisposable
{
	protected static SQLiteConnection _connection;
	protected static unsafe void* _hEvent;
	protected static unsafe void* _hRulesChangedEvent;
	protected static unsafe void* _hVerifyEvent;
	protected static Queue<string> _verifyQueue;
	protected Dictionary<long, Shadow> _sourceShadow;
	protected List<string> _unavailableDestinations;
	protected Controller _controller;
	protected DeviceRemoveCompleteNotification _OnDeviceRemoveComplete;

	// Open the backup queue if it is closed.
	protected static void OpenQueue()
	{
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

	// Dequeue one item from the queue. Called only from the backup service thread.
	protected static MessageItem Dequeue()
	{
		SQLiteDataReader reader = null;
		MessageItem item = null;
		SQLiteCommand cmd = null;

		reader = null;
		item = null;
		lock (_connection)
		{
			Int64 rowID = -1;
			OpenQueue();
			cmd = _connection.CreateCommand();
			// Column order is fixed by the ordinal reads below.
			cmd.CommandText = "SELECT [ID], [File_ID], [Path_ID], [Root_ID], [File], [Path], [Root], [Hash], [GUID], [Bytes], [Created], [Modified], [Attributes], [ShadowCount], [InitialScan], [Destination_ID], [Destination], [Manifest_File_ID], [Manifest_Path_ID], [Manifest_Root_ID], [Manifest_Hash], [Manifest_Bytes] FROM [BackupQueue] ORDER BY [ID]";
			reader = null;
			try
			{
				// Oldest row first; SingleRow fetches just that one.
				reader = cmd.ExecuteReader(CommandBehavior.SingleRow);
				if (reader.Read())
				{
					string uid;
					string hash;
					string root;
					string manifestHash;
					item = new MessageItem();
					rowID = reader.GetInt64(0);
					item.fileID = reader.GetInt64(1);
					item.pathID = reader.GetInt64(2);
					item.rootID = reader.GetInt64(3);
					item.file = reader.GetString(4);
					item.path = reader.GetString(5);
					if (reader.IsDBNull(6))
					{
						root = string.Empty;
					}
					else
					{
						root = reader.GetString(6);
					}
					// Assigned even when empty; an empty root is then derived from path on read.
					item.root = root;
					if (reader.IsDBNull(7))
					{
						hash = string.Empty;
					}
					else
					{
						hash = reader.GetString(7);
					}
					item.hash = hash;
					if (reader.IsDBNull(8))
					{
						uid = string.Empty;
					}
					else
					{
						uid = reader.GetString(8);
					}
					item.uid = uid;
					item.bytes = reader.GetInt64(9);
					item.Created = DateTime.FromFileTime(reader.GetInt64(10));
					item.Modified = DateTime.FromFileTime(reader.GetInt64(11));
					item.attribs = (FileAttributes)reader.GetInt32(12);
					item.shadowCount = reader.GetInt32(13);
					item.initialScan = reader.GetBoolean(14);
					// destinationID is set before destination, so the first setter creates the
					// pending entry and destination can seed its Manifest.
					item.destinationID = reader.GetInt64(15);
					item.destination = reader.GetString(16);
					item.manifestFileID = reader.GetInt64(17);
					item.manifestPathID = reader.GetInt64(18);
					item.manifestRootID = reader.GetInt64(19);
					if (reader.IsDBNull(20))
					{
						manifestHash = string.Empty;
					}
					else
					{
						manifestHash = reader.GetString(20);
					}
					item.manifestHash = manifestHash;
					item.manifestBytes = reader.GetInt64(21);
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
				// The reader is closed first because the command is reused. The row is deleted
				// once its ID was read, even if a later column throws, so that row is not dequeued
				// again.
				if (-1 != rowID)
				{
					cmd.CommandText = "DELETE FROM [BackupQueue] WHERE [ID] = @ID";
					cmd.Parameters.AddWithValue("@ID", rowID);
					cmd.ExecuteNonQuery();
				}
				cmd.Dispose();
			}
		}
		return item;
	}

	// Update the manifest with a new file hash for this file.
	// The item we get here was obtained from an error table, if the error was recoverable.
	protected void UpdateTally(MessageItem a)
	{
		Manifest manifest = null;
		manifest = null;
		try
		{
			// This manifest is locked by the item's root, unlike DeleteError and InsertError,
			// which lock by destination.
			manifest = ManifestManager.Singleton.Lock(a.root);
			manifest.UpdateHash(a.fileID, a.hash);
		}
		finally
		{
			ManifestManager.Singleton.Unlock(manifest);
		}
	}

	// Delete an error item from the error table.
	protected void DeleteError(MessageItem item)
	{
		StatisticsItem statistics;
		Manifest manifest = null;
		statistics = null;
		manifest = null;
		try
		{
			manifest = ManifestManager.Singleton.Lock(item.destination);
			manifest.DeleteError(item.fileID);
		}
		finally
		{
			// Runs even if Lock threw, with manifest null.
			ManifestManager.Singleton.Unlock(manifest);
		}

		// Update a file count on the summary table because
		// we've just cleared an error.
		statistics = new StatisticsItem();
		statistics.Kind = StatisticType.Error;
		statistics.DeleteError = true;
		statistics.DestinationID = item.destinationID;
		statistics.FileID = item.fileID;
		statistics.Path = item.path;
		statistics.File = item.file;
		statistics.SourceID = item.rootID;
		Statistics.Singleton.Error(statistics);
	}

	// Record a failed backup attempt so that we can try again later.
	// There is also one case where we abort a backup, that is this place.
	protected void InsertError(MessageItem item, int hrError, string recheck)
	{
		StatisticsItem statistics;
		Manifest manifest = null;
		statistics = null;
		manifest = null;
		try
		{
			manifest = ManifestManager.Singleton.Lock(item.destination);
			manifest.InsertError(item.fileID, hrError, item.bytes, recheck);
		}
		finally
		{
			ManifestManager.Singleton.Unlock(manifest);
		}

		statistics = new StatisticsItem();
		statistics.Kind = StatisticType.Error;
		statistics.DeleteError = false;
		statistics.DestinationID = item.destinationID;
		statistics.FileID = item.fileID;
		statistics.DirectoryID = item.pathID;
		statistics.hrError = hrError;
		statistics.Path = item.path;
		statistics.File = item.file;
		statistics.SourceID = item.rootID;
		statistics.Bytes = item.bytes;
		Statistics.Singleton.Error(statistics);
	}

	// Fire the DeviceRemoveCompleteNotification event to each listener in turn.
	// A failing listener does not stop the others.
	protected void FireDeviceRemoveCompleteNotificationEvent(DeviceEventArgs evt)
	{
		int i;
		Delegate[] delegates = null;
		Delegate dlg = null;
		object[] data = null;
		delegates = null;
		dlg = null;
		if (null != _OnDeviceRemoveComplete)
		{
			data = new object[1];
			data[0] = evt;
			// The invocation list is a snapshot; listeners added or removed during the loop do not
			// affect this pass.
			delegates = _OnDeviceRemoveComplete.GetInvocationList();
			for (i = 0; i < delegates.Length; i++)
			{
				dlg = delegates[i];
				try
				{
					// DynamicInvoke wraps listener exceptions; each is discarded so later
					// listeners still run.
					dlg.DynamicInvoke(data);
				}
				catch (Exception)
				{
				}
			}
		}
	}

	// Enqueue the specified item for backup processing.
	public static void Enqueue(MessageItem item)
	{
		Enqueue(new MessageItem[] { item });
	}

	// Enqueue a root directory volume to complete a verification process.
	public static unsafe void EnqueueVerify(string volume)
	{
		lock (_verifyQueue)
		{
			_verifyQueue.Enqueue(volume);
		}
		NativeMethods.SetEvent(_hVerifyEvent);
	}

	// Set an event from the configuration database to tell this service
	// that the configured backup sources have changed.
	public static unsafe void SetRulesChanged()
	{
		NativeMethods.SetEvent(_hRulesChangedEvent);
	}

	// A device has arrived; its destination is available again.
	public void OnDeviceArrival(DeviceEventArgs e)
	{
		int i;
		string root;
		lock (_unavailableDestinations)
		{
			root = BackupRule.RootFromPath(e.Volume);
			i = _unavailableDestinations.BinarySearch(root);
			if (0 <= i)
			{
				_unavailableDestinations.RemoveAt(i);
			}
		}
	}

	// A device has been removed; its destination is marked unavailable
	// and listeners are notified.
	public void OnDeviceRemovalComplete(DeviceEventArgs e)
	{
		int i;
		string root;
		lock (_unavailableDestinations)
		{
			root = BackupRule.RootFromPath(e.Volume);
			i = _unavailableDestinations.BinarySearch(root);
			// Listeners fire only when the root is newly marked unavailable, never for a repeated
			// removal.
			if (0 > i)
			{
				_unavailableDestinations.Insert(~i, root);
				// Fired while the lock on _unavailableDestinations is held; a listener that waits
				// on another thread taking that lock would block.
				FireDeviceRemoveCompleteNotificationEvent(new DeviceEventArgs(root));
			}
		}
	}

	// Event to cause notification
	public event DeviceRemoveCompleteNotification DeviceRemoveCompleteEvent
	{
		add
		{
			// Delegate.Combine returns a new delegate, so the field is replaced, not changed in
			// place.
			_OnDeviceRemoveComplete = Delegate.Combine(_OnDeviceRemoveComplete, value) as DeviceRemoveCompleteNotification;
		}
		remove
		{
			_OnDeviceRemoveComplete = Delegate.Remove(_OnDeviceRemoveComplete, value) as DeviceRemoveCompleteNotification;
		}
	}

	// Constructor
	//
	// Input
	// - Pointer to the owner controller object.
	//
	// Output
	// - None
	//
	// Action
	// - Save the controller object pointer.
	// - Allocate input an output containers.
	public Backup(Controller controller)
	{
		_controller = controller;
		_sourceShadow = new Dictionary<long, Shadow>();
		_unavailableDestinations = new List<string>();
	}

	///////////////////////////////////////////////////////////////////////////
	// Interface methods. IDisposable.

	private void DisposeManaged()
	{
		DisposeShadows();
	}
	private void DisposeShadows()
	{
		IDisposable disposable;
		if (null != _sourceShadow)
		{
			using (var ienum = _sourceShadow.GetEnumerator())
			{
				while (ienum.MoveNext())
				{
					KeyValuePair<long, Shadow> pair = ienum.Current;
					// Each source shadow gets BackupComplete with true before the dictionary is
					// cleared.
					Shadow.BackupComplete(pair.Key, true);
				}
			}
			_sourceShadow.Clear();
		}

		disposable = _sourceShadow as IDisposable;
		if (disposable != null)
		{
			disposable.Dispose();
		}
		_sourceShadow = null;
	}
	/// <summary>
	/// Both branches end in DisposeShadows, so shadows are released whether or not disposing is
	/// true.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			DisposeManaged();
		}
		else
		{
			DisposeShadows();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	// Static constructor
	static unsafe Backup()
	{
		_connection = null;
		_hEvent = NativeMethods.CreateEventW(null, 1, 0, null);
		// Unlike Tally, the rules event here is manual-reset, as are the queue and verify events.
		_hRulesChangedEvent = NativeMethods.CreateEventW(null, 1, 0, null);
		_hVerifyEvent = NativeMethods.CreateEventW(null, 1, 0, null);
		_verifyQueue = new Queue<string>();
	}
}

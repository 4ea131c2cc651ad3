using System;
using System.Collections.Generic;
using System.IO;
using VELVIVIO;

/// <summary>
/// Tallying the queued items against the manifest of their source volume: a file the manifest
/// lacks is inserted, one whose size or dates differ is updated, a deleted one is removed, and the
/// source statistics follow. A new or changed file is then queued for backup to each destination
/// whose rules take it, as is a file that a destination's manifest lacks or holds at another size
/// or date; while the source and destination are being upgraded (Settings.UpgradeExist) the item
/// goes to the Upgrade worker instead. A deleted file is marked deleted in the manifest of each
/// such destination. Files in a user's retrieve folder (where retrieved contents go) are left out.
/// </summary>
internal partial class Tally
{
	partial void TallyQueue()
	{
		MessageItem item;
		Connect();
		BackupManager.Singleton.OnTallyActive();
		try
		{
			while (null != (item = Dequeue()))
			{
				ThrottleLevel = BackupManager.Singleton.Throttle;
				try
				{
					TallyItem(item);
				}
				catch (Exception e)
				{
					EventLogger.Singleton.LogError("Tally", string.Format("{0}{1}: {2}", item.path, item.file, e.Message));
				}
				unsafe
				{
					if (NativeMethods.WAIT_OBJECT_0 == NativeMethods.WaitForSingleObject(_controller.ShutdownEvent, 0))
					{
						break;
					}
				}
			}
		}
		finally
		{
			BackupManager.Singleton.OnTallyInactive();
		}
	}

	/// <summary>
	/// What the item is to its manifest: ItemOp.delete for a deleted file the manifest holds,
	/// ItemOp.update for a file that is new (fileID -1) or changed in size or dates, null when
	/// there is nothing to do.
	/// </summary>
	protected ItemOp? Compare(MessageItem item, long fileID, long bytes, DateTime created, DateTime modified)
	{
		if (ItemOp.delete == item.op)
		{
			return -1 == fileID ? (ItemOp?)null : ItemOp.delete;
		}
		if (-1 == fileID || bytes != item.bytes || !DatesAreEqual(created, item.Created) || !DatesAreEqual(modified, item.Modified))
		{
			return ItemOp.update;
		}
		return null;
	}

	protected string[] _retrieveFolders;

	// Read again on next use.
	partial void RetrieveFoldersChanged()
	{
		_retrieveFolders = null;
	}

	protected void TallyItem(MessageItem item)
	{
		Manifest manifest = null;
		long bytes;
		DateTime created, modified;
		string hash;
		ItemOp? op;

		if (Module1.InRetrieveFolders(item.path, ref _retrieveFolders))
		{
			return;
		}
		try
		{
			manifest = ManifestManager.Singleton.Lock(item.root);
			item.rootID = manifest.DirectoryID(item.root);
			item.pathID = manifest.DirectoryID(item.path);
			long fileID = manifest.FindFile(item.pathID, item.file, out bytes, out created, out modified, out hash);
			op = Compare(item, fileID, bytes, created, modified);
			item.fileID = fileID;
			if (ItemOp.delete == op)
			{
				DeleteTally(item, manifest);
			}
			else if (ItemOp.update == op && -1 == fileID)
			{
				InsertTally(item, manifest);
			}
			else if (ItemOp.update == op)
			{
				UpdateTally(item, manifest);
			}
			else
			{
				item.hash = hash;
			}
		}
		finally
		{
			ManifestManager.Singleton.Unlock(manifest);
		}

		if (null != op)
		{
			StatisticsItem statistics = new StatisticsItem();
			statistics.Path = item.path;
			statistics.File = item.file;
			statistics.SourceID = item.rootID;
			statistics.DestinationID = -1;
			statistics.FileID = item.fileID;
			statistics.Bytes = ItemOp.delete == op ? -1 : item.bytes;
			statistics.Files = ItemOp.delete == op ? -1 : 1;
			Statistics.Singleton.AddSourceExtension(statistics);
		}
		if (ItemOp.delete != item.op || ItemOp.delete == op)
		{
			Route(item, null != op);
		}
	}

	// Queues the item for backup to each destination that takes it and needs it, or marks a
	// deleted one deleted there.
	protected void Route(MessageItem item, bool changed)
	{
		Dictionary<int, List<BackupRule>> userRules = new Dictionary<int, List<BackupRule>>();
		Dictionary<long, Dictionary<int, List<BackupRule>>> byDestination = new Dictionary<long, Dictionary<int, List<BackupRule>>>();
		Settings.Singleton.GetRulesForSourcePath(item.path, ref userRules);
		Module1.FilterRulesMapDestinations(userRules, ref byDestination);

		foreach (KeyValuePair<long, Dictionary<int, List<BackupRule>>> destination in byDestination)
		{
			foreach (List<BackupRule> rules in destination.Value.Values)
			{
				if (-1 != destination.Key && Module1.FilterRule(rules, item.path, item.file, (uint)item.attribs))
				{
					if (ItemOp.delete == item.op)
					{
						MarkDeleted(item, rules[0].Destination);
					}
					else
					{
						AddDestination(item, destination.Key, rules[0].Destination, changed);
					}
					break;
				}
			}
		}
		while (item.HasPendingBackup())
		{
			if (Upgrading(item))
			{
				// The upgrade sends the item on to this and its other destinations.
				CountToBackup(item);
				EnqueueForUpgrade(item);
				break;
			}
			EnqueueForBackup(item);
			item.PopPendingBackup();
		}
	}

	// A file queued for a destination is to back up, and pending from its source to there.
	protected static void CountToBackup(MessageItem item)
	{
		BackupManager.Singleton.AddTotalFilesToBackup(1);
		BackupManager.Singleton.AddTotalBytesToBackup(item.bytes);
		Statistics.Singleton.AddPairPendingTotal(item.root, BackupRule.RootFromPath(item.destination), item.bytes, 1);
	}

	// The destination's manifest tells where the file goes in it and whether it holds it already;
	// a version that waits in the backup queue for it already is not added again.
	protected void AddDestination(MessageItem item, long destinationID, string destination, bool changed)
	{
		Manifest manifest = null;
		long bytes, rootID, pathID, fileID;
		DateTime created, modified;
		string hash;

		try
		{
			manifest = ManifestManager.Singleton.Lock(destination);
			rootID = manifest.DirectoryID(item.root);
			pathID = manifest.DirectoryID(item.path);
			fileID = manifest.FindFile(pathID, item.file, out bytes, out created, out modified, out hash);
		}
		finally
		{
			ManifestManager.Singleton.Unlock(manifest);
		}
		if ((changed || -1 == fileID || bytes != item.bytes || !DatesAreEqual(modified, item.Modified)) && !Backup.Queued(destinationID, item))
		{
			item.AddPendingBackup(destinationID, destination, rootID, pathID, fileID, bytes, hash);
		}
	}

	internal static bool Upgrading(MessageItem item)
	{
		Settings.Singleton.Lock();
		try
		{
			return Settings.Singleton.UpgradeExist(item.root, item.destination);
		}
		finally
		{
			Settings.Singleton.Unlock();
		}
	}

	// The newest instance of a deleted file is marked deleted in the destination's manifest.
	protected void MarkDeleted(MessageItem item, string destination)
	{
		Manifest manifest = null;
		try
		{
			manifest = ManifestManager.Singleton.Lock(destination);
			manifest.MarkDeleted(manifest.DirectoryID(item.path), item.file);
		}
		finally
		{
			ManifestManager.Singleton.Unlock(manifest);
		}
	}
}

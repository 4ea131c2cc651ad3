using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using VELVIVIO;
using VELVIVIOService;

/// <summary>
/// Backing up the queued items while backups are not paused (BackupActive is set): each file is
/// read from its source (through the shadow stand-in, the live file) and copied to its place in
/// the destination, destination + the file's path below its root + its name, hashed (SHA-1, 40
/// hex digits) on the way. The hash goes to the source manifest, the copy into the destination
/// manifest as its new instance, an earlier error of the file is cleared and the copy is counted.
/// A copy that fails is recorded as the file's error, with its HRESULT, and the next item follows;
/// a destination folder that is not there is reported removed. A version the destination's
/// manifest holds already is not copied again.
/// </summary>
internal partial class Backup
{
	const int E_PATH_NOT_FOUND = unchecked((int)0x80070003);

	partial void BackupQueue()
	{
		MessageItem item;
		Connect();
		try
		{
			while (Active())
			{
				if (null == (item = Dequeue()))
				{
					break;
				}
				ThrottleLevel = BackupManager.Singleton.Throttle;
				BackupManager.Singleton.OnBackupActive();
				BackupItem(item);
			}
		}
		finally
		{
			BackupManager.Singleton.OnBackupInactive();
		}
	}

	// Waits while backups are paused; false at shutdown.
	protected unsafe bool Active()
	{
		return 1 == WaitAny(new void*[] { _controller.ShutdownEvent, BackupManager.Singleton.BackupActive });
	}

	protected void BackupItem(MessageItem item)
	{
		string destPath = CopyFolder(item.destination, item.path, item.root);
		try
		{
			if (!Directory.Exists(item.destination))
			{
				OnDeviceRemovalComplete(new DeviceEventArgs(item.destination));
				InsertError(item, E_PATH_NOT_FOUND, string.Empty);
				return;
			}
			if (Holds(item))
			{
				return;
			}
			Directory.CreateDirectory(destPath);
			Shadow shadow;
			if (!_sourceShadow.TryGetValue(item.rootID, out shadow))
			{
				shadow = new Shadow(item.root);
				_sourceShadow.Add(item.rootID, shadow);
			}
			item.hash = Copy(shadow.FileName(item.path + item.file), destPath + item.file);
			UpdateTally(item);
			using (BackupProgressUpdater updater = new BackupProgressUpdater(item.path, item.file, item.rootID, item.destinationID, item.fileID))
			{
				updater.UpdateManifest(item);
			}
			DeleteError(item);
			Count(item);
		}
		catch (Exception e)
		{
			EventLogger.Singleton.LogError("Backup", string.Format("{0}{1}: {2}", item.path, item.file, e.Message));
			// The exception's HRESULT: 0x80070002 file not found, 0x80070003 path not found,
			// 0x80070005 access denied, 0x80070070 disk full.
			InsertError(item, e.HResult, string.Empty);
		}
	}

	// Where a file's copy lands: the destination, then the file's folder below its root.
	internal static string CopyFolder(string destination, string path, string root)
	{
		return destination + path.Substring(root.Length);
	}

	/// <summary>
	/// Whether the destination's updater holds this version of the file (its size and date)
	/// already, as when the file was queued twice before the first copy was made.
	/// </summary>
	internal static bool Holds(MessageItem item)
	{
		Manifest manifest = null;
		try
		{
			manifest = ManifestManager.Singleton.Lock(item.destination);
			return manifest.Holds(item.manifestPathID, item.file, item.bytes, item.Modified);
		}
		finally
		{
			ManifestManager.Singleton.Unlock(manifest);
		}
	}

	// Counts a file that reached its destination.
	internal static void Count(MessageItem item)
	{
		using (ProgressUpdater progress = new ProgressUpdater(item.path, item.file, item.rootID, item.destinationID, item.fileID))
		{
			progress.UpdateExtension(item.bytes);
			progress.UpdatePendingComplete(item.root, BackupRule.RootFromPath(item.destination), item.bytes, 1);
			progress.UpdateFilesBackedUp(1);
			progress.UpdateBytesBackedUp(item.bytes);
		}
	}

	/// <summary>
	/// Copies source to destination through a temporary file beside it, which keeps the source's
	/// last-write time (as CopyFile does) and then takes the copy's name, and returns the SHA-1 of
	/// the bytes copied as 40 hex digits.
	/// </summary>
	protected static string Copy(string source, string destination)
	{
		string temp = destination + ".tmp";
		using (SHA1 sha = SHA1.Create())
		{
			using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write))
			using (CryptoStream hashing = new CryptoStream(output, sha, CryptoStreamMode.Write))
			{
				input.CopyTo(hashing);
			}
			File.SetLastWriteTimeUtc(temp, File.GetLastWriteTimeUtc(source));
			File.Delete(destination);
			File.Move(temp, destination);
			return Hex(sha.Hash);
		}
	}

	// The SHA-1 of a file as 40 hex digits.
	internal static string Hash(string file)
	{
		using (SHA1 sha = SHA1.Create())
		using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
		{
			return Hex(sha.ComputeHash(input));
		}
	}

	static string Hex(byte[] hash)
	{
		StringBuilder hex = new StringBuilder();
		foreach (byte b in hash)
		{
			hex.Append(b.ToString("X2"));
		}
		return hex.ToString();
	}
}

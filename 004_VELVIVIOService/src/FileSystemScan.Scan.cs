using System;
using System.Collections.Generic;
using System.IO;
using VELVIVIO;

/// <summary>
/// Scanning a queued path: it is walked with its sub-folders, and each file that some user's
/// rules for its folder take (Settings.GetRulesForSourcePath, Module1.FilterRule) is queued for
/// tally, a folder's files at a time; the users' retrieve folders (where retrieved contents go)
/// are left out. BackupManager knows the scanner is active meanwhile.
/// </summary>
partial class FileSystemScan
{
	protected string[] _retrieveFolders;

	// Read again on next use.
	partial void RetrieveFoldersChanged()
	{
		_retrieveFolders = null;
	}

	partial void Scan(string path)
	{
		ThrottleLevel = BackupManager.Singleton.Throttle;
		BackupManager.Singleton.OnScanActive();
		try
		{
			Walk(new DirectoryInfo(path));
		}
		catch (Exception e)
		{
			EventLogger.Singleton.LogError("FileSystemScan", string.Format("{0}: {1}", path, e.Message));
		}
		finally
		{
			BackupManager.Singleton.OnScanInactive();
		}
	}

	protected unsafe void Walk(DirectoryInfo folder)
	{
		string path = folder.FullName.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder.FullName : folder.FullName + Path.DirectorySeparatorChar;
		Dictionary<int, List<BackupRule>> rules = new Dictionary<int, List<BackupRule>>();
		List<MessageItem> items = new List<MessageItem>();

		if (Module1.InRetrieveFolders(path, ref _retrieveFolders))
		{
			return;
		}
		Settings.Singleton.GetRulesForSourcePath(path, ref rules);
		foreach (FileInfo file in folder.GetFiles())
		{
			foreach (List<BackupRule> userRules in rules.Values)
			{
				if (Module1.FilterRule(userRules, path, file.Name, (uint)file.Attributes))
				{
					MessageItem item = new MessageItem();
					item.path = path;
					item.file = file.Name;
					item.bytes = file.Length;
					item.Created = file.CreationTime;
					item.Modified = file.LastWriteTime;
					item.attribs = file.Attributes;
					item.op = ItemOp.update;
					items.Add(item);
					break;
				}
			}
		}
		if (items.Count > 0)
		{
			Tally.Enqueue(items.ToArray());
		}
		foreach (DirectoryInfo sub in folder.GetDirectories())
		{
			if (NativeMethods.WAIT_OBJECT_0 == NativeMethods.WaitForSingleObject(_controller.ShutdownEvent, 0))
			{
				return;
			}
			Walk(sub);
		}
	}
}

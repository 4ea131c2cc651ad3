using System;
using System.Collections.Generic;
using System.IO;
using VELVIVIO;

/// <summary>
/// Watching the volumes. The NTFS change journal of the original can't be had here, so each scan
/// path of a watched volume gets a FileSystemWatcher (with its sub-folders), and its events come
/// back through EnqueueChange as ChangeItems carrying the journal's USN_REASON_* bits. The
/// watcher's thread turns each change into tally work: a file that went away (deleted or renamed
/// from) is tallied as deleted, any other change of a file as there (new or changed); a folder
/// that appears is scanned. A WatchVolume with fullScan also queues its scan paths for
/// FileSystemScan.
/// </summary>
internal partial class FileSystemWatch
{
    public const uint USN_REASON_DATA_OVERWRITE = 0x00000001;
    public const uint USN_REASON_FILE_CREATE = 0x00000100;
    public const uint USN_REASON_FILE_DELETE = 0x00000200;
    public const uint USN_REASON_RENAME_OLD_NAME = 0x00001000;
    public const uint USN_REASON_RENAME_NEW_NAME = 0x00002000;
    public const uint USN_REASON_CLOSE = 0x80000000;
    const uint FILE_ATTRIBUTE_NORMAL = 128;

    // The watchers of each watched volume; only the watcher's thread uses it.
    protected Dictionary<string, List<FileSystemWatcher>> _watchers = new Dictionary<string, List<FileSystemWatcher>>();
    // The size and date each file was last handed to tally with: the watcher reports one write
    // more than once (created and changed), and each would be counted as to back up.
    protected Dictionary<string, KeyValuePair<long, DateTime>> _tallied = new Dictionary<string, KeyValuePair<long, DateTime>>();

    partial void Watch(WatchVolume volume)
    {
        int index = _watchVolumes.BinarySearch(volume.path);
        if (0 > index)
        {
            _watchVolumes.Insert(~index, volume.path);
        }
        Rewatch(volume.path);
        if (volume.fullScan)
        {
            FileSystemScan.EnqueuePath(Settings.Singleton.GetVolumeScanPaths(volume.path));
        }
    }

    // The rules may name other scan paths now.
    partial void RulesChanged()
    {
        foreach (string volume in _watchVolumes)
        {
            Rewatch(volume);
        }
    }

    /// <summary>
    /// Drops a volume's watchers and watches its scan paths as the rules give them now.
    /// </summary>
    protected void Rewatch(string volume)
    {
        List<FileSystemWatcher> watchers;
        if (_watchers.TryGetValue(volume, out watchers))
        {
            foreach (FileSystemWatcher old in watchers)
            {
                old.Dispose();
            }
        }
        watchers = new List<FileSystemWatcher>();
        foreach (string path in Settings.Singleton.GetVolumeScanPaths(volume))
        {
            try
            {
                FileSystemWatcher watcher = new FileSystemWatcher(path);
                watcher.IncludeSubdirectories = true;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
                watcher.Created += (sender, e) => EnqueueChange(new ChangeItem[] { Item(e.FullPath, USN_REASON_FILE_CREATE | USN_REASON_CLOSE) });
                watcher.Changed += (sender, e) => EnqueueChange(new ChangeItem[] { Item(e.FullPath, USN_REASON_DATA_OVERWRITE | USN_REASON_CLOSE) });
                watcher.Deleted += (sender, e) => EnqueueChange(new ChangeItem[] { Item(e.FullPath, USN_REASON_FILE_DELETE | USN_REASON_CLOSE) });
                watcher.Renamed += (sender, e) => EnqueueChange(new ChangeItem[] { Item(e.OldFullPath, USN_REASON_RENAME_OLD_NAME), Item(e.FullPath, USN_REASON_RENAME_NEW_NAME | USN_REASON_CLOSE) });
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
            catch (Exception e)
            {
                EventLogger.Singleton.LogError("FileSystemWatch", string.Format("{0}: {1}", path, e.Message));
            }
        }
        _watchers[volume] = watchers;
    }

    /// <summary>
    /// The change record of a path: its folder (with the separator) and name, the reason and the
    /// attributes it has now (none when it is gone).
    /// </summary>
    protected static ChangeItem Item(string fullPath, uint reason)
    {
        ChangeItem change = new ChangeItem();
        change.path = Path.GetDirectoryName(fullPath) + Path.DirectorySeparatorChar;
        change.file = Path.GetFileName(fullPath);
        change.reason = reason;
        change.attributes = File.Exists(fullPath) || Directory.Exists(fullPath) ? (uint)File.GetAttributes(fullPath) : 0;
        return change;
    }

    /// <summary>
    /// What tally is to do with a changed file: a file deleted or renamed away is deleted, any
    /// other change (created, written, renamed to) leaves a file to tally as it is now.
    /// </summary>
    public static ItemOp Operation(uint reason)
    {
        return 0 != (reason & (USN_REASON_FILE_DELETE | USN_REASON_RENAME_OLD_NAME)) ? ItemOp.delete : ItemOp.update;
    }

    partial void Change(ChangeItem change)
    {
        try
        {
            ToTally(change);
        }
        catch (Exception e)
        {
            EventLogger.Singleton.LogError("FileSystemWatch", string.Format("{0}{1}: {2}", change.path, change.file, e.Message));
        }
    }

    protected void ToTally(ChangeItem change)
    {
        ItemOp op = Operation(change.reason);
        if (0 != (change.attributes & (uint)FileAttributes.Directory))
        {
            if (0 != (change.reason & (USN_REASON_FILE_CREATE | USN_REASON_RENAME_NEW_NAME)))
            {
                FileSystemScan.EnqueuePath(change.path + change.file + Path.DirectorySeparatorChar);
            }
            return;
        }
        MessageItem item = new MessageItem();
        item.path = change.path;
        item.file = change.file;
        item.op = op;
        item.attribs = (FileAttributes)(0 == change.attributes ? FILE_ATTRIBUTE_NORMAL : change.attributes);
        item.Created = item.Modified = DateTime.Now;
        if (ItemOp.update == op)
        {
            FileInfo info = new FileInfo(change.path + change.file);
            if (!info.Exists)
            {
                // Gone again before its turn: its deletion follows in the queue.
                return;
            }
            item.bytes = info.Length;
            item.Created = info.CreationTime;
            item.Modified = info.LastWriteTime;
            KeyValuePair<long, DateTime> last, state = new KeyValuePair<long, DateTime>(item.bytes, item.Modified);
            if (_tallied.TryGetValue(item.path + item.file, out last) && last.Equals(state))
            {
                return;
            }
            _tallied[item.path + item.file] = state;
        }
        else
        {
            _tallied.Remove(item.path + item.file);
        }
        Dictionary<int, List<BackupRule>> rules = new Dictionary<int, List<BackupRule>>();
        Settings.Singleton.GetRulesForSourcePath(item.path, ref rules);
        foreach (List<BackupRule> userRules in rules.Values)
        {
            if (Module1.FilterRule(userRules, item.path, item.file, (uint)item.attribs))
            {
                Tally.Enqueue(item);
                break;
            }
        }
    }
}

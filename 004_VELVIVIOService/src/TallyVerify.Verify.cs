using System;
using System.Collections.Generic;
using System.IO;
using VELVIVIO;

/// <summary>
/// Verifying a volume that arrived: the manifest kept for it is checked against what is on it,
/// and what is missing or changed is queued for tally again. The files of a source manifest lie
/// on the volume at their own path: one that is gone is tallied as deleted, one whose size or date
/// differs as changed. The files of a destination manifest are copies, at the volume + their path
/// below the source's root: a copy that is gone or differs loses its row, and its source file is
/// tallied again, so that Tally, finding the destination without it, queues it for backup.
/// </summary>
partial class TallyVerify
{
    partial void Verify(string volume)
    {
        try
        {
            Check(volume);
        }
        catch (Exception e)
        {
            EventLogger.Singleton.LogError("TallyVerify", string.Format("{0}: {1}", volume, e.Message));
        }
    }

    protected void Check(string volume)
    {
        List<MessageItem> again = new List<MessageItem>();
        Manifest manifest = null;
        if (!Manifest.StoreHasManifest(volume))
        {
            return;
        }
        try
        {
            manifest = ManifestManager.Singleton.Lock(volume);
            foreach (MessageItem kept in manifest.CurrentFiles())
            {
                bool source = kept.path.StartsWith(volume, StringComparison.OrdinalIgnoreCase);
                FileInfo info = new FileInfo(source ? kept.path + kept.file : Backup.CopyFolder(volume, kept.path, BackupRule.RootFromPath(kept.path)) + kept.file);
                if (info.Exists && info.Length == kept.bytes && Module1.SameSecond(info.LastWriteTime, kept.Modified))
                {
                    continue;
                }
                if (!source)
                {
                    manifest.DeleteFile(kept.fileID);
                    info = new FileInfo(kept.path + kept.file);
                }
                again.Add(Item(kept, info));
            }
        }
        finally
        {
            ManifestManager.Singleton.Unlock(manifest);
        }
        if (again.Count > 0)
        {
            EventLogger.Singleton.LogInformation("TallyVerify", string.Format("{0}: {1} files to tally again", volume, again.Count));
            Tally.Enqueue(again.ToArray());
        }
    }

    // The source file of a manifest's row as tally is to see it now: there, or deleted.
    protected static MessageItem Item(MessageItem kept, FileInfo source)
    {
        MessageItem item = new MessageItem();
        item.path = kept.path;
        item.file = kept.file;
        item.op = source.Exists ? ItemOp.update : ItemOp.delete;
        item.attribs = source.Exists ? source.Attributes : FileAttributes.Normal;
        item.Created = item.Modified = DateTime.Now;
        if (source.Exists)
        {
            item.bytes = source.Length;
            item.Created = source.CreationTime;
            item.Modified = source.LastWriteTime;
        }
        return item;
    }
}

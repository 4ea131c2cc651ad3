using System;
using System.Collections.Generic;
using System.IO;
using VELVIVIO;
using VELVIVIOService;

/// <summary>
/// Upgrading the bundles of Settings (tables Upgrade and UpgradeRules): the older backup of a
/// source kept on a destination, its plans with their paths, and the rules that back it up from
/// now on. A bundle whose destination is there is taken up at start, or when its destination
/// arrives: its rules are applied as a client's would be, and while the bundle lasts (IsUpgrading
/// for its source and destination) Tally hands the files of that pair to this worker instead of
/// Backup. A file whose copy the destination holds already, where Backup would put it and with
/// the SHA-1 of the source file, is taken into the destination manifest as it is; any other is
/// queued for Backup. Once the Controller has applied the rules and the scanner, the tally and
/// this queue have been quiet for two polls in a row, the bundle is removed from Settings and its
/// completion is reported.
/// </summary>
partial class Upgrade
{
    protected const uint Poll = 1000;
    protected Dictionary<long, UpgradeBundle> _bundles = new Dictionary<long, UpgradeBundle>();
    protected int _quiet;
    protected volatile bool _check = true;

    // Its bundles are looked at again on the worker's thread.
    partial void DestinationArrived(string volume)
    {
        _check = true;
        unsafe
        {
            NativeMethods.SetEvent(_hEvent);
        }
    }

    /// <summary>
    /// Takes up the bundles whose destination is there when asked to look, and completes the
    /// bundles under way once it has been quiet through two polls that timed out.
    /// </summary>
    protected void Bundles(bool timedOut)
    {
        if (_check)
        {
            _check = false;
            Start();
        }
        _quiet = timedOut && Quiet() ? _quiet + 1 : 0;
        if (_quiet >= 2)
        {
            foreach (UpgradeBundle bundle in new List<UpgradeBundle>(_bundles.Values))
            {
                Complete(bundle);
            }
        }
    }

    protected void Start()
    {
        UpgradeBundle[] bundles;
        Settings.Singleton.Lock();
        try
        {
            bundles = Settings.Singleton.GetUpgradeBundles();
        }
        finally
        {
            Settings.Singleton.Unlock();
        }
        foreach (UpgradeBundle bundle in bundles)
        {
            if (!_bundles.ContainsKey(bundle.ID) && Directory.Exists(bundle.destination))
            {
                EventLogger.Singleton.LogInformation("Upgrade", string.Format("Upgrading bundle {0} ({1} plans) of {2} to {3}", bundle.ID, bundle.mapPlanToPath.Count, bundle.source, bundle.destination));
                _bundles.Add(bundle.ID, bundle);
                Controller.EnqueueRules(bundle.rules.ToArray());
            }
        }
    }

    protected bool Quiet()
    {
        lock (_queue)
        {
            return 0 == _queue.Count && !Controller.RulesPending && !BackupManager.Singleton.ScanningOrTallying;
        }
    }

    protected void Complete(UpgradeBundle bundle)
    {
        Settings.Singleton.Lock();
        try
        {
            Settings.Singleton.RemoveUpgradeBundle(bundle.ID);
        }
        finally
        {
            Settings.Singleton.Unlock();
        }
        _bundles.Remove(bundle.ID);
        EventLogger.Singleton.LogInformation("Upgrade", string.Format("Bundle {0} of {1} to {2} upgraded", bundle.ID, bundle.source, bundle.destination));
        BackupManager.Singleton.FireUpgradeCompletedEvent(bundle.source, bundle.destination, bundle.ID);
    }

    // Each destination of the item that lacks this version: taken in while it is being upgraded
    // and holds the copy, else backed up.
    partial void UpgradeItem(MessageItem item)
    {
        try
        {
            for (; item.HasPendingBackup(); item.PopPendingBackup())
            {
                if (!Backup.Holds(item) && !(Tally.Upgrading(item) && TakeIn(item)))
                {
                    Backup.Enqueue(item);
                }
            }
        }
        catch (Exception e)
        {
            EventLogger.Singleton.LogError("Upgrade", string.Format("{0}{1}: {2}", item.path, item.file, e.Message));
        }
    }

    protected static bool TakeIn(MessageItem item)
    {
        string copy = Backup.CopyFolder(item.destination, item.path, item.root) + item.file;
        try
        {
            string hash = File.Exists(copy) ? Backup.Hash(copy) : null;
            if (null == hash || hash != Backup.Hash(item.path + item.file))
            {
                return false;
            }
            item.hash = hash;
        }
        catch (Exception e)
        {
            EventLogger.Singleton.LogError("Upgrade", string.Format("{0}: {1}", copy, e.Message));
            return false;
        }
        using (BackupProgressUpdater updater = new BackupProgressUpdater(item.path, item.file, item.rootID, item.destinationID, item.fileID))
        {
            updater.UpdateManifest(item);
        }
        Backup.Count(item);
        return true;
    }
}

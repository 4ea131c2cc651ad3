/*
 * Coordinates a backup service's workers and the rule and device-event traffic between them. The
 * On* methods each take the Controller as their argument, give a worker that controller, hook up
 * any device events that worker sends or receives, copy the global throttle setting and call Run
 * on the current thread. Static EnqueueRules and EnqueueVerify add to locked queues and then set
 * native events. SetRules, VerifyBackupCompleted and RemoveGlobalRules drain those queues or act
 * on those events, and notify the workers through their static SetRulesChanged calls. DataPath and
 * the paths built from it are computed on first use and cached.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using VELVIVIO;

partial class Controller : Throttle
{
    /// <summary>
    /// Native shutdown handle given to the constructor and handed back as is by ShutdownEvent.
    /// </summary>
    unsafe protected void*  _shutdownEvent;

    /// <summary>
    /// Expects the Controller as param. The scanner gets the global throttle before Run, and the
    /// Throttle setter changes the calling thread, so the priority applies to the thread that then
    /// runs it.
    /// </summary>
    protected void OnScan(object param)
    {
        FileSystemScan worker = null;
        Controller controller = null;

        controller = param as Controller;
        worker = new FileSystemScan(controller);
        worker.ThrottleLevel = BackupManager.Singleton.Throttle;
        worker.Run();
    }

    /// <summary>
    /// Subscribes the tally worker to the controller's arrival and removal-complete events before
    /// Run, so volumes that come back or are safely removed while it runs are reported to it.
    /// </summary>
    protected void OnTally(object param)
    {
        Tally worker = null;
        Controller controller = null;

        controller = param as Controller;
        worker = new Tally(controller);
        controller.DeviceArrivalEvent += new DeviceArrivalNotification(worker.OnDeviceArrival);
        controller.DeviceRemoveCompleteEvent += new DeviceRemoveCompleteNotification(worker.OnDeviceRemovalComplete);
        worker.ThrottleLevel = BackupManager.Singleton.Throttle;
        worker.Run();
    }

    /// <summary>
    /// Same pattern as OnScan for the file system watcher, which takes part in no device events
    /// here.
    /// </summary>
    protected void OnWatch(object param)
    {
        FileSystemWatch worker = null;
        Controller controller = null;

        controller = param as Controller;
        worker = new FileSystemWatch(controller);
        worker.ThrottleLevel = BackupManager.Singleton.Throttle;
        worker.Run();
    }

    /// <summary>
    /// Here the direction is reversed: the controller listens to the backup worker.
    /// OnDeviceRemovalComplete passes each removal on to the controller's own removal subscribers,
    /// such as the tally and scheduler workers.
    /// </summary>
    protected void OnBackup(object param)
    {
        Backup worker = null;
        Controller controller = null;

        controller = param as Controller;
        worker = new Backup(controller);
        worker.DeviceRemoveCompleteEvent += new DeviceRemoveCompleteNotification(controller.OnDeviceRemovalComplete);
        worker.ThrottleLevel = BackupManager.Singleton.Throttle;
        worker.Run();
    }

    /// <summary>
    /// The verify worker only hears arrivals, which VerifyBackupCompleted fires for each volume
    /// taken from the verify queue.
    /// </summary>
    protected void OnVerify(object param)
    {
        TallyVerify worker = null;
        Controller controller = null;

        controller = param as Controller;
        worker = new TallyVerify(controller);
        controller.DeviceArrivalEvent += new DeviceArrivalNotification(worker.OnDeviceArrival);
        worker.ThrottleLevel = BackupManager.Singleton.Throttle;
        worker.Run();
    }

    /// <summary>
    /// Wires both ways: removals reach the scheduler, and volumes the scheduler reports as arrived
    /// go to OnDeviceArrival, which hands them to Backup.EnqueueVerify.
    /// </summary>
    protected void OnScheduler(object param)
    {
        Scheduler worker = null;
        Controller controller = null;

        controller = param as Controller;
        worker = new Scheduler(controller);
        controller.DeviceRemoveCompleteEvent += new DeviceRemoveCompleteNotification(worker.OnDeviceRemovalComplete);
        worker.DeviceArrivalEvent += new DeviceArrivalNotification(controller.OnDeviceArrival);
        worker.ThrottleLevel = BackupManager.Singleton.Throttle;
        worker.Run();
    }

    /// <summary>
    /// Like OnVerify, the upgrade worker is only told of each arriving volume.
    /// </summary>
    protected void OnUpgrade(object param)
    {
        Upgrade worker = null;
        Controller controller = null;

        controller = param as Controller;
        worker = new Upgrade(controller);
        controller.DeviceArrivalEvent += new DeviceArrivalNotification(worker.OnDeviceArrival);
        worker.ThrottleLevel = BackupManager.Singleton.Throttle;
        worker.Run();
    }

    /// <summary>
    /// Uses the shared Statistics singleton instead of a new worker, so a later call sets that same
    /// object's controller again before running it.
    /// </summary>
    protected void OnStatistics(object param)
    {
        Statistics.Singleton.controller = param as Controller;
        Statistics.Singleton.ThrottleLevel = BackupManager.Singleton.Throttle;
        Statistics.Singleton.Run();
    }

    /// <summary>
    /// Applies every queued rule inside one settings transaction under the settings lock. A rule is
    /// written only if it is new or differs from the stored copy, and the distinct volumes the
    /// rules name are collected in sorted order. Worker notification and rescans happen afterward,
    /// outside the transaction; if nothing changed, only the three unconditional SetRulesChanged
    /// calls run.
    /// </summary>
    unsafe protected void SetRules()
    {
        BackupRule        rule;
        List<string>      volumeList;
        List<string>      scanPathList;
        List<WatchVolume> watchList;
        string            newVolume;
        BackupRule        dbRule;
        bool              ruleChanged;

        rule           = null;
        volumeList     = new List<string>();
        watchList      = new List<WatchVolume>();
        scanPathList   = new List<string>();
        ruleChanged    = false;

        try
        {
            Settings.Singleton.Lock();
            Settings.Singleton.BeginTransaction();

            // One rule per pass; the lock on _queue is held only around the dequeue, so
            // EnqueueRules is not blocked while the database is written.
            do
            {
                // Adjust thread to be based on current backup throttle setting
                ThrottleLevel = BackupManager.Singleton.Throttle;

                rule = null;
                lock (_queue)
                {
                    try
                    {
                        if (_queue.Count > 0)
                        {
                            rule = _queue.Dequeue();
                        }
                        else
                        {
                            // _hEvent is manual-reset and stays signaled until reset here.
                            // Resetting inside the lock is ordered with EnqueueRules, which
                            // enqueues under the same lock and sets the event afterward, so a rule
                            // added after this check signals again.
                            NativeMethods.ResetEvent(_hEvent);
                        }
                    }
                    catch (System.InvalidOperationException)
                    {
                        // Dequeue throws this on an empty queue; the break ends the drain with
                        // rule still null.
                        NativeMethods.ResetEvent(_hEvent);
                        break;
                    }
                }

                if (null != rule)
                {
                    newVolume = BackupRule.RootFromPath(rule.Path);
                    // volumeList is kept sorted so BinarySearch works. A miss returns the bitwise
                    // complement of the insertion point: searching "b" in ["a","c"] gives -2, and
                    // ~(-2) = 1 puts it between them. A volume already present is not added twice.
                    int index = volumeList.BinarySearch(newVolume);

                    if (0 > index) // only consider changed if it's a new volume. This way we avoid extra work in the file system watchers
                    {
                        volumeList.Insert(~index, newVolume);
                    }

                    // Rules are looked up by path, destination and user. A rule is written, and
                    // marks the batch changed, only when no stored rule matches or the stored one
                    // is not equal.
                    dbRule = Settings.Singleton.FindRule(rule.Path, rule.Destination, rule.UserID);
                    if (null == dbRule || !rule.Equals(dbRule))
                    {
                        ruleChanged = true;
                        Settings.Singleton.SetBackupRule(rule);
                    }
                }
            }
            while (null != rule);
        }
        catch (Exception ew)
        {
            // On any failure the error is logged after the rollback; rules already dequeued in
            // this call are not put back in the queue.
            Settings.Singleton.RollbackTransaction();
            EventLogger.Singleton.LogError("Controller - Set Rules", ew.ToString());
        }
        finally
        {
            Settings.Singleton.CommitTransaction();
            // Unlock pairs with the Lock taken before the loop on every path, including an
            // exception.
            Settings.Singleton.Unlock();
        }

        // Do not do these lengthy changes inside the SQLite transaction
        if (ruleChanged)
        {
            // Recaching comes first, so the cache is already refreshed by the time any worker is
            // flagged.
            Settings.Singleton.CacheRules();
            Backup.SetRulesChanged();
            Tally.SetRulesChanged();
            FileSystemScan.SetRulesChanged();
            Statistics.SetRulesChanged();

            // Once at least one rule changed, every volume named by a dequeued rule is queued for
            // watching and for rescanning its paths, including volumes whose own rules were
            // unchanged. For example, two rules on two volumes with one changed queue both
            // volumes.
            for (int i = 0; i < volumeList.Count; ++i)
            {
                watchList.Add(new WatchVolume(volumeList[i], false, false));
                scanPathList.AddRange(Settings.Singleton.GetVolumeScanPaths(volumeList[i]));
            }

            FileSystemScan.EnqueuePath(scanPathList.ToArray());
            FileSystemWatch.EnqueueVolume(watchList.ToArray());
        }

        // set these unconditionally since we may need to apply configuration settings
        FileSystemWatch.SetRulesChanged();
        TallyVerify.SetRulesChanged();
        Scheduler.SetRulesChanged();
    }

    // Device arrival event delegate
    protected DeviceArrivalNotification _OnDeviceArrival;

    // Raised when a volume comes back online
    protected event DeviceArrivalNotification DeviceArrivalEvent
    {
        // The workers subscribe from their own threads at once, so adding and removing take
        // turns; otherwise one subscription could overwrite another.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        add
        {
            // Combine returns a new delegate rather than altering the old one, so the field is
            // replaced on each add.
            _OnDeviceArrival = System.Delegate.Combine(_OnDeviceArrival, value) as DeviceArrivalNotification;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        remove
        {
            // Removing the last handler makes Remove return null, which leaves the field null and
            // lets the fire method skip invoking.
            _OnDeviceArrival = System.Delegate.Remove(_OnDeviceArrival, value) as DeviceArrivalNotification;
        }
    }

    // Device remove complete event delegate
    protected DeviceRemoveCompleteNotification _OnDeviceRemoveComplete;

    // Raised when a device has been "safe removed"
    protected event DeviceRemoveCompleteNotification DeviceRemoveCompleteEvent
    {
        // Synchronized on an instance accessor locks this Controller object, so adds and removes
        // on both events also exclude each other.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        add
        {
            _OnDeviceRemoveComplete = (DeviceRemoveCompleteNotification)System.Delegate.Combine(_OnDeviceRemoveComplete, value);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        remove
        {
            // A cast instead of as; both leave null once the last handler is removed.
            _OnDeviceRemoveComplete = (DeviceRemoveCompleteNotification)System.Delegate.Remove(_OnDeviceRemoveComplete, value);
        }
    }

    // Fire the device arrival event
    protected void FireDeviceArrivalNotificationEvent(DeviceEventArgs evt)
    {
        int i;
        Delegate[] invocationList = null;
        object[] paramArray = null;
        Delegate handler = null;

        // Takes a snapshot of the invocation list and calls each handler in turn on the current
        // thread. DynamicInvoke wraps a handler's exception in TargetInvocationException, which
        // the empty catch drops so the remaining handlers still run. With no subscribers nothing
        // happens.
        if (null != _OnDeviceArrival)
        {
            paramArray = new object[1];
            paramArray[0] = evt;

            // Multicast the event elegantly
            invocationList = _OnDeviceArrival.GetInvocationList();
            for (i = 0; i < invocationList.Length; ++i)
            {
                handler = invocationList[i];
                try
                {
                    handler.DynamicInvoke(paramArray);
                }
                catch(Exception) { }
            }
        }
    }

    // Fire the device remove complete event
    protected void FireDeviceRemoveCompleteNotificationEvent(DeviceEventArgs evt)
    {
        int i;
        Delegate[] invocationList = null;
        object[] paramArray = null;
        Delegate handler = null;

        // Same delivery as FireDeviceArrivalNotificationEvent, over the removal-complete
        // subscribers.
        if (null != _OnDeviceRemoveComplete)
        {
            paramArray = new object[1];
            paramArray[0] = evt;

            // Multicast the event elegantly
            invocationList = _OnDeviceRemoveComplete.GetInvocationList();
            for (i = 0; i < invocationList.Length; ++i)
            {
                handler = invocationList[i];
                try
                {
                    handler.DynamicInvoke(paramArray);
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Drains the verify queue the way SetRules drains rules, resetting _hVerifyEvent when it finds
    /// the queue empty. Each volume is logged, reported to arrival subscribers, and has its
    /// destination scan paths queued for the scanner. An empty string doubles as the no-volume
    /// marker, so a null or empty queued entry ends the loop early and leaves the event signaled.
    /// </summary>
    unsafe protected void VerifyBackupCompleted()
    {
        string volume = string.Empty;
        try
        {
            do
            {
                volume = string.Empty;
                lock (_verifyQueue)
                {
                    try
                    {
                        if (_verifyQueue.Count > 0)
                        {
                            volume = _verifyQueue.Dequeue();
                        }
                        else
                        {
                            NativeMethods.ResetEvent(_hVerifyEvent);
                        }
                    }
                    catch (System.InvalidOperationException)
                    {
                        NativeMethods.ResetEvent(_hVerifyEvent);
                        break;
                    }
                }

                if (false == string.IsNullOrEmpty(volume))
                {
                    EventLogger.Singleton.LogInformation("Controller", string.Format("{0} is back online.", volume));

                    DeviceEventArgs evt = new DeviceEventArgs(volume);
                    FireDeviceArrivalNotificationEvent(evt);
                    // Yields the rest of the time slice to other ready threads before the rescan
                    // is queued.
                    Thread.Sleep(0);

                    // File system scan uses destination ID rules instead of backup rules. We have to use special queueing
                    // for this because the bulk of the backup rule enqueueing is only adding existing volumes, except for destinations.
                    FileSystemScan.SetRulesChanged();
                    FileSystemScan.EnqueuePath(Settings.Singleton.GetDestinationVolumeScanPaths(volume));
                }
            }
            while (false == string.IsNullOrEmpty(volume));
        }
        finally
        {
        }
    }

    /// <summary>
    /// Resets its event before acting, so a SetRemoveGlobalRules call made during the removal
    /// signals again rather than being cleared. Unlike SetRules, all seven workers are flagged
    /// here.
    /// </summary>
    unsafe protected void RemoveGlobalRules()
    {
        NativeMethods.ResetEvent(_hRemoveGlobalEvent);
        Settings.Singleton.RemoveGlobalRules();
        Settings.Singleton.CacheRules();
        Backup.SetRulesChanged();
        Tally.SetRulesChanged();
        FileSystemScan.SetRulesChanged();
        FileSystemWatch.SetRulesChanged();
        Statistics.SetRulesChanged();
        TallyVerify.SetRulesChanged();
        Scheduler.SetRulesChanged();
    }

    // OnDeviceArrival event notification
    // If a "new" device arrives, we want to verify any existing backup rules are valid
    // using that volume (e.g. Destination ID)
    public void OnDeviceArrival(DeviceEventArgs e)
    {
        EventLogger.Singleton.LogInformation("Controller", string.Format("Controller::OnDeviceArrival: {0}", e.Volume));
        // Hands the volume to Backup.EnqueueVerify instead of notifying any workers directly.
        Backup.EnqueueVerify(e.Volume);
    }

    // OnDeviceRemoveComplete event notification
    public void OnDeviceRemovalComplete(DeviceEventArgs e)
    {
        EventLogger.Singleton.LogInformation("Controller", string.Format("Controller::OnDeviceRemovalComplete {0}", e.Volume));
        // Relays removals, such as those the backup worker reports through the subscription made
        // in OnBackup, to the controller's own subscribers.
        FireDeviceRemoveCompleteNotificationEvent(e);
    }

    /// <summary>
    /// Adds the whole batch under one hold of the lock, so SetRules sees either none or all of it
    /// when it checks the queue. An empty array still sets the event; SetRules then finds nothing
    /// and resets it.
    /// </summary>
    unsafe public static void EnqueueRules(BackupRule[] rules)
    {
        lock(_queue)
        {
            for (int i = 0; i < rules.Length; ++i)
            {
                _queue.Enqueue(rules[i]);
            }
        }
        NativeMethods.SetEvent(_hEvent);
    }

    /// <summary>
    /// Same enqueue-then-signal order as EnqueueRules, for the queue drained by
    /// VerifyBackupCompleted.
    /// </summary>
    unsafe public static void EnqueueVerify(string volume)
    {
        lock(_verifyQueue)
        {
            _verifyQueue.Enqueue(volume);
        }
        NativeMethods.SetEvent(_hVerifyEvent);
    }

    unsafe public Controller(void* shutdownEvent)
    {
        _shutdownEvent = shutdownEvent;
    }

    protected static string _dataPath;
    protected static string _dataFile;
    /// <summary>
    /// Both folder names end with the platform separator, so DataPath can join them by plain
    /// concatenation.
    /// </summary>
    protected static string _companyFolder = string.Format("{0}{1}", "Example Vendor", System.IO.Path.DirectorySeparatorChar);
    protected static string _dataFolder = string.Format("{0}{1}", "VELVIVIO", System.IO.Path.DirectorySeparatorChar);

    public static string VolumeDataPath
    {
        get
        {
            return Controller.DataPath;
        }
    }

    public static string StatisticsDataPath
    {
        get
        {
            // Appends "Statistics" and a separator to DataPath, so this path also ends with a
            // separator.
            return string.Format("{0}{1}{2}", Controller.VolumeDataPath, "Statistics", System.IO.Path.DirectorySeparatorChar);
        }
    }

    public static string DataPath
    {
        get
        {
            if (null == _dataPath)
            {
                // Under Mono the common folder is /usr/share; there the data folder follows XDG_DATA_HOME or HOME.
                string folder = System.Environment.GetFolderPath(null == Type.GetType("Mono.Runtime") ? System.Environment.SpecialFolder.CommonApplicationData : System.Environment.SpecialFolder.LocalApplicationData);
                // Avoids a doubled separator when the system folder already ends with one, such as
                // the root "/".
                string sep = folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? string.Empty : System.IO.Path.DirectorySeparatorChar.ToString();

                // Built once and cached, e.g. "C:\ProgramData" gives "C:\ProgramData\Example
                // Vendor\VELVIVIO\".
                _dataPath = string.Format("{0}{1}{2}{3}", folder, sep, _companyFolder, _dataFolder);
            }

            return _dataPath;
        }
    }

    public static string DataFile
    {
        get
        {
            if (null == _dataFile)
            {
                // The data file sits directly in the data folder, named "VELVIVIO" with no
                // extension.
                _dataFile = string.Format("{0}{1}", VolumeDataPath, "VELVIVIO");
            }

            return _dataFile;
        }
    }

    unsafe public void* ShutdownEvent
    {
        get
        {
            return _shutdownEvent;
        }
    }

    unsafe public static void SetRemoveGlobalRules()
    {
        // Only signals; RemoveGlobalRules does the removal itself.
        NativeMethods.SetEvent(_hRemoveGlobalEvent);
    }

    // Queue for accumulating backup rules to be applied between ticks
    protected static Queue<BackupRule> _queue = new Queue<BackupRule>();
    /// <summary>
    /// CreateEventW with manual reset 1 and initial state 0 gives an unnamed event that starts
    /// unsignaled and stays signaled until ResetEvent, which is why the drain loops reset it
    /// themselves. The two events below are created the same way.
    /// </summary>
    unsafe protected static void* _hEvent = NativeMethods.CreateEventW(null, 1, 0, null);
    protected static Queue<string> _verifyQueue = new Queue<string>();
    unsafe protected static void* _hVerifyEvent = NativeMethods.CreateEventW(null, 1, 0, null);
    unsafe protected static void* _hRemoveGlobalEvent = NativeMethods.CreateEventW(null, 1, 0, null);
    protected Thread _scanner;
    protected Thread _watcher;
    protected Thread _tally;
    protected Thread _verify;
    protected Thread _backup;
    protected Thread _scheduler;
    protected Thread _upgrader;
    protected Thread _statistics;
}

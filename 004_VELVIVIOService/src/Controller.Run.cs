using System;
using System.Threading;
using VELVIVIO;

/// <summary>
/// The Controller's own thread: start-up, the eight workers, the wait for work and shutdown.
/// </summary>
partial class Controller
{
    /// <summary>
    /// Opens the settings and caches the rules, fills the statistics' categories, loads the
    /// configuration (backups run unless it says paused), opens the WCF host, starts the workers
    /// and has the source volumes watched and scanned. Then it applies the rules clients send
    /// (registering their destinations for device events), the destinations that came back
    /// online and the removal of the global rules, until shutdown; it then waits for the workers
    /// to end and closes what it opened.
    /// </summary>
    unsafe public void Run()
    {
        EventLogger.Singleton.LogInformation("Controller", string.Format("Starting with data folder {0}", DataPath));
        Settings.Singleton.CacheRules();
        Settings.Singleton.InitializeStatistics();
        BackupManager.Singleton.LoadConfiguration(DataPath);
        if (!BackupManager.Singleton.IsBackupPaused)
        {
            NativeMethods.SetEvent(BackupManager.Singleton.BackupActive);
        }
        BackupManager.Singleton.InitializeWCF();

        _scanner = new Thread(OnScan);
        _watcher = new Thread(OnWatch);
        _tally = new Thread(OnTally);
        _verify = new Thread(OnVerify);
        _backup = new Thread(OnBackup);
        _scheduler = new Thread(OnScheduler);
        _upgrader = new Thread(OnUpgrade);
        _statistics = new Thread(OnStatistics);
        Thread[] workers = new Thread[] { _scanner, _watcher, _tally, _verify, _backup, _scheduler, _upgrader, _statistics };
        for (int i = 0; i < workers.Length; ++i)
        {
            workers[i].Start(this);
        }
        EventLogger.Singleton.LogInformation("Controller", "Started");
        // The source volumes are watched from the start, and scanned for what changed while the
        // service was not running.
        foreach (string root in Settings.Singleton.GetRoots(true))
        {
            FileSystemWatch.EnqueueVolume(new WatchVolume(root, true, false));
        }

        try
        {
            for (;;)
            {
                int signalled = WaitAny(new void*[] { _shutdownEvent, _hEvent, _hVerifyEvent, _hRemoveGlobalEvent });
                if (1 == signalled)
                {
                    SetRules();
                    ZALTAFENWinService.RegisterDestinations();
                }
                else if (2 == signalled)
                {
                    VerifyBackupCompleted();
                }
                else if (3 == signalled)
                {
                    RemoveGlobalRules();
                }
                else
                {
                    break;
                }
            }
        }
        finally
        {
            EventLogger.Singleton.LogInformation("Controller", "Stopping");
            for (int i = 0; i < workers.Length; ++i)
            {
                workers[i].Join();
            }
            BackupManager.Singleton.CloseWCF();
            UserStatisticsManager.CloseAll();
            ManifestManager.CloseAll();
            Settings.Singleton.Dispose();
            EventLogger.Singleton.LogInformation("Controller", "Stopped");
        }
    }

    /// <summary>
    /// Whether rules sent by EnqueueRules wait to be applied.
    /// </summary>
    internal static bool RulesPending
    {
        get
        {
            lock (_queue)
            {
                return 0 != _queue.Count;
            }
        }
    }
}

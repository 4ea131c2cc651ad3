/*
 * Coordinates background work through Win32 event handles and shared static collections. Other
 * code queues destinations for plan removal and signals the rules-changed or statistics events
 * through static methods. RemovePlans drains that queue, then recaches rules and notifies Backup,
 * Tally and FileSystemScan. A timer callback sets a manual-reset event, and device arrival and
 * removal keep a sorted list of volumes.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;
using System.Net.Mail;
using System.Collections.Generic;
using System.Data.SQLite;
using VELVIVIO;


partial class Scheduler : Throttle, IDisposable
{

    protected Controller _controller;
    /// <summary>
    /// The CreateEventW arguments are manual reset = 1 and initial state = 0, so the event starts
    /// clear and stays set until reset.
    /// </summary>
    protected unsafe void *_hEvent = NativeMethods.CreateEventW(null, 1, 0, null);
    /// <summary>
    /// Auto-reset and static, so the static setters below can signal it without an instance, and
    /// one wait consumes one signal.
    /// </summary>
    protected static unsafe void *_hRefreshStatisticsEvent = NativeMethods.CreateEventW(null, 0, 0, null);
    protected static unsafe void *_hRulesChangedEvent = NativeMethods.CreateEventW(null, 0, 0, null);
    protected System.Threading.Timer _timer;

    protected static Queue<string> _removePlanQueue = new Queue<string>();
    protected static Dictionary<string, ushort> _notifyDiskFull = new Dictionary<string, ushort>();
    protected static List<string> _deleteAtom = new List<string>();
    protected static uint _nBroadCastMsg = 0;
    /// <summary>
    /// Kept sorted so that BinarySearch is valid; insertions use the complement of a failed search
    /// as the position.
    /// </summary>
    protected List<string> _checkAvailability = new List<string>();
    protected DeviceArrivalNotification _OnDeviceArrival;

    protected void RefreshStatistics()
    {
        return;    
    }

    /// <summary>
    /// Removes one queued path per pass under the lock, deleting its backup rules and manifest. It
    /// stops on an empty queue or on shutdown, then always recaches rules, even if nothing was
    /// dequeued.
    /// </summary>
    protected unsafe void RemovePlans()
    {
        string path = null;
        for (;;)
        {
            path = null;
            lock (_removePlanQueue)
            {
                try
                {
                    if (_removePlanQueue.Count > 0)
                        path = _removePlanQueue.Dequeue();
                    else _removePlanQueue.TrimExcess();
                    if (!string.IsNullOrEmpty(path))
                    {
                        Settings.Singleton.RemoveBackupRules(path);
                        Manifest.DeleteManifest(path);
                    }
                }
                catch (InvalidOperationException)
                {
                    _removePlanQueue.TrimExcess();
                }
            }
            // A zero-timeout wait is a poll of the controller's shutdown event, so paths still
            // queued stay there after shutdown.
            if (NativeMethods.WAIT_OBJECT_0 == NativeMethods.WaitForSingleObject(_controller.ShutdownEvent, 0))
                break;
            // A null path means the queue was empty on this pass.
            if (string.IsNullOrEmpty(path))
                break;
        }
        // Rule consumers are told only after all removals, so they see the final rule set once.
        Settings.Singleton.CacheRules();
        Backup.SetRulesChanged();
        Tally.SetRulesChanged();
        FileSystemScan.SetRulesChanged();
    }


    protected unsafe void OnTick(object stateInfo)
    {
        // WAIT_TIMEOUT means the event is not set. A zero timeout makes this a poll, and
        // the event is set only when it is clear.
        if (NativeMethods.WAIT_TIMEOUT == NativeMethods.WaitForSingleObject(_hEvent, 0))
        {
            NativeMethods.SetEvent(_hEvent);
        }
    }


    /// <summary>
    /// Each subscriber is invoked on its own, and its exception is swallowed, so one failing
    /// handler does not stop the later ones.
    /// </summary>
    protected void FireDeviceArrivalNotificationEvent(DeviceEventArgs evt)
    {
        object[] args = null;
        Delegate[] delegates = null;
        if (null != _OnDeviceArrival)
        {
            args = new object[] { evt };
            delegates = _OnDeviceArrival.GetInvocationList();
            for (int i = 0, j = delegates.Length; i < j; ++i)
            {
                Delegate d = delegates[i];
                try
                {
                    d.DynamicInvoke(args);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    private void DisposeManaged()
    {
        CloseEventHandle();
    }

    private unsafe void CloseEventHandle()
    {
        NativeMethods.CloseHandle(_hEvent);
    }

    public event DeviceArrivalNotification DeviceArrivalEvent
    {
        add
        {
            // Combining with a null field yields value itself, and removing the last handler gives
            // null, which is the no-subscriber case that Fire checks.
            _OnDeviceArrival = Delegate.Combine(_OnDeviceArrival, value) as DeviceArrivalNotification;
        }
        remove
        {
            _OnDeviceArrival = Delegate.Remove(_OnDeviceArrival, value) as DeviceArrivalNotification;
        }
    }

    /// <summary>
    /// The manifest is deleted at once under the lock, and RemovePlans deletes it again when it
    /// dequeues the path; no event is set here.
    /// </summary>
    public static void EnqueueRemovePlan(
        string destination)
    {
        lock (_removePlanQueue)
        {
            _removePlanQueue.Enqueue(destination);
            Manifest.DeleteManifest(destination);
        }
    }

    public static void EnqueueDiskFull(
        string destination)
    {
    }


    public static unsafe void SetRefreshStatistics()
    {
        NativeMethods.SetEvent(_hRefreshStatisticsEvent);
    }

    public static unsafe void SetRulesChanged()
    {
        NativeMethods.SetEvent(_hRulesChangedEvent);
    }

    public void OnDeviceArrival(DeviceEventArgs e)
    {
        lock (_checkAvailability)
        {
            // On arrival the volume no longer needs an availability check, so it is dropped if it
            // is present.
            int index = _checkAvailability.BinarySearch(e.Volume);
            if (index >= 0)
                _checkAvailability.RemoveAt(index);
        }
    }

    public void OnDeviceRemovalComplete(DeviceEventArgs e)
    {
        lock (_checkAvailability)
        {
            // Only volumes that begin with "uuid:" in any case are tracked, and duplicates are
            // skipped. Example: with ["uuid:a","uuid:c"], searching "uuid:b" returns ~1, so it is
            // inserted at 1.
            if (e.Volume.ToLower().StartsWith("uuid:"))
            {
                int index = _checkAvailability.BinarySearch(e.Volume);
                if (index < 0)
                    _checkAvailability.Insert(~index, e.Volume);
            }
        }
    }

    /// <summary>
    /// The managed and finalizer paths both close only _hEvent; the static handles stay open.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
            DisposeManaged();
        else
            CloseEventHandle();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~Scheduler()
    {
        Dispose(false);
    }
}

/*
 * Keeps one UserStatistics entry per user ID for the whole process and hands entries out under
 * their own monitor. A dictionary lock guards only the map, and each entry's monitor guards that
 * entry. Lock returns with the entry's monitor held until Unlock. CommitAll, Close and CloseAll
 * look up or snapshot entries under the map lock, then act on each entry under its monitor, so
 * they wait for any thread that holds it through Lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

class UserStatisticsManager : IDisposable
{
    protected UserStatisticsManager()
    {
        _manifests = new Dictionary<int, UserStatistics>();
    }

    private void DisposeManifests()
    {
        FinalizeManifests();
    }

    /// <summary>
    /// Closes every entry but leaves it in the map; a later Lock calls Open on it again.
    /// </summary>
    private void FinalizeManifests()
    {
        List<UserStatistics> manifests = null;
        int i, count = 0;
        UserStatistics manifest = null;

        EventLogger.Singleton.LogInformation("UserStatisticsManager", "Begin !ManifestManager");
        if (null != _manifests)
        {
            manifests = null;
            lock (_manifests)
            {
                manifests = new List<UserStatistics>();
                manifests.AddRange(_manifests.Values);
            }

            if (null != manifests)
            {
                count = manifests.Count;
                for (i = 0; i < count; ++i)
                {
                    manifest = manifests[i];
                    lock (manifest)
                    {
                        manifest.Close();
                    }
                }
            }
        }
        EventLogger.Singleton.LogInformation("UserStatisticsManager", "End !ManifestManager");
    }

    /// <summary>
    /// Does nothing before the first Singleton access; otherwise it closes all entries but keeps
    /// the instance, so Singleton returns the same manager afterwards.
    /// </summary>
    static public void CloseAll()
    {
        IDisposable i = _instance;
        if (i != null)
        {
            i.Dispose();
        }
    }

    /// <summary>
    /// Commits each entry's transaction; entries added after the snapshot are not committed by this
    /// call.
    /// </summary>
    public void CommitAll()
    {
        List<UserStatistics> manifests = null;
        int i, count = 0;
        UserStatistics manifest = null;

        EventLogger.Singleton.LogInformation("UserStatisticsManager", "Begin CommitAll()");
        if (null != _manifests)
        {
            manifests = null;
            lock (_manifests)
            {
                manifests = new List<UserStatistics>();
                manifests.AddRange(_manifests.Values);
            }

            if (null != manifests)
            {
                count = manifests.Count;
                for (i = 0; i < count; ++i)
                {
                    manifest = manifests[i];
                    lock (manifest)
                    {
                        manifest.CommitTransaction();
                    }
                }
            }
        }
        EventLogger.Singleton.LogInformation("UserStatisticsManager", "End CommitAll()");
    }

    static public UserStatisticsManager Singleton
    {
        // One thread at a time, so only one manager is built.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        get
        {
            if (null == _instance)
            {
                _instance = new UserStatisticsManager();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Files and Bytes must point to writable longs; both are set to 0 before any lookup.
    /// </summary>
    public unsafe void GetStatistic(int userID, string category, long SourceID, long DestinationID, long* Files, long* Bytes)
    {
        UserStatistics manifest = null;

        *Files = 0; *Bytes = 0;

        // Finds the entry under the dictionary lock and reads it under its own monitor, as Lock
        // and Close do.
        if (null != _manifests)
        {
            lock (_manifests)
            {
                if (_manifests.ContainsKey(userID))
                    manifest = _manifests[userID];
            }
        }
        // An unknown user leaves both outputs at 0.
        if (null != manifest)
        {
            lock (manifest)
                manifest.GetStatistic(category, SourceID, DestinationID, Files, Bytes);
        }
    }

    /// <summary>
    /// The answer can be stale as soon as the map lock is released.
    /// </summary>
    public bool ContainsKey(int userID)
    {
        bool b = false;

        if (null != _manifests)
        {
            lock (_manifests)
            {
                b = _manifests.ContainsKey(userID);
            }
        }
        return b;
    }

    /// <summary>
    /// Must be paired with Unlock on the same thread, since Monitor.Exit throws when the calling
    /// thread does not own the monitor. A missing entry is created and opened under the map lock,
    /// and Open is called again on every Lock after the monitor is taken.
    /// </summary>
    public UserStatistics Lock(int userID)
    {
        UserStatistics manifest = null;
        UserStatistics manifestNew = null;


        manifest = null;
        if (null != _manifests)
        {
            lock (_manifests)
            {
                if (!_manifests.ContainsKey(userID))
                {
                    manifestNew = new UserStatistics(userID);
                    manifestNew.Open();
                    _manifests.Add(userID, manifestNew);
                }
                manifest = _manifests[userID];
            }
        }
        if (null != manifest)
        {
            Monitor.Enter(manifest);
            manifest.Open();
        }
        return manifest;
    }

    /// <summary>
    /// A null argument is ignored, so callers can unlock in a finally even when Lock threw.
    /// </summary>
    public void Unlock(UserStatistics manifest)
    {
        if (null != manifest)
        {
            Monitor.Exit(manifest);
        }
    }

    /// <summary>
    /// An unknown user is a no-op; the closed entry stays in the map.
    /// </summary>
    public void Close(int userID)
    {
        UserStatistics manifest = null;

        EventLogger.Singleton.LogInformation("UserStatisticsManager", "Begin Close");
        manifest = null;
        lock (_manifests)
        {
            if (_manifests.ContainsKey(userID))
            {
                manifest = _manifests[userID];
            }
        }

        if (null != manifest)
        {
            lock (manifest)
            {
                manifest.Close();
            }
        }
        EventLogger.Singleton.LogInformation("UserStatisticsManager", "End Close");
    }

    // IDisposable
    protected virtual void Dispose(bool disposing)
    {
        // Both branches end in FinalizeManifests, so disposing and finalizing close the entries
        // the same way.
        if (disposing)
        {
            DisposeManifests();
        }
        else
        {
            FinalizeManifests();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected Dictionary<int, UserStatistics> _manifests;
    protected static UserStatisticsManager _instance = null;
}

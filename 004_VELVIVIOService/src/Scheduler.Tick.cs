using System;
using System.Collections.Generic;
using VELVIVIO;

/// <summary>
/// What the scheduler does on each tick: it removes the plans queued for removal (their rules and
/// manifest), refreshes the statistics, reports each "uuid:" destination that is there again as
/// an arrival, closes enumeration handles left open and commits the users' statistics.
/// </summary>
partial class Scheduler
{
    partial void Tick()
    {
        try
        {
            Check();
        }
        catch (Exception e)
        {
            EventLogger.Singleton.LogError("Scheduler", e.ToString());
        }
    }

    protected void Check()
    {
        List<string> check;
        // RemovePlans recaches the rules, so it holds the settings' connection meanwhile.
        Settings.Singleton.Lock();
        try
        {
            RemovePlans();
        }
        finally
        {
            Settings.Singleton.Unlock();
        }
        RefreshStatistics();
        lock (_checkAvailability)
        {
            check = new List<string>(_checkAvailability);
        }
        foreach (string volume in check)
        {
            if (0 != NativeMethods.GetVolumeInformationW(volume))
            {
                DeviceEventArgs e = new DeviceEventArgs(volume);
                OnDeviceArrival(e);
                FireDeviceArrivalNotificationEvent(e);
            }
        }
        BackupManager.Singleton.CloseInactiveEnumHandles();
        UserStatisticsManager.Singleton.CommitAll();
    }
}

using System;

/// <summary>
/// The volume of a device arrival or removal, in the root form BackupRule.RootFromPath gives.
/// </summary>
public class DeviceEventArgs : EventArgs
{
    protected string _volume;

    public DeviceEventArgs(string volume)
    {
        _volume = volume;
    }

    public string Volume
    {
        get
        {
            return _volume;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Holds one Manifest per volume: Lock opens the volume's manifest on first use (creating it when
/// the volume has none) and returns it holding its monitor, Unlock releases it (a null manifest,
/// from a Lock that failed, is ignored).
/// </summary>
class ManifestManager
{
    protected static ManifestManager _instance = null;
    protected Dictionary<string, Manifest> _manifests = new Dictionary<string, Manifest>();

    static public ManifestManager Singleton
    {
        get
        {
            if (null == _instance)
            {
                _instance = new ManifestManager();
            }
            return _instance;
        }
    }

    public Manifest Lock(string volume)
    {
        Manifest manifest = null;
        lock (_manifests)
        {
            if (!_manifests.TryGetValue(volume, out manifest))
            {
                manifest = new Manifest(volume);
                _manifests.Add(volume, manifest);
            }
        }
        Monitor.Enter(manifest);
        try
        {
            manifest.Open();
        }
        catch
        {
            Monitor.Exit(manifest);
            throw;
        }
        return manifest;
    }

    public void Unlock(Manifest manifest)
    {
        if (null != manifest)
        {
            Monitor.Exit(manifest);
        }
    }

    /// <summary>
    /// Closes a volume's manifest and forgets it; the next Lock opens it again.
    /// </summary>
    public void Close(string volume)
    {
        Manifest manifest = null;
        lock (_manifests)
        {
            if (_manifests.TryGetValue(volume, out manifest))
            {
                _manifests.Remove(volume);
            }
        }
        if (null != manifest)
        {
            lock (manifest)
            {
                manifest.Close();
            }
        }
    }

    public static void CloseAll()
    {
        if (null != _instance)
        {
            foreach (string volume in new List<string>(_instance._manifests.Keys))
            {
                _instance.Close(volume);
            }
        }
    }
}

using System;
using System.Threading;

/// <summary>
/// Holds one Manifest per volume: Lock opens the volume's manifest on first use and returns it
/// holding its monitor, Unlock releases it (a null manifest, from a Lock that failed, is
/// ignored). The manifests come with the backup pipeline.
/// </summary>
class ManifestManager
{
    protected static ManifestManager _instance = null;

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
        throw new NotImplementedException("The manifests come with the backup pipeline");
    }

    public void Unlock(Manifest manifest)
    {
        if (null != manifest)
        {
            Monitor.Exit(manifest);
        }
    }
}

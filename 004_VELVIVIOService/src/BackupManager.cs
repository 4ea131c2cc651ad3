/*
 * Implements the service-side backup manager that WCF hosts as one reentrant instance, exposing
 * configuration, progress counters, backup rules, manifest lookups and error statistics.
 * Configuration setters write configuration.xml only when the new value differs, and pausing also
 * resets the BackupActive native event. Progress totals are 64-bit counters touched only through
 * Interlocked, so reads and updates from several threads stay whole. Rule lists cross the service
 * boundary one rule at a time: Begin snapshots or opens a list under a string key, Get or Set
 * works on it by index, and End removes it. Scan, tally and backup status live in manual-reset
 * events that the On*Active and On*Inactive pairs set and reset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;

using VELVIVIO;

[ServiceBehavior( ConcurrencyMode = ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.Single)]
public partial class BackupManager: MarshalByRefObject, IBackupManager, IDisposable
{
  /// <summary>
  /// ErrorTotals reads these as an HRESULT-style value: facility 7 means the low 16 bits hold a
  /// plain Win32 error code, and the three codes mark a missing file, a missing path and a full
  /// disk.
  /// </summary>
  private const int FACILITY_WIN32 = 7;
  private const int ERROR_FILE_NOT_FOUND = 2;
  private const int ERROR_PATH_NOT_FOUND = 3;
  private const int ERROR_DISK_FULL = 112;

  protected object @lock;
  protected string _dataPath;
  protected ServiceHost _backupServiceHost;
  /// <summary>
  /// Staging lists for BeginSetRules, SetRule and EndSetRules, keyed by the user ID as a decimal
  /// string; every access holds Monitor on this dictionary.
  /// </summary>
  protected Dictionary<string, List<BackupRule>> _mapSetUserID2Rules;
  /// <summary>
  /// Rule snapshots for the Begin/Get/End read sequences; keys are either
  /// "source+destination+userID" or the user ID alone, and every access locks this dictionary.
  /// </summary>
  protected Dictionary<string, List<BackupRule>> _mapGetUserID2Rules;
  protected unsafe void* _hScanningEvent;
  protected unsafe void* _hTallyingEvent;
  protected unsafe void* _hBackingUpEvent;
  protected unsafe void* _hBackupActive;
  protected static BackupManager _instance = null;
  protected Configuration _configuration;
  /// <summary>
  /// These four totals are changed only through Interlocked, so 64-bit reads cannot tear even in a
  /// 32-bit process.
  /// </summary>
  protected long _totalFilesToBackup;
  protected long _totalBytesToBackup;
  protected long _totalFilesBackedUp;
  protected long _totalBytesBackedUp;
  /// <summary>
  /// Find handles stored as long values; CloseInactiveEnumHandles locks this list object and closes
  /// every entry once _lastEnum is old enough.
  /// </summary>
  public List<long> _openEnumHandles;
  public DateTime _lastEnum;

  protected void FireBackupEvent( EventType evt)
  {}

  /// <summary>
  /// An empty or null path never has a manifest; otherwise the store's own manifest is checked.
  /// </summary>
  [return: MarshalAs( UnmanagedType.U1)]
  protected bool StoreHasManifest( string path)
  {
    bool storeHasManifest = false;
    if ( ! String.IsNullOrEmpty( path))
      storeHasManifest = Manifest.StoreHasManifest( path);

    return storeHasManifest;
  }

  unsafe
  protected BackupManager()
  {
    _totalFilesToBackup = 0;
    _totalBytesToBackup = 0;
    _totalFilesBackedUp = 0;
    _totalBytesBackedUp = 0;

    _hScanningEvent = NativeMethods.CreateEventW( null, 1, 0, null);
    _hTallyingEvent = NativeMethods.CreateEventW( null, 1, 0, null);
    _hBackingUpEvent = NativeMethods.CreateEventW( null, 1, 0, null);
    // Manual-reset events, all created unsignalled; Controller.Run sets BackupActive at start
    // unless the configuration says Paused.
    _hBackupActive = NativeMethods.CreateEventW( null, 1, 0, null);
    // Configuration starts from its defaults here; _dataPath is not set here, and
    // SaveConfiguration joins it to the file name with no separator.
    _configuration = new Configuration();
    _openEnumHandles = new List<long>();
    // Starting the clock at construction means CloseInactiveEnumHandles closes nothing during the
    // first five minutes.
    _lastEnum = DateTime.Now;
    _mapSetUserID2Rules = new Dictionary<string, List<BackupRule>>();
    _mapGetUserID2Rules = new Dictionary<string, List<BackupRule>>();
    @lock = new object();
  }

  protected void SaveConfiguration()
  {
    StreamWriter streamWriter = null;
    // No separator is added, so _dataPath must end in one: "C:\Data\" gives
    // "C:\Data\configuration.xml", while a null _dataPath gives just "configuration.xml" in the
    // current directory.
    string path = String.Format( "{0}configuration.xml", _dataPath);
    // CreateText overwrites any existing file, and because it sits outside the try, a failure here
    // leaves nothing to dispose.
    streamWriter = File.CreateText( path);
    try
    {
      System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create( streamWriter, new System.Xml.XmlWriterSettings { Indent = true});
      _configuration.WriteXml( writer);
      // The XmlWriter is not disposed, so without this Flush its buffered XML could be lost when
      // the stream writer closes the file.
      writer.Flush();
    }
    finally
    {
      if ( null != streamWriter)
      {
        // Disposing the StreamWriter flushes it and closes the file, which completes the save.
        IDisposable dispose = streamWriter as IDisposable;
        if ( null != dispose)
          dispose.Dispose();
      }
    }
  }

  private void DisposeManaged()
  {
    CloseEvents();
  }

  unsafe
  private void CloseEvents()
  {
    NativeMethods.CloseHandle( _hScanningEvent);
    NativeMethods.CloseHandle( _hTallyingEvent);
    NativeMethods.CloseHandle( _hBackingUpEvent);
    NativeMethods.CloseHandle( _hBackupActive);
  }

  public void InitializeWCF()
  {
    Uri[] addresses = new Uri[ 0];
    // Passing this object rather than a type makes WCF serve every call with this one instance, as
    // InstanceContextMode.Single requires; with no base addresses, the endpoints must come from
    // configuration.
    _backupServiceHost = new ServiceHost( this, addresses);
    _backupServiceHost.Open();
  }

  public override Object InitializeLifetimeService()
  {
    // A null lease means remoting never expires the lease on this object, so proxies to it stay
    // valid for the life of the process.
    return null;
  }

  public virtual ThrottleLevel Throttle
  {
    get
    {
      return _configuration.Throttle;
    }

    set
    {
      // Saving only on an actual change keeps repeated identical sets from rewriting
      // configuration.xml.
      if ( value != _configuration.Throttle)
      {
        _configuration.Throttle = value;
        SaveConfiguration();
      }
    }
  }

  public void ResetTotalFilesToBackup()
  {
    // Resets and adds can interleave across threads; an add that lands just after a reset counts
    // toward the new total.
    Interlocked.Exchange( ref _totalFilesToBackup, 0);
  }

  public void ResetTotalBytesToBackup()
  {
    Interlocked.Exchange( ref _totalBytesToBackup, 0);
  }

  public void AddTotalFilesToBackup( long value)
  {
    Interlocked.Add( ref _totalFilesToBackup, value);
  }

  public void AddTotalBytesToBackup( long value)
  {
    Interlocked.Add( ref _totalBytesToBackup, value);
  }

  public void ResetTotalFilesBackedUp()
  {
    Interlocked.Exchange( ref _totalFilesBackedUp, 0);
  }

  public void ResetTotalBytesBackedUp()
  {
    Interlocked.Exchange( ref _totalBytesBackedUp, 0);
  }

  public void AddTotalFilesBackedUp( long value)
  {
    Interlocked.Add( ref _totalFilesBackedUp, value);
  }

  public void AddTotalBytesBackedUp( long value)
  {
    Interlocked.Add( ref _totalBytesBackedUp, value);
  }

  public virtual long TotalFilesToBackup
  {
    get
    {
      return Interlocked.Read( ref _totalFilesToBackup);
    }
  }

  public virtual long TotalBytesToBackup
  {
    get
    {
      return Interlocked.Read( ref _totalBytesToBackup);
    }
  }

  public virtual long TotalFilesBackedUp
  {
    get
    {
      return Interlocked.Read( ref _totalFilesBackedUp);
    }
  }

  public virtual long TotalBytesBackedUp
  {
    get
    {
      return Interlocked.Read( ref _totalBytesBackedUp);
    }
  }

  /// <summary>
  /// This returns the raw handle that the manager owns and CloseEvents closes, so callers may wait
  /// on it but must not close it.
  /// </summary>
  public unsafe void* BackupActive
  {
    get
    {
      return _hBackupActive;
    }
  }
        
  public Configuration Configuration
  {
    get
    {
      return _configuration;
    }
  }

  public virtual unsafe bool IsBackupPaused
  {
    [return: MarshalAs( UnmanagedType.U1)]
    get
    {
      return _configuration.Paused;
    }

    [param: MarshalAs( UnmanagedType.U1)]
    set
    {
      // Only a real change acts: the new state is saved first, then BackupActive is reset on pause
      // so waiters block, or set on resume so they run.
      if ( value != _configuration.Paused)
      {
        _configuration.Paused = value;
        SaveConfiguration();
        if ( _configuration.Paused)
        {
          NativeMethods.ResetEvent( _hBackupActive);
        }
        else
        {
          NativeMethods.SetEvent( _hBackupActive);
        }
      }
    }
  }

  public virtual int Instances
  {
    get
    {
      return _configuration.Instances;
    }

    set
    {
      if ( value != _configuration.Instances)
      {
        _configuration.Instances = value;
        SaveConfiguration();
      }
    }
  }

  public static BackupManager Singleton
  {
    get
    {
      // Created on first access; the constructor is protected, so this is the only way the shown
      // code makes an instance.
      if ( null == _instance)
      {
        _instance = new BackupManager();
      }
      return _instance;
    }
  }

  public virtual string DestinationRoot
  {
    get
    {
      return _configuration.DestinationRoot;
    }

    set
    {
      // The comparison ignores case, so changing "D:\Backup" to "d:\backup" neither stores the new
      // value nor saves the file.
      if ( String.Compare( value, _configuration.DestinationRoot, true) != 0)
      {
        _configuration.DestinationRoot = value;
        SaveConfiguration();
      }
    }
  }

  public virtual string MachineStore
  {
    get
    {
      return _configuration.MachineStore;
    }
  }

  public string MachineSerialNumber
  {
    get
    {
      return _configuration.MachineSerialNumber;
    }
  }

  public virtual int GetUserID( string userName)
  {
    return Settings.Singleton.GetUserID( userName);
  }

  public virtual BackupRule[] GetRulesByUser( int userID)
  {
    List<BackupRule> rules = null;

    // Copying into a fresh list and array gives each caller its own array.
    rules = new List<BackupRule>();
    rules.AddRange( Settings.Singleton.GetRules( userID));

    return rules.ToArray();
  }

  public virtual BackupRule[] GetRulesBySourceDestinationUser( string source,
                                                               string destination,
                                                               int userID)
  {
    List<BackupRule> rules = null;

    rules = new List<BackupRule>();
    rules.AddRange( Settings.Singleton.GetRules( source, destination, userID));

    return rules.ToArray();
  }

  public virtual void SetRules( BackupRule[] rules)
  {
    Controller.EnqueueRules( rules);
  }

  public virtual void RemoveGlobalRules()
  {
    Controller.SetRemoveGlobalRules();
  }

  [return: MarshalAs( UnmanagedType.U1)]
  public virtual bool BeginEnumerateStore( string storeRooth,
                                           string sourceVolume)
  {
    Manifest manifest = null;

    // The result is true when the store has no manifest or Lock returned null, and false when a
    // manifest was locked; an empty storeRooth therefore yields true.
    bool getManifest = true;

    if ( StoreHasManifest( storeRooth))
    {
      manifest = null;
      try
      {
        // The lock is held only long enough to test the manifest, and the finally always releases
        // it, so nothing stays locked between Begin and End.
        manifest = ManifestManager.Singleton.Lock( storeRooth);
        getManifest = (null == manifest);
      }
      finally
      {
        ManifestManager.Singleton.Unlock( manifest);
      }
    }
    return getManifest;
  }

  public virtual void EndEnumerateStore( string storeRooth,
                                         string sourceVolume)
  {
  }

  unsafe
  public void OnBackupActive()
  {
    // Because the events are manual-reset, each Active call leaves its event signalled for every
    // waiter until the matching Inactive call resets it.
    NativeMethods.SetEvent( _hBackingUpEvent);
    FireBackupEvent( EventType.BackingUpActive);
  }

  unsafe
  public void OnBackupInactive()
  {
    NativeMethods.ResetEvent( _hBackingUpEvent);
    FireBackupEvent( EventType.BackingUpInactive);
  }

  unsafe
  public void OnScanActive()
  {
    NativeMethods.SetEvent( _hScanningEvent);
    FireBackupEvent( EventType.ScanningActive);
  }

  unsafe
  public void OnScanInactive()
  {
    NativeMethods.ResetEvent( _hScanningEvent);
    FireBackupEvent( EventType.ScanningInactive);
  }

  unsafe
  public void OnTallyActive()
  {
    NativeMethods.SetEvent( _hTallyingEvent);
    FireBackupEvent( EventType.TallyingActive);
  }

  unsafe
  public void OnTallyInactive()
  {
    NativeMethods.ResetEvent( _hTallyingEvent);
    FireBackupEvent( EventType.TallyingInactive);
  }

  unsafe
  public void CloseInactiveEnumHandles()
  {
    // Every thread that changes _openEnumHandles must lock this same list object.
    Monitor.Enter( _openEnumHandles);
    try
    {
      TimeSpan timeSpan = DateTime.Now.Subtract( _lastEnum);
      // Handles close all at once, based only on time since _lastEnum: with _lastEnum at 10:00, a
      // call at 10:06 closes every handle, and a call at 10:04 closes none.
      if ( timeSpan > new TimeSpan(0, 5, 0))
      {
        for ( int index = 0; index < _openEnumHandles.Count; index++)
        {
          // Each handle is stored as a long and turned back into a pointer through IntPtr for
          // FindClose.
          IntPtr pHandle = new IntPtr( _openEnumHandles[ index]);
          NativeMethods.FindClose( pHandle.ToPointer());
        }

        _openEnumHandles.Clear();
      }
    }
    finally
    {
      Monitor.Exit( _openEnumHandles);
    }
  }

  [return: MarshalAs( UnmanagedType.U1)]
  public virtual bool IsUpgrading( string source,
                                   string destination)
  {
    return Settings.Singleton.UpgradeExist( source, destination);
  }

  public virtual void RemoveBackupPlan( string destination)
  {
    Scheduler.EnqueueRemovePlan( destination);
  }

  public void FireUpgradeCompletedEvent( string source,
                                         string destination,
                                         long ID)
  {}

  public virtual DataTable Errors( int userID,
                                   string source, 
                                   string destination)
  {
    return Statistics.Singleton.GetErrorStatistics( userID, source, destination);
  }

  public virtual void ErrorTotals( int userID,
                                   string source, 
                                   string destination,
                                   ref long files,
                                   ref long bytes,
                                   ref bool destinationFull,
                                   ref bool destinationUnavailable)
  {
    DataTable errorStatistics = null;
    DataRow[] rows = null;
    DataRow row = null;

    // The outputs are cleared first, so a table with no rows returns zero files, zero bytes and
    // both flags false.
    files = 0;
    bytes = 0;
    destinationFull = false;
    destinationUnavailable = false;
    errorStatistics = Statistics.Singleton.GetErrorStatistics( userID, source, destination);

    rows = errorStatistics.Select();
    for ( int index = 0; index < rows.Length; index++)
    {
      row = rows[ index];
      // Every row counts as one file and adds its Bytes column; the casts require Bytes to hold a
      // long and Error an int.
      ++files;
      bytes += (long) row[ "Bytes"];

      // Once either flag is set, later rows are still counted but no longer classified, so the
      // first matching row decides and at most one flag ends up true.
      if ( ( false == destinationFull) && ( false == destinationUnavailable))
      {
        int error = (int) row[ "Error"];
        // The facility comes from bits 16 to 28 and the code from the low 16 bits; for example,
        // 0x80070070 gives facility 7 and code 112, which sets destinationFull, while 0x80070003
        // sets destinationUnavailable.
        int facility = ( error >> 16) & 0x1fff;
        int code = error & 0xffff;

        switch ( facility)
        {
          case FACILITY_WIN32:
          {
            switch ( code)
            {
              case ERROR_FILE_NOT_FOUND:
              case ERROR_PATH_NOT_FOUND:
              {
                destinationUnavailable = true;
                break;
              }

              case ERROR_DISK_FULL:
              {
                destinationFull = true;
                break;
              }
            }
            break;
          }
        }
      }
    }
  }

  public virtual string GetPath( string volume, long ID)
  {
    Manifest manifest = null;
    string path = String.Empty;

    manifest = null;
    try
    {
      // The manifest is locked only for the lookup, and the finally releases it even if GetPath
      // throws.
      manifest = ManifestManager.Singleton.Lock( volume);
      path = manifest.GetPath( ID);
    }
    finally
    {
      ManifestManager.Singleton.Unlock( manifest);
    }
    return path;
  }

  public virtual string GetFileName( string volume,
                                     long DirectoryID,
                                     long FileID)
  {
    Manifest manifest = null;
    string name = String.Empty;
    manifest = null;
    try
    {
      manifest = ManifestManager.Singleton.Lock( volume);
      name = manifest.GetFileName( FileID);
    }
    finally
    {
      ManifestManager.Singleton.Unlock( manifest);
    }
    return name;
  }

  public virtual void BackupPendingTotal( string source,
                                          string destination,
                                          ref long bytes,
                                          ref long files)
  {
    files = 0;
    bytes = 0;
    // Zeroed outputs are passed on by reference, and each path is first reduced with
    // BackupRule.RootFromPath.
    Statistics.Singleton.GetPairPendingTotal( BackupRule.RootFromPath( source), BackupRule.RootFromPath( destination), ref bytes, ref files);
  }

  public virtual void BackupPendingTotalComplete( string source,
                                                  string destination,
                                                  ref long bytes,
                                                  ref long files)
  {
    files = 0;
    bytes = 0;
    Statistics.Singleton.GetPairPendingTotalComplete( BackupRule.RootFromPath( source), BackupRule.RootFromPath( destination), ref bytes, ref files);
  }

  public virtual string[] GetUsers()
  {
    return Settings.Singleton.GetUsers();
  }

  public virtual DataTable GetStatistics( int userID,
                                          string source,
                                          string destination)
  {
    return Statistics.Singleton.GetStatistics( userID, source, destination);
  }

  public virtual int BeginGetRulesBySourceDestinationUser( string source,
                                                           string destination,
                                                           int userID)
  {
    string key;
    List<BackupRule> rules = null;
    int count = 0;

    rules = new List<BackupRule>();
    // The Settings query runs before the lock is taken, so a slow query does not block other
    // callers.
    rules.AddRange( Settings.Singleton.GetRules( source, destination, userID));

    Monitor.Enter( _mapGetUserID2Rules);
    try
    {
      // With source "C:\", destination "E:\" and user 5, the key is "C:\+E:\+5"; the matching Get
      // and End calls must pass the same three values.
      key = String.Format( "{0}+{1}+{2}", source, destination, userID);
      if ( ! _mapGetUserID2Rules.ContainsKey( key))
      {
        // Either branch leaves the key mapped to the new snapshot, so a repeated Begin replaces an
        // earlier one; the returned count bounds the indexes that Get accepts.
        _mapGetUserID2Rules.Add( key, rules);
      }
      else
      {
        _mapGetUserID2Rules[ key] = rules;
      }
      count = _mapGetUserID2Rules[ key].Count;
    }
    finally
    {
      Monitor.Exit( _mapGetUserID2Rules);
    }
    return count;
  }

  public virtual BackupRule GetRuleBySourceDestinationUser( int index,
                                                            string source,
                                                            string destination,
                                                            int userID)
  {
    string key;
    List<BackupRule> rules = null;
    BackupRule rule = null;
    rule = null;

    Monitor.Enter( _mapGetUserID2Rules);
    try
    {
      key = String.Format( "{0}+{1}+{2}", source, destination, userID);
      if ( _mapGetUserID2Rules.ContainsKey( key))
      {
        rules = _mapGetUserID2Rules[ key];
        // An index at or past the count, or a key with no Begin, yields null rather than an
        // exception.
        if ( index < rules.Count)
        {
          rule = rules[ index];
        }
      }
    }
    finally
    {
      Monitor.Exit( _mapGetUserID2Rules);
    }
    return rule;
  }

  public virtual void EndGetRulesBySourceDestinationUser( string source,
                                                          string destination,
                                                          int userID)
  {
    string key = null;

    Monitor.Enter( _mapGetUserID2Rules);
    try
    {
      key = String.Format( "{0}+{1}+{2}", source, destination, userID);
      if ( _mapGetUserID2Rules.ContainsKey( key))
      {
        // Ending drops the snapshot; otherwise it stays in the dictionary until the next Begin for
        // the same key replaces it.
        _mapGetUserID2Rules.Remove( key);
      }
    }
    finally
    {
      Monitor.Exit( _mapGetUserID2Rules);
    }
  }

  public virtual int BeginGetRulesByUser( int userID)
  {
    string key;
    List<BackupRule> rules = null;
    int count = 0;

    rules = new List<BackupRule>();
    rules.AddRange( Settings.Singleton.GetRules( userID));

    Monitor.Enter( _mapGetUserID2Rules);
    try
    {
      // A user-only key such as "5" cannot collide with a source/destination key, because those
      // always contain two '+' characters.
      key = String.Format( "{0}", userID);
      if ( !_mapGetUserID2Rules.ContainsKey( key))
      {
        _mapGetUserID2Rules.Add( key, rules);
      }
      else
      {
        _mapGetUserID2Rules[ key] = rules;
      }
      count = _mapGetUserID2Rules[ key].Count;
    }
    finally
    {
      Monitor.Exit( _mapGetUserID2Rules);
    }
    return count;
  }

  public virtual BackupRule GetRuleByUser( int index, int userID)
  {
    string key;
    List<BackupRule> rules = null;
    BackupRule rule = null;
    rule = null;

    Monitor.Enter( _mapGetUserID2Rules);
    try
    {
      key = String.Format( "{0}", userID);
      if ( _mapGetUserID2Rules.ContainsKey( key))
      {
        rules = _mapGetUserID2Rules[ key];
        if ( index < rules.Count)
        {
          rule = rules[ index];
        }
      }
    }
    finally
    {
      Monitor.Exit( _mapGetUserID2Rules);
    }
    return rule;
  }

  public virtual void EndGetRulesByUser( int userID)
  {
    string key = null;

    Monitor.Enter( _mapGetUserID2Rules);
    try
    {
      key = String.Format("{0}", userID);
      if ( _mapGetUserID2Rules.ContainsKey( key))
      {
        _mapGetUserID2Rules.Remove( key);
      }
    }
    finally
    {
      Monitor.Exit( _mapGetUserID2Rules);
    }
  }

  public virtual void BeginSetRules( int userID)
  {
    string key = null;

    Monitor.Enter( _mapSetUserID2Rules);
    try
    {
      key = String.Format("{0}", userID);
      if ( ! _mapSetUserID2Rules.ContainsKey( key))
      {
        // Either branch leaves an empty list, so a second Begin discards rules already staged for
        // that user.
        _mapSetUserID2Rules.Add( key, new List<BackupRule>());
      }
      else
      {
        _mapSetUserID2Rules[ key] = new List<BackupRule>();
      }
    }
    finally
    {
      Monitor.Exit( _mapSetUserID2Rules);
    }
  }

  public virtual void SetRule( int userID, BackupRule rule)
  {
    string key = null;

    Monitor.Enter( _mapSetUserID2Rules);
    try
    {
      key = String.Format( "{0}", userID);
      // A rule sent without a preceding BeginSetRules finds no key and is dropped.
      if ( _mapSetUserID2Rules.ContainsKey( key))
      {
        _mapSetUserID2Rules[ key].Add( rule);
      }
    }
    finally
    {
      Monitor.Exit( _mapSetUserID2Rules);
    }
  }

  public virtual void EndSetRules( int userID)
  {
    string key;
    List<BackupRule> rules = null;

    // The staged rules are copied out and the key removed under the lock, and Controller is called
    // after the lock is released.
    rules = new List<BackupRule>();
    Monitor.Enter( _mapSetUserID2Rules);
    try
    {
      key = String.Format("{0}", userID);
      if ( _mapSetUserID2Rules.ContainsKey( key))
      {
        rules.AddRange( _mapSetUserID2Rules[ key]);
        _mapSetUserID2Rules.Remove( key);
      }
    }
    finally
    {
      Monitor.Exit( _mapSetUserID2Rules);
    }

    // An empty batch never reaches Controller.EnqueueRules.
    if ( rules.Count > 0)
    {
      Controller.EnqueueRules( rules.ToArray());
    }
  }

  public virtual void SetRetrieveContentsFolder( int userID,
                                                 string path)
  {
    Settings.Singleton.SetRetrieveContentsFolder( userID, path);
  }

  /// <summary>
  /// Both paths close the three status event handles and _hBackupActive.
  /// </summary>
  protected virtual void Dispose( [MarshalAs( UnmanagedType.U1)] bool disposing)
  {
    if ( disposing)
    {
      DisposeManaged();
    }
    else
    {
      CloseEvents();
    }
  }


  public void Dispose()
  {
    Dispose( true);
    GC.SuppressFinalize( this);
  }
}

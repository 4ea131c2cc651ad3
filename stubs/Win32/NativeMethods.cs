// Stand-in for the Win32 and C runtime calls of 004_VELVIVIOService (kernel32, user32, advapi32
// and msvcrt, which cannot be had under Mono on Linux). It replaces the service's NativeMethods
// and the same calls the service makes under Module1 and EventHandle, which now call this
// class. Everything is done with managed means:
//  - a handle is a GCHandle to a managed object: events are EventWaitHandles, and the waits
//    really wait on them;
//  - GetCurrentThread is the pseudo handle of the calling thread, and SetThreadPriority sets
//    Thread.Priority on it;
//  - the logical drives are the machine's mounts (DriveInfo), their type is DriveInfo.DriveType;
//  - a file is a FileStream (CreateFileW, WriteFile, FlushFileBuffers);
//  - malloc/free are Marshal.AllocHGlobal/FreeHGlobal;
//  - the service control handler and the device notification registrations are kept here:
//    DeviceChange (and the mount watcher, for a registered mount that goes away or comes back)
//    calls the registered handler with SERVICE_CONTROL_DEVICEEVENT, the DBT_ event and a
//    DEV_BROADCAST_HANDLE that names the registration. A registered volume that is not a mount
//    (a destination folder) counts as present while its folder exists, so renaming it away and
//    back gives a removal and an arrival;
//  - GetVolumeInformationW only tells whether a volume is there: "uuid:{id}\" while
//    /dev/disk/by-uuid/{id} exists (a file system with that id is attached), any other while its
//    folder exists.
// Named events are not supported (every caller passes a null name).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using NativeInterop;

unsafe static class NativeMethods
{
  public const uint WAIT_OBJECT_0 = 0;
  public const uint WAIT_TIMEOUT = 258;
  public const uint WAIT_FAILED = 0xFFFFFFFF;
  public const uint INFINITE = 0xFFFFFFFF;
  public const uint DRIVE_UNKNOWN = 0;
  public const uint DRIVE_NO_ROOT_DIR = 1;
  public const int SERVICE_CONTROL_DEVICEEVENT = 11;
  public const int DBT_DEVICEARRIVAL = 0x8000;
  public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
  public const int DBT_DEVTYP_HANDLE = 6;
  public const int NO_ERROR = 0;
  public const int ERROR_CALL_NOT_IMPLEMENTED = 120;

  // The pseudo handle GetCurrentThread returns, as in Win32.
  static readonly IntPtr CurrentThreadHandle = new IntPtr( -2);

  public static void* InvalidHandle
  {
    get { return (void*) -1; }
  }

  static void* ToHandle( object target)
  {
    return GCHandle.ToIntPtr( GCHandle.Alloc( target)).ToPointer();
  }

  static object FromHandle( void* handle)
  {
    if ( null == handle || InvalidHandle == handle || CurrentThreadHandle.ToPointer() == handle)
      return null;
    return GCHandle.FromIntPtr( new IntPtr( handle)).Target;
  }

  // Events and waits.

  public static void* CreateEventW( void* lpEventAttributes, int bManualReset, int bInitialState, char* lpName)
  {
    return ToHandle( new EventWaitHandle( 0 != bInitialState, 0 != bManualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset));
  }

  public static int SetEvent( void* hEvent)
  {
    EventWaitHandle e = FromHandle( hEvent) as EventWaitHandle;
    return ( null != e && e.Set()) ? 1 : 0;
  }

  public static int ResetEvent( void* hEvent)
  {
    EventWaitHandle e = FromHandle( hEvent) as EventWaitHandle;
    return ( null != e && e.Reset()) ? 1 : 0;
  }

  static int Timeout( uint dwMilliseconds)
  {
    return INFINITE == dwMilliseconds ? System.Threading.Timeout.Infinite : (int) Math.Min( dwMilliseconds, (uint) int.MaxValue);
  }

  public static uint WaitForSingleObject( void* hHandle, uint dwMilliseconds)
  {
    WaitHandle h = FromHandle( hHandle) as WaitHandle;
    if ( null == h)
      return WAIT_FAILED;
    return h.WaitOne( Timeout( dwMilliseconds)) ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
  }

  /// <summary>
  /// Returns WAIT_OBJECT_0 plus the index of the first signalled handle, WAIT_TIMEOUT, or
  /// WAIT_FAILED for a bad handle. bWaitAll is not stood in for: its one caller passes 0.
  /// </summary>
  public static uint WaitForMultipleObjects( uint nCount, void** lpHandles, int bWaitAll, uint dwMilliseconds)
  {
    WaitHandle[] handles = new WaitHandle[ nCount];
    for ( uint i = 0; i < nCount; ++i)
    {
      handles[ i] = FromHandle( lpHandles[ i]) as WaitHandle;
      if ( null == handles[ i])
        return WAIT_FAILED;
    }
    int index = WaitHandle.WaitAny( handles, Timeout( dwMilliseconds));
    return WaitHandle.WaitTimeout == index ? WAIT_TIMEOUT : WAIT_OBJECT_0 + (uint) index;
  }

  public static int CloseHandle( void* hObject)
  {
    object target = FromHandle( hObject);
    if ( null == target)
      return 0;
    GCHandle.FromIntPtr( new IntPtr( hObject)).Free();
    IDisposable disposable = target as IDisposable;
    if ( null != disposable)
      disposable.Dispose();
    return 1;
  }

  public static int FindClose( void* hFindFile)
  {
    return CloseHandle( hFindFile);
  }

  // Files.

  public const uint FILE_APPEND_DATA = 0x4;
  public const uint OPEN_ALWAYS = 4;

  /// <summary>
  /// Opens a file as a FileStream. The share mode has the values of FileShare; FILE_APPEND_DATA
  /// access writes at the end of the file. Returns InvalidHandle when it cannot be opened.
  /// </summary>
  public static void* CreateFileW( string lpFileName, uint dwDesiredAccess, uint dwShareMode, void* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile)
  {
    FileMode mode;
    switch ( dwCreationDisposition)
    {
      case OPEN_ALWAYS: mode = FileMode.OpenOrCreate; break;
      default: mode = FileMode.Open; break;
    }
    FileAccess access = 0;
    if ( 0 != ( dwDesiredAccess & FILE_APPEND_DATA))
      access |= FileAccess.Write;
    try
    {
      FileStream stream = new FileStream( lpFileName, mode, access, (FileShare) dwShareMode);
      if ( 0 != ( dwDesiredAccess & FILE_APPEND_DATA))
        stream.Seek( 0, SeekOrigin.End);
      return ToHandle( stream);
    }
    catch ( IOException)
    {
      return InvalidHandle;
    }
    catch ( UnauthorizedAccessException)
    {
      return InvalidHandle;
    }
  }

  public static int WriteFile( void* hFile, void* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, _OVERLAPPED* lpOverlapped)
  {
    FileStream stream = FromHandle( hFile) as FileStream;
    if ( null == stream)
      return 0;
    byte[] bytes = new byte[ nNumberOfBytesToWrite];
    Marshal.Copy( new IntPtr( lpBuffer), bytes, 0, bytes.Length);
    stream.Write( bytes, 0, bytes.Length);
    if ( null != lpNumberOfBytesWritten)
      *lpNumberOfBytesWritten = nNumberOfBytesToWrite;
    return 1;
  }

  public static int FlushFileBuffers( void* hFile)
  {
    FileStream stream = FromHandle( hFile) as FileStream;
    if ( null == stream)
      return 0;
    stream.Flush( true);
    return 1;
  }

  // Threads.

  public static void* GetCurrentThread()
  {
    return CurrentThreadHandle.ToPointer();
  }

  /// <summary>
  /// Win32 priorities: 2 highest, 1 above normal, 0 normal, -1 below normal, -2 lowest and
  /// -15 idle, which has no managed counterpart beyond Lowest.
  /// </summary>
  public static int SetThreadPriority( void* hThread, int nPriority)
  {
    if ( CurrentThreadHandle.ToPointer() != hThread)
      return 0;
    ThreadPriority priority;
    if ( nPriority >= 2)
      priority = ThreadPriority.Highest;
    else if ( 1 == nPriority)
      priority = ThreadPriority.AboveNormal;
    else if ( 0 == nPriority)
      priority = ThreadPriority.Normal;
    else if ( -1 == nPriority)
      priority = ThreadPriority.BelowNormal;
    else
      priority = ThreadPriority.Lowest;
    Thread.CurrentThread.Priority = priority;
    return 1;
  }

  // Drives.

  static string[] DriveStrings()
  {
    DriveInfo[] drives = DriveInfo.GetDrives();
    string[] names = new string[ drives.Length];
    for ( int i = 0; i < drives.Length; ++i)
      names[ i] = drives[ i].Name;
    return names;
  }

  /// <summary>
  /// Fills lpBuffer with the drive strings, each ended by a NUL, and a final NUL after the last.
  /// Returns their length in characters without the final NUL; when nBufferLength is smaller,
  /// nothing is written and that length is returned, so a caller sizes its buffer from a first
  /// call with 0 and allows for the final NUL.
  /// </summary>
  public static uint GetLogicalDriveStringsW( uint nBufferLength, char* lpBuffer)
  {
    StringBuilder text = new StringBuilder();
    foreach ( string name in DriveStrings())
      text.Append( name).Append( '\0');
    uint length = (uint) text.Length;
    if ( null == lpBuffer || nBufferLength < length)
      return length;
    for ( int i = 0; i < text.Length; ++i)
      lpBuffer[ i] = text[ i];
    lpBuffer[ text.Length] = '\0';
    return length;
  }

  public static uint GetDriveTypeW( char* lpRootPathName)
  {
    string root = Marshal.PtrToStringUni( new IntPtr( lpRootPathName));
    foreach ( DriveInfo drive in DriveInfo.GetDrives())
    {
      if ( drive.Name == root)
        return DriveType.Unknown == drive.DriveType ? DRIVE_UNKNOWN : (uint) drive.DriveType;
    }
    return DRIVE_NO_ROOT_DIR;
  }

  // C runtime.

  public static void* malloc( uint size)
  {
    return Marshal.AllocHGlobal( new IntPtr( (long) size)).ToPointer();
  }

  public static void free( void* memblock)
  {
    if ( null != memblock)
      Marshal.FreeHGlobal( new IntPtr( memblock));
  }

  public static uint wcsnlen( char* str, uint numberOfElements)
  {
    uint length = 0;
    while ( length < numberOfElements && '\0' != str[ length])
      ++length;
    return length;
  }

  static readonly IntPtr _eventlogSource = Marshal.StringToHGlobalUni( "VELVIVIO");

  /// <summary>
  /// The service's name as a native wide string.
  /// </summary>
  public static char* eventlogSource
  {
    get { return (char*) _eventlogSource.ToPointer(); }
  }

  // The service's maps between device notification handles and volumes (std::maps in the
  // native service): a block holding a GCHandle to a managed dictionary.

  public static NotifyToDeviceMap* NewNotifyToDeviceMap()
  {
    NotifyToDeviceMap* map = (NotifyToDeviceMap*) malloc( (uint) sizeof( NotifyToDeviceMap));
    map->map = GCHandle.ToIntPtr( GCHandle.Alloc( new Dictionary<IntPtr, string>()));
    return map;
  }

  public static DeviceToNotifyMap* NewDeviceToNotifyMap()
  {
    DeviceToNotifyMap* map = (DeviceToNotifyMap*) malloc( (uint) sizeof( DeviceToNotifyMap));
    map->map = GCHandle.ToIntPtr( GCHandle.Alloc( new Dictionary<string, IntPtr>( StringComparer.OrdinalIgnoreCase)));
    return map;
  }

  /// <summary>
  /// The scalar deleting destructor: flag 1 frees the block as well.
  /// </summary>
  public static void DeleteNotifyToDeviceMap( NotifyToDeviceMap* map, int flags)
  {
    GCHandle.FromIntPtr( map->map).Free();
    if ( 0 != ( flags & 1))
      free( map);
  }

  public static void DeleteDeviceToNotifyMap( DeviceToNotifyMap* map, int flags)
  {
    GCHandle.FromIntPtr( map->map).Free();
    if ( 0 != ( flags & 1))
      free( map);
  }

  // Service control handler and device notifications.

  class ServiceRegistration
  {
    public string name;
    public VELVIVIO.ZALTAFENWinService.ServiceControlHandlerEx handler;
    public IntPtr context;
  }

  class DeviceRegistration
  {
    public ServiceRegistration service;
    public string volume;
    public bool folder;
    public bool present;
    public IntPtr notify;
  }

  static readonly List<DeviceRegistration> _devices = new List<DeviceRegistration>();
  static Timer _mountWatch;

  /// <summary>
  /// How often the mounts are compared with the registered volumes, in milliseconds.
  /// </summary>
  public static int MountWatchInterval = 5000;

  public static SERVICE_STATUS_HANDLE__* RegisterServiceCtrlHandlerExW( string lpServiceName, VELVIVIO.ZALTAFENWinService.ServiceControlHandlerEx lpHandlerProc, IntPtr lpContext)
  {
    ServiceRegistration service = new ServiceRegistration();
    service.name = lpServiceName;
    service.handler = lpHandlerProc;
    service.context = lpContext;
    return (SERVICE_STATUS_HANDLE__*) ToHandle( service);
  }

  /// <summary>
  /// Registers hRecipient (a service status handle) for the arrival and removal of a volume
  /// (a drive string or its PathAsVolume form). Returns the notification handle, or null.
  /// </summary>
  public static void* RegisterDeviceNotificationW( void* hRecipient, string volume)
  {
    ServiceRegistration service = FromHandle( hRecipient) as ServiceRegistration;
    if ( null == service || String.IsNullOrEmpty( volume))
      return null;
    DeviceRegistration device = new DeviceRegistration();
    device.service = service;
    device.volume = volume;
    device.folder = !IsMounted( volume);
    device.present = Present( device);
    device.notify = new IntPtr( ToHandle( device));
    lock ( _devices)
    {
      _devices.Add( device);
      if ( null == _mountWatch)
        _mountWatch = new Timer( WatchMounts, null, MountWatchInterval, MountWatchInterval);
    }
    return device.notify.ToPointer();
  }

  public static int UnregisterDeviceNotification( void* handle)
  {
    DeviceRegistration device = FromHandle( handle) as DeviceRegistration;
    if ( null == device)
      return 0;
    lock ( _devices)
    {
      _devices.Remove( device);
      if ( 0 == _devices.Count && null != _mountWatch)
      {
        _mountWatch.Dispose();
        _mountWatch = null;
      }
    }
    return CloseHandle( handle);
  }

  /// <summary>
  /// Delivers a device event (DBT_DEVICEARRIVAL or DBT_DEVICEREMOVECOMPLETE)
  /// for a volume to the control handler of every service registered for it, as the service
  /// control manager does. Returns how many handlers were called.
  /// </summary>
  public static int DeviceChange( int eventType, string volume)
  {
    List<DeviceRegistration> devices = new List<DeviceRegistration>();
    lock ( _devices)
    {
      foreach ( DeviceRegistration device in _devices)
      {
        if ( String.Equals( device.volume, volume, StringComparison.OrdinalIgnoreCase))
          devices.Add( device);
      }
    }
    foreach ( DeviceRegistration device in devices)
    {
      DEV_BROADCAST_HANDLE broadcast = new DEV_BROADCAST_HANDLE();
      broadcast.dbch_size = sizeof( DEV_BROADCAST_HANDLE);
      broadcast.dbch_devicetype = DBT_DEVTYP_HANDLE;
      broadcast.dbch_hdevnotify = device.notify;
      device.service.handler( SERVICE_CONTROL_DEVICEEVENT, eventType, new IntPtr( &broadcast), device.service.context);
    }
    return devices.Count;
  }

  static bool IsMounted( string volume)
  {
    foreach ( string drive in DriveStrings())
    {
      if ( String.Equals( VELVIVIO.BackupRule.PathAsVolume( drive), volume, StringComparison.OrdinalIgnoreCase))
        return true;
    }
    return false;
  }

  static bool Present( DeviceRegistration device)
  {
    return device.folder ? Directory.Exists( device.volume) : IsMounted( device.volume);
  }

  /// <summary>
  /// Nonzero when the volume of a root path is there.
  /// </summary>
  public static int GetVolumeInformationW( string lpRootPathName)
  {
    if ( lpRootPathName.StartsWith( "uuid:", StringComparison.OrdinalIgnoreCase))
      return File.Exists( "/dev/disk/by-uuid/" + lpRootPathName.Substring( 5).TrimEnd( '\\', '/')) ? 1 : 0;
    return Directory.Exists( lpRootPathName) ? 1 : 0;
  }

  static void WatchMounts( object state)
  {
    List<DeviceRegistration> changed = new List<DeviceRegistration>();
    lock ( _devices)
    {
      foreach ( DeviceRegistration device in _devices)
      {
        bool present = Present( device);
        if ( present != device.present)
        {
          device.present = present;
          changed.Add( device);
        }
      }
    }
    foreach ( DeviceRegistration device in changed)
      DeviceChange( device.present ? DBT_DEVICEARRIVAL : DBT_DEVICEREMOVECOMPLETE, device.volume);
  }
}

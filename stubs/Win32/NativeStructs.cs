// Stand-in for the native structures of 004_VELVIVIOService's Win32 layer (winsvc.h, dbt.h,
// minwinbase.h and the service's own std::maps), laid out for the managed NativeMethods.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NativeInterop
{
  /// <summary>
  /// What a SERVICE_STATUS_HANDLE points at; only its address is used.
  /// </summary>
  [StructLayout( LayoutKind.Sequential)]
  public struct SERVICE_STATUS_HANDLE__
  {
    public int unused;
  }

  /// <summary>
  /// The service's map from a device notification handle to its volume.
  /// NativeMethods.NewNotifyToDeviceMap creates one; map is a GCHandle to the dictionary.
  /// </summary>
  [StructLayout( LayoutKind.Sequential)]
  public struct NotifyToDeviceMap
  {
    public IntPtr map;

    public Dictionary<IntPtr, string> Map
    {
      get { return (Dictionary<IntPtr, string>) GCHandle.FromIntPtr( map).Target; }
    }
  }

  /// <summary>
  /// The service's map from a volume to its device notification handle.
  /// </summary>
  [StructLayout( LayoutKind.Sequential)]
  public struct DeviceToNotifyMap
  {
    public IntPtr map;

    public Dictionary<string, IntPtr> Map
    {
      get { return (Dictionary<string, IntPtr>) GCHandle.FromIntPtr( map).Target; }
    }
  }
}

/// <summary>
/// Win32 OVERLAPPED, for asynchronous volume I/O.
/// </summary>
[StructLayout( LayoutKind.Sequential)]
public struct _OVERLAPPED
{
  public UIntPtr Internal;
  public UIntPtr InternalHigh;
  public uint Offset;
  public uint OffsetHigh;
  public IntPtr hEvent;
}

/// <summary>
/// Win32 DEV_BROADCAST_HANDLE: the event data of a device event for a handle registration.
/// </summary>
[StructLayout( LayoutKind.Sequential)]
public struct DEV_BROADCAST_HANDLE
{
  public int dbch_size;
  public int dbch_devicetype;
  public int dbch_reserved;
  public IntPtr dbch_handle;
  public IntPtr dbch_hdevnotify;
}

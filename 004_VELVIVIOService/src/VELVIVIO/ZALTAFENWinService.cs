/*
 * Runs the backup Windows service. A worker thread lists the logical drives, registers device
 * notifications for removable and fixed ones, then builds a Controller on the service's shutdown
 * event and runs it with device arrival and removal events forwarded. Event subscriptions go
 * through custom accessors into delegate fields, and the Fire methods call each subscriber
 * separately, so one handler that throws does not stop the others. Dispose releases the shutdown
 * event, the native notify maps and the components before ServiceBase cleanup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

using NativeInterop;
using VELVIVIO;

namespace VELVIVIO
{
  public partial class ZALTAFENWinService: ServiceBase
  {
    /// <summary>
    /// These are GetDriveTypeW results; network, optical and other drive types are skipped by the
    /// worker.
    /// </summary>
    private const uint DRIVE_REMOVABLE = 2;
    private const uint DRIVE_FIXED = 3;

    protected event DeviceArrivalNotification DeviceArrivalEvent
    {
      add
      {
        // Removing the last handler leaves the field null, which is why the Fire methods check for
        // null.
        _OnDeviceArrival = Delegate.Combine( _OnDeviceArrival, value) as DeviceArrivalNotification;
      }

      remove
      {
        _OnDeviceArrival = Delegate.Remove( _OnDeviceArrival, value) as DeviceArrivalNotification;
      }
    }
    protected event DeviceRemoveCompleteNotification DeviceRemoveCompleteEvent
    {
      add
      {
        _OnDeviceRemoveComplete = Delegate.Combine( _OnDeviceRemoveComplete, value) as DeviceRemoveCompleteNotification;
      }

      remove
      {
        _OnDeviceRemoveComplete = Delegate.Remove( _OnDeviceRemoveComplete, value) as DeviceRemoveCompleteNotification;
      }
    }
    protected DeviceArrivalNotification _OnDeviceArrival;
    protected DeviceRemoveCompleteNotification _OnDeviceRemoveComplete;
    public unsafe void* _shutdownEvent;
    public Thread _worker;
    protected ServiceControlHandlerEx _callback;
    protected unsafe void* _hDevNotify;
    protected ValueType _hPin;
    protected unsafe SERVICE_STATUS_HANDLE__* _serviceHandle;
    protected unsafe NotifyToDeviceMap* _mapNotifyToDevice;
    protected unsafe DeviceToNotifyMap* _mapDeviceToNotify;
    private Container components;
    public delegate int ServiceControlHandlerEx( int control, int eventType, IntPtr eventData, IntPtr context);

    protected void FireDeviceArrivalNotificationEvent( DeviceEventArgs evt)
    {
      if ( null != _OnDeviceArrival)
      {
        object[] parameters = new object[ 1] { evt};
        // DynamicInvoke wraps a handler's exception, and the catch discards it so the remaining
        // handlers still run.
        Delegate[] delegates = _OnDeviceArrival.GetInvocationList();
        for ( int index = 0; index < delegates.Length; ++index)
        {
          Delegate d = delegates[ index];
          try
          {
            d.DynamicInvoke( parameters);
          }
          catch ( Exception ex)
          {
          }
        }
      }
    }

    protected void FireDeviceRemoveCompleteNotificationEvent( DeviceEventArgs evt)
    {
      if ( null != _OnDeviceRemoveComplete)
      {
        object[] parameters = new object[ 1] { evt};
        Delegate[] delegates = _OnDeviceRemoveComplete.GetInvocationList();
        for ( int index = 0; index < delegates.Length; ++index)
        {
          Delegate d = delegates[ index];
          try
          {
            d.DynamicInvoke( parameters);
          }
          catch ( Exception ex)
          {
          }
        }
      }
    }

    unsafe
    private void ReleaseResources()
    {
      // The handle field is cleared after closing, so later code sees null instead of a stale
      // handle.
      NativeMethods.CloseHandle( _shutdownEvent);
      _shutdownEvent = null;
      if ( null != _mapNotifyToDevice)
      {
        NativeMethods.DeleteNotifyToDeviceMap( _mapNotifyToDevice, 1);
      }
      if ( null != _mapDeviceToNotify)
      {
        NativeMethods.DeleteDeviceToNotifyMap( _mapDeviceToNotify, 1);
      }
      if ( null != components)
      {
        IDisposable disposable = components as IDisposable;
        if ( null != disposable)
        {
          disposable.Dispose();
        }
      }
    }


    protected override void Dispose( [MarshalAs( UnmanagedType.U1)] bool disposing)
    {
      if ( disposing)
      {
        try
        {
          ReleaseResources();
        }
        finally
        {
          // Running the base dispose in a finally means ServiceBase cleanup happens even if
          // releasing resources throws.
          base.Dispose( true);
        }
      }
      else
      {
        base.Dispose( false);
      }
    }


    unsafe
    protected void WorkerThreadFunction()
    {
      uint nBuffer = 0;
      char* pBuffer = null;

      // Called with a zero length and a null buffer, the function only reports the buffer length
      // it needs, in characters.
      nBuffer = NativeMethods.GetLogicalDriveStringsW( nBuffer, pBuffer);

      uint bytes = nBuffer + 2;
      // Two spare characters are added, then doubled for UTF-16 bytes: 9 characters become 11 and
      // then 22 bytes; a count above 0x7FFFFFFF would overflow when doubled, so the size is capped
      // at uint.MaxValue.
      uint bufSize = (bytes <= 0x7FFFFFFF)? ( bytes * 2): uint.MaxValue;

      pBuffer = (char*) NativeMethods.malloc( bufSize);
      NativeMethods.GetLogicalDriveStringsW( nBuffer, pBuffer);

      char* pchar = pBuffer;
      // The buffer holds null-terminated drive strings followed by an empty string, which ends the
      // loop.
      while ( 0 != pchar[ 0])
      {
        uint driveType = NativeMethods.GetDriveTypeW( pchar);
        switch ( driveType)
        {
          case DRIVE_REMOVABLE:
          case DRIVE_FIXED:
          {
            string sVolume = BackupRule.PathAsVolume( Marshal.PtrToStringUni( new IntPtr(pchar)));
            RegisterDeviceNotificationW( sVolume);
            break;
          }
          default:
          {
            break;
          }
        }

        // This steps past the current string and its terminator, for example 4 characters for
        // "C:\", and shrinks nBuffer so wcsnlen never scans beyond the reported length.
        uint cch = NativeMethods.wcsnlen( pchar, nBuffer) + 1;
        nBuffer -= cch;
        pchar += cch;
      }
      // The drive strings have already been copied into managed strings, so the buffer is freed
      // before the controller starts.
      NativeMethods.free( pBuffer);

      Controller controller = null;
      try
      {
        controller = new Controller( _shutdownEvent);
        // Arrival and removal handlers are attached before Run so devices arriving while the
        // controller works are delivered to it.
        DeviceArrivalEvent += controller.OnDeviceArrival;
        DeviceRemoveCompleteEvent += controller.OnDeviceRemovalComplete;
        controller.Run();
      }
      catch ( Exception ex)
      {
        // Failures from construction or Run are logged and not rethrown, so the worker thread ends
        // quietly.
        EventLogger.Singleton.LogError( "Service", ex.ToString());
      }
      finally
      {
        // Detaching in finally stops device events from reaching a controller whose Run has
        // returned; the null check covers a failed constructor.
        if ( null != controller)
        {
          DeviceArrivalEvent -= controller.OnDeviceArrival;
          DeviceRemoveCompleteEvent -= controller.OnDeviceRemovalComplete;
        }
      }
    }


    /// <summary>
    /// Setting CanHandlePowerEvent and CanShutdown makes ServiceBase deliver power and shutdown
    /// notifications, and the service name is read from a native wide string.
    /// </summary>
    unsafe
    private void InitializeComponent()
    {
      CanHandlePowerEvent = true;
      CanShutdown = true;
      ServiceName = Marshal.PtrToStringUni( new IntPtr( NativeMethods.eventlogSource));
    }
  }
}

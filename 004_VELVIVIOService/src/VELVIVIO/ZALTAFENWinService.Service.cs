using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

using NativeInterop;

namespace VELVIVIO
{
  /// <summary>
  /// The service's start and stop, its control handler, which turns the device events of the
  /// volumes registered at start into the service's arrival and removal events, and its entry
  /// point.
  /// </summary>
  public partial class ZALTAFENWinService
  {
    public ZALTAFENWinService()
    {
      InitializeComponent();
    }

    static void Main()
    {
      ServiceBase.Run( new ZALTAFENWinService());
    }

    /// <summary>
    /// Creates the manual-reset shutdown event every thread watches, registers the control
    /// handler and the maps of device notifications (with the rules' destinations), and starts
    /// the worker that runs the Controller.
    /// </summary>
    unsafe
    protected override void OnStart( string[] args)
    {
      EventLogger.Singleton.LogInformation( "Service", String.Format( "{0} starting.", ServiceName));
      _shutdownEvent = NativeMethods.CreateEventW( null, 1, 0, null);
      _callback = new ServiceControlHandlerEx( ServiceControlHandler);
      _hPin = GCHandle.Alloc( _callback);
      _serviceHandle = NativeMethods.RegisterServiceCtrlHandlerExW( ServiceName, _callback, IntPtr.Zero);
      _mapNotifyToDevice = NativeMethods.NewNotifyToDeviceMap();
      _mapDeviceToNotify = NativeMethods.NewDeviceToNotifyMap();
      _instance = this;
      Settings.Singleton.CacheRules();
      RegisterDestinations();
      _worker = new Thread( WorkerThreadFunction);
      _worker.Start();
    }

    /// <summary>
    /// Signals shutdown, waits for the Controller to end its workers and close what it opened,
    /// ends the device notifications and releases the service's own resources.
    /// </summary>
    unsafe
    protected override void OnStop()
    {
      NativeMethods.SetEvent( _shutdownEvent);
      _worker.Join();
      foreach ( IntPtr hDevNotify in _mapDeviceToNotify->Map.Values)
      {
        NativeMethods.UnregisterDeviceNotification( hDevNotify.ToPointer());
      }
      _mapDeviceToNotify->Map.Clear();
      _mapNotifyToDevice->Map.Clear();
      ((GCHandle) _hPin).Free();
      EventLogger.Singleton.LogInformation( "Service", String.Format( "{0} stopped.", ServiceName));
      EventLogger.Singleton.Dispose();
      Dispose();
    }

    protected override void OnShutdown()
    {
      OnStop();
    }

    /// <summary>
    /// The control handler: a device event for a registered volume raises the arrival or removal
    /// event with the volume's drive string. Other controls are ServiceBase's.
    /// </summary>
    unsafe
    protected int ServiceControlHandler( int control, int eventType, IntPtr eventData, IntPtr context)
    {
      if ( NativeMethods.SERVICE_CONTROL_DEVICEEVENT != control)
      {
        return NativeMethods.ERROR_CALL_NOT_IMPLEMENTED;
      }
      DEV_BROADCAST_HANDLE* broadcast = (DEV_BROADCAST_HANDLE*) eventData.ToPointer();
      string volume = null;
      if ( NativeMethods.DBT_DEVTYP_HANDLE == broadcast->dbch_devicetype
        && _mapNotifyToDevice->Map.TryGetValue( broadcast->dbch_hdevnotify, out volume))
      {
        DeviceEventArgs evt = new DeviceEventArgs( DriveFromVolume( volume));
        switch ( eventType)
        {
          case NativeMethods.DBT_DEVICEARRIVAL:
          {
            FireDeviceArrivalNotificationEvent( evt);
            break;
          }
          case NativeMethods.DBT_DEVICEREMOVECOMPLETE:
          {
            FireDeviceRemoveCompleteNotificationEvent( evt);
            break;
          }
        }
      }
      return NativeMethods.NO_ERROR;
    }

    /// <summary>
    /// The drive string of a volume BackupRule.PathAsVolume gave: "C:\" for "\\.\C:"; any other
    /// volume is its own drive string.
    /// </summary>
    protected static string DriveFromVolume( string volume)
    {
      if ( volume.StartsWith( "\\\\.\\") && 6 == volume.Length)
      {
        return volume.Substring( 4) + "\\";
      }
      return volume;
    }

    static ZALTAFENWinService _instance;

    /// <summary>
    /// Here a destination folder plays the part of the volume a backup goes to, so the
    /// destinations of the cached rules are registered as well, at start and whenever rules were
    /// set: their going away and coming back reach the Controller as a device's removal and
    /// arrival.
    /// </summary>
    unsafe
    internal static void RegisterDestinations()
    {
      if ( null == _instance)
      {
        return;
      }
      foreach ( BackupRule rule in Settings.Singleton.GetRules())
      {
        if ( !String.IsNullOrEmpty( rule.Destination) && !_instance._mapDeviceToNotify->Map.ContainsKey( rule.Destination))
        {
          _instance.RegisterDeviceNotificationW( rule.Destination);
        }
      }
    }

    /// <summary>
    /// Registers the service for the arrival and removal of a volume and keeps the notification
    /// in both maps.
    /// </summary>
    unsafe
    protected void RegisterDeviceNotificationW( string volume)
    {
      void* hDevNotify = NativeMethods.RegisterDeviceNotificationW( _serviceHandle, volume);
      if ( null != hDevNotify)
      {
        _hDevNotify = hDevNotify;
        _mapNotifyToDevice->Map[ new IntPtr( hDevNotify)] = volume;
        _mapDeviceToNotify->Map[ volume] = new IntPtr( hDevNotify);
      }
    }
  }
}

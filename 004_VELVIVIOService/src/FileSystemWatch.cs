/*
 * Keeps two static work queues, one of volumes and one of change items, each paired with a
 * manual-reset native event that is set after items are added. Each enqueue locks its queue
 * object, adds the items, releases the lock, then signals the event, so a consumer can wait on the
 * event and drain the queue. A separate auto-reset event flags rule changes. Each instance holds a
 * controller and a list of watched volume names.
 */
using System;
using System.Collections.Generic;

using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class FileSystemWatch : Throttle, IDisposable
{
    protected List<string> _watchVolumes;

    protected static Queue<WatchVolume> _journalQueue = new Queue<WatchVolume>();
    /// <summary>
    /// The static events are created once at type initialization and shared by all instances.
    /// </summary>
    protected static unsafe void* _hEventJournal = NativeMethods.CreateEventW( null, 1, 0, null);

    protected static Queue<ChangeItem> _changeQueue = new Queue<ChangeItem>();
    protected static unsafe void* _hEventChange = NativeMethods.CreateEventW( null, 1, 0, null);

    /// <summary>
    /// Auto-reset: one wait consumes the signal, so several SetRulesChanged calls before a wait
    /// collapse into a single wake-up.
    /// </summary>
    protected static unsafe void* _hRulesChangedEvent = NativeMethods.CreateEventW( null, 0, 0, null);

    protected Controller _controller;

    public static unsafe void EnqueueVolume( WatchVolume[] volumes)
    {
      Monitor.Enter( _journalQueue);
      try
      {
        // The whole batch goes in under one lock; if the array is null, the exception is thrown
        // inside the try, the lock is still released, and the event is not set.
        for ( int index = 0; index < volumes.Length; index++)
        {
          _journalQueue.Enqueue( volumes[ index]);
        }
      }

      finally
      {
        Monitor.Exit( _journalQueue);
      }

      // Signalling after the lock is released lets a woken consumer take the queue lock at once.
      NativeMethods.SetEvent( _hEventJournal);
    }

    public static unsafe void EnqueueVolume( WatchVolume volume)
    {
      Monitor.Enter( _journalQueue);
      try
      {
        _journalQueue.Enqueue( volume);
      }
      finally
      {
        Monitor.Exit( _journalQueue);
      }

      NativeMethods.SetEvent( _hEventJournal);
    }

    public static unsafe void EnqueueChange( ChangeItem[] changes)
    {
      Monitor.Enter( _changeQueue);
      try
      {
        for ( int index = 0; index < changes.Length; index++)
        {
          _changeQueue.Enqueue( changes[ index]);
        }
      }
      finally
      {
        Monitor.Exit( _changeQueue);
      }

      NativeMethods.SetEvent( _hEventChange);
    }

    public static unsafe void SetRulesChanged()
    {
      NativeMethods.SetEvent( _hRulesChangedEvent);
    }

    public FileSystemWatch( Controller controller)
    {
      _controller = controller;
      _watchVolumes = new List<string>();
    }

    private void DisposeManaged()
    {
      ReleaseUnmanaged();
    }

    private void ReleaseUnmanaged()
    {}

    /// <summary>
    /// The bool carries a one-byte marshalling attribute; both branches end in the same empty
    /// ReleaseUnmanaged, so disposing releases no handles here.
    /// </summary>
    protected virtual void Dispose( [MarshalAs( UnmanagedType.U1)] bool dispose)
    {
      if ( dispose)
      {
        DisposeManaged();
      }
      else
      {
        ReleaseUnmanaged();
      }
    }

    public void Dispose()
    {
      Dispose( true);
      GC.SuppressFinalize( this);
    }
}

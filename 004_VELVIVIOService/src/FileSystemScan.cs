using System;
using System.ServiceProcess;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using VELVIVIO;

// This class abstracts the file system scan.
// Paths to be scanned are queued here for use by this class.
partial class FileSystemScan : Throttle
{
	protected static Queue<String> _queue;
	protected static unsafe void* _hScanEvent;
	protected static unsafe void* _hRulesChangedEvent;
	protected static unsafe void* _hRetrieveFoldersChangedEvent;
	protected Controller _controller;

	// Enqueue path for scanning. We allow multiple threads to cause enqueues.
	// The list of paths is assumed to contain subordinate files.
	public static unsafe void EnqueuePath(String[] paths)
	{
		// Only the enqueue is under the lock; the event is set after release, so the woken scanner
		// can take the lock at once.
		lock (_queue)
		{
			for (int i = 0, n = paths.Length; i < n; i++)
			{
				_queue.Enqueue(paths[i]);
			}
		}
		// Set once after the whole array is queued, so one wake-up sees the full batch.
		NativeMethods.SetEvent(_hScanEvent);
	}
	// Enqueue path for scanning. We allow multiple threads to cause enqueues.
	// The list of paths is assumed to contain subordinate files.
	public static unsafe void EnqueuePath(String path)
	{
		lock (_queue)
		{
			_queue.Enqueue(path);
		}
		NativeMethods.SetEvent(_hScanEvent);
	}

	// Set an event from the configuration database to tell this service
	// that the configured backup sources have changed.
	public static unsafe void SetRulesChanged()
	{
		NativeMethods.SetEvent(_hRulesChangedEvent);
	}
	public static unsafe void SetRetrieveFoldersChanged()
	{
		NativeMethods.SetEvent(_hRetrieveFoldersChangedEvent);
	}

	// Constructor
	public FileSystemScan(Controller controller)
	{
		_controller = controller;
	}

	// Static constructor
	static unsafe FileSystemScan()
	{
		_queue = new Queue<String>();
		// The scan event is manual-reset (second argument 1): it stays signalled until reset, so
		// many enqueues before the scanner wakes collapse into one signal. The two change events
		// are auto-reset and release one waiter per set.
		_hScanEvent = NativeMethods.CreateEventW(null, 1, 0, null);
		_hRulesChangedEvent = NativeMethods.CreateEventW(null, 0, 0, null);
		_hRetrieveFoldersChangedEvent = NativeMethods.CreateEventW(null, 0, 0, null);
	}
}

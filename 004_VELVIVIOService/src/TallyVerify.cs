/*
 * Keeps a static queue of paths for verification. Both EnqueuePath overloads add under the lock
 * and then set a shared manual-reset event, and a device arrival enqueues its volume. A rules
 * change signals a separate auto-reset event.
 */
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;
using Microsoft.Win32;
using System.Net.Mail;
using System.Collections.Generic;
using System.Data.SQLite;

partial class TallyVerify : Throttle
{

        protected static Queue<string> _queue = new Queue<string>();
        protected static unsafe void *_hEvent = NativeMethods.CreateEventW(null, 1, 0, null);
        protected static unsafe void *_hRulesChangedEvent = NativeMethods.CreateEventW(null, 0, 0, null);

        protected Controller _controller;

        /// <summary>
        /// The event is set once per batch, after the lock is released; a null array throws at
        /// Length before anything is queued.
        /// </summary>
        public static unsafe void EnqueuePath(string[] paths)
        {
            lock (_queue)
            {
                for (int i = 0, c = paths.Length; i < c; ++i)
                    _queue.Enqueue(paths[i]);
            }
            NativeMethods.SetEvent(_hEvent);
        }

        public static unsafe void EnqueuePath(string path)
        {
            lock (_queue)
            {
                _queue.Enqueue(path);
            }
            NativeMethods.SetEvent(_hEvent);
        }

        public void OnDeviceArrival(DeviceEventArgs e)
        {
            EnqueuePath(e.Volume);
        }

        public static unsafe void SetRulesChanged()
        {
            NativeMethods.SetEvent(_hRulesChangedEvent);
        }

        public TallyVerify(
            Controller controller
            )
        {
            _controller = controller;
        }
}

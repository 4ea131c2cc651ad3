// Stand-in of the drive manager COM server of 002_MiteNia (a device's server), whose class cannot
// be created under Mono on Linux, which has no COM. It plays the drive manager's connection point
// for _IDriveManagerEvents: FindConnectionPoint, Advise and Unadvise do the work; the members the
// event provider does not call throw. The device's work is done on this machine's mounts: about
// once a second the mount points of /proc/mounts are compared with the ones seen before, and every
// advised sink gets ApolloDriveAdded for each mount point that appeared and ApolloDriveRemoved for
// each one that went away. The mounts there at creation raise no event.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace MiteNia
{
    public sealed class DriveManagerStandIn : IConnectionPointContainer, IConnectionPoint
    {
        /// <summary>
        /// How often the mounts are read, in milliseconds.
        /// </summary>
        public static int PollInterval = 1000;

        private readonly Dictionary<int, _IDriveManagerEvents> _sinks = new Dictionary<int, _IDriveManagerEvents>();
        private int _lastCookie;
        private HashSet<string> _mounts = new HashSet<string>(Mounts());
        private readonly Timer _poll;

        public DriveManagerStandIn()
        {
            _poll = new Timer(state => Poll(Mounts()), null, PollInterval, PollInterval);
        }

        /// <summary>
        /// The cookies of the sinks advised now.
        /// </summary>
        public int[] Advised
        {
            get { lock (_sinks) return _sinks.Keys.ToArray(); }
        }

        /// <summary>
        /// The mount points of this machine: the second field of each line of /proc/mounts.
        /// </summary>
        private static IEnumerable<string> Mounts()
        {
            return File.ReadAllLines("/proc/mounts").Select(line => line.Split(' ')[1]);
        }

        /// <summary>
        /// Compares the mount points with the ones seen before and fires ApolloDriveAdded for each
        /// new one and ApolloDriveRemoved for each gone one at every advised sink.
        /// </summary>
        public void Poll(IEnumerable<string> mountPoints)
        {
            HashSet<string> now = new HashSet<string>(mountPoints);
            int added, removed;
            List<_IDriveManagerEvents> sinks;
            lock (_sinks)
            {
                added = now.Count(m => !_mounts.Contains(m));
                removed = _mounts.Count(m => !now.Contains(m));
                _mounts = now;
                sinks = new List<_IDriveManagerEvents>(_sinks.Values);
            }
            for (int i = 0; i < added; i++)
                foreach (_IDriveManagerEvents sink in sinks)
                    sink.ApolloDriveAdded();
            for (int i = 0; i < removed; i++)
                foreach (_IDriveManagerEvents sink in sinks)
                    sink.ApolloDriveRemoved();
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            // The drive manager has one connection point; for any other interface it answers
            // CONNECT_E_NOCONNECTION.
            if (riid != typeof(_IDriveManagerEvents).GUID)
                throw new COMException("No connection point for " + riid, unchecked((int)0x80040200));
            ppCP = this;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            lock (_sinks)
            {
                pdwCookie = ++_lastCookie;
                _sinks.Add(pdwCookie, (_IDriveManagerEvents)pUnkSink);
            }
        }

        public void Unadvise(int dwCookie)
        {
            lock (_sinks) _sinks.Remove(dwCookie);
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotSupportedException(); }
        public void GetConnectionInterface(out Guid pIID) { throw new NotSupportedException(); }
        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { throw new NotSupportedException(); }
        public void EnumConnections(out IEnumConnections ppEnum) { throw new NotSupportedException(); }
    }
}

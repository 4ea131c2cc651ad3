using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using MiteNia;
using Xunit;

namespace Tests.MiteNia
{
    /// <summary>
    /// Plain managed stand-in of the drive manager's connection point: records what the event
    /// provider asks of it and fires events at the advised sinks as the COM server would.
    /// </summary>
    internal sealed class FakeConnectionPoint : IConnectionPointContainer, IConnectionPoint
    {
        public readonly List<Guid> Found = new List<Guid>();
        public readonly Dictionary<int, object> Sinks = new Dictionary<int, object>();
        public readonly List<int> Unadvised = new List<int>();
        private int _nextCookie = 100;

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP) { Found.Add(riid); ppCP = this; }
        public void Advise(object pUnkSink, out int pdwCookie) { pdwCookie = _nextCookie++; Sinks.Add(pdwCookie, pUnkSink); }
        public void Unadvise(int dwCookie) { Unadvised.Add(dwCookie); Sinks.Remove(dwCookie); }

        public void FireAdded() { foreach (object s in new List<object>(Sinks.Values)) ((_IDriveManagerEvents)s).ApolloDriveAdded(); }
        public void FireRemoved() { foreach (object s in new List<object>(Sinks.Values)) ((_IDriveManagerEvents)s).ApolloDriveRemoved(); }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotSupportedException(); }
        public void GetConnectionInterface(out Guid pIID) { throw new NotSupportedException(); }
        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { throw new NotSupportedException(); }
        public void EnumConnections(out IEnumConnections ppEnum) { throw new NotSupportedException(); }
    }

    public class EventProviderTests
    {
        private readonly FakeConnectionPoint _cp = new FakeConnectionPoint();
        private readonly _IDriveManagerEvents_Event _events;
        private int _added, _removed, _otherAdded;

        public EventProviderTests()
        {
            // The runtime finds the provider through the event interface's attribute and hands it
            // the COM object as the connection point container; do the same here.
            var attr = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_IDriveManagerEvents_Event), typeof(ComEventInterfaceAttribute));
            Assert.Equal(typeof(_IDriveManagerEvents), attr.SourceInterface);
            _events = (_IDriveManagerEvents_Event)Activator.CreateInstance(attr.EventProvider, _cp);
        }

        private void OnAdded() { _added++; }
        private void OnRemoved() { _removed++; }
        private void OnOtherAdded() { _otherAdded++; }

        [Fact]
        public void AddingHandlersAdvisesOneSinkEachOnTheEventInterface_AndEventsReachTheirHandlers()
        {
            _events.ApolloDriveAdded += OnAdded;
            _events.ApolloDriveRemoved += OnRemoved;

            Assert.Equal(new[] { typeof(_IDriveManagerEvents).GUID }, _cp.Found);
            Assert.Equal(2, _cp.Sinks.Count);

            _cp.FireAdded();
            Assert.Equal(1, _added);
            Assert.Equal(0, _removed);
            _cp.FireRemoved();
            Assert.Equal(1, _added);
            Assert.Equal(1, _removed);
        }

        [Fact]
        public void RemovingAHandlerUnadvisesOnlyItsSink()
        {
            _events.ApolloDriveAdded += OnAdded;
            _events.ApolloDriveAdded += OnOtherAdded;
            _events.ApolloDriveRemoved += OnRemoved;
            int otherCookie = new List<int>(_cp.Sinks.Keys)[1];

            _events.ApolloDriveRemoved -= OnOtherAdded;   // added to the other event only: nothing happens
            Assert.Empty(_cp.Unadvised);

            _events.ApolloDriveAdded -= OnOtherAdded;
            Assert.Equal(new[] { otherCookie }, _cp.Unadvised);

            _cp.FireAdded();
            _cp.FireRemoved();
            Assert.Equal(1, _added);
            Assert.Equal(0, _otherAdded);
            Assert.Equal(1, _removed);
        }

        [Fact]
        public void DisposeUnadvisesEverySinkStillHeld()
        {
            _events.ApolloDriveAdded += OnAdded;
            _events.ApolloDriveRemoved += OnRemoved;
            var cookies = new List<int>(_cp.Sinks.Keys);

            // Dispose runs the provider's finalizer through reflection; its ReleaseComObject of
            // the managed stand-in throws inside the finalizer's catch, so Dispose returns normally.
            ((IDisposable)_events).Dispose();

            Assert.Equal(cookies, _cp.Unadvised);
            _cp.FireAdded();
            Assert.Equal(0, _added);
        }

        [Fact]
        public void RemovingTheLastHandlerUnadvisesThenReleaseComObjectRejectsAManagedConnectionPoint()
        {
            _events.ApolloDriveAdded += OnAdded;
            int cookie = new List<int>(_cp.Sinks.Keys)[0];

            // Not a COM object, so Marshal.ReleaseComObject throws after the Unadvise, and the
            // provider keeps its connection point: the next add advises without a new lookup.
            Assert.Throws<ArgumentException>(() => _events.ApolloDriveAdded -= OnAdded);
            Assert.Equal(new[] { cookie }, _cp.Unadvised);

            _events.ApolloDriveAdded += OnAdded;
            Assert.Single(_cp.Found);
            _cp.FireAdded();
            Assert.Equal(1, _added);
        }
    }
}

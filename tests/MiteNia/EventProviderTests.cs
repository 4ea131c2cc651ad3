using System;
using System.Runtime.InteropServices;
using System.Threading;
using MiteNia;
using Xunit;

namespace Tests.MiteNia
{
    /// <summary>
    /// The event provider on the drive manager's stand-in as its connection point. The stand-in's
    /// timer is off: the tests hand its poll their own mount lists.
    /// </summary>
    public class EventProviderTests
    {
        private readonly DriveManagerStandIn _dm;
        private readonly _IDriveManagerEvents_Event _events;
        private int _added, _removed, _otherAdded;

        public EventProviderTests()
        {
            DriveManagerStandIn.PollInterval = Timeout.Infinite;
            _dm = new DriveManagerStandIn();
            _dm.Poll(new[] { "/" });
            // The runtime finds the provider through the event interface's attribute and hands it
            // the COM object as the connection point container; do the same here.
            var attr = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_IDriveManagerEvents_Event), typeof(ComEventInterfaceAttribute));
            Assert.Equal(typeof(_IDriveManagerEvents), attr.SourceInterface);
            _events = (_IDriveManagerEvents_Event)Activator.CreateInstance(attr.EventProvider, _dm);
        }

        private void OnAdded() { _added++; }
        private void OnRemoved() { _removed++; }
        private void OnOtherAdded() { _otherAdded++; }
        private void Mount() { _dm.Poll(new[] { "/", "/media/usb" }); }
        private void Unmount() { _dm.Poll(new[] { "/" }); }

        [Fact]
        public void AddingHandlersAdvisesOneSinkEachOnTheEventInterface_AndEventsReachTheirHandlers()
        {
            // The stand-in, as the drive manager, has a connection point for the event interface only.
            _events.ApolloDriveAdded += OnAdded;
            _events.ApolloDriveRemoved += OnRemoved;
            Assert.Equal(2, _dm.Advised.Length);

            Mount();
            Assert.Equal(1, _added);
            Assert.Equal(0, _removed);
            Unmount();
            Assert.Equal(1, _added);
            Assert.Equal(1, _removed);
        }

        [Fact]
        public void RemovingAHandlerUnadvisesOnlyItsSink()
        {
            _events.ApolloDriveAdded += OnAdded;
            _events.ApolloDriveAdded += OnOtherAdded;
            _events.ApolloDriveRemoved += OnRemoved;
            int[] cookies = _dm.Advised;

            _events.ApolloDriveRemoved -= OnOtherAdded;   // added to the other event only: nothing happens
            Assert.Equal(cookies, _dm.Advised);

            _events.ApolloDriveAdded -= OnOtherAdded;
            Assert.Equal(new[] { cookies[0], cookies[2] }, _dm.Advised);

            Mount();
            Unmount();
            Assert.Equal(1, _added);
            Assert.Equal(0, _otherAdded);
            Assert.Equal(1, _removed);
        }

        [Fact]
        public void DisposeUnadvisesEverySinkStillHeld()
        {
            _events.ApolloDriveAdded += OnAdded;
            _events.ApolloDriveRemoved += OnRemoved;

            // Dispose runs the provider's finalizer through reflection; its ReleaseComObject of
            // the managed stand-in throws inside the finalizer's catch, so Dispose returns normally.
            ((IDisposable)_events).Dispose();

            Assert.Empty(_dm.Advised);
            Mount();
            Assert.Equal(0, _added);
        }
    }
}

using System.Collections.Generic;

/// <summary>
/// The upgrade worker: files of an older backup store, queued by Tally, are taken over into the
/// manifests, and an arriving destination may hold such a store. It runs until shutdown.
/// </summary>
partial class Upgrade : Throttle
{
    protected static Queue<MessageItem> _queue = new Queue<MessageItem>();
    protected static unsafe void* _hEvent = NativeMethods.CreateEventW(null, 1, 0, null);
    protected Controller _controller;

    public Upgrade(Controller controller)
    {
        _controller = controller;
    }

    public static unsafe void Enqueue(MessageItem item)
    {
        lock (_queue)
        {
            _queue.Enqueue(item);
        }
        NativeMethods.SetEvent(_hEvent);
    }

    public void OnDeviceArrival(DeviceEventArgs e)
    {
        DestinationArrived(e.Volume);
    }

    public unsafe void Run()
    {
        MessageItem item;
        int signalled;
        Bundles(false);
        // While bundles are under way it looks every second whether they are done.
        while (0 != (signalled = WaitAny(new void*[] { _controller.ShutdownEvent, _hEvent }, 0 == _bundles.Count ? NativeMethods.INFINITE : Poll)))
        {
            while (Take(_queue, _hEvent, out item))
            {
                UpgradeItem(item);
            }
            Bundles(-1 == signalled);
        }
    }

    partial void UpgradeItem(MessageItem item);
    partial void DestinationArrived(string volume);
}

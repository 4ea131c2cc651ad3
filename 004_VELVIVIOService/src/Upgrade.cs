using System.Collections.Generic;

/// <summary>
/// The upgrade worker: files of an older backup store, queued by Tally, are taken over into the
/// manifests, and an arriving destination may hold such a store. It runs until shutdown; the
/// upgrade itself belongs to the upgrade work.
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
        while (1 == WaitAny(new void*[] { _controller.ShutdownEvent, _hEvent }))
        {
            while (Take(_queue, _hEvent, out item))
            {
                UpgradeItem(item);
            }
        }
    }

    partial void UpgradeItem(MessageItem item);
    partial void DestinationArrived(string volume);
}

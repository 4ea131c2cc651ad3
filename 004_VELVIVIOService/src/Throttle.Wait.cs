using System.Collections.Generic;

/// <summary>
/// What every worker's Run loop shares: waiting on its events and taking items from its queues.
/// </summary>
partial class Throttle
{
    /// <summary>
    /// Waits until one of the events is signalled and returns its index; -1 when a handle is not
    /// valid. The first event is always the shutdown event, so it wins when several are set.
    /// </summary>
    protected static unsafe int WaitAny(void*[] events)
    {
        return WaitAny(events, NativeMethods.INFINITE);
    }

    /// <summary>
    /// The same, for at most milliseconds: -1 also when none was signalled in that time.
    /// </summary>
    protected static unsafe int WaitAny(void*[] events, uint milliseconds)
    {
        uint wait;
        fixed (void** handles = events)
        {
            wait = NativeMethods.WaitForMultipleObjects((uint)events.Length, handles, 0, milliseconds);
        }
        if (wait >= NativeMethods.WAIT_OBJECT_0 + (uint)events.Length)
        {
            return -1;
        }
        return (int)(wait - NativeMethods.WAIT_OBJECT_0);
    }

    /// <summary>
    /// Takes the next item of a queue whose manual-reset event tells it is not empty. The event is
    /// reset only under the queue's lock with the queue empty, so a producer's SetEvent after that
    /// point is never lost.
    /// </summary>
    protected static unsafe bool Take<T>(Queue<T> queue, void* hEvent, out T item)
    {
        item = default(T);
        lock (queue)
        {
            if (queue.Count > 0)
            {
                item = queue.Dequeue();
                return true;
            }
            NativeMethods.ResetEvent(hEvent);
            return false;
        }
    }
}

using System.Threading;

/// <summary>
/// The scheduler's thread: a timer ticks its event once a minute, and it runs until shutdown.
/// A request to refresh the statistics is passed on to RefreshStatistics.
/// </summary>
partial class Scheduler
{
    internal static int TickInterval = 60000;

    public Scheduler(Controller controller)
    {
        _controller = controller;
        _timer = new Timer(OnTick, null, TickInterval, TickInterval);
    }

    public unsafe void Run()
    {
        try
        {
            for (;;)
            {
                switch (WaitAny(new void*[] { _controller.ShutdownEvent, _hEvent, _hRefreshStatisticsEvent }))
                {
                    case 1:
                        NativeMethods.ResetEvent(_hEvent);
                        Tick();
                        break;
                    case 2:
                        RefreshStatistics();
                        break;
                    default:
                        return;
                }
            }
        }
        finally
        {
            _timer.Dispose();
        }
    }

    partial void Tick();
}

partial class Throttle
{
    /// <summary>
    /// Win32 thread priority values passed to SetThreadPriority.
    /// </summary>
    private const int THREAD_PRIORITY_IDLE = -15;
    private const int THREAD_PRIORITY_LOWEST = -2;
    private const int THREAD_PRIORITY_BELOW_NORMAL = -1;
    private const int THREAD_PRIORITY_NORMAL = 0;
    private const int THREAD_PRIORITY_ABOVE_NORMAL = 1;
    private const int THREAD_PRIORITY_HIGHEST = 2;

    /// <summary>
    /// GetCurrentThread refers to whichever thread runs this constructor, so that thread is put at
    /// normal priority, matching the Normal start value of _currentLevel.
    /// </summary>
    public unsafe Throttle()
    {
        NativeMethods.SetThreadPriority(NativeMethods.GetCurrentThread(), THREAD_PRIORITY_NORMAL);
    }

    protected VELVIVIO.ThrottleLevel _currentLevel = VELVIVIO.ThrottleLevel.Normal;

    unsafe public VELVIVIO.ThrottleLevel ThrottleLevel
    {
        get
        {
            return _currentLevel;
        }

        set
        {
            // Only a change of level calls SetThreadPriority, and it changes the thread executing
            // the setter. A worker must therefore be given its level on the thread that will run
            // it, as the Controller On* methods do before Run.
            if (value != _currentLevel)
            {
                _currentLevel = value;
                // Low maps to the highest priority and MaximumLow to idle; a level not listed is
                // stored without any priority call.
                switch (value)
                {
                    case VELVIVIO.ThrottleLevel.Low:
                            NativeMethods.SetThreadPriority(NativeMethods.GetCurrentThread(), THREAD_PRIORITY_HIGHEST);
                        break;

                    case VELVIVIO.ThrottleLevel.High:
                            NativeMethods.SetThreadPriority(NativeMethods.GetCurrentThread(), THREAD_PRIORITY_ABOVE_NORMAL);
                        break;

                    case VELVIVIO.ThrottleLevel.Normal:
                            NativeMethods.SetThreadPriority(NativeMethods.GetCurrentThread(), THREAD_PRIORITY_NORMAL);
                        break;

                    case VELVIVIO.ThrottleLevel.Idle:
                            NativeMethods.SetThreadPriority(NativeMethods.GetCurrentThread(), THREAD_PRIORITY_BELOW_NORMAL);
                        break;

                    case VELVIVIO.ThrottleLevel.MinimumLow:
                            NativeMethods.SetThreadPriority(NativeMethods.GetCurrentThread(), THREAD_PRIORITY_LOWEST);
                        break;

                    case VELVIVIO.ThrottleLevel.MaximumLow:
                            NativeMethods.SetThreadPriority(NativeMethods.GetCurrentThread(), THREAD_PRIORITY_IDLE);
                        break;
                }
            }
        }
    }
}

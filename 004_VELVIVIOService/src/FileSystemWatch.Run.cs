/// <summary>
/// The watcher's thread: it takes the volumes to watch and the changes found until shutdown.
/// </summary>
internal partial class FileSystemWatch
{
    public unsafe void Run()
    {
        WatchVolume volume;
        ChangeItem change;
        for (;;)
        {
            // The switch reads the wait result as a position in this array: 1 is the journal
            // queue, 2 the change queue and 3 rules changed; 0, the shutdown event, and any other
            // value end the thread.
            switch (WaitAny(new void*[] { _controller.ShutdownEvent, _hEventJournal, _hEventChange, _hRulesChangedEvent }))
            {
                case 1:
                    // Loops until Take yields nothing, so one signal can cover several queued
                    // volumes; the change case below drains its queue the same way.
                    while (Take(_journalQueue, _hEventJournal, out volume))
                    {
                        Watch(volume);
                    }
                    break;
                case 2:
                    while (Take(_changeQueue, _hEventChange, out change))
                    {
                        Change(change);
                    }
                    break;
                case 3:
                    RulesChanged();
                    break;
                default:
                    return;
            }
        }
    }

    partial void Watch(WatchVolume volume);
    partial void Change(ChangeItem change);
    partial void RulesChanged();
}

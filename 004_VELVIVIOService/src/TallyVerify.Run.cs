/// <summary>
/// The verifier's thread: it takes the queued volumes until shutdown. Verifying a volume's tally
/// belongs to the verify work.
/// </summary>
partial class TallyVerify
{
    public unsafe void Run()
    {
        string path;
        for (;;)
        {
            switch (WaitAny(new void*[] { _controller.ShutdownEvent, _hEvent, _hRulesChangedEvent }))
            {
                case 1:
                    while (Take(_queue, _hEvent, out path))
                    {
                        Verify(path);
                    }
                    break;
                case 2:
                    RulesChanged();
                    break;
                default:
                    return;
            }
        }
    }

    partial void Verify(string path);
    partial void RulesChanged();
}

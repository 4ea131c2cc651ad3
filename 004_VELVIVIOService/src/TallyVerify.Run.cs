/// <summary>
/// The verifier's thread: it takes the queued volumes until shutdown.
/// </summary>
partial class TallyVerify
{
    public unsafe void Run()
    {
        string path;
        for (;;)
        {
            switch (WaitAny(new void*[] { _controller.ShutdownEvent, _hEvent }))
            {
                case 1:
                    while (Take(_queue, _hEvent, out path))
                    {
                        Verify(path);
                    }
                    break;
                default:
                    return;
            }
        }
    }

    partial void Verify(string path);
}

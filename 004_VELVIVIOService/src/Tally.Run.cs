/// <summary>
/// The tally thread: it runs until shutdown and turns to its queue whenever items are enqueued.
/// </summary>
internal partial class Tally
{
	public unsafe void Run()
	{
		for (;;)
		{
			switch (WaitAny(new void*[] { _controller.ShutdownEvent, _hEvent, _hRetrieveFoldersChangedEvent }))
			{
				case 1:
					NativeMethods.ResetEvent(_hEvent);
					TallyQueue();
					break;
				case 2:
					RetrieveFoldersChanged();
					break;
				default:
					return;
			}
		}
	}

	partial void TallyQueue();
	partial void RetrieveFoldersChanged();
}

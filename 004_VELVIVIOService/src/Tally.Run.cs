/// <summary>
/// The tally thread: it runs until shutdown and turns to its queue whenever items are enqueued.
/// The TallyQueue itself and its items belong to the backup pipeline.
/// </summary>
internal partial class Tally
{
	public unsafe void Run()
	{
		for (;;)
		{
			switch (WaitAny(new void*[] { _controller.ShutdownEvent, _hEvent, _hRulesChangedEvent, _hRetrieveFoldersChangedEvent }))
			{
				case 1:
					NativeMethods.ResetEvent(_hEvent);
					TallyQueue();
					break;
				case 2:
					RulesChanged();
					break;
				case 3:
					RetrieveFoldersChanged();
					break;
				default:
					return;
			}
		}
	}

	partial void TallyQueue();
	partial void RulesChanged();
	partial void RetrieveFoldersChanged();
}

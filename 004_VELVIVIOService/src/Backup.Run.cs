/// <summary>
/// The backup thread: it runs until shutdown, turns to its queue whenever items are enqueued, and
/// takes the destinations that came back online from its verify queue: each is marked available
/// again and handed to the Controller, which tells the other workers and rescans it.
/// </summary>
internal partial class Backup
{
	public unsafe void Run()
	{
		string volume;
		for (;;)
		{
			switch (WaitAny(new void*[] { _controller.ShutdownEvent, _hEvent, _hVerifyEvent }))
			{
				case 1:
					NativeMethods.ResetEvent(_hEvent);
					BackupQueue();
					break;
				case 2:
					while (Take(_verifyQueue, _hVerifyEvent, out volume))
					{
						OnDeviceArrival(new DeviceEventArgs(volume));
						Controller.EnqueueVerify(volume);
					}
					break;
				default:
					return;
			}
		}
	}

	partial void BackupQueue();
}

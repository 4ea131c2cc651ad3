/// <summary>
/// The scanner's thread: it takes the queued paths until shutdown.
/// </summary>
partial class FileSystemScan
{
	public unsafe void Run()
	{
		string path;
		for (;;)
		{
			switch (WaitAny(new void*[] { _controller.ShutdownEvent, _hScanEvent, _hRetrieveFoldersChangedEvent }))
			{
				case 1:
					while (Take(_queue, _hScanEvent, out path))
					{
						Scan(path);
					}
					break;
				case 2:
					RetrieveFoldersChanged();
					break;
				default:
					return;
			}
		}
	}

	partial void Scan(string path);
	partial void RetrieveFoldersChanged();
}

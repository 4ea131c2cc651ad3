/// <summary>
/// The scanner's thread: it takes the queued paths until shutdown. Scanning a path and reloading
/// the retrieve folders belong to the backup pipeline.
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

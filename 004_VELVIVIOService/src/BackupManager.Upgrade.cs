/// <summary>
/// What the Upgrade worker asks of the shared state: whether the scanner or the tally is at work.
/// </summary>
public partial class BackupManager
{
  internal unsafe bool ScanningOrTallying
  {
    get
    {
      return NativeMethods.WAIT_OBJECT_0 == NativeMethods.WaitForSingleObject( _hScanningEvent, 0) || NativeMethods.WAIT_OBJECT_0 == NativeMethods.WaitForSingleObject( _hTallyingEvent, 0);
    }
  }
}

/// <summary>
/// One file found by a file system scan, carried to the scan consumer in a ScanMessageInfo.
/// </summary>
internal class ScanInfo
{
}

/// <summary>
/// What BackupManager tells its clients when a worker starts or stops working.
/// </summary>
public enum EventType
{
    BackingUpActive,
    BackingUpInactive,
    ScanningActive,
    ScanningInactive,
    TallyingActive,
    TallyingInactive
}

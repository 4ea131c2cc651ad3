namespace VELVIVIO
{
    /// <summary>
    /// The kind of a statistics item: a file seen on a source, a version, deleted or blacklisted
    /// file of a destination manifest, or a backup error.
    /// </summary>
    public enum StatisticType
    {
        DestinationType,
        Source,
        Version,
        Deleted,
        Blacklisted,
        Error
    }
}

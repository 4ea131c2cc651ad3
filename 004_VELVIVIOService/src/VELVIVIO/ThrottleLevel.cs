namespace VELVIVIO
{
    /// <summary>
    /// How hard the workers are held back. The names are inverted: Low is the least throttling
    /// (highest thread priority) and MaximumLow the most (idle priority); see Throttle.ThrottleLevel.
    /// A new Configuration starts at Normal.
    /// </summary>
    public enum ThrottleLevel
    {
        Normal,
        Low,
        High,
        Idle,
        MinimumLow,
        MaximumLow
    }
}

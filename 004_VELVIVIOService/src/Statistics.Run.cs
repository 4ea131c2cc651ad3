using System;
using System.Data;

/// <summary>
/// The statistics thread: DoWork drains the queued items whenever they are enqueued, until
/// shutdown. Its rules-changed event is only polled while an item is recorded.
/// </summary>
partial class Statistics
{
    public unsafe void Run()
    {
        while (1 == WaitAny(new void*[] { _controller.ShutdownEvent, _hStatisticsEvent }))
        {
            DoWork();
        }
    }

    /// <summary>
    /// The per-category totals of a user for a source and destination; they come with the
    /// statistics of the backup pipeline.
    /// </summary>
    public DataTable GetStatistics(int userID, string source, string destination)
    {
        throw new NotImplementedException("Statistics.GetStatistics comes with the backup pipeline");
    }
}

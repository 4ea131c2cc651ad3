using System;
using System.Data;
using VELVIVIO;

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

    static readonly string[] _categories = { Category.Mail.ID, Category.Documents.ID, Category.Pictures.ID, Category.Music.ID, Category.Movies.ID, Category.Other.ID };

    /// <summary>
    /// The per-category totals of a user for a source and a destination: for each category a
    /// Source row (the files the rules take on the source) and a DestinationType row (the files
    /// backed up from the source to the destination).
    /// </summary>
    public unsafe DataTable GetStatistics(int userID, string source, string destination)
    {
        DataTable t = CreateTable("Statistics");
        long sourceID = SourceID(source);
        long destinationID = DestinationID(destination);
        long files, bytes;
        UserStatistics statistics = null;
        try
        {
            statistics = UserStatisticsManager.Singleton.Lock(userID);
            foreach (string category in _categories)
            {
                statistics.GetStatistic(category, sourceID, -1, &files, &bytes);
                t.Rows.Add(category, StatisticType.Source, files, bytes);
                statistics.GetStatistic(category, sourceID, destinationID, &files, &bytes);
                t.Rows.Add(category, StatisticType.DestinationType, files, bytes);
            }
        }
        finally
        {
            UserStatisticsManager.Singleton.Unlock(statistics);
        }
        return t;
    }

    /// <summary>
    /// The id statistics keep a source under: its root's id in the source manifest.
    /// </summary>
    protected static long SourceID(string source)
    {
        Manifest manifest = null;
        string root = BackupRule.RootFromPath(source);
        try
        {
            manifest = ManifestManager.Singleton.Lock(root);
            return manifest.DirectoryID(root);
        }
        finally
        {
            ManifestManager.Singleton.Unlock(manifest);
        }
    }

    /// <summary>
    /// The id statistics keep a destination under: the rules' destination id.
    /// </summary>
    protected static long DestinationID(string destination)
    {
        return Settings.Singleton.GetDirectoryID(destination, false);
    }
}

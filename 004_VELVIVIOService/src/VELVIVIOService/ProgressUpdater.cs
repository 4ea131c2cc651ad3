using System;

namespace VELVIVIOService
{
    /// <summary>
    /// Told of the progress of one file's copy to its destination: it passes the bytes and files
    /// copied on to the statistics and to BackupManager's totals. A subclass adds the file to the
    /// destination manifest in UpdateManifest.
    /// </summary>
    internal class ProgressUpdater : IDisposable
    {
        protected string _path;
        protected string _file;
        protected long _sourceID;
        protected long _destinationID;
        protected long _fileID;

        public ProgressUpdater(string path, string file, long sourceID, long destinationID, long fileID)
        {
            _path = path;
            _file = file;
            _sourceID = sourceID;
            _destinationID = destinationID;
            _fileID = fileID;
        }

        public virtual void UpdateManifest(MessageItem item)
        {
        }

        public virtual void UpdateExtension(long bytes)
        {
            StatisticsItem item = new StatisticsItem();
            item.Path = _path;
            item.File = _file;
            item.SourceID = _sourceID;
            item.DestinationID = _destinationID;
            item.FileID = _fileID;
            item.Bytes = bytes;
            Statistics.Singleton.AddPairBackupExtension(item);
        }

        public virtual void UpdatePendingComplete(string source, string destination, long bytes, long files)
        {
            Statistics.Singleton.AddPairPendingTotalComplete(source, destination, bytes, files);
        }

        public virtual void UpdateFilesBackedUp(long files)
        {
            BackupManager.Singleton.AddTotalFilesBackedUp(files);
        }

        public virtual void UpdateBytesBackedUp(long bytes)
        {
            BackupManager.Singleton.AddTotalBytesBackedUp(bytes);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Provides a rename hook with an empty body, a subclass that inherits it unchanged, and a progress
 * updater for backups. Of the updater's overrides, only UpdateManifest does work: it writes a file
 * record into the destination manifest while ManifestManager holds that manifest locked. The
 * extension, pending-complete and count updates have empty bodies.
 */
using System;
namespace VELVIVIOService
{
    internal class FileRename
    {
        public FileRename()
        {
        }

        /// <summary>
        /// The body is empty, so calling it on FileRename or BackupFileRename does nothing.
        /// </summary>
        public virtual void Rename(String temp, String destFile,String destPath, MessageItem item, String uid, ProgressUpdater progress)
        {

        }
    }

    internal class BackupProgressUpdater : ProgressUpdater
    {

        public BackupProgressUpdater(String path, String file, Int64 sourceID, Int64 destinationID, Int64 fileID)
            : base(path, file, sourceID, destinationID, fileID)
        {}

        private void ReleaseManagedResources()
        {
        }

        /// <summary>
        /// Records one backed-up file: the UID comes from the inherited _file name, then the path's
        /// instance count and the file row are written under one lock.
        /// </summary>
        public override void UpdateManifest(MessageItem item)
        {
            Manifest manifest = null;
            String uid = null;
            try
            {
                uid = Utility.CreateUID(_file);
                // If Lock throws, manifest is still null and Unlock is called with null.
                manifest = ManifestManager.Singleton.Lock(item.destination);
                manifest.IncrementFileInstance(item.manifestPathID, _file);
                manifest.InsertFile(item.manifestRootID, item.manifestPathID, _file, uid, item.hash, item.attribs, item.bytes, item.Created, item.Modified);
            }
            finally
            {
                // This runs even if IncrementFileInstance or InsertFile throws, so the manifest
                // for item.destination is released before the exception moves up.
                ManifestManager.Singleton.Unlock(manifest);
            }
        }

        public override void UpdateExtension(long bytes)
        {
        }
        
        public override void UpdatePendingComplete(String source, String destination, long bytes, long files)
        {
        }

        public override void UpdateFilesBackedUp(long files)
        {
        }

        public override void UpdateBytesBackedUp(long bytes)
        {
        }

        /// <summary>
        /// When disposing is true, managed cleanup runs first, and base.Dispose(true) still runs if
        /// that cleanup throws. When it is false, the method goes straight to the base.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ReleaseManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }

	class BackupFileRename : FileRename
	{
			
		public BackupFileRename()
		{
		}
	}
}

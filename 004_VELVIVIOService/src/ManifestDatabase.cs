using System;
using System.IO;

/// <summary>
/// The manifest of a source or destination volume: its directories, files, versions and errors,
/// in an SQLite database of its own. What the service calls on it is declared here; the manifest
/// itself comes with the backup pipeline.
/// </summary>
partial class Manifest
{
    const string Pending = "The manifest comes with the backup pipeline";

    public static bool StoreHasManifest(string root) { throw new NotImplementedException(Pending); }
    public static void DeleteManifest(string destination) { throw new NotImplementedException(Pending); }
    public string GetPath(long id) { throw new NotImplementedException(Pending); }
    public string GetFileName(long fileID) { throw new NotImplementedException(Pending); }
    public long InsertFile(long rootID, long pathID, string file, string uid, string hash, int attribs, long bytes, DateTime created, DateTime modified) { throw new NotImplementedException(Pending); }
    public long InsertFile(long rootID, long pathID, string file, string uid, string hash, FileAttributes attribs, long bytes, DateTime created, DateTime modified) { throw new NotImplementedException(Pending); }
    public void UpdateFile(long pathID, long fileID, string file, string uid, string hash, long bytes, DateTime created, DateTime modified) { throw new NotImplementedException(Pending); }
    public void DeleteFile(long fileID) { throw new NotImplementedException(Pending); }
    public void IncrementFileInstance(long pathID, string file) { throw new NotImplementedException(Pending); }
    public void UpdateHash(long fileID, string hash) { throw new NotImplementedException(Pending); }
    public void InsertError(long fileID, int hrError, long bytes, string recheck) { throw new NotImplementedException(Pending); }
    public void DeleteError(long fileID) { throw new NotImplementedException(Pending); }
}

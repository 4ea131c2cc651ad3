// Stand-in for the volume shadow copies (VSS) of 004_VELVIVIOService, which cannot be had under
// Mono on Linux: a backup here copies from the live file, so a source volume's shadow gives each
// file's own path to read, and ending a source's backup has nothing to give back.
class Shadow
{
    protected string _root;

    public Shadow(string root)
    {
        _root = root;
    }

    // The path to read a file of the volume at: with no snapshot, the live file itself.
    public string FileName(string path)
    {
        return path;
    }

    public static void BackupComplete(long sourceID, bool flag)
    {
    }
}

// Stand-in for the volume shadow copies (VSS) of 004_VELVIVIOService, which cannot be had under
// Mono on Linux: a backup here copies from the live file, so a source volume's shadow gives each
// file's own path to read, and ending a source's backup has nothing to give back.
class Shadow
{
    public Shadow(string root)
    {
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

// Stand-in for the volume shadow copies (VSS) of 004_VELVIVIOService, which cannot be had under
// Mono on Linux: a backup here copies from the live file, so there is no snapshot to create or
// release, and ending a source's backup has nothing to give back.
class Shadow
{
    public static void BackupComplete(long sourceID, bool flag)
    {
    }
}

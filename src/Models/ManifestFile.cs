/*
 * Holds one validated update-list entry; Path uses backslashes, and CompressedRemotePath turns
 * them back into forward slashes and appends ".gz".
 */
namespace L2Launcher.Models;
public sealed class ManifestFile
{
    public required string Path{get;init;}
    public required string Hash{get;init;}
    public long Size{get;init;}
    public bool IsCritical{get;init;}
    public long ChangedAt{get;init;}
    public long ManifestExpiresAt{get;init;}
    public bool InstallOnce{get;init;}
    public string CompressedRemotePath=>Path.Replace('\\','/')+".gz";
}

/*
 * Refuses paths outside the client folder that pass through a link: the path itself, or any
 * existing folder above it, must not be a reparse point (a symbolic link or a junction). A path
 * that does not exist yet passes, so a folder can be checked before it is created.
 */
using System.IO;
namespace L2Launcher.Services;
public static class IntegrityCache
{
    public static void NoLinks(string path)
    {
        // The same walk as SignedRelease.Destination, but up to the filesystem root.
        for(string? p=Path.GetFullPath(path);p!=null;p=Path.GetDirectoryName(p)) if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("The path contains a directory link. Use a regular folder.");
    }
}

/*
 * Keeps the updater in a folder of its own: refuses a path that is not fully qualified, a
 * filesystem or drive root, and the shared well-known folders themselves (Windows, System, Program
 * Files, the user profile, Desktop, Documents, AppData, ProgramData and the temp folder). A folder
 * below one of them passes.
 */
using System.IO;
namespace L2Launcher.Services;
public static class InstallLocation
{
    static readonly Environment.SpecialFolder[] Shared={Environment.SpecialFolder.Windows,Environment.SpecialFolder.System,Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86,Environment.SpecialFolder.UserProfile,Environment.SpecialFolder.Desktop,Environment.SpecialFolder.MyDocuments,Environment.SpecialFolder.LocalApplicationData,Environment.SpecialFolder.ApplicationData,Environment.SpecialFolder.CommonApplicationData};
    public static void CheckDedicatedPath(string folder)
    {
        if(!Path.IsPathFullyQualified(folder))throw new InvalidDataException("Choose a full folder path for the updater.");
        string full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // GetDirectoryName is null only for a root, such as "C:\", "\\server\share" or "/".
        if(Path.GetDirectoryName(full)==null)throw new InvalidDataException("The updater cannot be installed into a drive root. Choose a folder of its own.");
        // Special folders that do not exist on this OS come back empty and are skipped.
        foreach(string shared in Shared.Select(Environment.GetFolderPath).Append(Path.GetTempPath()).Where(s=>s.Length>0))
            if(string.Equals(full,Path.TrimEndingDirectorySeparator(Path.GetFullPath(shared)),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The updater needs a folder of its own, not a shared system folder.");
    }
}

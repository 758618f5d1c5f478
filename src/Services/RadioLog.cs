/*
 * Appends timestamped, thread-tagged lines to one log file, one short write per call under a lock,
 * creating the folder if needed. When the file passes 200 KB, the next write moves it to a ".1"
 * file, replacing any older one, and starts a new file.
 */
using System.IO;
using System.Text;

namespace L2Launcher.Services;

/// <summary>
/// Best-effort appender for the radio host's log lines, written into the launcher's own log file
/// (%LOCALAPPDATA%\SelleNo\launcher.log).
/// Plain AppendAllText per line means the last line is intact even after a crash; when the file grows
/// past ~200 KB it is rolled to launcher.log.1.
/// </summary>
internal sealed class RadioLog
{
    const long MaxBytes = 200 * 1024;
    readonly string _path;
    readonly object _lock = new();

    public RadioLog(string path) => _path = path;

    public void Write(string message)
    {
        try
        {
            lock (_lock)
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var fi = new FileInfo(_path);
                // The size is checked before each write, so the file may exceed the limit by one
                // line.
                if (fi.Exists && fi.Length > MaxBytes)
                {
                    var old = _path + ".1";
                    File.Delete(old);
                    File.Move(_path, old);
                }

                // Local time with milliseconds and the managed thread id, so relay and request
                // threads can be told apart.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}{Environment.NewLine}";
                File.AppendAllText(_path, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never take the radio down.
        }
    }
}

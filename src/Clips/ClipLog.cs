/*
 * Appends timestamped lines, each tagged with a step, to a log file under the user's application
 * data folder. One lock serialises writers, and the file is started over once it grows past a size
 * cap.
 */
namespace EvsaZo.Clips;

/// <summary>
/// Writes clip-generation events to a file of their own.
/// </summary>
public static class ClipLog
{
    private const long MaxBytes = 512 * 1024;
    private static readonly object Lock = new();

    public static string FilePath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaZo", "clips.log");

    public static void Write(string step, string message)
    {
        try
        {
            lock (Lock)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                // Past 512 KiB the file is deleted and the next append recreates it. The log
                // therefore stays near the cap instead of growing without limit.
                if (System.IO.File.Exists(FilePath) && new System.IO.FileInfo(FilePath).Length > MaxBytes)
                    System.IO.File.Delete(FilePath);
                System.IO.File.AppendAllText(FilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{step}] {message}{Environment.NewLine}");
            }
        }
        catch { /* logging never interferes with recording */ }
    }
}

/*
 * Chooses, detects and starts the recording application selected by ClipSettings.IsStreamlabs.
 * Create builds the matching IRecorder. IsRunning looks for that family's process names, and
 * Launch tries a list of install paths. IsRecorderProcess checks a name against both families
 * regardless of the setting.
 */
using System.Diagnostics;
using System.IO;

namespace EvsaZo.Clips;

/// <summary>Fábrica y detección de grabadoras.</summary>
public static class RecorderFactory
{
    private static readonly string[] StreamlabsProcesses = { "Streamlabs Desktop", "Streamlabs OBS", "slobs" };
    private static readonly string[] ObsProcesses = { "obs64", "obs32", "obs" };

    public static IRecorder Create(ClipSettings s) => s.IsStreamlabs
        ? new StreamlabsRecorder(s.StreamlabsHost, s.StreamlabsPort, s.StreamlabsApiToken, s.RecordDir)
        : new ObsRecorder(s.ObsHost, s.ObsPort, s.ObsPassword, s.RecordDir);

    /// <summary>
    /// Matching ignores case and expects process names without ".exe", the same form
    /// Process.GetProcessesByName uses.
    /// </summary>
    public static bool IsRecorderProcess(string processName) =>
        StreamlabsProcesses.Concat(ObsProcesses).Contains(processName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True as soon as any one name of the selected family has at least one running process.
    /// </summary>
    public static bool IsRunning(ClipSettings s) =>
        (s.IsStreamlabs ? StreamlabsProcesses : ObsProcesses).Any(n => Process.GetProcessesByName(n).Length > 0);

    /// <summary>Arranca la grabadora configurada (minimizada) si está instalada.</summary>
    public static bool Launch(ClipSettings s)
    {
        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var candidates = s.IsStreamlabs
            ? new[]
            {
                s.StreamlabsPath,
                @"C:\Program Files\Streamlabs OBS\Streamlabs OBS.exe",
                @"C:\Program Files\Streamlabs Desktop\Streamlabs Desktop.exe",
                Path.Combine(localApp, @"Programs\Streamlabs Desktop\Streamlabs Desktop.exe"),
                Path.Combine(localApp, @"Programs\streamlabs-obs\Streamlabs OBS.exe"),
            }
            : new[] { s.ObsPath, @"C:\Program Files\obs-studio\bin\64bit\obs64.exe" };

        // The configured path is tried first, ahead of the default install locations, and blank or
        // non-existent paths are skipped. A start that throws falls through to the next candidate.
        // The method returns true on the first launch that does not throw and does not wait for
        // the application to become ready.
        foreach (var path in candidates.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)))
        {
            try
            {
                Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(path) ?? "",
                    WindowStyle = ProcessWindowStyle.Minimized,
                });
                return true;
            }
            catch { /* probar la siguiente ruta */ }
        }
        return false;
    }

    /// <summary>Carpeta por defecto = Vídeos del usuario.</summary>
    public static string DefaultRecordDirectory(string configured)
    {
        // A configured value that is empty or only whitespace counts as unset.
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
    }
}

using System.Runtime.CompilerServices;

// DiscordPresence.cs names System.Windows.Threading in a using line but uses nothing from it; this
// empty namespace lets the WPF-free test build take the file as it is.
namespace System.Windows.Threading { }

namespace EvsaZo.Tests.Support
{
    /// <summary>
    /// StreamDataService.Folder and the other data folders come from the ApplicationData folder,
    /// which on Linux follows XDG_CONFIG_HOME: it is pointed at a test folder before any test runs,
    /// so no test writes into the user's own data. The folder must exist, or ApplicationData is "".
    /// </summary>
    internal static class StreamDataFolders
    {
        [ModuleInitializer]
        internal static void UseTestAppData()
        {
            string current = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? "";
            if (!current.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
            {
                current = Path.Combine(Path.GetTempPath(), "evsazo-tests", "appdata");
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", current);
            }

            Directory.CreateDirectory(current);
        }
    }
}

// Test-side stand-in: SettingsService itself uses WPF types, so the tests give the WPF-free files
// that name it only its ini path, in a test folder.
namespace EvsaZo.Services;

public class SettingsService
{
    public static string IniPath { get; } = Path.Combine(Path.GetTempPath(), "evsazo-tests", "ixterel.ini");
}

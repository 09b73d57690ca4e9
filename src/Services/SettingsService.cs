/*
 * Keeps the user's overlay preferences as text values in one "Settings" section of a per-user ini
 * file, and keeps a per-user Run registry entry that starts the program with Windows. The ini path
 * is worked out once per process in a static property, and each instance opens it through its own
 * IniFile. Load builds an OverlaySettings from saved values or defaults, then takes one of three
 * paths: first-run placement, a one-time move from layout format 1 to 2, or a plain read of the
 * tour flag. Save and the single-value Save methods write values back, and Save also applies the
 * startup entry.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using EvsaZo.Models;
using EvsaZo.Views;
using Microsoft.Win32;

namespace EvsaZo.Services;

/// <summary>Lee y guarda las preferencias en un .ini por usuario y gestiona el inicio con Windows.</summary>
public class SettingsService
{
    /// <summary>
    /// Per-user Run key: Windows launches each program listed under it when the user signs in.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Serves both as the folder name under AppData and as the value name under the Run key.
    /// </summary>
    private const string AppName = "EvsaZo";
    /// <summary>
    /// Both names are currently equal: reading then skips the legacy migration, and a save deletes
    /// the entry just before it is rewritten.
    /// </summary>
    private const string AppNameLegacy = "EvsaZo";
    /// <summary>Sección del ini donde se guardan las preferencias.</summary>
    private const string SettingsSection = "Settings";
    /// <summary>Carpeta alternativa de AppData: la usan las pruebas, que no deben tocar los datos de verdad del usuario.</summary>
    private static readonly string? SettingsDirOverride =
        Environment.GetEnvironmentVariable("IXTEREL_SETTINGS_DIR");

    /// <summary>Ruta del archivo de preferencias, por usuario en AppData/Roaming.</summary>
    public static string IniPath { get; } = GetIniPath();

    /// <summary>Ruta del ini en %AppData%\<see cref="AppName"/>, o en la carpeta alternativa si la hay.</summary>
    private static string GetIniPath()
    {
        // When the override variable is set, its folder is used as it stands, with no AppName
        // subfolder added.
        var appData = SettingsDirOverride
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
        // Runs once, when IniPath is first initialised, so the ini file can be written later; it
        // does nothing if the folder already exists.
        Directory.CreateDirectory(appData);
        return Path.Combine(appData, "ixterel.ini");
    }

    /// <summary>
    /// Every read and write in this class goes through this one instance, always in
    /// SettingsSection.
    /// </summary>
    private readonly IniFile _ini;

    /// <summary>Versión del formato de posiciones: 1 por columnas, 2 sobre toda la pantalla.</summary>
    private const int LayoutVersion = 2;

    public SettingsService()
    {
        _ini = new IniFile(IniPath);
    }

    /// <summary>Carga las preferencias; las claves ausentes toman su valor por defecto.</summary>
    public OverlaySettings Load()
    {
        // Taken before anything else in this method, because the first-run branch below writes
        // keys to the same file.
        bool firstRun = !File.Exists(IniPath);

        // Each Read falls back to its default when the key is missing or does not parse. NaN means
        // no saved position, so the layout code places the widget itself. On first run
        // StartWithWindows is true without reading the registry, because the || short-circuits.
        var settings = new OverlaySettings
        {
            OverlayTop = ReadDouble(SettingsSection, nameof(OverlaySettings.OverlayTop), 152),
            OverlayLeft = ReadDouble(SettingsSection, nameof(OverlaySettings.OverlayLeft), 600),
            ShowTimingWidget = ReadBool(SettingsSection, nameof(OverlaySettings.ShowTimingWidget), true),
            ShowRivalWidget = ReadBool(SettingsSection, nameof(OverlaySettings.ShowRivalWidget), true),
            // Primer arranque: se registra en inicio sola. El conmutador de Ajustes lo puede apagar.
            StartWithWindows = firstRun || GetStartupWithWindows(),
            Language = ReadLanguage(),
            TimingWidgetLeft = ReadDouble(SettingsSection, nameof(OverlaySettings.TimingWidgetLeft), 530),
            TimingWidgetTop = ReadDouble(SettingsSection, nameof(OverlaySettings.TimingWidgetTop), 200),
            RivalWidgetLeft = ReadDouble(SettingsSection, nameof(OverlaySettings.RivalWidgetLeft), 900),
            RivalWidgetTop = ReadDouble(SettingsSection, nameof(OverlaySettings.RivalWidgetTop), 950),
            EnableLogging = ReadBool(SettingsSection, nameof(OverlaySettings.EnableLogging), false),
            ShowUndercutWidget = ReadBool(SettingsSection, nameof(OverlaySettings.ShowUndercutWidget), true),
            UndercutWidgetLeft = ReadDouble(SettingsSection, nameof(OverlaySettings.UndercutWidgetLeft), 1800),
            UndercutWidgetTop = ReadDouble(SettingsSection, nameof(OverlaySettings.UndercutWidgetTop), 700),
            ShowDuelWidget = ReadBool(SettingsSection, nameof(OverlaySettings.ShowDuelWidget), true),
            DuelWidgetLeft = ReadDouble(SettingsSection, nameof(OverlaySettings.DuelWidgetLeft), double.NaN),
            DuelWidgetTop = ReadDouble(SettingsSection, nameof(OverlaySettings.DuelWidgetTop), double.NaN),
            ShowMedalWidget = ReadBool(SettingsSection, nameof(OverlaySettings.ShowMedalWidget), true),
            MedalWidgetLeft = ReadDouble(SettingsSection, nameof(OverlaySettings.MedalWidgetLeft), double.NaN),
            MedalWidgetTop = ReadDouble(SettingsSection, nameof(OverlaySettings.MedalWidgetTop), double.NaN),
            ShowRebufoWidget = ReadBool(SettingsSection, nameof(OverlaySettings.ShowRebufoWidget), true),
            LayoutLeft = ReadDouble(SettingsSection, nameof(OverlaySettings.LayoutLeft), double.NaN),
            LayoutTop = ReadDouble(SettingsSection, nameof(OverlaySettings.LayoutTop), double.NaN),
            LayoutWidth = ReadDouble(SettingsSection, nameof(OverlaySettings.LayoutWidth), double.NaN),
            LayoutHeight = ReadDouble(SettingsSection, nameof(OverlaySettings.LayoutHeight), double.NaN),
            // Sin valor guardado (NaN) el widget sale contra su borde, como los demás.
            RebufoWidgetLeft = ReadDouble(SettingsSection, nameof(OverlaySettings.RebufoWidgetLeft), double.NaN),
            RebufoWidgetTop = ReadDouble(SettingsSection, nameof(OverlaySettings.RebufoWidgetTop), double.NaN),
            RaceFeedWidgetLeft = ReadDouble(SettingsSection, nameof(OverlaySettings.RaceFeedWidgetLeft), 40),
            RaceFeedWidgetTop = ReadDouble(SettingsSection, nameof(OverlaySettings.RaceFeedWidgetTop), 140),
        };

        // Compatibilidad: ajustes guardados por una versión antigua sin OverlayLeft/OverlayTop.
        if (!HasValue(SettingsSection, nameof(OverlaySettings.OverlayTop))
            || !HasValue(SettingsSection, nameof(OverlaySettings.OverlayLeft)))
        {
            // Only reached when either overlay coordinate has no value. The defaults are then
            // taken relative to the primary work area, which leaves out the taskbar. Example: a
            // work area with Top 40 and Left 0 gives OverlayTop 192 and OverlayLeft 600.
            var workArea = SystemParameters.WorkArea;
            settings.OverlayTop = workArea.Top + 152;
            settings.OverlayLeft = workArea.Left + 600;
        }

        // On first run the file had no keys, so the work-area values set above are replaced by NaN
        // here anyway.
        if (firstRun)
        {
            // Primer arranque: sin posiciones absolutas guardadas, cada widget
            // se coloca según la pantalla de este PC.
            settings.OverlayLeft = double.NaN;
            settings.OverlayTop = double.NaN;
            settings.TimingWidgetLeft = double.NaN;
            settings.TimingWidgetTop = double.NaN;
            settings.RivalWidgetLeft = double.NaN;
            settings.RivalWidgetTop = double.NaN;
            settings.UndercutWidgetLeft = double.NaN;
            settings.UndercutWidgetTop = double.NaN;
            settings.RaceFeedWidgetLeft = double.NaN;
            settings.RaceFeedWidgetTop = double.NaN;
            settings.ShowTour = true;
            // Stores the current format so the next Load takes the last branch instead of
            // migrating again.
            Write(SettingsSection, nameof(OverlaySettings.LayoutVersion), LayoutVersion.ToString());
            Write(SettingsSection, nameof(OverlaySettings.ShowTour), true.ToString());
        }
        else if (ReadDouble(SettingsSection, nameof(OverlaySettings.LayoutVersion), 1) < LayoutVersion)
        {
            // A missing LayoutVersion reads as 1, so files written before the key existed are
            // migrated. MigrateLayout stores version 2, so this happens once, and the tour is
            // shown again after the move.
            MigrateLayout(settings);
            settings.ShowTour = true;
            Write(SettingsSection, nameof(OverlaySettings.ShowTour), true.ToString());
        }
        else
        {
            // Normal start: the tour is shown only if true was saved; a missing or unreadable
            // value gives false.
            settings.ShowTour = ReadBool(SettingsSection, nameof(OverlaySettings.ShowTour), false);
        }

        // Skipped when the settings folder override is set, so runs that use it leave the user's
        // Run key alone.
        if (firstRun && SettingsDirOverride == null)
            SetStartupWithWindows(true);

        return settings;
    }

    /// <summary>Pasa las posiciones de las columnas (v1) a la capa sobre toda la pantalla (v2), recolocándolas para que cada widget caiga dentro de su área.</summary>
    private void MigrateLayout(OverlaySettings settings)
    {
        // Only the overlay and four widget positions go in; Duel, Medal and Rebufo keep their
        // loaded values. The returned map is read with the "Overlay" key as well as the four
        // widget keys.
        var areas = OverlayLayout.MigrateV1(settings.OverlayLeft, settings.OverlayTop, new Dictionary<string, Point>()
        {
            ["TimingWidget"] = new(settings.TimingWidgetLeft, settings.TimingWidgetTop),
            ["RivalWidget"] = new(settings.RivalWidgetLeft, settings.RivalWidgetTop),
            ["UndercutWidget"] = new(settings.UndercutWidgetLeft, settings.UndercutWidgetTop),
            ["RaceFeedWidget"] = new(settings.RaceFeedWidgetLeft, settings.RaceFeedWidgetTop),
        });

        (settings.OverlayLeft, settings.OverlayTop) = (areas["Overlay"].X, areas["Overlay"].Y);
        (settings.TimingWidgetLeft, settings.TimingWidgetTop) = (areas["TimingWidget"].X, areas["TimingWidget"].Y);
        (settings.RivalWidgetLeft, settings.RivalWidgetTop) = (areas["RivalWidget"].X, areas["RivalWidget"].Y);
        (settings.UndercutWidgetLeft, settings.UndercutWidgetTop) = (areas["UndercutWidget"].X, areas["UndercutWidget"].Y);
        (settings.RaceFeedWidgetLeft, settings.RaceFeedWidgetTop) = (areas["RaceFeedWidget"].X, areas["RaceFeedWidget"].Y);

        // SaveWidgetPosition appends "Left" and "Top" to each key, so "Overlay" becomes
        // OverlayLeft/OverlayTop and "TimingWidget" becomes TimingWidgetLeft/TimingWidgetTop.
        // These match the names Load reads, and the values are stored rounded to whole numbers.
        foreach (var (widget, area) in areas)
            SaveWidgetPosition(widget, area.X, area.Y);

        // Written after the positions, so the version only moves forward once they are stored.
        Write(SettingsSection, nameof(OverlaySettings.LayoutVersion), LayoutVersion.ToString());
    }

    /// <summary>
    /// Writes only this key; Save does not write ShowTour.
    /// </summary>
    public void SaveShowTour(bool value) => Write(SettingsSection, nameof(OverlaySettings.ShowTour), value.ToString());

    /// <summary>Guarda las preferencias y aplica el registro de inicio con Windows.</summary>
    public void Save(OverlaySettings settings)
    {
        // Numbers are formatted with the current culture, matching the parse in ReadDouble, and
        // are not rounded here. ShowTour, LayoutVersion, the Layout area and the scales are not
        // written by this method; they have their own writers.
        Write(SettingsSection, nameof(OverlaySettings.OverlayTop), settings.OverlayTop.ToString());
        Write(SettingsSection, nameof(OverlaySettings.OverlayLeft), settings.OverlayLeft.ToString());
        Write(SettingsSection, nameof(OverlaySettings.ShowTimingWidget), settings.ShowTimingWidget.ToString());
        Write(SettingsSection, nameof(OverlaySettings.ShowRivalWidget), settings.ShowRivalWidget.ToString());
        Write(SettingsSection, nameof(OverlaySettings.TimingWidgetLeft), settings.TimingWidgetLeft.ToString());
        Write(SettingsSection, nameof(OverlaySettings.TimingWidgetTop), settings.TimingWidgetTop.ToString());
        Write(SettingsSection, nameof(OverlaySettings.RivalWidgetLeft), settings.RivalWidgetLeft.ToString());
        Write(SettingsSection, nameof(OverlaySettings.RivalWidgetTop), settings.RivalWidgetTop.ToString());
        Write(SettingsSection, nameof(OverlaySettings.EnableLogging), settings.EnableLogging.ToString());
        Write(SettingsSection, nameof(OverlaySettings.ShowUndercutWidget), settings.ShowUndercutWidget.ToString());
        Write(SettingsSection, nameof(OverlaySettings.UndercutWidgetLeft), settings.UndercutWidgetLeft.ToString());
        Write(SettingsSection, nameof(OverlaySettings.UndercutWidgetTop), settings.UndercutWidgetTop.ToString());
        Write(SettingsSection, nameof(OverlaySettings.ShowDuelWidget), settings.ShowDuelWidget.ToString());
        Write(SettingsSection, nameof(OverlaySettings.DuelWidgetLeft), settings.DuelWidgetLeft.ToString());
        Write(SettingsSection, nameof(OverlaySettings.DuelWidgetTop), settings.DuelWidgetTop.ToString());
        Write(SettingsSection, nameof(OverlaySettings.ShowMedalWidget), settings.ShowMedalWidget.ToString());
        Write(SettingsSection, nameof(OverlaySettings.MedalWidgetLeft), settings.MedalWidgetLeft.ToString());
        Write(SettingsSection, nameof(OverlaySettings.MedalWidgetTop), settings.MedalWidgetTop.ToString());
        Write(SettingsSection, nameof(OverlaySettings.ShowRebufoWidget), settings.ShowRebufoWidget.ToString());
        Write(SettingsSection, nameof(OverlaySettings.RebufoWidgetLeft), settings.RebufoWidgetLeft.ToString());
        Write(SettingsSection, nameof(OverlaySettings.RebufoWidgetTop), settings.RebufoWidgetTop.ToString());
        Write(SettingsSection, nameof(OverlaySettings.RaceFeedWidgetLeft), settings.RaceFeedWidgetLeft.ToString());
        Write(SettingsSection, nameof(OverlaySettings.RaceFeedWidgetTop), settings.RaceFeedWidgetTop.ToString());
        // Written as given; any text other than "es" or "en" reads back as "auto".
        Write(SettingsSection, nameof(OverlaySettings.Language), settings.Language);
        // Runs after every ini write, so the registry entry follows the setting just saved.
        SetStartupWithWindows(settings.StartWithWindows);
    }

    /// <summary>Idioma guardado: "es", "en" o "auto" (sin valor explícito o valor desconocido, sigue el idioma del sistema).</summary>
    public string ReadLanguage()
    {
        // The match is exact and case-sensitive: "ES" or an empty value both give "auto".
        var raw = _ini.Read(SettingsSection, nameof(OverlaySettings.Language));
        return raw is "es" or "en" ? raw : "auto";
    }

    /// <summary>
    /// An empty value counts the same as a missing key.
    /// </summary>
    private bool HasValue(string section, string key) =>
        !string.IsNullOrEmpty(_ini.Read(section, key));

    /// <summary>
    /// Parses with the current culture; for example "1,5" gives 1.5 under Spanish formatting. Text
    /// that is missing or does not parse gives defaultValue.
    /// </summary>
    private double ReadDouble(string section, string key, double defaultValue) =>
        double.TryParse(_ini.Read(section, key), out var value) ? value : defaultValue;

    /// <summary>
    /// bool.TryParse accepts "True" or "false" in any letter case, which covers what bool.ToString
    /// writes.
    /// </summary>
    private bool ReadBool(string section, string key, bool defaultValue = false) =>
        bool.TryParse(_ini.Read(section, key), out var value) ? value : defaultValue;

    private void Write(string section, string key, string value) => _ini.Write(section, key, value);

    // ---------- Overlay de toda la pantalla ----------

    public void SaveShowTimingWidget(bool value) =>
        Write(SettingsSection, nameof(OverlaySettings.ShowTimingWidget), value.ToString());

    /// <summary>
    /// Math.Round rounds halves to even by default: a Left of 10.5 is stored as 10 and 11.5 as 12.
    /// </summary>
    public void SaveLayoutArea(Rect area)
    {
        Write(SettingsSection, nameof(OverlaySettings.LayoutLeft), Math.Round(area.Left).ToString());
        Write(SettingsSection, nameof(OverlaySettings.LayoutTop), Math.Round(area.Top).ToString());
        Write(SettingsSection, nameof(OverlaySettings.LayoutWidth), Math.Round(area.Width).ToString());
        Write(SettingsSection, nameof(OverlaySettings.LayoutHeight), Math.Round(area.Height).ToString());
    }

    /// <summary>
    /// The key is the widget name plus "Scale". It is parsed with the invariant culture, so "1.25"
    /// reads as 1.25 on any system; a missing or unreadable value gives scale 1.
    /// </summary>
    public double ReadWidgetScale(string widget) =>
        double.TryParse(_ini.Read(SettingsSection, widget + "Scale"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var scale) ? scale : 1;

    /// <summary>
    /// Written with the invariant culture, so ReadWidgetScale can read it back under any regional
    /// format.
    /// </summary>
    public void SaveWidgetScale(string widget, double scale) =>
        Write(SettingsSection, widget + "Scale", scale.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Keys are the widget name plus "Left"/"Top"; Load only picks them up when the name matches an
    /// OverlaySettings property prefix.
    /// </summary>
    public void SaveWidgetPosition(string widget, double left, double top)
    {
        Write(SettingsSection, widget + "Left", Math.Round(left).ToString());
        Write(SettingsSection, widget + "Top", Math.Round(top).ToString());
    }

    // ---------- Inicio con Windows ----------

    /// <summary>Lee HKCU\...\Run: acepta nombre nuevo y clave antigua «EvsaZo» (se borra al primer acceso).</summary>
    public bool GetStartupWithWindows()
    {
        try
        {
            // Opened writable because the legacy branch may add and delete values.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key is null)
                return false;

            bool hasNew = key.GetValue(AppName) is not null;
            // When the names differ, the old value is copied under the new name only if no new
            // entry exists and the old text is not empty, and then it is deleted.
            if (AppNameLegacy != AppName && key.GetValue(AppNameLegacy) is { } oldVal)
            {
                if (!hasNew && oldVal?.ToString() is { Length: > 0 } path)
                    key.SetValue(AppName, path);

                key.DeleteValue(AppNameLegacy, throwOnMissingValue: false);
                hasNew = true;
            }

            return hasNew;
        }
        catch
        {
            // Any registry failure is reported as "not registered".
            return false;
        }
    }

    public void SetStartupWithWindows(bool enabled)
    {
        // Every failure, including a missing Run key, is swallowed silently, with no log entry.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key is null)
                return;

            key.DeleteValue(AppNameLegacy, throwOnMissingValue: false);

            if (enabled)
            {
                // Tries the process path first, then the main module's file; if both are missing,
                // no value is written.
                var exePath = Environment.ProcessPath
                    ?? Process.GetCurrentProcess().MainModule?.FileName
                    ?? string.Empty;
                if (!string.IsNullOrEmpty(exePath))
                    key.SetValue(AppName, $"\"{exePath}\"");
            }
            else
            {
                key.DeleteValue(AppName, throwOnMissingValue: false);
            }
        }
        catch
        {
        }
    }
}

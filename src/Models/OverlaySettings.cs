namespace EvsaZo.Models
{
    /// <summary>
    /// Persisted overlay preferences; NaN positions mean the widget has no saved place yet.
    /// </summary>
    public class OverlaySettings
    {
        /// <summary>
        /// Fixed pixel defaults for first run before the user drags anything.
        /// </summary>
        public double OverlayTop { get; set; } = 152;
        public double OverlayLeft { get; set; } = 605;
        public bool ShowTimingWidget { get; set; } = true;
        public bool ShowRivalWidget { get; set; } = true;
        public bool StartWithWindows { get; set; } = true;

        // Idioma de la interfaz: "auto" (el de Windows), "es" o "en".
        public string Language { get; set; } = "auto";

        // Posición de la ventana "Timings".
        public double TimingWidgetLeft { get; set; } = 530;
        public double TimingWidgetTop { get; set; } = 200;

        // Posición del widget del rival.
        public double RivalWidgetLeft { get; set; } = 900;
        public double RivalWidgetTop { get; set; } = 950;

        // Widget Undercut.
        public bool ShowUndercutWidget { get; set; } = true;
        public double UndercutWidgetLeft { get; set; } = 1800;
        public double UndercutWidgetTop { get; set; } = 700;
        public bool ShowDuelWidget { get; set; } = true;
        /// <summary>
        /// NaN marks an unplaced widget, so code reading these must test double.IsNaN before using
        /// them as coordinates.
        /// </summary>
        public double DuelWidgetLeft { get; set; } = double.NaN;
        public double DuelWidgetTop { get; set; } = double.NaN;

        public bool ShowMedalWidget { get; set; } = true;
        public double MedalWidgetLeft { get; set; } = double.NaN;
        public double MedalWidgetTop { get; set; } = double.NaN;

        // Widget de rebufos (Slipstream).
        public bool ShowRebufoWidget { get; set; } = true;
        public double RebufoWidgetLeft { get; set; } = double.NaN;
        public double RebufoWidgetTop { get; set; } = double.NaN;

        // Posición del overlay; NaN = aún sin calcular.
        public double LayoutLeft { get; set; } = double.NaN;
        public double LayoutTop { get; set; } = double.NaN;
        public double LayoutWidth { get; set; } = double.NaN;
        public double LayoutHeight { get; set; } = double.NaN;
        /// <summary>Versión del formato de posiciones guardado en el ini.</summary>
        public int LayoutVersion { get; set; }

        public double RaceFeedWidgetLeft { get; set; } = 40;
        public double RaceFeedWidgetTop { get; set; } = 140;
        /// <summary>
        /// Defaults to false, unlike the other Show flags.
        /// </summary>
        public bool ShowTour { get; set; }

        /// <summary>
        /// Logging is off unless the user turns it on.
        /// </summary>
        public bool EnableLogging { get; set; } = false;
    }
}

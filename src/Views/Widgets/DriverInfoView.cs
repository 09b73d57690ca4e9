/*
 * Builds the rival-driver block of a broadcast widget as a WPF grid. Tiles turns the iRating, the
 * licence string and the week's series aggregates into value/label/tone cells, and Fill lays them
 * out as columns with a header row, a value row and a label row. LicenseBrush colours the licence
 * badge, and every other cell is coloured by tone from application brush resources. Flag and
 * FlagImage load and cache country flags on their own, outside that path. Brushes and the font are
 * read from Application.Current.Resources, so the layout methods need a running WPF application
 * that defines those keys.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvsaZo.Localization;
using EvsaZo.Models;
using HerboldRacing;

namespace EvsaZo.Views.Widgets;

/// <summary>
/// Información del rival: iRating, licencia y los agregados de la semana en la
/// serie. El color de la licencia se toma del DriverInfo del rival.
/// </summary>
public static class DriverInfoView
{
    /// <summary>
    /// Fill uses the tone to pick the value colour. License also swaps plain text for a coloured
    /// badge.
    /// </summary>
    public enum Tone { Neutral, Good, Bad, License }

    /// <summary>Una celda del bloque del rival: valor, etiqueta, tono y si
    /// pertenece a la semana en la serie.</summary>
    public readonly record struct Tile(string Value, string Label, Tone Tone, bool Week);

    /// <summary>
    /// Static and unsynchronized. A code whose image failed to load is stored with null, so it is
    /// not retried.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> FlagCache = new();

    /// <summary>Bandera por código de país, cacheada; null si no se puede cargar.</summary>
    public static BitmapImage? Flag(string? code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        if (FlagCache.TryGetValue(code, out var cached)) return cached;

        BitmapImage? image;
        try
        {
            image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri($"pack://application:,,,/Images/Flags/{code}.png");
            // OnLoad decodes the image during EndInit. Freeze then makes it immutable so it can be
            // shared. A missing resource throws here and is cached as null.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
        }
        catch { image = null; }

        return FlagCache[code] = image;
    }

    public static System.Windows.Controls.Image? FlagImage(string? code, double width = 18)
    {
        var flag = Flag(code);
        if (flag == null) return null;

        // The height keeps a 4:3 ratio, so the default width of 18 gives a height of 13.5.
        return new System.Windows.Controls.Image
        {
            Source = flag,
            Width = width,
            Height = width * 0.75,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    private static TextBlock Text(string text, Brush fg, FontWeight weight, double size = 13) => new()
    {
        Text = text,
        Foreground = fg,
        FontWeight = weight,
        FontSize = size,
        FontFamily = (FontFamily)Application.Current.Resources["BroadcastFont"],
        FontStretch = FontStretches.SemiCondensed,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Color hexadecimal RRGGBB (con o sin 0x) → pincel; si no se puede
    /// leer, gris translúcido.</summary>
    public static Brush LicenseBrush(string? hex)
    {
        var s = (hex ?? "").Trim();
        // For example, "0xFF8800" becomes "FF8800".
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];

        // Anything that is not exactly six hex digits after trimming falls back to the translucent
        // grey, including null or empty input.
        if (s.Length != 6 || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
            return new SolidColorBrush(Color.FromArgb(85, 168, 179, 199));

        // The shifts and byte casts split the value into channels: 0xFF8800 gives R=255, G=136,
        // B=0.
        return new SolidColorBrush(Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v));
    }

    /// <summary>Celdas del rival: iRating y licencia, y los datos de la semana
    /// (incidentes e iR por carrera, vuelta rápida) cuando los hay.</summary>
    public static List<Tile> Tiles(int iRating, string? license, DriverWeekStats week)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var tiles = new List<Tile>();

        // Sin iRating conocido no se muestra la celda.
        if (iRating > 0) tiles.Add(new Tile(iRating.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-ES")), L.T("iRATING"), Tone.Neutral, false));

        if (!string.IsNullOrWhiteSpace(license))
            tiles.Add(new Tile(license.Trim(), L.T("LICENCIA"), Tone.License, false));

        // Without week data, only the iRating and licence cells are returned.
        if (week == null || week.IsEmpty) return tiles;

        // The thresholds are inclusive: 2.0 is Good, 3.0 is Neutral and 4.0 is Bad.
        if (week.AvgIncidents is { } inc)
            tiles.Add(new Tile(inc.ToString("0.0", inv), L.T("INC/CARRERA"),
                inc <= 2 ? Tone.Good : inc >= 4 ? Tone.Bad : Tone.Neutral, true));

        // Values are rounded but keep their own sign, so -0.3 shows as "−0" with a Neutral tone
        // and 12.4 as "+12" with a Good tone.
        if (week.AvgIratingGain is { } gain)
            tiles.Add(new Tile((gain >= 0 ? "+" : "−") + Math.Abs(gain).ToString("0", inv), L.T("iR/CARRERA"),
                gain > 0.5 ? Tone.Good : gain < -0.5 ? Tone.Bad : Tone.Neutral, true));

        if (week.BestLap is { Length: > 0 } lap)
            tiles.Add(new(ShortLap(lap), L.T("V. RÁPIDA"), Tone.Neutral, true));

        return tiles;
    }

    /// <summary>Recorta el tiempo de vuelta a las décimas.</summary>
    public static string ShortLap(string lap)
    {
        // This truncates rather than rounds. "1:32.456" becomes "1:32.4", while "1:32.4" and text
        // without a dot come back unchanged.
        var p = lap.LastIndexOf('.');
        return p > 0 && lap.Length > p + 2 ? lap[..(p + 2)] : lap;
    }

    /// <summary>Rellena el panel con el bloque del rival: cabecera, celdas con
    /// valor y etiqueta y, si hay datos de la semana, su propia cabecera.</summary>
    public static void Fill(Panel panel, IRacingSdkSessionInfo.DriverInfoModel.DriverModel rival,
        DriverWeekStats week)
    {
        // The panel is cleared first, so with no cells it ends up empty.
        panel.Children.Clear();
        var tiles = Tiles(rival.IRating, rival.LicString, week);
        if (tiles.Count == 0) return;

        var muted = Res("BroadcastMutedBrush");

        var grid = new Grid();
        // Row 0 holds the headers. The value and label rows (1 and 2) are added after the loop.
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var rowHead = Text(L.T("RIVAL"), muted, FontWeights.Bold, 10);
        rowHead.Margin = new Thickness(0, 0, 0, 3);
        grid.Children.Add(rowHead);

        // weekStart is the first week column (-1 if there is none), col is the next free column,
        // and first stays true until a week cell is placed.
        int weekStart = -1, col = 0;
        var first = true;

        foreach (var t in tiles)
        {
            // A 1-pixel divider column is inserted once, before the first week cell, and only when
            // other cells precede it. It spans the value and label rows. For example, iRating,
            // licence, incidents and gain fill columns 0, 1, divider 2, then 3 and 4.
            if (t.Week && first && col > 0)
            {
                grid.ColumnDefinitions.Add(new() { Width = new GridLength(1) });
                var divider = new Border { Background = muted, Opacity = 0.35, Margin = new Thickness(0, 4, 0, 4) };
                Grid.SetColumn(divider, col++);
                Grid.SetRow(divider, 1);
                Grid.SetRowSpan(divider, 2);
                grid.Children.Add(divider);
            }
            if (t.Week && weekStart < 0) weekStart = col;
            if (t.Week) first = false;

            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

            FrameworkElement value;
            if (t.Tone == Tone.License)
            {
                // The badge colour comes from the rival's LicColor, not from the cell value.
                value = new Border
                {
                    Background = LicenseBrush(rival.LicColor),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 0, 6, 1),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = Text(t.Value, Brushes.White, FontWeights.Bold, 15),
                };
            }
            else
            {
                var color = t.Tone switch
                {
                    Tone.Good => Res("BroadcastGoodBrush"),
                    Tone.Bad => Res("BroadcastBadBrush"),
                    _ => Brushes.White,
                };
                value = Text(t.Value, color, FontWeights.Bold, 17);
            }
            value.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(value, col);
            Grid.SetRow(value, 1);
            grid.Children.Add(value);

            var label = Text(t.Label, muted, FontWeights.Bold, 9.5);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.Margin = new Thickness(0, 1, 0, 0);
            Grid.SetColumn(label, col);
            Grid.SetRow(label, 2);
            grid.Children.Add(label);

            col++;
        }

        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // The RIVAL header spans only the columns before the week block, 2 in the example above.
        // When every cell is a week cell, weekStart is 0, and Math.Max keeps the span at 1.
        Grid.SetColumnSpan(rowHead, Math.Max(1, weekStart < 0 ? col : weekStart));

        if (weekStart >= 0)
        {
            var head = Text(L.T("ESTA SEMANA EN LA SERIE"), muted, FontWeights.Bold, 10);
            head.HorizontalAlignment = HorizontalAlignment.Center;
            head.Margin = new Thickness(0, 0, 0, 3);
            Grid.SetColumn(head, weekStart);
            // In the example, the week header starts at column 3 and spans col − weekStart = 5 − 3
            // = 2 columns in row 0.
            Grid.SetColumnSpan(head, col - weekStart);
            grid.Children.Add(head);
        }

        panel.Children.Add(grid);
    }
}

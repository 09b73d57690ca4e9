using System;
using System.Globalization;
using System.Windows.Data;

namespace EvsaZo.Views.Widgets
{
    /// <summary>
    /// Times of the timing table as text: 34.5 s → "34.500", 75.25 s → "1:15.250". A zero time shows
    /// nothing; with ConverterParameter "+" (gaps and intervals) the text gets a leading "+".
    /// </summary>
    public class TimeSpanToStringConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not TimeSpan ts || ts <= TimeSpan.Zero) return "";
            string text = ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss\.fff")
                : ts.TotalMinutes >= 1 ? ts.ToString(@"m\:ss\.fff")
                : ts.ToString(@"s\.fff");
            return parameter as string == "+" ? "+" + text : text;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}

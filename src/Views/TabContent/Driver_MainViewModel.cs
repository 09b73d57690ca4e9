using EvsaZo.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace EvsaZo.Views.TabContent
{
    public class RaceDriver
    {
        public string Name { get; set; } = string.Empty;
        public int UserId { get; set; }
        public bool IsConnected { get; set; }
    }

    /// <summary>
    /// Any non-bool value, null included, collapses the element.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool isVisible)
                return isVisible ? Visibility.Visible : Visibility.Collapsed;
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Only Visible maps back to true; Hidden and Collapsed both give false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility visibility)
                return visibility == Visibility.Visible;
            return false;
        }
    }
}

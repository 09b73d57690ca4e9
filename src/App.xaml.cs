using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvsaZo.Localization;
using EvsaZo.Services;

namespace EvsaZo
{
    /// <summary>
    /// Arranque: fija el idioma antes de construir ninguna ventana y crea la ventana principal,
    /// que se muestra sola cuando iRacing está en primer plano.
    /// </summary>
    public partial class App : Application
    {
        private MainWindow? _mainWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            L.Init(new SettingsService().ReadLanguage());
            _mainWindow = new MainWindow();
        }

        /// <summary>Aviso breve en la esquina inferior derecha de la pantalla, que se cierra solo.</summary>
        public void ShowNotification(string title, string text)
        {
            var panel = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White });
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.White });
            var toast = new Window
            {
                Content = new Border { Child = panel, CornerRadius = new CornerRadius(4), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE0, 0x10, 0x13, 0x18)) },
                Width = 340, SizeToContent = SizeToContent.Height, WindowStyle = WindowStyle.None,
                AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
                Topmost = true, ShowInTaskbar = false, ShowActivated = false,
            };
            toast.Loaded += (_, _) =>
            {
                toast.Left = SystemParameters.WorkArea.Right - toast.ActualWidth - 12;
                toast.Top = SystemParameters.WorkArea.Bottom - toast.ActualHeight - 12;
            };
            var close = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            close.Tick += (_, _) => { close.Stop(); toast.Close(); };
            toast.Show();
            close.Start();
        }
    }
}

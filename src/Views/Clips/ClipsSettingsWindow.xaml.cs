using System.Windows;
using EvsaZo.ViewModels;

namespace EvsaZo.Views.Clips
{
    /// <summary>Ajustes de los clips sobre el ViewModel del panel; la contraseña va por su PasswordBox.</summary>
    public partial class ClipsSettingsWindow : Window
    {
        private readonly ClipsViewModel _viewModel;

        public ClipsSettingsWindow(ClipsViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            SecretBox.Password = viewModel.Secret;
            // The PasswordBox cannot be bound, so the secret reloaded for the chosen program is
            // pushed into it by hand.
            viewModel.SecretReloaded += OnSecretReloaded;
            Closed += (_, _) => viewModel.SecretReloaded -= OnSecretReloaded;
        }

        private void OnSecretReloaded(string secret) => SecretBox.Password = secret;

        private void SecretBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.Secret = SecretBox.Password;

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SaveSettings()) DialogResult = true;
        }
    }
}

// TEMPORARY (issue 7 removes this file): empty types so the full build gets past the XAML pass.
namespace EvsaZo.Views.Widgets { public class TimingDockTab : System.Windows.Controls.UserControl {} }

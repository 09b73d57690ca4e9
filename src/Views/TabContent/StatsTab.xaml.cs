/*
 * Hosts a user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace EvsaZo.Views.TabContent;

public partial class StatsTab : UserControl
{
    public StatsTab()
    {
        InitializeComponent();
    }

    public void Show(int seriesId, string hasSeriesChallenges)
    {
    }
}

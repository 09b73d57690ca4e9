using System.Windows;
using System.Windows.Controls;
using EvsaZo.Views.Clips;

namespace EvsaZo.Views.TabContent
{
    public partial class RaceTab : UserControl
    {
        public RaceTab()
        {
            InitializeComponent();
        }

        public void Initialize(EvsaZo.Providers.IRacingSession iRacingProvider)
        {
            // Only the clips panel is wired here: the MVP, press and notes panels follow their
            // services, which TabBar initialises.
            ClipsPanelControl.Initialize(iRacingProvider);
        }
    }
}

/*
 * A user control that switches between an info panel and a history panel and, when shown, may
 * blank the values in the challenges grid and load the customer's achievements. Show clears the
 * grid's column-2 text unless the flag is exactly "true". For a positive id it then starts an
 * unawaited load that moves the view from loading to either an empty notice or a newest-first
 * list.
 */
using System.Windows;
using System.Windows.Controls;
using EvsaZo.Services;
using EvsaZo.Repositories;
using EvsaZo.Models;

namespace EvsaZo.Views.TabContent
{
    public partial class ChallengesTab : UserControl
    {
        public ChallengesTab()
        {
            InitializeComponent();
        }

        private void BtnTabInfo_Checked(object sender, RoutedEventArgs e)
        {
            // The handler can run before the named panels are assigned, for example while the XAML
            // is still loading, so the null guard skips that early call.
            if (PanelInfo == null) return;
            PanelInfo.Visibility = Visibility.Visible;
            PanelHistory.Visibility = Visibility.Collapsed;
        }

        private void BtnTabHistory_Checked(object sender, RoutedEventArgs e)
        {
            if (PanelHistory == null) return;
            PanelInfo.Visibility = Visibility.Collapsed;
            PanelHistory.Visibility = Visibility.Visible;
        }

        public void Show(string hasChallenges, int custId = 0)
        {
            // Any value other than exactly "true", including null or "True", clears the cells. The
            // loop starts at 1, so the first child is never touched. Only TextBlocks in column 2
            // below row 0 are blanked: a cell at row 3, column 2 is cleared, while the header at
            // row 0 is kept.
            if (hasChallenges != "true")
            {
                for (int i = 1; i < GridChallenges.Children.Count; i++)
                {
                    var element = GridChallenges.Children[i];
                    int row = Grid.GetRow(element);
                    int col = Grid.GetColumn(element);
                    if (row > 0 && col == 2)
                    {
                        if (element is TextBlock tb) tb.Text = "";
                    }
                }
            }

            if (custId > 0)
            {
                // The task is not awaited, so Show returns at once and any exception from the load
                // is not observed here.
                _ = LoadAchievements(custId);
            }
        }

        private async Task LoadAchievements(int custId)
        {
            LoadingAchievements.Visibility = Visibility.Visible;
            NoAchievements.Visibility = Visibility.Collapsed;
            ListViewAchievements.Visibility = Visibility.Collapsed;

            var repo = new IracingRepository(new IxterelApiService());
            // The loading indicator stays visible until this await completes.
            var achievements = await repo.GetAchievements(custId);

            LoadingAchievements.Visibility = Visibility.Collapsed;

            if (!achievements.Any())
            {
                NoAchievements.Visibility = Visibility.Visible;
                return;
            }

            // Sorting by WeekStart descending puts the newest week at the top.
            ListViewAchievements.ItemsSource = achievements.OrderByDescending(a => a.WeekStart);
            ListViewAchievements.Visibility = Visibility.Visible;
        }
    }
}

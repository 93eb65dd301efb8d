/*
 * Code-behind for a card that, on UpdateFromData, swaps its shimmer placeholder for follower and
 * 12-hour kudos counts, localizes its label when constructed, and raises OpenCircleRequested from
 * its mouse-button handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services;

namespace lannotix.client.windows.Controls
{
    public partial class CircleCard : UserControl
    {
        public event Action OpenCircleRequested;

        public CircleCard()
        {
            InitializeComponent();
            // The label is localized only here, so a caller must rerun the public
            // ApplyLocalization after a language change.
            ApplyLocalization();
        }

        public void UpdateFromData(CircleDisplayData data)
        {
            // Hide shimmer, show content
            ShimmerRect.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Visible;

            FollowerCountText.Text = data.FollowerCount.ToString();
            KudosCountText.Text = data.Kudos12hCount.ToString();
        }

        public void ApplyLocalization()
        {
            FollowersLabel.Text = LocalizationService.GetLocalizedText("Followers", "Seguidores", "Seguidores");
        }

        private void Card_Click(object sender, MouseButtonEventArgs e)
        {
            // The null-conditional invoke makes a click with no subscribers a no-op.
            OpenCircleRequested?.Invoke();
        }
    }
}

/*
 * Shows the signed-in user's profile and subscription dates once the window has loaded. The data
 * comes from a freshly fetched profile or, when that fetch gives null, from the user AuthService
 * already holds.
 */
using System.Windows;
using BrireVo.Client.Services;

namespace BrireVo.Client.Views
{
    public partial class ProfileWindow : Window
    {
        public ProfileWindow(UserService userService, AuthService authService)
        {
            InitializeComponent();

            Loaded += async (s, e) =>
            {
                UserData? profile = await userService.GetProfileAsync() ?? authService.CurrentUser;
                if (profile == null)
                {
                    TxtUsername.Text = "Profil yüklenemedi";
                    return;
                }

                TxtUsername.Text = profile.Username;
                TxtEmail.Text = $"E-posta: {profile.Email}";
                TxtTikTok.Text = $"TikTok: {profile.TikTokUsername}";
                TxtSubscriptionStart.Text = $"Abonelik başlangıcı: {profile.SubscriptionStartDate:dd.MM.yyyy}";
                TxtSubscriptionEnd.Text = $"Abonelik bitişi: {profile.SubscriptionEndDate:dd.MM.yyyy}";
                // Remaining days are whole days cut toward zero, and a past end date shows 0, so
                // an end date 36 hours away shows 1. A null end date shows the "no subscription"
                // text rather than a count.
                TxtDaysLeft.Text = profile.SubscriptionEndDate == null
                    ? "Abonelik: Yok"
                    : $"Kalan gün: {Math.Max(0, (int)(profile.SubscriptionEndDate.Value - DateTime.Now).TotalDays)}";
            };
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

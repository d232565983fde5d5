/*
 * Offers the user a newer client version. The constructor shows the current and new versions, the
 * release notes and, for a mandatory update, a notice. The update button has UpdateService
 * download the installer, starts it through the shell and shuts the application down, while the
 * later button only closes the window.
 */
using System.Diagnostics;
using System.Windows;
using BrireVo.Client.Services;
using Serilog;

namespace BrireVo.Client.Views
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _updateInfo;
        private readonly UpdateService _updateService;

        public UpdateWindow(UpdateInfo updateInfo, UpdateService updateService)
        {
            InitializeComponent();
            _updateInfo = updateInfo;
            _updateService = updateService;

            TxtCurrentVersion.Text = $"Mevcut sürüm: {updateInfo.CurrentVersion}";
            TxtLatestVersion.Text = $"Yeni sürüm: {updateInfo.LatestVersion}";
            TxtReleaseNotes.Text = updateInfo.ReleaseNotes ?? "";
            TxtMandatory.Visibility = updateInfo.IsMandatory ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Downloads and starts the installer, then shuts the application down so the installer
        /// can replace it.
        /// </summary>
        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled while the download runs, so the update cannot be started
            // twice or the window dismissed halfway. They are enabled again only when the download
            // fails.
            BtnUpdate.IsEnabled = false;
            BtnLater.IsEnabled = false;
            TxtStatus.Text = "Güncelleme indiriliyor...";
            try
            {
                string installerPath = await _updateService.DownloadUpdateAsync(_updateInfo);
                Process.Start(new ProcessStartInfo { FileName = installerPath, UseShellExecute = true });

                // App shows a mandatory update with ShowDialog, and only a dialog has a result.
                if (_updateInfo.IsMandatory)
                {
                    DialogResult = true;
                }
                Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                // Failures from both the download and the installer start end up here. The status
                // line shows the message and the user can try again, because the application keeps
                // running.
                Log.Error(ex, "Update download failed");
                TxtStatus.Text = $"Güncelleme indirilemedi: {ex.Message}";
                BtnUpdate.IsEnabled = true;
                BtnLater.IsEnabled = true;
            }
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

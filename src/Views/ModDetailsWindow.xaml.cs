/*
 * Fills a read-only details window from one ModDetails value in the constructor. It shows the
 * mod's download state as the DownloadManager reports it when the window opens, and fetches the
 * mod image only after the window has loaded.
 */
using System.Windows;
using BrireVo.Client.Services;
using BrireVo.Core.Models;

namespace BrireVo.Client.Views
{
    public partial class ModDetailsWindow : Window
    {
        public ModDetailsWindow(ModDetails modDetails, DownloadManager downloadManager)
        {
            InitializeComponent();

            TxtName.Text = modDetails.Name;
            TxtGame.Text = $"Oyun: {modDetails.GameName}";
            TxtType.Text = $"Tip: {modDetails.ModType}";
            TxtDescription.Text = modDetails.Description ?? "";
            TxtSize.Text = $"Boyut: {modDetails.FileSizeMB:F2} MB";
            TxtJava.Text = modDetails.RequiresJava ? $"Java {modDetails.JavaVersion} gerektirir" : "Java gerekmez";
            // A null ExtrasFileSize counts as 0 bytes, and bytes are divided by 1048576 to give
            // MB, so 3145728 shows as "3.00 MB".
            TxtExtras.Text = modDetails.HasExtras
                ? $"Premium Özel: {modDetails.ExtrasFileName} ({(modDetails.ExtrasFileSize ?? 0) / 1048576.0:F2} MB)"
                : "Premium Özel yok";

            // The state is read once, so the label does not follow later progress.
            DownloadProgressInfo? progress = downloadManager.GetProgress(modDetails.Id);
            TxtDownloadState.Text = progress == null ? "İndirilmiyor" : $"İndirme: {progress.Status}";

            Loaded += async (s, e) =>
            {
                if (!string.IsNullOrEmpty(modDetails.ImageUrl))
                {
                    ImgMod.Source = await ImageLoadingService.Instance.LoadImageAsync(modDetails.ImageUrl);
                }
            };
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

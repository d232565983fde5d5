using System.Windows;
using BrireVo.Client.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace BrireVo.Client.Views
{
    public partial class LoginWindow : Window
    {
        private readonly AuthService _authService;
        private readonly SessionService _sessionService;
        private string? _twoFactorToken;

        public LoginWindow(AuthService authService, SessionService sessionService)
        {
            InitializeComponent();
            _authService = authService;
            _sessionService = sessionService;
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Giriş yapılıyor...");
            AuthResult result = await _authService.LoginAsync(TxtUsername.Text.Trim(), TxtPassword.Password);
            SetBusy(false, result.Success ? "" : result.Error);

            if (!result.Success)
                return;

            if (result.Requires2FA)
            {
                // The temporary token of the login is accepted only by verify-login.
                _twoFactorToken = result.Token;
                TwoFactorPanel.Visibility = Visibility.Visible;
                LoginPanel.Visibility = Visibility.Collapsed;
                TxtStatus.Text = "İki adımlı doğrulama kodu gerekli";
                return;
            }

            OpenMainWindow();
        }

        private async void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Kayıt yapılıyor...");
            AuthResult result = await _authService.RegisterAsync(TxtUsername.Text.Trim(), TxtEmail.Text.Trim(), TxtPassword.Password);
            SetBusy(false, result.Success ? result.Message : result.Error);
        }

        private async void BtnVerify_Click(object sender, RoutedEventArgs e)
        {
            string code = TxtTwoFactorCode.Text.Trim();
            bool isTotpCode = code.Length == 6 && code.All(char.IsDigit);
            var twoFactorAuthService = App.ServiceProvider.GetRequiredService<TwoFactorAuthService>();

            SetBusy(true, "Doğrulanıyor...");
            TwoFactorLoginResult verifyResult = await twoFactorAuthService.VerifyLogin2FAAsync(
                _twoFactorToken!,
                isTotpCode ? code : null,
                isTotpCode ? null : code);

            if (!verifyResult.Success || verifyResult.User == null)
            {
                SetBusy(false, verifyResult.Error ?? "Doğrulama başarısız");
                return;
            }

            AuthResult result = _authService.CompleteTwoFactorLogin(verifyResult.Token!, verifyResult.User);
            SetBusy(false, result.Success ? "" : result.Error);
            if (result.Success)
            {
                OpenMainWindow();
            }
        }

        private void OpenMainWindow()
        {
            _sessionService.StartHeartbeat();

            IServiceProvider services = App.ServiceProvider;
            var mainWindow = new MainWindow(
                _authService,
                _sessionService,
                services.GetRequiredService<ModService>(),
                services.GetRequiredService<DownloadManager>(),
                services.GetRequiredService<GameSessionService>(),
                services.GetRequiredService<UserService>());
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Log.Information("MainWindow opened for {Username}", _authService.CurrentUser?.Username);
            Close();
        }

        private void SetBusy(bool busy, string? status)
        {
            BtnLogin.IsEnabled = !busy;
            BtnRegister.IsEnabled = !busy;
            BtnVerify.IsEnabled = !busy;
            TxtStatus.Text = status ?? "";
        }
    }
}

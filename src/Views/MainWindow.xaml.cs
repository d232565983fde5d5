/*
 * Drives the client's main library window. It pages and filters the mod list from ModService,
 * sends each mod's download through DownloadManager, and when a download completes it installs or
 * launches the mod by its ModType, using the Type1, Type2 and Type3 handlers, while
 * GameSessionService records session start and end. The constructor wires DownloadManager and
 * SessionService events to handlers that marshal onto the UI thread. _downloadedMods carries a
 * mod's details from the download click to the completion event. Logout, window closing and
 * session expiry each run the same chain of handler cleanup and CleanupManager cleanup before the
 * heartbeat stops.
 */
using BrireVo.Client.Services;
using BrireVo.Client.Views;
using System.Diagnostics;
using System.Net.Http;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using WinForms = System.Windows.Forms;
using System.Drawing;
using BrireVo.Core.Models;

namespace BrireVo.Client.Views;

public partial class MainWindow : Window
{
    private readonly AuthService _authService;
    private readonly SessionService _sessionService;
    private readonly ModService _modService;
    private readonly DownloadManager _downloadManager;
    private readonly UserService _userService;
    private readonly GameSessionService _gameSessionService;
    /// <summary>
    /// Maps a mod id to the details fetched when the user confirmed its download.
    /// OnDownloadCompleted reads the entry to choose the install branch by ModType and then removes
    /// it. A second download of the same id overwrites the earlier entry.
    /// </summary>
    private readonly Dictionary<int, ModDetails> _downloadedMods = new();
    /// <summary>
    /// Handles TYPE_2 mods. It is given the extracted game directory, launches the executable,
    /// reports IsGameRunning and raises OnGameExited. Its running state decides whether logout and
    /// window close show the running-game warning.
    /// </summary>
    private readonly Type2GameHandler _gameHandler;
    /// <summary>
    /// Stays null when GameSessionManager can't be resolved from App.ServiceProvider. Every use
    /// checks for null, and without it the TYPE_1 completion path falls back to extraction that
    /// tracks no files.
    /// </summary>
    private Type1ModHandler? _type1ModHandler;
    private Type1GameWatcher? _type1GameWatcher;
    /// <summary>
    /// Reconfigured with a game name, a required file name and a launch command before each TYPE_3
    /// check or launch. Logout and window close call ForceCleanup on it unconditionally.
    /// </summary>
    private Type3GameHandler _type3GameHandler;
    /// <summary>
    /// The exit handlers of the last launch; each launch replaces its handler so one exit ends
    /// the game session once.
    /// </summary>
    private EventHandler<GameExitedEventArgs>? _type2ExitHandler;
    private EventHandler<GameExitedEventArgs>? _type3ExitHandler;
    /// <summary>
    /// Rooted at a BrireVo folder under the user's temp path. Its manifest load starts in the
    /// constructor, and CleanupOnAppCloseAsync runs under a timed wait on logout, close and session
    /// expiry.
    /// </summary>
    private CleanupManager? _cleanupManager;
    /// <summary>
    /// The one mutable query shared by the paging and category handlers. They change Page or
    /// GameName and then call LoadModsAsync, which reads this object.
    /// </summary>
    private ModSearchParams _currentSearchParams;
    /// <summary>
    /// Created hidden by InitializeSystemTray, shown only while the window is minimized, and
    /// disposed and nulled in OnClosing.
    /// </summary>
    private WinForms.NotifyIcon? _notifyIcon;
    /// <summary>
    /// Holds the message texts the ticker cycles through. It is replaced wholesale when
    /// announcements load, and the timer tick reads its Count each time.
    /// </summary>
    private List<string> _announcements = new();
    /// <summary>
    /// Created by StartAnnouncementTicker and stopped in OnClosed.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _announcementTimer;
    private int _currentAnnouncementIndex = 0;
    /// <summary>
    /// Kept so the running scroll animation can be stopped before the next message starts.
    /// </summary>
    private System.Windows.Media.Animation.Storyboard? _tickerStoryboard;
    /// <summary>
    /// The last page count reported by the server, defaulting to 1. It bounds the Next button and
    /// the BtnNextPage_Click check.
    /// </summary>
    private int _totalPages = 1;
    /// <summary>
    /// Tag string of the chosen category button. UpdateCategoryButtonStyles compares it with four
    /// fixed tags to highlight one button.
    /// </summary>
    private string _selectedCategory = "all";

    /// <summary>
    /// userService is optional and may stay null. BtnProfile_Click checks for that before opening
    /// the profile window.
    /// </summary>
    public MainWindow(AuthService authService, SessionService sessionService, ModService modService, DownloadManager downloadManager, GameSessionService gameSessionService, UserService? userService = null)
    {
        // Runs before anything else because the later lines set named controls such as TxtUsername
        // and subscribe to window events.
        InitializeComponent();

        _authService = authService;
        _sessionService = sessionService;
        _modService = modService;
        _downloadManager = downloadManager;
        _gameSessionService = gameSessionService;
        _userService = userService;
        
        // Initialize TYPE_2 game handler
        _gameHandler = new Type2GameHandler();
        
        // Initialize TYPE_3 game handler (hardcoded OCBT)
        _type3GameHandler = new Type3GameHandler();
        
        // Initialize cleanup manager
        _cleanupManager = new CleanupManager(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BrireVo"));
        
        // Initialize TYPE_1 mod handler (requires GameSessionManager from DI)
        var gameSessionManager = App.ServiceProvider?.GetService(typeof(GameSessionManager)) as GameSessionManager;
        // GameSessionManager is looked up from the app's service provider rather than passed in.
        // When it is missing, _type1ModHandler stays null and TYPE_1 installs fall back to
        // untracked extraction.
        if (gameSessionManager != null)
        {
            _type1ModHandler = new Type1ModHandler(gameSessionManager);
            Log.Information("Type1ModHandler initialized");
        }
        else
        {
            Log.Warning("GameSessionManager not available - TYPE_1 mods will not work properly");
        }
        
        // Load cleanup manifest
        _ = _cleanupManager.LoadManifestAsync();

        // Subscribe to download events
        _downloadManager.OnDownloadProgress += OnDownloadProgress;
        // These three subscriptions and the session-expiry one below are removed in OnClosed. Each
        // handler marshals its UI work through the Dispatcher, so the services may raise them from
        // any thread.
        _downloadManager.OnDownloadCompleted += OnDownloadCompleted;
        _downloadManager.OnDownloadError += OnDownloadError;

        // Subscribe to session expiration
        _sessionService.OnSessionExpired += OnSessionExpired;

        // Default search params - load 8 mods per page
        _currentSearchParams = new ModSearchParams
        {
            Page = 1,
            Limit = 8 // Show 8 mods per page
        };

        // Set username
        if (_authService.CurrentUser != null)
        {
            // Set only when a user is signed in; otherwise the text keeps its value from the XAML.
            TxtUsername.Text = $"Hoşgeldin, {_authService.CurrentUser.Username}";
        }
        
        // Display subscription status
        UpdateSubscriptionStatus();
        
        // Initialize system tray
        InitializeSystemTray();
        
        // Subscribe to window state changes
        this.StateChanged += MainWindow_StateChanged;

        // Debug: Check if BtnDebug is visible after UI loads
        this.Loaded += (s, e) =>
        {
            // The debug button's visibility is decided per user once the window has loaded. Only a
            // user whose IsAdmin is true sees it, and any exception hides it.
            try
            {
                var isAdmin = _authService.CurrentUser?.IsAdmin == true;
                if (isAdmin)
                {
                    BtnDebug.Visibility = Visibility.Visible;
                    Log.Information("Debug button enabled for admin user: {Username}", _authService.CurrentUser?.Username);
                }
                else
                {
                    BtnDebug.Visibility = Visibility.Collapsed;
                    Log.Debug("Debug button hidden - user is not admin");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to initialize debug button");
                BtnDebug.Visibility = Visibility.Collapsed;
            }
        };
        
        // Load mods AFTER UI is fully rendered (non-blocking)
        this.Loaded += async (s, e) =>
        {
            // Starts the logo, game list, mods and announcements together but awaits only the mod
            // load, so the window shows its list as soon as that finishes. The other tasks handle
            // their own errors.
            try
            {
                // Load logo from server
                _ = LoadLogoAsync();
                
                // Update button styles on first load
                UpdateCategoryButtonStyles();
                
                // Load game filter list on startup (async, non-blocking)
                var gameListTask = LoadGameFilterList();
                
                // Load mods first
                var loadModsTask = LoadModsAsync();
                
                // Load announcements in parallel
                var announcementsTask = LoadAnnouncementsAsync();
                
                // Wait for mods to load (most important)
                await loadModsTask;
                
                // Fire and forget for others (don't block UI)
                _ = announcementsTask.ConfigureAwait(false);
                _ = gameListTask.ConfigureAwait(false);
                
                // Logged after the mod page has loaded; the announcement and game-list tasks may
                // still be running at this point.
                Log.Information("Main window initialization complete");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during main window load");
            }
        };
    }

    /// <summary>
    /// Fetches one page using _currentSearchParams and fills ModList, the count text and the
    /// pagination controls. On every outcome, including an exception, ItemsSource is set to a
    /// non-null array, and the finally block hides the loading overlay.
    /// </summary>
    private async Task LoadModsAsync()
    {
        try
        {
            SetLoading(true, "Yükleniyor...");
            TxtStatus.Text = "Modlar yükleniyor...";
            
            Log.Debug("LoadModsAsync started - Page: {Page}, GameName: {GameName}", 
                _currentSearchParams.Page, _currentSearchParams.GameName ?? "all");

            var modList = await _modService.GetModsAsync(_currentSearchParams);
            
            if (modList != null)
            {
                // A null Mods array becomes an empty one, so the list shows zero items instead of
                // keeping the previous page's items.
                ModList.ItemsSource = modList.Mods ?? Array.Empty<ModInfo>();
                
                var modCount = modList.Mods?.Length ?? 0;
                // Uses the server's grand total when pagination data is present. Without it the
                // count falls back to this page's length; for example, 8 mods on the page with no
                // pagination shows 8.
                var totalMods = modList.Pagination?.Total ?? modCount;

                TxtModCount.Text = $"{totalMods} mod{(totalMods != 1 ? "" : "")}";
                
                // Update total pages
                _totalPages = modList.Pagination?.TotalPages ?? 1;
                // Runs for both the empty and the non-empty result, so the page buttons always
                // match _totalPages from this response.
                UpdatePaginationUI();
                
                // The status shows the page position only when the page has items; an empty page
                // shows the not-found text instead.
                if (modCount > 0)
                {
                    TxtStatus.Text = $"Sayfa {_currentSearchParams.Page}/{_totalPages}";
                    Log.Information("Loaded {Count} mods (page {Page}/{TotalPages})", modCount, _currentSearchParams.Page, _totalPages);
                }
                else
                {
                    TxtStatus.Text = "Mod bulunamadı";
                    Log.Information("No mods available in the library");
                }
            }
            else
            {
                // A null result clears the list and the count, and shows the same not-found status
                // as an empty page.
                ModList.ItemsSource = Array.Empty<ModInfo>();
                TxtModCount.Text = "0 mod";
                TxtStatus.Text = "Mod bulunamadı";
                Log.Warning("GetModsAsync returned null result");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load mods");
            TxtStatus.Text = "Modlar yüklenirken hata";
            ModList.ItemsSource = Array.Empty<ModInfo>();
            TxtModCount.Text = "0 mod";
            
            // The error box follows the status and list reset, so the window is already in its
            // empty state while the box is open.
            System.Windows.MessageBox.Show(
                $"Modlar yüklenirken hata: {ex.Message}\n\nLütfen kontrol edin:\n- Backend sunucusu çalışıyor mu\n- Ağ bağlantısı\n- Detaylar için loglar",
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs after the catch block too, so the overlay is always hidden, even after the
            // error box is closed.
            SetLoading(false);
        }
    }
    
    /// <summary>
    /// Prev is enabled only above page 1 and Next only below _totalPages. On page 3 of 3, Prev is
    /// on and Next is off. With one page, both are off.
    /// </summary>
    private void UpdatePaginationUI()
    {
        TxtCurrentPage.Text = _currentSearchParams.Page.ToString();
        TxtTotalPages.Text = _totalPages.ToString();
        
        // Enable/disable prev button
        BtnPrevPage.IsEnabled = _currentSearchParams.Page > 1;
        
        // Enable/disable next button
        BtnNextPage.IsEnabled = _currentSearchParams.Page < _totalPages;
    }
    
    /// <summary>
    /// Both paging handlers check the bound again before changing Page. A click can therefore never
    /// move below page 1 or past _totalPages, even if a button's enabled state is stale.
    /// </summary>
    private async void BtnPrevPage_Click(object sender, RoutedEventArgs e)
    {
        if (_currentSearchParams.Page > 1)
        {
            _currentSearchParams.Page--;
            await LoadModsAsync();
        }
    }
    
    private async void BtnNextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_currentSearchParams.Page < _totalPages)
        {
            _currentSearchParams.Page++;
            await LoadModsAsync();
        }
    }

    /// <summary>
    /// Picks a text and color from the current user's SubscriptionEndDate. Gray means no user, dark
    /// red means no end date and red means expired. Orange covers an end today or within 7 days,
    /// and lime green covers anything beyond that.
    /// </summary>
    private void UpdateSubscriptionStatus()
    {
        try
        {
            if (_authService.CurrentUser == null)
            {
                TxtSubscriptionStatus.Text = "Abonelik: Bilinmiyor";
                TxtSubscriptionStatus.Foreground = System.Windows.Media.Brushes.Gray;
                return;
            }

            var subscriptionEnd = _authService.CurrentUser.SubscriptionEndDate;

            if (subscriptionEnd == null)
            {
                TxtSubscriptionStatus.Text = "Abonelik: Yok";
                TxtSubscriptionStatus.Foreground = System.Windows.Media.Brushes.DarkRed;
                return;
            }

            var now = DateTime.Now;
            // Casting TotalDays truncates toward zero. With 0.9 days left, daysRemaining is 0,
            // which shows the ends-today text. An end 0.5 days in the past also gives 0, so only a
            // full day or more past shows as expired.
            var daysRemaining = (int)(subscriptionEnd.Value - now).TotalDays;

            if (daysRemaining < 0)
            {
                TxtSubscriptionStatus.Text = "Abonelik: Süresi Doldu";
                TxtSubscriptionStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
            else if (daysRemaining == 0)
            {
                TxtSubscriptionStatus.Text = "Abonelik: Bugün Bitiyor";
                TxtSubscriptionStatus.Foreground = System.Windows.Media.Brushes.Orange;
            }
            else if (daysRemaining <= 7)
            {
                // The 1 to 7 day range uses the same text format as the longer range; only the
                // color differs.
                TxtSubscriptionStatus.Text = $"Abonelik: {daysRemaining} Gün Kaldı";
                TxtSubscriptionStatus.Foreground = System.Windows.Media.Brushes.Orange;
            }
            else
            {
                TxtSubscriptionStatus.Text = $"Abonelik: {daysRemaining} Gün Kaldı";
                TxtSubscriptionStatus.Foreground = System.Windows.Media.Brushes.LimeGreen;
            }

            // Logged only when a value was computed; the no-user and no-date branches return
            // before this line.
            Log.Information("Subscription status updated: {DaysRemaining} days remaining", daysRemaining);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error updating subscription status");
            TxtSubscriptionStatus.Text = "Abonelik: Hata";
            TxtSubscriptionStatus.Foreground = System.Windows.Media.Brushes.Red;
        }
    }

    /// <summary>
    /// The button's Tag carries the filter key. "all" clears GameName, while "other" and any game
    /// name are sent as they are. An empty tag is ignored without changing the selection.
    /// </summary>
    private async void BtnCategory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag != null)
        {
            var gameName = btn.Tag.ToString();
            
            if (string.IsNullOrEmpty(gameName))
                return;
            
            // Stored before the styles update so the highlight follows the click at once, before
            // the list has loaded.
            _selectedCategory = gameName;
            
            // Update button styles to show selection
            UpdateCategoryButtonStyles();
            
            // Reset to first page
            _currentSearchParams.Page = 1;
            
            // Filter by GameName
            // "all" = tüm oyunlar, "other" = diğer, diğerleri oyun adı
            if (gameName == "all")
            {
                // A null GameName tells the search to apply no game filter.
                _currentSearchParams.GameName = null;
            }
            else if (gameName == "other")
            {
                _currentSearchParams.GameName = "other";
            }
            else
            {
                _currentSearchParams.GameName = gameName;
            }
            
            // Page was reset to 1 above, so a new filter never starts on a page beyond its own
            // range.
            await LoadModsAsync();
        }
    }
    
    /// <summary>
    /// Builds new brushes on every call. The selected button gets a two-stop diagonal gradient and
    /// the others a solid dark color. Only four tags are matched, so any other selected tag leaves
    /// all four buttons unhighlighted.
    /// </summary>
    private void UpdateCategoryButtonStyles()
    {
        var activeGradient = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1)
        };
        activeGradient.GradientStops.Add(new System.Windows.Media.GradientStop(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7C3AED"), 0));
        activeGradient.GradientStops.Add(new System.Windows.Media.GradientStop(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#A855F7"), 1));
        
        var inactiveColor = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2D2D44"));
        
        BtnCategoryAll.Background = _selectedCategory == "all" ? activeGradient : inactiveColor;
        BtnCategoryGTA.Background = _selectedCategory == "Grand Theft Auto V" ? activeGradient : inactiveColor;
        BtnCategoryMinecraft.Background = _selectedCategory == "Minecraft" ? activeGradient : inactiveColor;
        BtnCategoryOther.Background = _selectedCategory == "other" ? activeGradient : inactiveColor;
    }

    /// <summary>
    /// Only writes to the console and to Serilog. A thumbnail that fails to load is left empty and
    /// the user sees no message.
    /// </summary>
    private void ModImage_ImageFailed(object sender, System.Windows.ExceptionRoutedEventArgs e)
    {
        // Log image loading error but don't show to user
        var imageSource = (sender as System.Windows.Controls.Image)?.Source?.ToString() ?? "unknown";
        System.Console.WriteLine($"[DEBUG] Image failed to load: {imageSource}");
        System.Console.WriteLine($"[DEBUG] Error: {e.ErrorException?.Message}");
        Log.Warning("Image failed to load: {Url}, Error: {Error}", imageSource, e.ErrorException?.Message);
    }

    /// <summary>
    /// The button's Tag holds the video address. With UseShellExecute it is handed to the shell's
    /// default handler. An empty Tag shows a warning instead, and a launch failure shows an error
    /// box.
    /// </summary>
    private void BtnInstallationVideo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var url = (sender as System.Windows.Controls.Button)?.Tag as string;
            if (!string.IsNullOrEmpty(url))
            {
                Serilog.Log.Information("Opening installation video: {Url}", url);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Kurulum videosu bulunamadı",
                    "Uyarı",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to open installation video");
            System.Windows.MessageBox.Show(
                "Video açılırken hata oluştu",
                "Hata",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The Tag must be a boxed int. Any other type throws InvalidCastException, which the catch
    /// handles. The overlay is hidden before the modal details window opens, so it doesn't stay on
    /// screen behind the dialog.
    /// </summary>
    private async void BtnModDetails_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var modId = (int)((Button)sender).Tag;
            SetLoading(true);
            
            var modDetails = await _modService.GetModByIdAsync(modId);

            SetLoading(false);

            if (modDetails != null)
            {
                // Open details window
                var detailsWindow = new ModDetailsWindow(modDetails, _downloadManager)
                {
                    Owner = this
                };
                // ShowDialog blocks until the details window closes, which keeps this window
                // disabled meanwhile.
                detailsWindow.ShowDialog();
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Mod detayları yüklenemedi",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            SetLoading(false);
            Log.Error(ex, "Error viewing mod details");
            System.Windows.MessageBox.Show(
                "Mod detayları yüklenemedi",
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Checks if mod requires Java and if system has required version
    /// </summary>
    private async Task<bool> CheckJavaRequirement(ModDetails modDetails)
    {
        // If mod doesn't require Java, proceed
        if (string.IsNullOrEmpty(modDetails.JavaVersion))
        {
            // An empty or null JavaVersion means the mod needs no Java check.
            return true;
        }

        // From here on the mod needs Java, so either the installed version satisfies it or the
        // user sees the prompt below.
        Log.Information("Mod requires Java {Version}", modDetails.JavaVersion);

        // Check installed Java
        var javaInfo = Core.Helpers.JavaVersionChecker.GetJavaInfo();
        
        // Check if installed version meets requirement
        if (javaInfo.IsInstalled && 
            Core.Helpers.JavaVersionChecker.MeetsRequirement(modDetails.JavaVersion))
        {
            // Both conditions must hold: Java must be installed, and MeetsRequirement must accept
            // the required version string.
            Log.Information("Java requirement satisfied: {InstalledVersion} >= {RequiredVersion}", 
                javaInfo.MajorVersion, modDetails.JavaVersion);
            return true;
        }

        // Show Java requirement dialog
        var message = javaInfo.IsInstalled
            ? $"Bu oyun Java {modDetails.JavaVersion} gerektirir.\n\n" +
              $"Sisteminizde Java {javaInfo.MajorVersion} yüklü.\n\n" +
              $"Java {modDetails.JavaVersion} installer'ını indirmek ister misiniz?"
            : $"Bu oyun Java {modDetails.JavaVersion} gerektirir.\n\n" +
              $"Sisteminizde Java yüklü değil.\n\n" +
              $"Java {modDetails.JavaVersion} installer'ını indirmek ister misiniz?";

        // The method returns false only when the user answers No here. Every later path, including
        // a failed or faulted installer download, returns true, so the mod download continues.
        var result = System.Windows.MessageBox.Show(
            message,
            "Java Bağımlılığı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // A No answer cancels before any download or loading overlay happens.
        if (result == MessageBoxResult.No)
        {
            // User cancelled
            return false;
        }

        // Download and launch Java installer
        try
        {
            // The overlay covers only the installer download; it is hidden again before any of the
            // message boxes that follow.
            SetLoading(true);
            
            // DownloadJavaInstaller shows its own run prompt. On this path the user can therefore
            // see up to three boxes in turn: the requirement prompt, the run prompt and the notice
            // below.
            var success = await DownloadJavaInstaller(modDetails.Id, modDetails.JavaVersion);
            
            SetLoading(false);
            
            // True here means only that the installer file was saved. The user may still have
            // declined to run it.
            if (success)
            {
                // Show message that system restart might be needed; DownloadJavaInstaller has
                // already asked whether to run the installer and started it on Yes.
                var restartMessage = 
                    $"Java installer indirildi.\n\n" +
                    $"NOT: Installer tamamlandıktan sonra bu uygulamayı yeniden başlatmanız gerekebilir.";
                
                // Informational only. The return that follows lets the mod download proceed while
                // the installer may still be running.
                System.Windows.MessageBox.Show(
                    restartMessage,
                    "Java Installer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                
                // Allow download to continue even if Java is being installed
                // The game might work once installation completes
                return true;
            }
            else
            {
                // Shown when the installer bytes were empty or saving failed. The download still
                // proceeds.
                System.Windows.MessageBox.Show(
                    "Java installer indirilemedi.\n\n" +
                    "Mod indirmeye devam edebilirsiniz ancak oyun çalışmayabilir.",
                    "Uyarı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                
                // Continue anyway - user might install Java manually
                return true;
            }
        }
        catch (Exception ex)
        {
            // Reached only if something outside DownloadJavaInstaller's own try throws, since that
            // method catches its exceptions and returns false.
            Log.Error(ex, "Error downloading Java installer");
            
            System.Windows.MessageBox.Show(
                $"Java installer indirme hatası: {ex.Message}\n\n" +
                $"Mod indirmeye devam edebilirsiniz.",
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // Continue anyway
            return true;
        }
    }

    /// <summary>
    /// Download Java installer from backend
    /// </summary>
    private async Task<bool> DownloadJavaInstaller(int modId, string javaVersion)
    {
        // Returns true once the installer file has been written, whether or not the user runs it.
        // It returns false on empty data or on any exception, and that includes a declined
        // elevation prompt when Process.Start throws.
        try
        {
            Log.Information("Downloading Java {Version} installer for mod {ModId}", javaVersion, modId);
            
            // Download from backend
            var installerBytes = await _modService.DownloadJavaInstallerAsync(modId);
            
            // Both a null and a zero-length response count as failure, so no empty executable is
            // written.
            if (installerBytes == null || installerBytes.Length == 0)
            {
                Log.Error("Java installer download returned empty data");
                return false;
            }
            
            // Save to temp directory for execution
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"Java{javaVersion}_Installer_{DateTime.Now:yyyyMMddHHmmss}.exe");
            // The file name embeds the version and a timestamp to the second, so repeated
            // downloads create separate files unless two happen within the same second.
            await File.WriteAllBytesAsync(tempPath, installerBytes);
            
            Log.Information("Java installer saved to: {Path}", tempPath);

            // Ask user if they want to install now
            var result = System.Windows.MessageBox.Show(
                $"Java installer kaydedildi:\n{tempPath}\n\n" +
                $"Installer'ı şimdi çalıştırmak ister misiniz?",
                "Java Installer Hazır",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // The runas verb with UseShellExecute triggers the Windows elevation prompt before the
            // installer starts.
            if (result == MessageBoxResult.Yes)
            {
                // Launch installer as administrator
                Process.Start(new ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true,
                    Verb = "runas" // Request administrator privileges
                });

                Log.Information("Java installer started");
            }

            // Also reached when the user chose not to run the installer, which still counts as
            // success.
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to download/run Java installer");
            return false;
        }
    }

    /// <summary>
    /// The main download path. It fetches details, checks Java, applies the TYPE_1 directory checks
    /// or the TYPE_3 already-installed shortcut, confirms with the user, records the details in
    /// _downloadedMods and starts the download. Installation itself happens later in
    /// OnDownloadCompleted.
    /// </summary>
    private async void BtnDownloadMod_Click(object sender, RoutedEventArgs e)
    {
        // Initialize debug collector
        DebugLogCollector? debugCollector = null;
        
        try
        {
            // DebugLogCollector is optional. Every AddLog goes through ?., so a missing collector
            // only skips the debug entries.
            debugCollector = App.ServiceProvider.GetService(typeof(DebugLogCollector)) as DebugLogCollector;
            debugCollector?.AddLog("========== MOD DOWNLOAD STARTED ==========", DebugLogLevel.Info);
            
            var btn = sender as Button;
            debugCollector?.AddLog($"Button Tag type: {btn?.Tag?.GetType().Name ?? "NULL"}", DebugLogLevel.Info);
            debugCollector?.AddLog($"Button Tag value: {btn?.Tag}", DebugLogLevel.Info);
            
            // The Tag must be a boxed int mod id. The lines above log its type and value first, so
            // a mismatch shows up in the debug log before this cast throws.
            var modId = (int)((Button)sender).Tag;
            debugCollector?.AddLog($"Parsed ModId: {modId}", DebugLogLevel.Info);
            
            SetLoading(true, "Yükleniyor...");

            // Get mod details first to check Java
            debugCollector?.AddLog($"Calling GetModByIdAsync({modId})...", DebugLogLevel.Info);
            // The overlay covers only this fetch; the prompts that follow run without it.
            var modDetails = await _modService.GetModByIdAsync(modId);
            
            SetLoading(false);

            debugCollector?.AddLog($"GetModByIdAsync returned: {(modDetails != null ? "OK" : "NULL")}", DebugLogLevel.Info);
            
            if (modDetails != null)
            {
                debugCollector?.AddLog($"ModDetails.Id: {modDetails.Id}", DebugLogLevel.Info);
                debugCollector?.AddLog($"ModDetails.Name: {modDetails.Name}", DebugLogLevel.Info);
                debugCollector?.AddLog($"ModDetails.ModType: {modDetails.ModType}", DebugLogLevel.Info);
                debugCollector?.AddLog($"ModDetails.FileSizeBytes: {modDetails.FileSizeBytes}", DebugLogLevel.Info);
            }

            // Null details stop the flow before the Java check and before any prompt other than
            // the error box.
            if (modDetails == null)
            {
                debugCollector?.AddLog("ERROR: modDetails is NULL!", DebugLogLevel.Error);
                System.Windows.MessageBox.Show(
                    "Mod bilgileri yüklenemedi",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Check Java requirement first
            var javaCheckResult = await CheckJavaRequirement(modDetails);
            
            // The Java check runs before any type-specific step, so declining the Java prompt
            // stops the flow before any directory prompts.
            if (!javaCheckResult)
            {
                Log.Information("User cancelled due to Java requirement");
                return;
            }

            // Check if game directory is set (for TYPE_1 mods)
            if (modDetails.ModType == "TYPE_1")
            {
                // TYPE_1 mods extract into a game folder the user has set. The chain below
                // requires a game name, a stored directory, a folder that still exists and a
                // folder that passes ValidateGameDirectory. Each failure returns without
                // downloading.
                if (string.IsNullOrEmpty(modDetails.GameName))
                {
                    System.Windows.MessageBox.Show(
                        "Bu mod için oyun adı tanımlanmamış. Lütfen yönetici ile iletişim kurun.",
                        "Hata",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // An empty result means no directory has been stored for this game name yet.
                var gameDir = GameDirectorySettingsWindow.GetGameDirectory(modDetails.GameName);
                if (string.IsNullOrEmpty(gameDir))
                {
                    // Directory not set, ask user to set it
                    var result = System.Windows.MessageBox.Show(
                        $"Bu mod için önce {modDetails.GameName} oyununun dizinini ayarlamanız gerekiyor.\n\nDizin ayarlarını şimdi açmak ister misiniz?",
                        "Dizin Ayarı Gerekli",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Yes)
                    {
                        // The settings window is opened here with a null ModService. The directory
                        // is read again after the dialog closes, and if it is still empty the
                        // download is cancelled.
                        var settingsWindow = new GameDirectorySettingsWindow(null);
                        settingsWindow.Owner = this;
                        settingsWindow.ShowDialog();

                        gameDir = GameDirectorySettingsWindow.GetGameDirectory(modDetails.GameName);
                        if (string.IsNullOrEmpty(gameDir))
                        {
                            // Still not set, cancel download
                            System.Windows.MessageBox.Show(
                                "İndirme iptal edildi. Oyun dizini ayarlanmadı.",
                                "İptal",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }
                    }
                    else
                    {
                        // Answering No to opening the settings simply ends the flow without a
                        // further message.
                        return;
                    }
                }

                // Check if game directory actually exists
                if (!Directory.Exists(gameDir))
                {
                    // A stored path that no longer exists is reported but not cleared, unlike the
                    // invalid-path case below.
                    System.Windows.MessageBox.Show(
                        $"Kaydedilmiş oyun dizini artık mevcut değil:\n{gameDir}\n\nLütfen dizin ayarlarını güncelleyin.",
                        "Geçersiz Dizin",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Check if directory path is valid for the game
                if (!GameDirectorySettingsWindow.ValidateGameDirectory(modDetails.GameName, gameDir))
                {
                    // An invalid stored path is also removed through ClearInvalidGameDirectory, so
                    // the next attempt asks for a new directory instead of failing the same way.
                    GameDirectorySettingsWindow.ShowInvalidDirectoryError(modDetails.GameName, gameDir);
                    
                    // Clear invalid directory
                    ClearInvalidGameDirectory(modDetails.GameName);
                    
                    System.Windows.MessageBox.Show(
                        $"Kayıtlı dizin geçersiz olduğu için silindi.\n\nLütfen '{modDetails.GameName}' için doğru oyun dizinini tekrar seçin.",
                        "Dizin Ayarı Gerekli",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                
                // From here, TYPE_1 has a validated directory; it is read again when the download
                // starts.
                Log.Information("TYPE_1 mod download - Game directory validated: {Path}", gameDir);
            }

            // TYPE_3: Special handling - check if already installed
            if (modDetails.ModType == "TYPE_3")
            {
                // The game name falls back to the mod name, the launch command defaults to
                // ocbt.exe, and the required file name is fixed. Configure runs first, so
                // NeedsDownload checks against this mod's values.
                string gameName = modDetails.GameName ?? modDetails.Name;
                string launchCommand = modDetails.LaunchCommand ?? "ocbt.exe";
                string requiredFile = "onlyclimbtogether";
                
                _type3GameHandler.Configure(gameName, requiredFile, launchCommand);
                
                // When the game is already present, no download happens and the user is only
                // offered a launch. The method returns whether or not they choose to play.
                if (!_type3GameHandler.NeedsDownload())
                {
                    // Already installed - ask if user wants to play
                    Log.Information("TYPE_3: Game already installed - skipping download");
                    
                    // The location shown is the C:\ root plus gameName, the same path passed to
                    // StartSessionAsync below.
                    var playResult = System.Windows.MessageBox.Show(
                        $"'{modDetails.Name}' zaten yüklü!\n\n" +
                        $"Konum: C:\\{gameName}\n\n" +
                        $"Oyunu şimdi başlatmak ister misiniz?",
                        "Oyun Zaten Yüklü",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    
                    if (playResult == MessageBoxResult.Yes)
                    {
                        TxtStatus.Text = $"{modDetails.Name} etkinleştiriliyor...";
                        // Removing a null field with -= does nothing, so the first launch needs no
                        // special case before the new handler is assigned.
                        _type3GameHandler.OnGameExited -= _type3ExitHandler;
                        _type3ExitHandler = async (s, args) =>
                        {
                            Log.Information("TYPE_3 game exited - Folder disabled for DRM");
                            try
                            {
                                // Ends the session with fixed cleanup-method and status strings
                                // and a 0. The lambda becomes an async void handler, so this
                                // try/catch is what keeps a failure from escaping.
                                var endResult = await _gameSessionService.EndSessionAsync(
                                    "TYPE_3_FOLDER_RENAME", "DISABLED", 0);
                                
                                if (endResult.Success)
                                {
                                    Log.Information("Game session ended successfully");
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Failed to end game session");
                            }
                            
                            // The exit event is raised by the handler, not by a UI event, so the
                            // status update is marshalled through Dispatcher.Invoke.
                            Dispatcher.Invoke(() =>
                            {
                                TxtStatus.Text = "Oyun kapatıldı - Klasör devre dışı bırakıldı";
                            });
                        };
                        // The exit handler is subscribed before the launch. In the condition
                        // below, && means LaunchGame is attempted only after EnableGame returns
                        // true.
                        _type3GameHandler.OnGameExited += _type3ExitHandler;
                        
                        // Enable game, then launch it
                        if (_type3GameHandler.EnableGame() && _type3GameHandler.LaunchGame())
                        {
                            TxtStatus.Text = $"{modDetails.Name} çalışıyor...";
                            
                            // Start game session for statistics tracking
                            try
                            {
                                // A session starts only after a successful launch. A failure here
                                // is logged and never stops the running game.
                                var sessionResult = await _gameSessionService.StartSessionAsync(
                                    modId, gameName, $"C:\\{gameName}");
                                
                                if (sessionResult.Success)
                                {
                                    Log.Information("Game session started: SessionId={SessionId}", 
                                        sessionResult.SessionId);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Error starting game session");
                            }
                        }
                        else
                        {
                            // Shown when either enabling or launching fails; the game is not
                            // disabled again on this path.
                            System.Windows.MessageBox.Show(
                                $"Oyun başlatılamadı",
                                "Hata",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                    }
                    // Returns whether or not the user chose to play, so an installed TYPE_3 game
                    // never reaches the download confirmation.
                    return;
                }
                
                // Falls through to the normal confirmation and download like the other types.
                Log.Information("TYPE_3: Game not installed - will download");
            }
            
            // Show download confirmation
            var confirmMessage = $"'{modDetails.Name}' modunu indirmek istiyor musunuz?\n\n" +
                               $"Boyut: {modDetails.FileSizeMB:F2} MB\n" +
                               $"Tip: {modDetails.ModType}";

            // The size is shown from FileSizeMB with two decimals. Answering No leaves
            // _downloadedMods unchanged and starts nothing.
            var confirmResult = System.Windows.MessageBox.Show(
                confirmMessage,
                "İndirmeyi Onayla",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmResult == MessageBoxResult.Yes)
            {
                // Stored before StartDownloadAsync, so OnDownloadCompleted can find the details
                // even if completion fires quickly.
                _downloadedMods[modId] = modDetails;
                
                // Pass game directory for TYPE_1 mods
                string? gameDirectory = null;
                if (modDetails.ModType == "TYPE_1")
                {
                    // Only TYPE_1 passes a directory to the download manager; every other type
                    // passes null.
                    gameDirectory = GameDirectorySettingsWindow.GetGameDirectory(modDetails.GameName);
                    Log.Information("TYPE_1 mod - using game directory: {Path}", gameDirectory);
                }
                
                // A false result means the download did not start, and the details stay in
                // _downloadedMods.
                var success = await _downloadManager.StartDownloadAsync(modId, modDetails.Name, gameDirectory);
                
                if (success)
                {
                    TxtStatus.Text = "İndirme başladı...";
                    Log.Information("Download started for mod {ModId} (Type: {Type})", modId, modDetails.ModType);
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        "İndirme başlatılamadı",
                        "Hata",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            // Also hides the overlay in case the exception struck between SetLoading(true) and
            // SetLoading(false).
            SetLoading(false);
            Log.Error(ex, "Error downloading mod");
            System.Windows.MessageBox.Show(
                $"Hata: {ex.Message}",
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void BtnDownloadExtras_Click(object sender, RoutedEventArgs e)
    {
        // Initialize debug collector
        DebugLogCollector? debugCollector = null;
        
        try
        {
            // Unlike the plain download button, this Tag is the whole ModInfo. The list item's
            // fields are only logged; HasExtras and ExtrasFileName are taken from freshly fetched
            // details.
            debugCollector = App.ServiceProvider.GetService(typeof(DebugLogCollector)) as DebugLogCollector;
            debugCollector?.AddLog("========== PREMIUM DOWNLOAD STARTED ==========", DebugLogLevel.Info);
            
            var btn = sender as Button;
            var modInfo = btn?.Tag as BrireVo.Client.Services.ModInfo;
            
            debugCollector?.AddLog($"Button Tag type: {btn?.Tag?.GetType().Name ?? "NULL"}", DebugLogLevel.Info);
            debugCollector?.AddLog($"ModInfo is null: {modInfo == null}", DebugLogLevel.Info);

            if (modInfo == null)
            {
                debugCollector?.AddLog("ERROR: ModInfo is NULL!", DebugLogLevel.Error);
                System.Windows.MessageBox.Show(
                    "Mod bilgisi bulunamadı",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            debugCollector?.AddLog($"ModInfo.Id: {modInfo.Id}", DebugLogLevel.Info);
            debugCollector?.AddLog($"ModInfo.Name: {modInfo.Name}", DebugLogLevel.Info);
            debugCollector?.AddLog($"ModInfo.ExtrasFileSize: {modInfo.ExtrasFileSize}", DebugLogLevel.Info);
            debugCollector?.AddLog($"ModInfo.HasExtras: {modInfo.HasExtras}", DebugLogLevel.Info);

            SetLoading(true, "Mod bilgisi alınıyor...");

            debugCollector?.AddLog($"Calling GetModByIdAsync({modInfo.Id})...", DebugLogLevel.Info);
            var modDetails = await _modService.GetModByIdAsync(modInfo.Id);

            // Passing a message along with false only resets LoadingText for the next time the
            // overlay shows; the overlay itself is hidden.
            SetLoading(false, "Yükleniyor...");

            debugCollector?.AddLog($"GetModByIdAsync returned: {(modDetails != null ? "OK" : "NULL")}", DebugLogLevel.Info);
            
            if (modDetails != null)
            {
                debugCollector?.AddLog($"ModDetails.Id: {modDetails.Id}", DebugLogLevel.Info);
                debugCollector?.AddLog($"ModDetails.Name: {modDetails.Name}", DebugLogLevel.Info);
                debugCollector?.AddLog($"ModDetails.ExtrasFileSize: {modDetails.ExtrasFileSize}", DebugLogLevel.Info);
                debugCollector?.AddLog($"ModDetails.ExtrasFileName: {modDetails.ExtrasFileName}", DebugLogLevel.Info);
                debugCollector?.AddLog($"ModDetails.HasExtras: {modDetails.HasExtras}", DebugLogLevel.Info);
            }

            // Covers both failed details and a mod that reports no extras, with one message for
            // either case.
            if (modDetails == null || !modDetails.HasExtras)
            {
                debugCollector?.AddLog($"ERROR: modDetails==null:{modDetails == null}, HasExtras:{modDetails?.HasExtras}", DebugLogLevel.Error);
                System.Windows.MessageBox.Show(
                    "Ekstralar bilgisi bulunamadı",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Show save file dialog
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = $"{modDetails.Name} - Ekstraları Kaydet",
                FileName = modDetails.ExtrasFileName ?? $"{modDetails.Name}_Extras.zip",
                Filter = "ZIP Files (*.zip)|*.zip|All Files (*.*)|*.*",
                DefaultExt = ".zip"
            };

            // ShowDialog returns bool?. Cancel or closing the dialog gives false or null, and both
            // return without downloading.
            if (saveDialog.ShowDialog() != true)
                return;

            var savePath = saveDialog.FileName;

            SetLoading(true, "Premium Özel indiriliyor...");

            // The progress callback goes to UpdateProgress, which uses Dispatcher.Invoke, so it
            // works whatever thread the service reports from.
            var success = await _modService.DownloadExtrasWithProgressAsync(
                modInfo.Id,
                savePath,
                (percent, downloaded, total) =>
                {
                    UpdateProgress(percent, downloaded, total);
                });

            SetLoading(false, "Yükleniyor...");

            if (success)
            {
                var result = System.Windows.MessageBox.Show(
                    $"Ekstralar başarıyla indirildi:\n{savePath}\n\nDosyayı şimdi açmak ister misiniz?",
                    "İndirme Başarılı",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    // The /select switch opens Explorer with the saved file highlighted. The path
                    // is quoted so that spaces in it survive.
                    Process.Start("explorer.exe", $"/select,\"{savePath}\"");
                }

                Log.Information("Extras downloaded successfully: ModId={ModId}, Path={Path}", modInfo.Id, savePath);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Ekstralar indirilirken bir hata oluştu",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // Hides the overlay, since an exception during the download would otherwise leave it
            // and its progress bar visible.
            SetLoading(false, "Yükleniyor...");
            Log.Error(ex, "Error downloading extras");
            System.Windows.MessageBox.Show(
                $"Ekstralar indirilirken hata: {ex.Message}",
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Downloads Java installer for TYPE_1 mods requiring Java
    /// </summary>
    private async void BtnDownloadJava_Click(object sender, RoutedEventArgs e)
    {
        // A standalone Java download. Unlike CheckJavaRequirement, it requires RequiresJava, asks
        // for confirmation first, saves the file and offers to run it. A Win32Exception from
        // Process.Start is treated as a declined elevation prompt rather than an error.
        try
        {
            var btn = sender as Button;
            var modInfo = btn?.Tag as BrireVo.Client.Services.ModInfo;

            if (modInfo == null)
            {
                System.Windows.MessageBox.Show(
                    "Mod bilgisi bulunamadı",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            SetLoading(true, "Yükleniyor...");

            // Get mod details to know which Java version is required
            var modDetails = await _modService.GetModByIdAsync(modInfo.Id);

            SetLoading(false, "Yükleniyor...");

            // A mod without RequiresJava is reported the same way as missing details.
            if (modDetails == null || !modDetails.RequiresJava)
            {
                System.Windows.MessageBox.Show(
                    "Java bilgisi bulunamadı",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Confirm download
            var confirmResult = System.Windows.MessageBox.Show(
                $"Java {modDetails.JavaVersion} installer indirilecek ve çalıştırılacak.\n\n" +
                $"Mod: {modDetails.Name}\n\n" +
                $"Devam etmek istiyor musunuz?",
                "Java Installer İndir",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes ends the flow without downloading.
            if (confirmResult != MessageBoxResult.Yes)
                return;

            SetLoading(true, "Yükleniyor...");
            TxtStatus.Text = "Java installer indiriliyor...";

            // Download Java installer from backend directly to memory
            var installerBytes = await _modService.DownloadJavaInstallerAsync(modInfo.Id);

            SetLoading(false, "Yükleniyor...");

            // A null or empty download writes no file and leaves a failure status.
            if (installerBytes == null || installerBytes.Length == 0)
            {
                System.Windows.MessageBox.Show(
                    "Java installer indirilemedi",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                TxtStatus.Text = "Java installer indirme başarısız";
                return;
            }

            // Save to temp directory for execution
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"Java{modDetails.JavaVersion}_Installer_{DateTime.Now:yyyyMMddHHmmss}.exe");
                
            // The file is named like the one in DownloadJavaInstaller: the version plus a
            // timestamp to the second, in the temp folder.
            await File.WriteAllBytesAsync(tempPath, installerBytes);
            
            Log.Information("Java installer downloaded: Version={Version}, Size={Size} bytes, Path={Path}", 
                modDetails.JavaVersion, installerBytes.Length, tempPath);

            // The prompt below divides by 1048576.0, which is 1024 × 1024. For example, 52,428,800
            // bytes shows as 50.00 MB.
            TxtStatus.Text = "Java installer hazır";

            // Ask user if they want to install now
            var installResult = System.Windows.MessageBox.Show(
                $"Java installer başarıyla indirildi!\n\n" +
                $"Dosya: {tempPath}\n" +
                $"Boyut: {installerBytes.Length / 1048576.0:F2} MB\n\n" +
                $"Installer'ı şimdi çalıştırmak ister misiniz?\n\n" +
                $"NOT: Kurulum tamamlandıktan sonra bu uygulamayı yeniden başlatmanız gerekebilir.",
                "Java Installer Hazır",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // The runas launch may raise Win32Exception, which the first catch handles as a
            // declined prompt.
            if (installResult == MessageBoxResult.Yes)
            {
                // Launch installer with administrator privileges
                Process.Start(new ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true,
                    Verb = "runas" // Request administrator privileges
                });

                TxtStatus.Text = "Java installer başlatıldı";

                Log.Information("Java installer started: Version={Version}", modDetails.JavaVersion);

                System.Windows.MessageBox.Show(
                    $"Java installer başlatıldı.\n\n" +
                    $"Kurulum tamamlandıktan sonra BrireVo uygulamasını yeniden başlatmanız önerilir.",
                    "Bilgi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                // On No, the saved file path is shown so the user can run the installer later.
                System.Windows.MessageBox.Show(
                    $"Java installer kaydedildi:\n{tempPath}\n\n" +
                    $"İstediğiniz zaman çalıştırabilirsiniz.",
                    "Bilgi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // User cancelled UAC prompt
            Log.Information("User cancelled Java installer (UAC prompt)");
            // No message box here; only the status line reports the cancellation.
            TxtStatus.Text = "Java installer iptal edildi";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error downloading/running Java installer");
            
            System.Windows.MessageBox.Show(
                $"Java installer indirme/çalıştırma hatası: {ex.Message}",
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            
            TxtStatus.Text = "Java installer hatası";
        }
    }

    /// <summary>
    /// Single-click setup for game directory for a specific mod
    /// </summary>
    private void BtnSetupDirectory_Click(object sender, RoutedEventArgs e)
    {
        // Writes the chosen folder straight into game_directories.json under
        // ApplicationData\BrireVo. Any entry whose GameName matches case-insensitively is
        // replaced, so each game keeps one entry.
        try
        {
            var btn = sender as Button;
            var mod = btn?.Tag as BrireVo.Client.Services.ModInfo;
            
            // Only TYPE_1 mods with a game name accept a directory; any other button returns
            // silently.
            if (mod == null || mod.ModType != "TYPE_1" || string.IsNullOrEmpty(mod.GameName))
                return;

            // Create a file dialog that allows folder selection
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = $"{mod.GameName} oyununun kurulu olduğu dizini seçin",
                Filter = "Folder|*.folder",
                FileName = "Folder Selection",
                CheckFileExists = false,
                CheckPathExists = true,
                ValidateNames = false
            };

            // OpenFileDialog serves as a folder picker. With CheckFileExists off and a placeholder
            // file name, the folder is recovered with GetDirectoryName; for example,
            // C:\Games\X\Folder Selection gives C:\Games\X.
            if (dialog.ShowDialog() == true)
            {
                // GetDirectoryName may return null for a root path. Directory.Exists returns false
                // for null, which leads to the not-found message.
                var selectedPath = System.IO.Path.GetDirectoryName(dialog.FileName);
                
                if (Directory.Exists(selectedPath))
                {
                    // Validate: Check if directory path is valid for this game
                    if (!GameDirectorySettingsWindow.ValidateGameDirectory(mod.GameName, selectedPath))
                    {
                        // An invalid folder is rejected before the file is read or written, so the
                        // stored setting stays as it was.
                        GameDirectorySettingsWindow.ShowInvalidDirectoryError(mod.GameName, selectedPath);
                        return;
                    }
                    
                    // Save to app settings as GameDirectory
                    var settingsPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "BrireVo", "game_directories.json");
                    
                    try
                    {
                        // A missing file or a JSON null starts an empty list. Malformed JSON
                        // throws into the inner catch, and then nothing is written.
                        List<GameDirectory> directories;
                        
                        if (File.Exists(settingsPath))
                        {
                            var existing = File.ReadAllText(settingsPath);
                            directories = System.Text.Json.JsonSerializer.Deserialize<List<GameDirectory>>(existing) 
                                ?? new List<GameDirectory>();
                        }
                        else
                        {
                            directories = new List<GameDirectory>();
                        }
                        
                        // Remove existing entry for this game
                        directories.RemoveAll(d => 
                            d.GameName != null && d.GameName.Equals(mod.GameName, StringComparison.OrdinalIgnoreCase));
                        
                        // Add new entry
                        directories.Add(new GameDirectory
                        {
                            GameName = mod.GameName,
                            DirectoryPath = selectedPath,
                            AddedAt = DateTime.Now
                        });
                        
                        // Save to file
                        var directory = Path.GetDirectoryName(settingsPath);
                        // Creates the ApplicationData\BrireVo folder on first use. WriteAllText
                        // then replaces the whole file with the indented list.
                        if (!Directory.Exists(directory))
                            Directory.CreateDirectory(directory!);
                        
                        var json = System.Text.Json.JsonSerializer.Serialize(directories, 
                            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                        File.WriteAllText(settingsPath, json);
                        
                        Serilog.Log.Information("Game directory set for {Game}: {Path}", mod.GameName, selectedPath);
                        
                        // Shown only after the file write succeeded.
                        System.Windows.MessageBox.Show(
                            $"{mod.GameName} oyun dizini başarıyla ayarlandı!\n\nDizin: {selectedPath}",
                            "Başarılı",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Error saving game directory");
                        System.Windows.MessageBox.Show(
                            $"Dizin kaydedilirken hata oluştu.",
                            "Hata",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                    }
                }
                else
                {
                    // Reached when the recovered folder doesn't exist, for example when a typed
                    // name pointed nowhere.
                    System.Windows.MessageBox.Show(
                        "Seçilen dizin bulunamadı.",
                        "Hata",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error setting up directory");
            System.Windows.MessageBox.Show(
                $"Hata: {ex.Message}",
                "Hata",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A modal dialog. Here the settings window gets the ModService, whereas the download flow
    /// opens it with null.
    /// </summary>
    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new GameDirectorySettingsWindow(_modService);
        window.Owner = this;
        window.ShowDialog();
    }

    private void BtnProfile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The only place _userService is used, and it is null when the constructor got none.
            if (_userService == null)
            {
                System.Windows.MessageBox.Show(
                    "Kullanıcı servisi kullanılabilir değil.",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            
            var profileWindow = new ProfileWindow(_userService, _authService)
            {
                Owner = this
            };
            profileWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error opening profile window");
            System.Windows.MessageBox.Show(
                $"Profil penceresi açılırken hata oluştu: {ex.Message}",
                "Hata",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows a one-time snapshot of active downloads; the box does not refresh while open.
    /// </summary>
    private void BtnDownloads_Click(object sender, RoutedEventArgs e)
    {
        var activeDownloads = _downloadManager.GetActiveDownloads();
        
        if (activeDownloads.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "Aktif indirme yok",
                "İndirmeler",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Each download becomes a four-line block, with blocks separated by a blank line. Progress
        // shows one decimal and speed shows two.
        var info = string.Join("\n\n", activeDownloads.Select(d =>
            $"{d.ModName}\n" +
            $"İlerleme: {d.Progress:F1}%\n" +
            $"Durum: {d.Status}\n" +
            $"Hız: {d.DownloadSpeedMBps:F2} MB/s"));

        System.Windows.MessageBox.Show(
            info,
            "Aktif İndirmeler",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Order: confirm, warn if a TYPE_2 game is running, clean up the handlers and tracked files,
    /// stop the heartbeat, log out, then open the login window and close this one. Close then
    /// raises OnClosing, which runs its cleanup chain again.
    /// </summary>
    private async void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show(
            "Çıkış yapmak istediğinizden emin misiniz?",
            "Çıkış Onayı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // Check if a game is running
            if (_gameHandler != null && _gameHandler.IsGameRunning)
            {
                // Answering No here cancels the whole logout before any cleanup.
                if (System.Windows.MessageBox.Show(
                    "Bir oyun hala çalışıyor!\n\nÇıkış yaparsanız oyun da kapatılacak ve dosyalar silinecektir.\n\nYine de çıkış yapmak istiyor musunuz?",
                    "Oyun Çalışıyor",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    Log.Information("User cancelled logout - TYPE_2 game still running");
                    return;
                }
            }
            
            Log.Information("User logging out");
            
            // AGGRESSIVE CLEANUP BEFORE LOGOUT
            try
            {
                // TYPE_1: Stop watcher and cleanup
                if (_type1GameWatcher != null && _type1GameWatcher.IsWatching)
                {
                    // Stopped before the file cleanup below.
                    Log.Warning("TYPE_1 game watcher is active - stopping");
                    _type1GameWatcher.StopWatching();
                }
                
                // A CopiedFilesCount above zero means extracted TYPE_1 files are being tracked;
                // Cleanup runs only then.
                if (_type1ModHandler != null && _type1ModHandler.CopiedFilesCount > 0)
                {
                    Log.Warning("{FileCount} TYPE_1 files exist - forcing cleanup before logout", _type1ModHandler.CopiedFilesCount);
                    _type1ModHandler.Cleanup();
                    Log.Information("TYPE_1 mod cleanup completed");
                }
                
                // TYPE_2: Force kill and cleanup
                if (_gameHandler != null && _gameHandler.IsGameRunning)
                {
                    Log.Warning("Active TYPE_2 game detected - forcing cleanup before logout");
                    // Runs only while the game process is still running, the same condition as the
                    // warning above.
                    _gameHandler.CleanupGame();
                    Log.Information("TYPE_2 game cleanup completed");
                }
                
                // TYPE_3: Always disable game
                if (_type3GameHandler != null)
                {
                    // TYPE_3 ForceCleanup runs whatever the game's state.
                    Log.Warning("Disabling TYPE_3 game before logout");
                    _type3GameHandler.ForceCleanup();
                    Log.Information("TYPE_3 game disabled");
                }
                
                // Finally, cleanup GameSessionManager (safety net)
                var gameSessionManager = App.ServiceProvider?.GetService(typeof(GameSessionManager)) as GameSessionManager;
                // Runs after the individual handlers, as a final pass over whatever
                // GameSessionManager still holds.
                if (gameSessionManager != null)
                {
                    Log.Warning("Forcing GameSessionManager cleanup before logout");
                    gameSessionManager.ForceCleanup();
                    Log.Information("GameSessionManager cleanup completed");
                }

                // ===== CLEANUP MANAGER CLEANUP BEFORE LOGOUT =====
                if (_cleanupManager != null)
                {
                    Log.Information("Starting CleanupManager cleanup before logout...");
                    try
                    {
                        // Wait for cleanup to complete (up to 30 seconds for logout)
                        var cleanupTask = _cleanupManager.CleanupOnAppCloseAsync();
                        // Task.Wait blocks the UI thread for up to 30 seconds. On a timeout the
                        // result is not read and logout carries on.
                        if (cleanupTask.Wait(TimeSpan.FromSeconds(30)))
                        {
                            // The task yields a tuple: files deleted, files that failed and bytes
                            // freed.
                            var (deleted, failed, freedBytes) = cleanupTask.Result;
                            Log.Information("[CLEANUP] Logout cleanup: {Deleted} files deleted, {Failed} failed, {Freed} bytes freed",
                                deleted, failed, freedBytes);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error during CleanupManager cleanup on logout");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in any cleanup step skips the rest of this block but never stops the
                // logout.
                Log.Error(ex, "Error during game cleanup on logout");
            }
            
            // Stop heartbeat and logout
            _sessionService.StopHeartbeat();
            // The heartbeat stops before the server logout call.
            await _authService.LogoutAsync();

            var loginWindow = new LoginWindow(_authService, _sessionService);
            // The login window becomes the application's main window and is shown before this one
            // closes, so a window stays open throughout the switch.
            System.Windows.Application.Current.MainWindow = loginWindow;
            loginWindow.Show();

            this.Close();
        }
    }

    private void OnDownloadProgress(object? sender, DownloadProgressEventArgs e)
    {
        // Invoke is synchronous, so the raising thread waits for each status update. Bytes become
        // MB by dividing by 1024 × 1024; for example, 5,242,880 of 10,485,760 shows 5.00/10.00 MB.
        Dispatcher.Invoke(() =>
        {
            var downloadedMb = e.DownloadedBytes / (1024.0 * 1024.0);
            var totalMb = e.TotalBytes / (1024.0 * 1024.0);
            
            TxtStatus.Text = $"{e.ModName} indiriliyor: {e.Progress:F1}% ({downloadedMb:F2}/{totalMb:F2} MB)";
        });
    }

    /// <summary>
    /// An async void event handler whose body runs on the UI thread through Dispatcher.InvokeAsync.
    /// The entry saved at click time picks the branch. TYPE_2 launches from the extracted folder,
    /// TYPE_3 configures, enables and launches the installed game, and every other type extracts
    /// the ZIP into the stored game directory.
    /// </summary>
    private async void OnDownloadCompleted(object? sender, DownloadCompletedEventArgs e)
    {
        await Dispatcher.InvokeAsync(async () =>
        {
            TxtStatus.Text = $"İndirme tamamlandı: {e.ModName}";

            // Without a stored entry, the completion only updates the status line; nothing is
            // installed or launched.
            if (!_downloadedMods.TryGetValue(e.ModId, out var modDetails))
            {
                Log.Warning("Mod details not found for ModId: {ModId}", e.ModId);
                return;
            }

            if (modDetails.ModType == "TYPE_2")
            {
                Log.Information("TYPE_2 mod downloaded - Extraction already completed by DownloadManager");
                
                try
                {
                    var gameDirectory = e.FilePath; // DownloadManager sets this to game directory for TYPE_2
                    Log.Information("Game directory: {GameDirectory}", gameDirectory);
                    
                    // Files already extracted by DownloadManager
                    TxtStatus.Text = $"{e.ModName} başlatılıyor...";
                    
                    // Subscribe to game exit to cleanup when player closes the game
                    _gameHandler.OnGameExited -= _type2ExitHandler;
                    // Ends the session with a fixed TYPE_2 cleanup label and status. Like the
                    // TYPE_3 handler, it catches its own errors because it runs as async void.
                    _type2ExitHandler = async (s, args) =>
                    {
                        Log.Information("TYPE_2 game exited - Cleanup completed");
                        
                        // End game session
                        try
                        {
                            var result = await _gameSessionService.EndSessionAsync(
                                "TYPE_2_SECURE_DELETE", "COMPLETED", 0);
                            
                            if (result.Success)
                            {
                                Log.Information("Game session ended successfully: SessionId={SessionId}", 
                                    result.SessionId);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Failed to end game session");
                        }
                        
                        Dispatcher.Invoke(() =>
                        {
                            TxtStatus.Text = "Oyun kapatıldı ve temizlendi";
                        });
                    };
                    // The directory is set on the handler before the launch, and a missing
                    // LaunchCommand falls back to game.exe.
                    _gameHandler.OnGameExited += _type2ExitHandler;
                    
                    // Set game directory on handler
                    _gameHandler.SetGameDirectory(gameDirectory);
                    
                    // Use launch command from database
                    var launchCommand = modDetails.LaunchCommand ?? "game.exe";
                    
                    // Launch (DownloadManager already extracted)
                    if (_gameHandler.LaunchGame(launchCommand))
                    {
                        TxtStatus.Text = $"{e.ModName} çalışıyor...";
                        
                        // Start game session for statistics tracking
                        try
                        {
                            // The session records the mod id, its game name and the extracted
                            // directory. A failed start is only logged.
                            var sessionResult = await _gameSessionService.StartSessionAsync(
                                e.ModId, 
                                modDetails.GameName, 
                                gameDirectory);
                            
                            if (sessionResult.Success)
                            {
                                Log.Information("Game session started: SessionId={SessionId}, Mod={ModName}", 
                                    sessionResult.SessionId, e.ModName);
                            }
                            else
                            {
                                Log.Warning("Failed to start game session: {Error}", sessionResult.Error);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Error starting game session");
                        }
                    }
                    else
                    {
                        // The message lists the launch command and directory that were tried.
                        System.Windows.MessageBox.Show(
                            $"Oyun başlatılamadı.\n\n" +
                            $"Launch command: {launchCommand}\n\n" +
                            $"Oyun dizini: {gameDirectory}",
                            "Hata",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        
                        // A failed launch calls CleanupGame on the handler right away.
                        _gameHandler.CleanupGame();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error extracting/launching TYPE_2 game");
                    System.Windows.MessageBox.Show(
                        "Oyun başlatılırken hata oluştu:\n\n" + ex.Message,
                        "Hata",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            else if (modDetails.ModType == "TYPE_3")
            {
                // TYPE_3: Game downloaded and extracted to C:\ drive
                Log.Information("TYPE_3 mod downloaded - Game installed to C:\\ drive");
                
                // For TYPE_3, FilePath carries the install location, which is later passed to
                // StartSessionAsync.
                Log.Information("TYPE_3: Install path from event: {FilePath}", e.FilePath);
                
                try
                {
                    // Same fallbacks as the already-installed path in BtnDownloadMod_Click, so
                    // both configure the handler identically.
                    string gameName = modDetails.GameName ?? e.ModName;
                    string launchCommand = modDetails.LaunchCommand ?? "ocbt.exe";
                    string requiredFile = "onlyclimbtogether";
                    
                    _type3GameHandler.Configure(gameName, requiredFile, launchCommand);
                    
                    // Launch the game
                    TxtStatus.Text = $"{e.ModName} başlatılıyor...";
                    
                    // Swapped the same way as in the already-installed path, so only the latest
                    // exit handler stays subscribed.
                    _type3GameHandler.OnGameExited -= _type3ExitHandler;
                    _type3ExitHandler = async (s, args) =>
                    {
                        Log.Information("TYPE_3 game exited - Folder disabled for DRM");
                        
                        // End game session
                        try
                        {
                            var result = await _gameSessionService.EndSessionAsync(
                                "TYPE_3_FOLDER_RENAME", "DISABLED", 0);
                            
                            if (result.Success)
                            {
                                Log.Information("Game session ended successfully: SessionId={SessionId}", 
                                    result.SessionId);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Failed to end game session");
                        }
                        
                        Dispatcher.Invoke(() =>
                        {
                            TxtStatus.Text = "Oyun kapatıldı - Klasör devre dışı bırakıldı";
                        });
                    };
                    _type3GameHandler.OnGameExited += _type3ExitHandler;
                    
                    // Enable game before launching (game might be disabled from previous session)
                    if (!_type3GameHandler.EnableGame())
                    {
                        // An EnableGame failure is only logged and LaunchGame is still tried,
                        // unlike the already-installed path, where && skips the launch.
                        Log.Warning("TYPE_3: Failed to enable game");
                    }
                    
                    if (_type3GameHandler.LaunchGame())
                    {
                        TxtStatus.Text = $"{e.ModName} çalışıyor...";
                        
                        // Start game session for statistics tracking
                        try
                        {
                            // Here the session path is e.FilePath, whereas the already-installed
                            // path passes a location built from the game name.
                            var sessionResult = await _gameSessionService.StartSessionAsync(
                                e.ModId, 
                                gameName, 
                                e.FilePath);
                            
                            if (sessionResult.Success)
                            {
                                Log.Information("Game session started: SessionId={SessionId}, Mod={ModName}", 
                                    sessionResult.SessionId, e.ModName);
                            }
                            else
                            {
                                Log.Warning("Failed to start game session: {Error}", sessionResult.Error);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Error starting game session");
                        }
                        
                        // Shown only after a successful launch, after the session start has been
                        // attempted.
                        System.Windows.MessageBox.Show(
                            $"Oyun başlatıldı!\n\nKonum: {e.FilePath}\n\n" +
                            $"NOT: Uygulama kapatıldığında oyun klasörü devre dışı bırakılacaktır.\n" +
                            $"Tekrar açtığınızda otomatik olarak etkinleştirilecektir.",
                            "TYPE_3 Oyun Başlatıldı",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(
                            $"Oyun başlatılamadı.\n\n" +
                            $"Launch command: {launchCommand}\n\n" +
                            $"Oyun dizini: {e.FilePath}",
                            "Hata",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        
                        // A failed launch disables the game again through the handler.
                        _type3GameHandler.DisableGame();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error launching TYPE_3 game");
                    System.Windows.MessageBox.Show(
                        $"Oyun başlatılırken hata oluştu:\n\n{ex.Message}",
                        "Hata",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            else
            {
                // This branch covers TYPE_1 and any ModType other than TYPE_2 and TYPE_3.
                Log.Information("TYPE_1 mod downloaded - extracting directly to game directory");
                Log.Information("TYPE_1: FilePath from event: {FilePath}", e.FilePath);

                try
                {
                    Log.Information("TYPE_1: Mod details found - GameName: {GameName}", modDetails.GameName);
                    
                    // e.FilePath is the ZIP file path for TYPE_1
                    if (!File.Exists(e.FilePath))
                    {
                        // The ZIP can be gone by the time completion is handled; a missing file
                        // stops here with a message.
                        Log.Error("TYPE_1: Downloaded file not found: {FilePath}", e.FilePath);
                        System.Windows.MessageBox.Show(
                            $"İndirilen dosya bulunamadı!\n\nDosya: {e.FilePath}",
                            "Hata",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                    
                    Log.Information("TYPE_1: File exists, size: {Size} bytes", new FileInfo(e.FilePath).Length);
                    TxtStatus.Text = $"{e.ModName} ayıklanıyor...";

                    // Get game directory for this mod
                    var gameDir = GameDirectorySettingsWindow.GetGameDirectory(modDetails.GameName!);
                    // The directory is looked up again at completion because the stored setting
                    // can change or vanish after the click. The ! reflects the game-name check
                    // that the click handler applied to TYPE_1.
                    if (string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir))
                    {
                        System.Windows.MessageBox.Show(
                            $"{modDetails.GameName} oyun dizini bulunamadı!\n\nLütfen önce oyun dizinini ayarlayın.",
                            "Hata",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                    
                    Log.Information("TYPE_1: Game directory: {GameDir}", gameDir);

                    // Extract ZIP file directly to game directory without copying to temp
                    try
                    {
                        // Use Type1ModHandler if available (tracks files for cleanup)
                        if (_type1ModHandler != null)
                        {
                            // This path records each extracted file, so Cleanup can later remove
                            // exactly those files.
                            await _type1ModHandler.ExtractModToDirectoryAsync(
                                e.ModId, 
                                e.ModName, 
                                e.FilePath, 
                                gameDir);
                    
                            Log.Information("TYPE_1: ZIP extracted via Type1ModHandler - {FileCount} files tracked for cleanup", 
                                _type1ModHandler.CopiedFilesCount);
                        }
                        else
                        {
                            // Fallback: Direct extraction without tracking
                            Log.Warning("TYPE_1: Type1ModHandler not available - files will NOT be cleaned up!");
                            // ExtractToDirectory with overwrite set to true replaces existing
                            // files of the same name in the game folder.
                            System.IO.Compression.ZipFile.ExtractToDirectory(e.FilePath, gameDir, true);
                            Log.Information("TYPE_1: ZIP extracted directly (no tracking)");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "TYPE_1: ZIP extraction failed");
                        // Rethrown with a wrapped message, so the outer catch shows one box. The
                        // ZIP delete below is then skipped.
                        throw new Exception($"ZIP dosyası ayıklanamadı: {ex.Message}", ex);
                    }
            
                    // Force close any file handles before deletion
                    GC.Collect();
                    // A full collection and waiting for finalizers, followed by a 100 ms delay,
                    // lets any leftover handles on the ZIP close before File.Delete.
                    GC.WaitForPendingFinalizers();
                    await Task.Delay(100); // Give Windows time to release file handles
                    
                    try
                    {
                        if (File.Exists(e.FilePath))
                        {
                            // The exists check covers the case where the handler or something else
                            // already moved or removed the ZIP.
                            File.Delete(e.FilePath);
                            Log.Information("TYPE_1: ZIP file deleted");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is only logged, so the install still counts as done.
                        Log.Warning(ex, "TYPE_1: Could not delete ZIP file - will be cleaned up later");
                    }

                    // The count shows 0 when the handler is missing, because the fallback
                    // extraction tracks nothing.
                    TxtStatus.Text = $"{e.ModName} hazır - {_type1ModHandler?.CopiedFilesCount ?? 0} dosya izleniyor";

                    System.Windows.MessageBox.Show(
                        $"Mod başarıyla yüklendi!\n\n" +
                        $"Konum: {gameDir}\n" +
                        $"İzlenen dosya sayısı: {_type1ModHandler?.CopiedFilesCount ?? 0}\n\n" +
                        $"Oyunu başlatabilirsiniz.\n\n" +
                        $"NOT: Uygulama kapatıldığında dosyalar güvenli şekilde silinecektir.",
                        "Mod Yüklendi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "TYPE_1: Failed to extract mod files");
                    System.Windows.MessageBox.Show(
                        $"Mod dosyaları ayıklanırken hata oluştu:\n\n{ex.Message}",
                        "Hata",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }

            // The early returns for a missing entry, ZIP or game directory leave the lambda before
            // reaching this removal.
            if (_downloadedMods.ContainsKey(e.ModId))
            {
                _downloadedMods.Remove(e.ModId);
                Log.Debug("Removed mod {ModId} from temp storage", e.ModId);
            }
        });
    }

    private void OnDownloadError(object? sender, DownloadErrorEventArgs e)
    {
        // Also synchronous on the UI thread; the raising thread waits until the box is dismissed.
        Dispatcher.Invoke(() =>
        {
            TxtStatus.Text = $"İndirme başarısız";
            System.Windows.MessageBox.Show(
                $"İndirme başarısız: {e.Error}",
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        });
    }

    private void SetLoading(bool isLoading, string message = "Yükleniyor...")
    {
        // Marshals to the UI thread, so either thread may call it. Hiding the overlay also resets
        // the progress bar and percent text, so the next overlay starts without a stale value.
        Dispatcher.Invoke(() =>
        {
            LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            LoadingText.Text = message;
            
            if (!isLoading)
            {
                LoadingProgress.Visibility = Visibility.Collapsed;
                LoadingPercentText.Visibility = Visibility.Collapsed;
                LoadingProgress.Value = 0;
            }
        });
    }

    private void UpdateProgress(double percent, long downloadedBytes, long totalBytes)
    {
        // Makes the progress bar and percent text visible on the first update; SetLoading(false)
        // hides them again.
        Dispatcher.Invoke(() =>
        {
            LoadingProgress.Visibility = Visibility.Visible;
            LoadingPercentText.Visibility = Visibility.Visible;
            LoadingProgress.Value = percent;
            
            var downloadedText = FormatBytes(downloadedBytes);
            var totalText = FormatBytes(totalBytes);
            LoadingPercentText.Text = $"{percent:F1}% ({downloadedText} / {totalText})";
        });
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or GB is reached. For example, 1,572,864 bytes
    /// becomes 1536 KB and then 1.5 MB. Anything larger stays in GB, so 2 TB prints as 2048.0 GB.
    /// </summary>
    private string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int order = 0;
        
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        
        return $"{len:F1} {sizes[order]}";
    }

    private async Task LoadGameFilterList()
    {
        // Sets the ready status at once. Game detection runs on the thread pool and only logs its
        // count, so no UI waits on it.
        try
        {
            // Category buttons are already in XAML with GameName tags
            Log.Information("Category buttons initialized - game filter ready");
            TxtStatus.Text = "Hazır";
            
            // Load detected games in background for reference
            _ = Task.Run(async () =>
            {
                try
                {
                    Log.Debug("Background game detection started (will not block UI)");
                    
                    // DetectGames runs inside another Task.Run within the pool task; its result is
                    // used only for the log line.
                    var detectedGames = await Task.Run(() => GameDetector.DetectGames());
                    Log.Information("Background detection found {Count} games", detectedGames.Count);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Background game detection error (non-blocking)");
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in LoadGameFilterList");
            TxtStatus.Text = "Hazır"; // Don't block UI on category load error
        }
    }

    private object GetRegisteredGames()
    {
        // Reads game_directories.json as untyped objects. A missing file, a JSON null or any error
        // gives an empty list.
        try
        {
            var settingsPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrireVo", "game_directories.json");

            if (!File.Exists(settingsPath))
            {
                return new List<object>(); // Return empty list
            }

            var json = File.ReadAllText(settingsPath);
            var games = System.Text.Json.JsonSerializer.Deserialize<List<object>>(json);
            return games ?? new List<object>();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error loading registered games");
            return new List<object>();
        }
    }
    
    /// <summary>
    /// Clears invalid game directory from settings (removes game from game_directories.json)
    /// </summary>
    private void ClearInvalidGameDirectory(string gameName)
    {
        // A missing file or null content leaves the file untouched. Otherwise every entry whose
        // GameName matches case-insensitively is removed, and the file is rewritten even when
        // nothing matched.
        try
        {
            var settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrireVo", "game_directories.json");
            
            if (!File.Exists(settingsPath))
                return;
            
            var json = File.ReadAllText(settingsPath);
            var directories = System.Text.Json.JsonSerializer.Deserialize<List<GameDirectory>>(json);
            
            if (directories == null)
                return;
            
            // Remove entry for this game
            directories.RemoveAll(d => 
                !string.IsNullOrEmpty(d.GameName) && 
                d.GameName.Equals(gameName, StringComparison.OrdinalIgnoreCase));
            
            // Save updated list
            var updatedJson = System.Text.Json.JsonSerializer.Serialize(directories, 
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(settingsPath, updatedJson);
            
            Log.Information("Cleared invalid game directory for {Game}", gameName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error clearing invalid game directory for {Game}", gameName);
        }
    }

    private void InitializeSystemTray()
    {
        try
        {
            // The icon exists but stays hidden until the window is minimized. A double-click or
            // the open item restores the window, and the exit item shuts down the application.
            _notifyIcon = new WinForms.NotifyIcon();
            _notifyIcon.Icon = SystemIcons.Application;
            _notifyIcon.Text = "BrireVo";
            _notifyIcon.Visible = false; // Initially hidden, show when minimized

            // Context menu for tray icon
            var contextMenu = new WinForms.ContextMenuStrip();
            contextMenu.Items.Add("Aç", null, (s, e) =>
            {
                ShowFromTray();
            });
            // A "-" text adds a separator line to the context menu.
            contextMenu.Items.Add("-");
            contextMenu.Items.Add("Kapat", null, (s, e) =>
            {
                ExitApplication();
            });
            _notifyIcon.ContextMenuStrip = contextMenu;

            // Double-click to show window
            _notifyIcon.DoubleClick += (s, e) =>
            {
                ShowFromTray();
            };

            Log.Debug("System tray initialized");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error initializing system tray");
        }
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        try
        {
            // Minimizing hides the window and removes it from the taskbar, so only the tray icon
            // remains to bring it back.
            if (WindowState == WindowState.Minimized)
            {
                // Minimize to tray instead of taskbar
                this.Hide();
                this.ShowInTaskbar = false;
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = true;
                }
                Log.Debug("Window minimized to tray");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error handling window state change");
        }
    }

    private void ShowFromTray()
    {
        try
        {
            // Show runs before the state returns to Normal, and the tray icon is hidden before
            // Activate brings the window to the front.
            this.Show();
            this.WindowState = WindowState.Normal;
            this.ShowInTaskbar = true;
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
            }
            this.Activate();
            Log.Debug("Window restored from tray");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error showing window from tray");
        }
    }

    private void ExitApplication()
    {
        try
        {
            // The icon is hidden and disposed before Shutdown so it doesn't linger in the tray.
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            System.Windows.Application.Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error exiting application from tray");
        }
    }

    /// <summary>
    /// Runs the full game cleanup on the UI thread through the application dispatcher, stops the
    /// heartbeat, starts a notice box on a pool thread and shuts down with exit code 1 without
    /// waiting for the box.
    /// </summary>
    private void OnSessionExpired(object? sender, EventArgs e)
    {
        try
        {
            Log.Warning("Session expired - closing application IMMEDIATELY");

            // Force close on UI thread immediately
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Log.Warning("SECURITY: Admin terminated session - forcing game cleanup");
                    
                    // TYPE_1: Stop watcher and secure delete
                    if (_type1GameWatcher != null && _type1GameWatcher.IsWatching)
                    {
                        Log.Warning("SECURITY: Stopping TYPE_1 game watcher due to admin termination");
                        _type1GameWatcher.StopWatching();
                    }
                    
                    // The same condition as on logout: Cleanup runs only when TYPE_1 files are
                    // tracked.
                    if (_type1ModHandler != null && _type1ModHandler.CopiedFilesCount > 0)
                    {
                        Log.Warning("SECURITY: Cleaning up {FileCount} TYPE_1 files due to admin termination", _type1ModHandler.CopiedFilesCount);
                        _type1ModHandler.Cleanup();
                        Log.Information("TYPE_1 mod terminated");
                    }
                    
                    // TYPE_2: Kill game process AND cleanup files
                    if (_gameHandler != null && _gameHandler.IsGameRunning)
                    {
                        Log.Warning("SECURITY: Killing active TYPE_2 game due to admin termination");
                        // Unlike logout and close, this path does not call ForceCleanup on the
                        // TYPE_3 handler.
                        _gameHandler.CleanupGame(); // This kills the process and deletes files
                        Log.Information("TYPE_2 game terminated");
                    }

                    // Use GameSessionManager cleanup as safety net
                    var gameSessionManager = App.ServiceProvider?.GetService(typeof(GameSessionManager)) as GameSessionManager;
                    if (gameSessionManager != null)
                    {
                        Log.Warning("SECURITY: Forcing GameSessionManager cleanup due to admin termination");
                        gameSessionManager.ForceCleanup();
                        Log.Information("GameSessionManager cleanup completed");
                    }

                    // ===== CLEANUP MANAGER CLEANUP ON SERVER DISCONNECTION =====
                    if (_cleanupManager != null)
                    {
                        Log.Warning("SECURITY: Forcing CleanupManager cleanup due to admin termination");
                        
                        try
                        {
                            var cleanupTask = _cleanupManager.CleanupOnAppCloseAsync();
                            // A 15-second limit here, half the logout and close limit; on a
                            // timeout the result is skipped and shutdown goes ahead.
                            if (cleanupTask.Wait(TimeSpan.FromSeconds(15)))
                            {
                                var (deleted, failed, freedBytes) = cleanupTask.Result;
                                Log.Information("[CLEANUP] Session termination cleanup: {Deleted} files deleted, {Failed} failed",
                                    deleted, failed);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Error during CleanupManager cleanup on session termination");
                        }
                    }
                }
                catch (Exception cleanupEx)
                {
                    Log.Error(cleanupEx, "Error during forced cleanup on session termination");
                }
                
                // Runs whether or not the cleanup above threw.
                _sessionService.StopHeartbeat();
                
                // SECURITY: Notify user that session was terminated by admin
                // App will close immediately without waiting for user to click OK
                Log.Error("SECURITY: Session terminated by administrator - forcing immediate shutdown");
                
                // Show notification (non-blocking)
                System.Threading.Tasks.Task.Run(() =>
                {
                    // The WinForms MessageBox runs on a pool thread, so this modal box doesn't
                    // hold up the Shutdown call below.
                    System.Windows.Forms.MessageBox.Show(
                        "Oturumunuz bir yönetici tarafından sonlandırıldı.\n\nUygulama kapatılıyor.",
                        "Oturum Sonlandırıldı",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning
                    );
                });
                
                // Close app immediately (don't wait for message box)
                System.Windows.Application.Current.Shutdown(1); // Exit code 1 = forced termination
            });
        }
        catch (Exception ex)
        {
            // If handling fails, shutdown is still attempted, and Environment.Exit with code 1
            // ends the process if Shutdown itself throws.
            Log.Error(ex, "Error handling session expiration - forcing shutdown anyway");
            
            // Force close even on error
            try
            {
                System.Windows.Application.Current.Shutdown(1);
            }
            catch
            {
                // Last resort - kill process
                Environment.Exit(1);
            }
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // base.OnClosing runs first. Answering No to the running-game prompt sets e.Cancel and
        // returns before any cleanup. Otherwise the same handler cleanup as logout runs, followed
        // by CleanupManager with a 30-second wait, tray disposal and stopping the heartbeat.
        base.OnClosing(e);

        try
        {
            // Check if a game is running and warn user
            if (_gameHandler != null && _gameHandler.IsGameRunning)
            {
                if (System.Windows.MessageBox.Show(
                    "Bir oyun hala çalışıyor!\n\nUygulamayı kapatırsanız oyun da kapatılacak ve dosyalar silinecektir.\n\nUygulamayı kapatmak istiyor musunuz?",
                    "Oyun Çalışıyor",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    // User cancelled the close
                    e.Cancel = true;
                    Log.Information("User cancelled close - TYPE_2 game still running");
                    return;
                }
                
                Log.Warning("User confirmed close - will cleanup TYPE_2 game");
            }

            // AGGRESSIVE CLEANUP ON WINDOW CLOSE
            try
            {
                // TYPE_1: Stop watcher and cleanup
                if (_type1GameWatcher != null && _type1GameWatcher.IsWatching)
                {
                    Log.Warning("CRITICAL: TYPE_1 game watcher is active - stopping on window close");
                    // Stopped before the TYPE_1 file cleanup, in the same order as logout.
                    _type1GameWatcher.StopWatching();
                }
                
                if (_type1ModHandler != null && _type1ModHandler.CopiedFilesCount > 0)
                {
                    Log.Warning("CRITICAL: {FileCount} TYPE_1 files exist on window close - forcing cleanup", _type1ModHandler.CopiedFilesCount);
                    _type1ModHandler.Cleanup();
                    Log.Information("TYPE_1 mod cleanup completed");
                }
                
                // TYPE_2: Force game kill and cleanup
                if (_gameHandler != null && _gameHandler.IsGameRunning)
                {
                    Log.Warning("CRITICAL: Active TYPE_2 game detected on window close - forcing cleanup");
                    // Runs only when the game is still running, which after a Yes to the prompt is
                    // the case confirmed above.
                    _gameHandler.CleanupGame(); // This kills the process and deletes files
                    Log.Information("TYPE_2 game cleanup completed");
                }
                
                // TYPE_3: Always disable game
                if (_type3GameHandler != null)
                {
                    Log.Warning("CRITICAL: Disabling TYPE_3 game on window close");
                    // Runs unconditionally on every close that isn't cancelled.
                    _type3GameHandler.ForceCleanup();
                    Log.Information("TYPE_3 game disabled");
                }
                
                // Finally, cleanup GameSessionManager (safety net)
                var gameSessionManager = App.ServiceProvider?.GetService(typeof(GameSessionManager)) as GameSessionManager;
                if (gameSessionManager != null)
                {
                    Log.Warning("CRITICAL: Forcing GameSessionManager cleanup on window close");
                    // The final game-related pass, run after the individual handlers.
                    gameSessionManager.ForceCleanup();
                    Log.Information("GameSessionManager cleanup completed");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CRITICAL ERROR during game cleanup on window close");
            }

            // ===== CLEANUP MANAGER CLEANUP ON APP CLOSE =====
            if (_cleanupManager != null)
            {
                Log.Information("Starting CleanupManager cleanup (synchronous)...");
                try
                {
                    // Block UI during cleanup to ensure it completes
                    var cleanupTask = _cleanupManager.CleanupOnAppCloseAsync();
                    
                    // Wait with timeout (30 seconds)
                    if (cleanupTask.Wait(TimeSpan.FromSeconds(30)))
                    {
                        var (deleted, failed, freedBytes) = cleanupTask.Result;
                        // Deleted and failed counts are logged only when they are nonzero.
                        if (deleted > 0)
                        {
                            Log.Information("[CLEANUP] Deleted {Count} tracked files, freed {Bytes} bytes", 
                                deleted, freedBytes);
                        }
                        if (failed > 0)
                        {
                            Log.Warning("[CLEANUP] Failed to delete {Count} tracked files", failed);
                        }
                    }
                    else
                    {
                        Log.Warning("[CLEANUP] Cleanup timed out after 30 seconds");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[CLEANUP] Error during CleanupManager cleanup");
                }
            }

            // Cleanup system tray
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                // Nulling the field keeps ExitApplication and the minimize handler, which both
                // check for null, away from the disposed icon.
                _notifyIcon = null;
            }

            Log.Information("Main window closing");

            // Runs last in the close path, after all cleanup.
            if (_sessionService != null)
            {
                _sessionService.StopHeartbeat();
                Log.Information("Heartbeat stopped");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error during window closing");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribe from events
        _downloadManager.OnDownloadProgress -= OnDownloadProgress;
        // Detaches from the long-lived services, so their events no longer reach or hold this
        // closed window.
        _downloadManager.OnDownloadCompleted -= OnDownloadCompleted;
        _downloadManager.OnDownloadError -= OnDownloadError;
        _sessionService.OnSessionExpired -= OnSessionExpired;
        // The timer may never have been created when there were no announcements, hence the ?..
        _announcementTimer?.Stop();

        Log.Information("Main window closed");
        
        base.OnClosed(e);
    }

    private void BtnDebug_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var debugCollector = App.ServiceProvider.GetService(typeof(DebugLogCollector)) as DebugLogCollector;
            if (debugCollector != null)
            {
                // Opened without an owner and modeless (Show rather than ShowDialog), so it stays
                // usable alongside the main window.
                var debugWindow = new DebugWindow(debugCollector);
                debugWindow.Show();
                Log.Information("Debug window opened");
            }
            else
            {
                System.Windows.MessageBox.Show("Debug toplayıcı kullanılamıyor", "Hata", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error opening debug window");
            System.Windows.MessageBox.Show($"Hata: {ex.Message}", "Hata", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            const string phoneNumber = "900000000000"; // WhatsApp number
            // Builds a chat link from the constant number and opens it through the shell's default
            // handler.
            string whatsappUrl = $"https://wa.me/{phoneNumber}";
            
            Process.Start(new ProcessStartInfo
            {
                FileName = whatsappUrl,
                UseShellExecute = true
            });
            
            Log.Information("WhatsApp link opened: {Url}", whatsappUrl);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error opening WhatsApp");
            System.Windows.MessageBox.Show("WhatsApp linki acilamadi", "Hata", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ============================================
    // ANNOUNCEMENT LOADING
    // ============================================

    private async Task LoadAnnouncementsAsync()
    {
        try
        {
            Log.Information("Loading announcements...");
            // ApiClient is looked up from App.ServiceProvider. A missing client or an error leaves
            // the ticker as it is, while an empty result hides it. Only each item's Message text
            // is kept.
            var apiClient = App.ServiceProvider?.GetService(typeof(BrireVo.Client.Services.ApiClient)) as BrireVo.Client.Services.ApiClient;
            if (apiClient == null)
            {
                Log.Warning("ApiClient not available for announcements");
                return;
            }

            var announcements = await apiClient.GetAnnouncementsAsync();

            if (announcements != null && announcements.Count > 0)
            {
                _announcements = announcements.Select(a => a.Message).ToList();
                Log.Information("Loaded {Count} announcements", _announcements.Count);
                
                // Update UI on main thread
                await Dispatcher.InvokeAsync(() =>
                {
                    // _announcements is replaced before the ticker starts on the UI thread.
                    StartAnnouncementTicker();
                });
            }
            else
            {
                Log.Information("No active announcements found");
                // Hide ticker if no announcements
                await Dispatcher.InvokeAsync(() =>
                {
                    AnnouncementBorder.Visibility = Visibility.Collapsed;
                });
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load announcements");
        }
    }

    // ============================================
    // LOGO LOADING
    // ============================================

    private async Task LoadLogoAsync()
    {
        try
        {
            Log.Information("Loading logo from server...");
            // The ticks query value differs on every call, so caches can't return an older logo.
            // The 10-second timeout below limits the wait, and any failure shows the text logo
            // instead.
            var logoUrl = $"https://portal.example/uploads/logo.png?t={DateTime.Now.Ticks}";

            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                try
                {
                    var logoData = await httpClient.GetByteArrayAsync(logoUrl);
                    Log.Information("Logo downloaded: {Size} bytes", logoData.Length);
                    
                    // Update UI on main thread
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            using (var stream = new System.IO.MemoryStream(logoData))
                            {
                                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                                bitmap.BeginInit();
                                // OnLoad decodes the whole stream during EndInit, so the
                                // MemoryStream can be disposed when the using block ends.
                                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                bitmap.StreamSource = stream;
                                bitmap.EndInit();
                                // Freezing makes the bitmap immutable, so it can't be changed
                                // after being assigned to LogoImage.
                                bitmap.Freeze(); // Make it thread-safe and immutable

                                LogoImage.Source = bitmap;
                                LogoImage.Visibility = Visibility.Visible;
                                LogoText.Visibility = Visibility.Collapsed;
                                
                                Log.Information("Logo displayed successfully");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Failed to create bitmap from logo data");
                            // Fall back to text if logo fails to load
                            LogoImage.Visibility = Visibility.Collapsed;
                            LogoText.Visibility = Visibility.Visible;
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to download logo from server");
                    // Fall back to text logo on error
                    await Dispatcher.InvokeAsync(() =>
                    {
                        LogoImage.Visibility = Visibility.Collapsed;
                        LogoText.Visibility = Visibility.Visible;
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load logo");
        }
    }

    // ============================================
    // ANNOUNCEMENT TICKER METHODS
    // ============================================

    private void StartAnnouncementTicker()
    {
        // Each call creates and starts a new DispatcherTimer with a 10-second interval. The index
        // resets to 0 and the first message shows at once.
        if (_announcements == null || _announcements.Count == 0)
        {
            AnnouncementBorder.Visibility = Visibility.Collapsed;
            return;
        }

        AnnouncementBorder.Visibility = Visibility.Visible;
        _currentAnnouncementIndex = 0;
        ShowNextAnnouncement();

        _announcementTimer = new System.Windows.Threading.DispatcherTimer();
        _announcementTimer.Interval = TimeSpan.FromSeconds(10);
        _announcementTimer.Tick += (s, e) =>
        {
            // The modulo wraps the index; with three messages it runs 0, 1, 2, 0.
            _currentAnnouncementIndex = (_currentAnnouncementIndex + 1) % _announcements.Count;
            ShowNextAnnouncement();
        };
        _announcementTimer.Start();
        
        Log.Information("Announcement ticker started with {Count} announcements", _announcements.Count);
    }

    private void ShowNextAnnouncement()
    {
        if (_announcements == null || _announcements.Count == 0)
            return;

        // The index is always within range, because both the reset and the tick keep it below
        // Count.
        var announcement = _announcements[_currentAnnouncementIndex];
        
        // Add padding for smooth scroll
        var paddedAnnouncement = "          " + announcement + "          ";
        // Ten spaces on each side widen the measured text, so a message enters and leaves the view
        // with a gap.
        AnnouncementText.Text = paddedAnnouncement;

        // The previous storyboard is stopped first, so two animations never drive the same
        // transform.
        _tickerStoryboard?.Stop();

        var textWidth = MeasureTextWidth(paddedAnnouncement);
        // Before layout ActualWidth is 0, so a 1200 px width stands in as the starting offset.
        var containerWidth = AnnouncementBorder.ActualWidth > 0 ? AnnouncementBorder.ActualWidth : 1200;
        var fromX = containerWidth;
        var toX = -textWidth;
        var totalDistance = fromX - toX;
        var pixelsPerSecond = 80.0;
        // The duration scales with distance at 80 px/s, so speed stays the same for any length. A
        // 400 px message in a 1200 px container travels 1600 px in 20 seconds, which is longer
        // than the 10-second timer, so the next message replaces it mid-scroll.
        var durationSeconds = totalDistance / pixelsPerSecond;
        var duration = TimeSpan.FromSeconds(durationSeconds);

        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = fromX,
            To = toX,
            Duration = duration,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        };

        _tickerStoryboard = new System.Windows.Media.Animation.Storyboard();
        _tickerStoryboard.Children.Add(animation);
        System.Windows.Media.Animation.Storyboard.SetTarget(animation, AnnouncementText);
        // The property path requires AnnouncementText's RenderTransform to be a
        // TranslateTransform; the animation moves its X.
        System.Windows.Media.Animation.Storyboard.SetTargetProperty(
            animation, 
            new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)") 
        );

        _tickerStoryboard.Begin();
    }

    private double MeasureTextWidth(string text)
    {
        // Measures with the TextBlock's own font family, style, weight, stretch and size at
        // pixelsPerDip 1.0. The brush has no effect on width.
        var formattedText = new System.Windows.Media.FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(
                AnnouncementText.FontFamily,
                AnnouncementText.FontStyle,
                AnnouncementText.FontWeight,
                AnnouncementText.FontStretch
            ),
            AnnouncementText.FontSize,
            System.Windows.Media.Brushes.Black,
            new System.Windows.Media.NumberSubstitution(),
            1.0
        );
        return formattedText.Width;
    }

    /// <summary>
    /// JSON envelope for the announcement list, mapping the lower-case success and announcements
    /// keys through JsonPropertyName.
    /// </summary>
    public class AnnouncementResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("announcements")]
        public List<AnnouncementItem> Announcements { get; set; }
    }

    /// <summary>
    /// Maps one announcement's snake_case keys, such as is_active and created_at, onto these
    /// properties.
    /// </summary>
    public class AnnouncementItem
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public int Id { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string Message { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("is_active")]
        public bool IsActive { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("created_at")]
        public DateTime CreatedAt { get; set; }
    }
}

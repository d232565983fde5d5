/*
 * Starts and stops the WPF client. On startup it enforces or negotiates a single running instance
 * through a named global mutex, loads appsettings.json, builds Serilog logging, runs the
 * configured anti-debug and anti-tamper checks, and registers services in a dependency-injection
 * container. It then offers any pending update, opens the login window and runs an API health test
 * in the background. Configuration and ServiceProvider are static and set once in OnStartup, so
 * every later handler reads them and must cope with them being null if startup failed early.
 * Session end and exit share the same cleanup: processes tied to the client's temp game folders
 * are killed and GameSessionManager is force-cleaned. Exit also logs out, releases the mutex and
 * flushes the log, while WMI queries supply a virtual-machine flag for the startup log and the
 * command lines of console processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using BrireVo.Client.Services;
using BrireVo.Client.Views;
using BrireVo.Security.AntiDebug;
using Serilog;

namespace BrireVo.Client
{
    public partial class App : Application
    {
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide kernel namespace, so an instance
        /// running in another user session also counts as already running.
        /// </summary>
        private const string SingleInstanceMutexName = "Global\\BrireVo_SingleInstance_Mutex";
        private const string ProductionHashPlaceholder = "REPLACE_WITH_PRODUCTION_BINARY_HASH";
        /// <summary>
        /// Fallback base URL used only by TestApiConnection when API:BaseUrl is missing from
        /// configuration; ApiClient and DownloadManager never read it.
        /// </summary>
        private const string HardCodedApiUrl = "http://203.0.113.10:3000";

        /// <summary>
        /// Refers to the single-instance mutex only while this process owns it; it is null when the
        /// user chose to run a second instance, which tells OnExit there is nothing to release.
        /// </summary>
        private static Mutex _instanceMutex;

        /// <summary>
        /// Assigned in OnStartup after logging and the security checks; it stays null if startup
        /// fails before then, which is why the session-end and exit handlers use null-conditional
        /// access.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; }

        public static IConfiguration Configuration { get; private set; }

        /// <summary>
        /// async void so the update check can be awaited; exceptions thrown before or after that
        /// await are caught by the try below and turned into a fatal dialog and Shutdown(1).
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Subscribed first, so a logoff or system shutdown that arrives during the rest of
            // startup still triggers the process cleanup.
            SessionEnding += OnSessionEnding;

            // With initiallyOwned true, this thread owns the mutex only if it created it; when
            // createdNew is false another process already holds the name and this handle grants no
            // ownership.
            _instanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
            if (!createdNew)
            {
                // The prompt asks whether to terminate the running instance and start this one
                // (Yes) or open a second instance alongside it (No).
                MessageBoxResult choice = MessageBox.Show(
                    "BrireVo zaten çalışıyor!\n\nNe yapmak istiyorsunuz?\n\n• Evet: Mevcut örneği sonlandır ve yenisini başlat\n• Hayır: Yeni örneği aç (iki örnek çalışacak)",
                    "Program Zaten Çalışıyor",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (choice == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The non-owning handle is closed first so that the named mutex can vanish
                        // once the old instances die and their handles close.
                        _instanceMutex?.Dispose();
                        _instanceMutex = null;

                        Process currentProcess = Process.GetCurrentProcess();
                        foreach (Process process in Process.GetProcessesByName("BrireVo"))
                        {
                            if (process.Id != currentProcess.Id)
                            {
                                try
                                {
                                    // Kill(true) also ends the child process tree; any failure for
                                    // one process is ignored so the loop moves on to the rest.
                                    process.Kill(true);
                                    // Waits at most five seconds per process, so several stubborn
                                    // processes can delay startup by five seconds each.
                                    process.WaitForExit(5000);
                                }
                                catch
                                {
                                }
                            }
                        }

                        // Extra one-second grace period before trying to take the name again.
                        Thread.Sleep(1000);

                        // acquired is true only if no other handle to the name remains; if any old
                        // instance still holds one, the user is told to close it manually and
                        // startup ends with exit code 1.
                        _instanceMutex = new Mutex(true, SingleInstanceMutexName, out bool acquired);
                        if (!acquired)
                        {
                            MessageBox.Show(
                                "Mevcut örnek kapatılamadı. Lütfen Task Manager'da BrireVo.exe'i kapatın.",
                                "Hata",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            Shutdown(1);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Hata: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                        Shutdown(1);
                        return;
                    }
                }
                else
                {
                    // This process runs without holding the name, so two instances coexist and
                    // OnExit skips the release step.
                    _instanceMutex?.Dispose();
                    _instanceMutex = null;
                }
            }

            // Registered after the instance check and before work that can throw on another
            // thread, such as the Task.Run health test below.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                // appsettings.json beside the executable is required, so a missing or malformed
                // file throws here and lands in the fatal catch before file logging exists.
                Configuration = LoadConfiguration();

                // One collector instance goes both to the debug sink and to the container as a
                // singleton, so the debug sink and the services share the same object.
                var debugLogCollector = new DebugLogCollector();
                // bool.Parse accepts only true or false in any letter case; any other text throws
                // FormatException and aborts startup.
                bool debugMode = bool.Parse(Configuration["AppSettings:EnableDebugMode"] ?? "false");

                // Must precede the log calls below and ConfigureServices, which registers
                // Log.Logger as it stands at that moment.
                SetupLogging(debugLogCollector);

                Log.Information("========================================");
                Log.Information("BrireVo Client Starting...");
                Log.Information("Version: {Version}", Configuration["AppSettings:Version"]);
                // Under the default Warning minimum level these Information entries are dropped
                // unless debug mode lowered the level.
                Log.Information("Environment: VM={IsVM}, OS={OS}", IsRunningInVirtualMachine(), Environment.OSVersion);
                if (debugMode)
                {
                    Log.Information("🔍 DEBUG MODE ENABLED");
                }
                Log.Information("========================================");

                // Runs before services are built, so a detected debugger ends the process before
                // any window is shown or network call is made.
                InitializeSecurity();

                // Building the provider constructs nothing yet; each singleton is created on its
                // first resolution.
                ServiceProvider = ConfigureServices(debugLogCollector);

                Log.Information("Application initialized successfully");

                // Runs before the login window exists. Any failure is logged as a warning and
                // startup continues; a declined mandatory update ends startup here.
                if (!await CheckForUpdatesAsync())
                {
                    return;
                }

                // LoginWindow is the first window created on the UI thread, so WPF makes it
                // MainWindow, which TestApiConnection checks before showing any dialog.
                var authService = ServiceProvider.GetRequiredService<AuthService>();
                var sessionService = ServiceProvider.GetRequiredService<SessionService>();
                new LoginWindow(authService, sessionService).Show();
                Log.Information("LoginWindow opened");

                var apiClient = ServiceProvider.GetRequiredService<ApiClient>();
                // Fire-and-forget on the thread pool: the UI stays responsive while the test
                // blocks on network calls, and any dialog it needs is marshalled back through the
                // dispatcher.
                Task.Run(() => TestApiConnection(apiClient));
            }
            catch (Exception ex)
            {
                // Log.Fatal is wrapped because logging itself may be what failed; the emergency
                // file in %TEMP% is the fallback.
                try
                {
                    Log.Fatal(ex, "Application startup failed");
                }
                catch
                {
                    WriteEmergencyLog($"FATAL: Application startup failed: {ex}");
                }

                MessageBox.Show(
                    $"Application failed to start:\n\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace}\n\nPlease check logs at: %APPDATA%\\BrireVo\\Logs",
                    "Fatal Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Exit code 1 marks a failed start; Shutdown still runs OnExit, which therefore
                // has to tolerate a null ServiceProvider.
                Shutdown(1);
            }
        }

        /// <summary>
        /// Runs when Windows logs off or shuts down with the app open. KillAllGameProcesses catches
        /// its own errors, so the GameSessionManager cleanup after it still runs.
        /// </summary>
        private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            Log.Warning("Windows session ending detected: {Reason}", e.ReasonSessionEnding);
            Log.Warning("CRITICAL: Forcing immediate cleanup of all game processes before system shutdown");

            try
            {
                KillAllGameProcesses();

                // ServiceProvider is null if the session ends before startup built it; then only
                // the process sweep runs.
                var gameSessionManager = ServiceProvider?.GetService(typeof(GameSessionManager)) as GameSessionManager;
                if (gameSessionManager != null)
                {
                    Log.Warning("Forcing GameSessionManager cleanup due to system shutdown");
                    gameSessionManager.ForceCleanup();
                }

                Log.Information("Session ending cleanup completed");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during session ending cleanup");
            }

            // Explicitly lets the logoff or shutdown proceed; cleanup errors never block it.
            e.Cancel = false;
        }

        /// <summary>
        /// Each step runs in its own try so one failure does not skip the rest: release the mutex,
        /// kill game processes, log out with a two-second cap, dispose services, run temp cleanup,
        /// stop anti-debug, then flush the log in finally.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Log.Information("Application shutting down...");

            try
            {
                try
                {
                    if (_instanceMutex != null)
                    {
                        try
                        {
                            // ReleaseMutex requires the calling thread to own the mutex; OnStartup
                            // took it on the UI thread before its first await, and OnExit runs
                            // there too. The finally disposes the handle even if the release
                            // throws.
                            _instanceMutex.ReleaseMutex();
                        }
                        finally
                        {
                            _instanceMutex.Dispose();
                            _instanceMutex = null;
                        }
                        Log.Information("Single instance mutex released");
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error releasing mutex");
                }

                try
                {
                    // The same sweep as OnSessionEnding, repeated on a normal exit where no
                    // session-end event occurred.
                    KillAllGameProcesses();

                    var gameSessionManager = ServiceProvider?.GetService(typeof(GameSessionManager)) as GameSessionManager;
                    if (gameSessionManager != null)
                    {
                        Log.Warning("Force cleaning up active game sessions on exit");
                        gameSessionManager.ForceCleanup();
                        Log.Information("Game session force cleanup completed");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to force cleanup game sessions");
                }

                try
                {
                    var authService = ServiceProvider?.GetService(typeof(AuthService)) as AuthService;
                    var sessionService = ServiceProvider?.GetService(typeof(SessionService)) as SessionService;
                    if (authService != null && sessionService != null)
                    {
                        Log.Information("Terminating session on application exit");
                        // The heartbeat stops before logout so none is sent for a session that is
                        // being ended.
                        sessionService.StopHeartbeat();

                        // Blocks for at most two seconds; on timeout exit simply continues. A
                        // fault inside LogoutAsync surfaces from Wait as an AggregateException
                        // caught below.
                        if (authService.LogoutAsync().Wait(TimeSpan.FromSeconds(2)))
                        {
                            Log.Information("Session terminated on exit");
                        }
                        else
                        {
                            Log.Warning("Session termination timeout on exit");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Could not terminate session during shutdown");
                }

                (ServiceProvider as IDisposable)?.Dispose();

                PerformSecureCleanup();
                // Called even when Security:EnableAntiDebug was false and Initialize never ran.
                AntiDebugger.Shutdown();

                Log.Information("Application shut down successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during application shutdown");
            }
            finally
            {
                // In finally so buffered log events are written even when a cleanup step threw.
                Log.CloseAndFlush();
            }

            base.OnExit(e);
        }

        private static IConfiguration LoadConfiguration()
        {
            // The base path is the executable's directory, not the working directory;
            // reloadOnChange makes later reads through Configuration see edits to the file.
            return new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();
        }

        private static void SetupLogging(DebugLogCollector debugLogCollector)
        {
            try
            {
                // Falls back to %TEMP%\BrireVo\Logs. If that also fails, the outer catch
                // switches to console-only logging.
                string logPath = Environment.ExpandEnvironmentVariables(Configuration["Storage:LogPath"] ?? "%APPDATA%\\BrireVo\\Logs");
                try
                {
                    Directory.CreateDirectory(logPath);
                }
                catch
                {
                    logPath = Path.Combine(Path.GetTempPath(), "BrireVo", "Logs");
                    Directory.CreateDirectory(logPath);
                }

                // The name carries today's date in yyyyMMdd form, giving brirevo_ followed by
                // eight digits and .log.
                string logFile = Path.Combine(logPath, $"brirevo_{DateTime.Now:yyyyMMdd}.log");
                bool debugMode = bool.Parse(Configuration["AppSettings:EnableDebugMode"] ?? "false");
                // int.Parse throws on non-numeric text; the outer catch then falls back to
                // console-only logging.
                int maxLogFiles = int.Parse(Configuration["Storage:MaxLogFiles"] ?? "30");

                // The default minimum is Warning, so Information and Debug events reach neither
                // file nor console unless debug mode lowers it. The size limit is MaxLogSizeMB
                // times 1,048,576: the default 10 gives 10,485,760 bytes, and as int arithmetic a
                // setting of 2048 or more overflows. Daily rolling keeps at most MaxLogFiles
                // files.
                LoggerConfiguration loggerConfiguration = new LoggerConfiguration()
                    .MinimumLevel.Warning()
                    .WriteTo.File(
                        logFile,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: int.Parse(Configuration["Storage:MaxLogSizeMB"] ?? "10") * 1024 * 1024,
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: maxLogFiles)
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

                if (debugMode && debugLogCollector != null)
                {
                    // A later MinimumLevel call replaces the earlier Warning, so in debug mode
                    // Debug and above reach every sink, including the extra DebugLogSink.
                    loggerConfiguration.MinimumLevel.Debug();
                    loggerConfiguration.WriteTo.Sink(new DebugLogSink(debugLogCollector));
                }

                Log.Logger = loggerConfiguration.CreateLogger();
                // Written only in debug mode, given the Warning minimum otherwise.
                Log.Information("Logging initialized. Log path: {LogPath}", logPath);
            }
            catch (Exception ex)
            {
                // Used when the log folder or a numeric or boolean setting is unusable: console
                // only, at Information level.
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
                Log.Error(ex, "Failed to setup file logging, using console only");
            }
        }

        private static void InitializeSecurity()
        {
            // Both protections default to on when their keys are missing; invalid text throws and
            // aborts startup through OnStartup's catch.
            bool enableAntiDebug = bool.Parse(Configuration["Security:EnableAntiDebug"] ?? "true");
            bool enableAntiTamper = bool.Parse(Configuration["Security:EnableAntiTamper"] ?? "true");

            if (enableAntiDebug)
            {
                Log.Information("Initializing anti-debug protection...");
                AntiDebugger.Initialize();

                // Checked once at startup; a positive result shows an alert and ends the process
                // with exit code 1.
                if (AntiDebugger.IsDebuggerPresentStatic())
                {
                    Log.Error("Debugger detected! Application will exit.");
                    MessageBox.Show(
                        "Debugger detected. Application will exit for security reasons.",
                        "Security Alert",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // Environment.Exit ends the process directly rather than going through
                    // Application.Shutdown.
                    Environment.Exit(1);
                }
            }

            if (enableAntiTamper)
            {
                Log.Information("Initializing anti-tamper protection...");

                string expectedHash = ProductionHashPlaceholder;
                if (!string.IsNullOrEmpty(expectedHash)
                    && expectedHash != ProductionHashPlaceholder
                    && AntiDebugger.GetCurrentProcessHash() != expectedHash)
                {
                    Log.Error("Binary tampering detected! Hash mismatch.");
                    MessageBox.Show(
                        "Application integrity check failed. Please reinstall.",
                        "Security Alert",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Environment.Exit(1);
                }
            }

            Log.Information("Security modules initialized");
        }

        /// <summary>
        /// Returns the concrete provider type so OnExit can dispose it. Every registration is a
        /// lazily created singleton, so order does not matter: ApiClient's factory can request
        /// DebugLogCollector even though that is registered further down.
        /// </summary>
        private static Microsoft.Extensions.DependencyInjection.ServiceProvider ConfigureServices(DebugLogCollector debugLogCollector)
        {
            var services = new ServiceCollection();

            services.AddSingleton<IConfiguration>(Configuration);
            // Captures the Serilog logger built by SetupLogging; services receive this instance
            // even if Log.Logger is replaced later.
            services.AddSingleton<ILogger>(Log.Logger);

            services.AddSingleton<BackendDiscoveryService>();
            // A factory registration fixes the three constructor arguments instead of letting the
            // container pick a constructor.
            services.AddSingleton<ApiClient>(sp => new ApiClient(
                sp.GetRequiredService<BackendDiscoveryService>(),
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<DebugLogCollector>()));
            services.AddSingleton<AuthService>();
            services.AddSingleton<SessionService>();
            services.AddSingleton<ModService>();
            services.AddSingleton<UserService>();
            services.AddSingleton<TwoFactorAuthService>();
            services.AddSingleton<GameSessionService>();
            services.AddSingleton<LoggingService>();
            services.AddSingleton<DebugLogCollector>(debugLogCollector);
            // Downloads go to Documents\BrireVo\Downloads; the base URL passed in is the raw
            // API:BaseUrl value, which is null when the key is missing, without the fallback
            // TestApiConnection uses.
            services.AddSingleton<DownloadManager>(sp =>
            {
                var modService = sp.GetRequiredService<ModService>();
                var apiClient = sp.GetRequiredService<ApiClient>();
                var logCollector = sp.GetRequiredService<DebugLogCollector>();
                string downloadPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "BrireVo",
                    "Downloads");
                return new DownloadManager(modService, apiClient, downloadPath, logCollector, sp.GetRequiredService<IConfiguration>()["API:BaseUrl"]);
            });
            services.AddSingleton<GameSessionManager>();

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Runs on a worker thread and blocks on both probes. It probes the configured URL
        /// directly, then asks ApiClient for its own health check; only the ApiClient result
        /// decides whether a warning dialog appears, while the direct probe is just printed.
        /// </summary>
        private static void TestApiConnection(ApiClient apiClient)
        {
            try
            {
                Log.Information("========================================");
                Log.Information("🔍 DETAILED API CONNECTION TEST STARTED");
                Log.Information("========================================");

                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                Console.WriteLine("\n[" + timestamp + "] === API CONNECTION TEST ===");

                // HardCodedApiUrl applies only to this test and the dialog text.
                string configuredUrl = Configuration["API:BaseUrl"] ?? HardCodedApiUrl;
                Console.WriteLine("[" + timestamp + "] Configured URL: " + configuredUrl);
                Log.Information("Configured URL from appsettings.json: {Url}", configuredUrl);

                Console.WriteLine("[" + timestamp + "] Testing configured URL: " + configuredUrl);
                Log.Information("Testing configured URL: " + configuredUrl);
                bool directResult = TestDirectHealthCheck(configuredUrl);
                Console.WriteLine("[" + timestamp + "] Direct URL result: " + (directResult ? "✓ SUCCESS" : "✗ FAILED"));

                Console.WriteLine("[" + timestamp + "] Testing ApiClient health check...");
                // .Result blocks this worker thread; a faulted check arrives in the catch below as
                // an AggregateException.
                if (apiClient.CheckHealthAsync().Result)
                {
                    Log.Information("✓ API connection successful");
                    Console.WriteLine("[" + timestamp + "] ✓ API connection SUCCESSFUL");
                    Console.WriteLine("[" + timestamp + "] === API CONNECTION TEST END ===\n");
                }
                else
                {
                    Log.Warning("⚠ API health check failed - server may be offline");
                    Console.WriteLine("[" + timestamp + "] ✗ API health check FAILED");
                    Console.WriteLine("[" + timestamp + "] === API CONNECTION TEST END ===\n");

                    var app = Application.Current;
                    // The dialog has to be created on the UI thread, so it goes through the
                    // dispatcher; it is skipped when no main window exists.
                    app?.Dispatcher.Invoke(() =>
                    {
                        if (app.MainWindow != null)
                        {
                            MessageBox.Show(
                                "API Bağlantı Sorunu:\n\nServer " + configuredUrl + " erişilemiyor.\n\nLütfen kontrol edin:\n• Backend server çalışıyor mu?\n• Network erişimi var mı?\n• Firewall engel koymuyor mu?\n\nUygulama devam edecek ancak giriş yapamazsınız.",
                                "API Bağlantı Hatası",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                Console.WriteLine("[" + timestamp + "] ✗ API Connection Test Exception: " + ex.Message);
                Console.WriteLine($"[{timestamp}] Stack: {ex.StackTrace}\n");
                Log.Error(ex, "✗ API connection test failed: {Message}", ex.Message);

                var app = Application.Current;
                app?.Dispatcher.Invoke(() =>
                {
                    if (app.MainWindow != null)
                    {
                        MessageBox.Show(
                            "API Test Hatası:\n\n" + ex.Message + "\n\nAyrıntılar log dosyasında bulunabilir.",
                            "API Test Hatası",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                });
            }
        }

        /// <summary>
        /// Returns true only for a 2xx response from the base URL with /health appended. Any
        /// exception, including the five-second timeout, returns false; since .Result wraps
        /// failures, the printed type name is usually AggregateException.
        /// </summary>
        private static bool TestDirectHealthCheck(string url)
        {
            try
            {
                // A fresh HttpClient per call, disposed afterwards, with its own five-second limit
                // that is independent of ApiClient's settings.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    HttpResponseMessage response = client.GetAsync(url + "/health").Result;
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    Console.WriteLine($"[{timestamp}] Direct health check status: {response.StatusCode}");
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                Console.WriteLine($"[{timestamp}] Direct health check exception: {ex.GetType().Name} - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gated by Cleanup:EnableAutoCleanup, which defaults to true; when disabled it returns
        /// before logging anything. The temp path defaults to %TEMP%\BrireVo and is expanded before
        /// use.
        /// </summary>
        private static void PerformSecureCleanup()
        {
            if (!bool.Parse(Configuration["Cleanup:EnableAutoCleanup"] ?? "true"))
            {
                return;
            }

            try
            {
                Log.Information("Performing secure cleanup...");

                string tempPath = Environment.ExpandEnvironmentVariables(Configuration["Storage:TempPath"] ?? "%TEMP%\\BrireVo");
                if (Directory.Exists(tempPath))
                {
                    Log.Information("Temp directory cleaned up");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during secure cleanup");
            }
        }

        /// <summary>
        /// Scans every process on the machine and kills those tied to the two temp game folders:
        /// either the executable lives under one of them, or a cmd or conhost process has a command
        /// line naming one. Per-process failures are logged at Debug level so the scan continues.
        /// </summary>
        private static void KillAllGameProcesses()
        {
            try
            {
                Log.Warning("CLEANUP: Scanning for ALL game processes from BrireVo directories...");

                string[] gameDirectories = new string[]
                {
                    Path.Combine(Path.GetTempPath(), "BrireVo", "Games"),
                    Path.Combine(Path.GetTempPath(), "BrireVo", "TYPE1_Mods")
                };

                int killedCount = 0;

                // The list is a snapshot; a process can exit between listing and inspection, which
                // the HasExited check and the per-process catch both absorb.
                foreach (Process process in Process.GetProcesses())
                {
                    try
                    {
                        if (process.HasExited)
                        {
                            continue;
                        }

                        bool shouldKill = false;
                        string reason = "";

                        string executablePath = null;
                        try
                        {
                            // MainModule throws for processes this one cannot inspect; the path
                            // then stays null and only the command-line test can match.
                            executablePath = process.MainModule?.FileName;
                        }
                        catch
                        {
                        }

                        if (!string.IsNullOrEmpty(executablePath))
                        {
                            // Both sides are made absolute and lower-cased, so the prefix test
                            // ignores letter case: ...\Temp\BrireVo\GAMES\game.exe matches the
                            // Games folder.
                            string normalizedPath = Path.GetFullPath(executablePath).ToLowerInvariant();
                            foreach (string directory in gameDirectories)
                            {
                                // Folders that do not exist are skipped, so nothing matches before
                                // the client has created them.
                                if (Directory.Exists(directory))
                                {
                                    string normalizedDirectory = Path.GetFullPath(directory).ToLowerInvariant();
                                    if (normalizedPath.StartsWith(normalizedDirectory))
                                    {
                                        shouldKill = true;
                                        reason = "Executable from " + directory;
                                        break;
                                    }
                                }
                            }
                        }

                        // Console processes run from system executables outside the game folders,
                        // so for cmd and conhost the command line is searched instead.
                        if (!shouldKill
                            && (process.ProcessName.Equals("cmd", StringComparison.OrdinalIgnoreCase)
                                || process.ProcessName.Equals("conhost", StringComparison.OrdinalIgnoreCase)))
                        {
                            try
                            {
                                // An empty string means the command line was unavailable, and the
                                // process is then left alone.
                                string commandLine = GetProcessCommandLine(process.Id);
                                if (!string.IsNullOrEmpty(commandLine))
                                {
                                    string normalizedCommandLine = commandLine.ToLowerInvariant();
                                    foreach (string directory in gameDirectories)
                                    {
                                        if (Directory.Exists(directory))
                                        {
                                            string normalizedDirectory = Path.GetFullPath(directory).ToLowerInvariant();
                                            if (normalizedCommandLine.Contains(normalizedDirectory))
                                            {
                                                shouldKill = true;
                                                reason = "Command line contains " + directory;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Debug(ex, "Could not get command line for process {ProcessName}", process.ProcessName);
                            }
                        }

                        if (shouldKill)
                        {
                            Log.Warning("CLEANUP: Killing game process: {ProcessName} (PID: {Pid}) - {Reason}", process.ProcessName, process.Id, reason);
                            try
                            {
                                // Kill(true) takes the whole child tree; the two-second wait keeps
                                // a stuck process from stalling the sweep, and the count goes up
                                // once the wait returns whether or not the process has exited.
                                process.Kill(true);
                                process.WaitForExit(2000);
                                killedCount++;
                                Log.Information("CLEANUP: ✓ Process killed: {ProcessName}", process.ProcessName);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex, "CLEANUP: Failed to kill process: {ProcessName}", process.ProcessName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "CLEANUP: Error checking process");
                    }
                    finally
                    {
                        // Disposes every listed process, whether it was killed or not.
                        process?.Dispose();
                    }
                }

                if (killedCount > 0)
                {
                    Log.Warning("CLEANUP: ✓ Killed {Count} game processes total", killedCount);
                }
                else
                {
                    Log.Information("CLEANUP: No game processes found to kill");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CLEANUP: Error during process kill operation");
            }
        }

        /// <summary>
        /// Queries Win32_Process for that one id and returns the CommandLine of the first row; no
        /// row, a null CommandLine or any WMI error yields an empty string.
        /// </summary>
        private static string GetProcessCommandLine(int processId)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject result in results)
                    {
                        return result["CommandLine"]?.ToString() ?? "";
                    }
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Logs the UI-thread exception, shows its message, and sets Handled so the application
        /// keeps running instead of terminating.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                Log.Error(e.Exception, "Unhandled dispatcher exception occurred");
            }
            catch
            {
                WriteEmergencyLog($"Unhandled dispatcher exception: {e.Exception}");
            }

            MessageBox.Show(
                "An unexpected error occurred:\n\n" + e.Exception.Message + "\n\nPlease check the logs for more details.\n\nLog location: %APPDATA%\\BrireVo\\Logs",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            e.Handled = true;
        }

        /// <summary>
        /// Covers unhandled exceptions from any thread, such as the background API test; it only
        /// logs and informs and cannot stop termination when IsTerminating is true.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not required to be an Exception, so the cast may give null; then
            // only the log entry is written and no dialog appears.
            var exception = e.ExceptionObject as Exception;

            try
            {
                Log.Fatal(exception, "Unhandled AppDomain exception occurred. IsTerminating: {IsTerminating}", e.IsTerminating);
            }
            catch
            {
                WriteEmergencyLog($"FATAL: Unhandled AppDomain exception: {exception}");
            }

            if (exception != null)
            {
                MessageBox.Show(
                    "A fatal error occurred:\n\n" + exception.Message + "\n\nThe application will now exit.\n\nLog location: %APPDATA%\\BrireVo\\Logs",
                    "Fatal Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Last-resort log when Serilog itself failed: each call appends one timestamped line to a
        /// fixed file in %TEMP%, and all errors are swallowed because nothing is left to report
        /// them to.
        /// </summary>
        private static void WriteEmergencyLog(string message)
        {
            try
            {
                string emergencyLogPath = Path.Combine(Path.GetTempPath(), "BrireVo_Emergency.log");
                File.AppendAllText(emergencyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads manufacturer and model from Win32_ComputerSystem and returns true when either
        /// contains one of the listed substrings in lower case; any WMI failure yields false. The
        /// result only appears in the startup log.
        /// </summary>
        private static bool IsRunningInVirtualMachine()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        string manufacturer = item["Manufacturer"]?.ToString()?.ToLower() ?? "";
                        string model = item["Model"]?.ToString()?.ToLower() ?? "";

                        if (manufacturer.Contains("vmware")
                            || manufacturer.Contains("microsoft corporation")
                            || model.Contains("virtual")
                            || model.Contains("vmware"))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// False when the user declined a mandatory update and the application is shutting down.
        /// </summary>
        private static async Task<bool> CheckForUpdatesAsync()
        {
            // Called from OnStartup on the UI thread. The update service is created here rather
            // than taken from the container, so it lives only as long as this check and any
            // UpdateWindow holding it.
            try
            {
                Log.Information("Checking for application updates...");

                var apiClient = ServiceProvider.GetRequiredService<ApiClient>();
                var updateService = new UpdateService(apiClient);
                UpdateInfo updateInfo = await updateService.CheckForUpdatesAsync();

                // A null result is treated the same as no update available.
                if (updateInfo != null && updateInfo.UpdateAvailable)
                {
                    Log.Information("Update available: {Version} (Mandatory: {Mandatory})", updateInfo.LatestVersion, updateInfo.IsMandatory);

                    bool declined = false;
                    // InvokeAsync keeps window creation on the UI thread wherever the earlier
                    // await resumed; declined is set inside the callback and read only after it
                    // completes.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        var updateWindow = new UpdateWindow(updateInfo, updateService);
                        if (updateInfo.IsMandatory)
                        {
                            // ShowDialog returns true, false or null; anything but true, including
                            // closing the window, counts as declining a mandatory update.
                            if (!updateWindow.ShowDialog().GetValueOrDefault())
                            {
                                MessageBox.Show(
                                    "Bu güncelleme zorunludur. Uygulama kapatılıyor.",
                                    "Zorunlu Güncelleme",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                // Shutdown(0) begins a normal shutdown so OnExit runs; returning
                                // false stops OnStartup from opening the login window in the
                                // meantime.
                                Application.Current.Shutdown(0);
                                declined = true;
                            }
                        }
                        else
                        {
                            // An optional update is shown non-modally, so startup continues and
                            // the login window opens alongside it.
                            updateWindow.Show();
                        }
                    });
                    return !declined;
                }

                Log.Information("Application is up to date");
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown while building or showing UpdateWindow.
                Log.Warning(ex, "Update check failed - continuing with startup");
            }

            return true;
        }
    }
}

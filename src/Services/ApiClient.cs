/*
 * Wraps one HttpClient for talking to a backend whose base URL is found at startup. It offers JSON
 * GET/POST/PUT/DELETE calls, binary downloads and two fixed calls, a health check and an
 * announcement list. The constructor builds the handler, with optional certificate pinning read
 * from configuration, and starts InitializeAsync. InitializeAsync asks BackendDiscoveryService for
 * the URL and derives a second base URL for mod and session endpoints; every public request method
 * awaits EnsureInitializedAsync first, so no request goes out before the URL is settled. JSON
 * calls pass responses through ParseResponse, which turns any status and body into an
 * ApiResponse<T> instead of throwing, while the download methods log and rethrow. The bearer token
 * from SetAuthToken sits in the client's default headers and so rides along on every later
 * request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using BrireVo.Security.CertificatePinning;
using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Holds a single HttpClient for its whole lifetime. Its default headers (User-Agent,
    /// Authorization) and BaseAddress are shared by all calls, so SetAuthToken or ClearAuthToken
    /// affects every request sent afterwards.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// The one client used by every method, built once in the constructor around the handler
        /// from CreateHttpClientHandler.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Starts as the local default and is replaced by the discovered URL in InitializeAsync.
        /// GET, POST, the downloads and the health check build or resolve their URLs from it.
        /// </summary>
        private string _baseUrl;
        /// <summary>
        /// Null until InitializeAsync finishes. It equals _baseUrl with ":3001" turned into ":3000"
        /// and serves endpoints containing "/api/mods", plus "/api/session" in GetAsync and
        /// PostAsync.
        /// </summary>
        private string _baseUrlForMods; // Separate URL for /api/mods endpoints
        /// <summary>
        /// Kept alongside the Authorization header so GetAuthToken can return it; SetAuthToken and
        /// ClearAuthToken update both together.
        /// </summary>
        private string _authToken;
        private readonly BackendDiscoveryService _discoveryService;
        /// <summary>
        /// Started by the constructor and awaited by EnsureInitializedAsync. InitializeAsync
        /// catches discovery failures, so awaiting it normally completes rather than throws.
        /// </summary>
        private readonly Task _initializationTask;
        /// <summary>
        /// Set true at the end of InitializeAsync on both the success and the failure path, which
        /// lets EnsureInitializedAsync skip the await once discovery is done.
        /// </summary>
        private bool _isInitialized;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Optional. Every use goes through "?.", so a null collector only drops the in-app copies
        /// of the log lines.
        /// </summary>
        private readonly DebugLogCollector _debugLogCollector;

        /// <summary>
        /// Builds the handler and client synchronously, then starts URL discovery without waiting
        /// for it. The instance is usable right away because each request method awaits the
        /// discovery task before sending.
        /// </summary>
        public ApiClient(
            BackendDiscoveryService discoveryService,
            IConfiguration configuration,
            DebugLogCollector debugLogCollector = null)
        {
            _discoveryService = discoveryService;
            _configuration = configuration;
            _debugLogCollector = debugLogCollector;
            // BaseAddress holds this localhost default until discovery finishes, and keeps it if
            // discovery throws.
            _baseUrl = "http://localhost:3000"; // Default fallback

            Log.Information("ApiClient initializing...");

            // Certificate Pinning Kontrolü
            var enableCertificatePinning = _configuration.GetSection("Security:EnableCertificatePinning").Get<bool?>() ?? false;
            // A missing key makes strict mode true, while pinning itself defaults to off. Only the
            // validator reads strict mode, so the setting has no effect unless pinning is enabled.
            var strictMode = _configuration.GetSection("Security:CertificatePinningStrictMode").Get<bool?>() ?? true;

            var handler = CreateHttpClientHandler(enableCertificatePinning, strictMode);

            // The 120-second Timeout applies to every SendAsync on this client, including
            // downloads that pass their own longer token; HttpClient cancels at whichever limit
            // comes first. For calls that buffer the body inside SendAsync, this limit covers the
            // whole transfer.
            _httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(_baseUrl),
                Timeout = TimeSpan.FromSeconds(120)
            };

            // Add default headers
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "BrireVo/1.0 (Windows)");

            // Start async initialization
            _initializationTask = InitializeAsync();
        }

        /// <summary>
        /// Development ortamı için güvenli HttpClientHandler oluşturur.
        /// </summary>
        private System.Net.Http.HttpClientHandler CreateHttpClientHandler(
            bool enableCertificatePinning,
            bool strictMode)
        {
            // A fresh handler for each ApiClient. The HttpClient built around it disposes it along
            // with itself.
            var handler = new System.Net.Http.HttpClientHandler();

            if (enableCertificatePinning)
            {
                Log.Information("🔒 Certificate Pinning ENABLED (Strict Mode: {StrictMode})", strictMode);

                // The non-production pin set is chosen here whatever the environment; strictMode
                // is passed straight through to the validator.
                var validator = new CertificateValidator(
                    CertificatePinningConfig.GetCertificatesForEnvironment(isProduction: false),
                    strictMode);

                // The validator keeps the system's own checks and adds the pins on top of them.
                handler.ServerCertificateCustomValidationCallback = validator.ValidateCertificate;
            }
            else
            {
                Log.Debug("Certificate pinning disabled - Development mode");
                // With no callback, the handler uses the platform's standard certificate
                // validation.
                handler.ServerCertificateCustomValidationCallback = null;
            }

            return handler;
        }

        /// <summary>
        /// Runs once, started by the constructor. It settles both base URLs and only then raises
        /// _isInitialized, on the success path and the failure path alike.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                _baseUrl = await _discoveryService.GetBackendUrlAsync();
                // This change must happen before the client sends anything, because HttpClient
                // rejects BaseAddress changes after its first request; the await in
                // EnsureInitializedAsync keeps that order.
                _httpClient.BaseAddress = new Uri(_baseUrl);

                // Convert :3001 to :3000 for /api/mods requests
                if (_baseUrl.Contains(":3001"))
                {
                    _baseUrlForMods = _baseUrl.Replace(":3001", ":3000");
                }
                else
                {
                    // Any other URL, for example one on port 3000 or with no explicit port, serves
                    // the mod endpoints unchanged.
                    _baseUrlForMods = _baseUrl; // If not 3001, use same URL
                }

                // Raised only after both URLs are assigned, so a caller that sees the flag true
                // never reads a null _baseUrlForMods.
                _isInitialized = true;
                Log.Information("✓ ApiClient initialized with backend URL: {BaseUrl}", _baseUrl);
                Log.Information("✓ Mods endpoint URL: {ModsUrl}", _baseUrlForMods);
            }
            catch (Exception ex)
            {
                // Here _baseUrl still holds the constructor default, unless the failure came after
                // discovery had already returned a value.
                Log.Error(ex, "Failed to discover backend URL, using default: {BaseUrl}", _baseUrl);

                // For mods URL: convert :3001 to :3000
                _baseUrlForMods = _baseUrl.Replace(":3001", ":3000");
                // Reassigning BaseAddress keeps it in step with _baseUrl, whichever value that
                // ended up being.
                _httpClient.BaseAddress = new Uri(_baseUrl);
                // The failure path also marks the client ready. Requests then proceed against the
                // fallback URL; discovery is neither retried nor awaited again.
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Ensure backend URL discovery is complete before making requests
        /// </summary>
        private async Task EnsureInitializedAsync()
        {
            // Fast path once discovery is done. Otherwise the caller waits on the task the
            // constructor started, so concurrent callers share one discovery run instead of
            // starting their own.
            if (!_isInitialized)
            {
                await _initializationTask;
            }
        }

        /// <summary>
        /// Stores the token in two places: the field read by GetAuthToken and the client's default
        /// Authorization header, which every later request carries. Only its length is logged, and
        /// a null token logs length 0.
        /// </summary>
        public void SetAuthToken(string token)
        {
            _authToken = token;
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var authLog = $"[{DateTime.Now:HH:mm:ss.fff}] [AUTH] ✓ Token set: Bearer [hidden] (length: {token?.Length ?? 0})";
            LogToAll(authLog);
        }

        /// <summary>
        /// Logs to Console, File, and DebugLogCollector (if available)
        /// </summary>
        private void LogToAll(string message, DebugLogLevel level = DebugLogLevel.Info)
        {
            // Console
            Console.WriteLine(message);

            // File (via Serilog)
            if (level == DebugLogLevel.Error)
                Log.Error(message);
            else if (level == DebugLogLevel.Warning)
                Log.Warning(message);
            else
                Log.Debug(message);

            // DebugLogCollector
            _debugLogCollector?.AddLog(message, level);
        }



        /// <summary>
        /// Returns the last token passed to SetAuthToken, or null before any was set or after
        /// ClearAuthToken.
        /// </summary>
        public string GetAuthToken()
        {
            return _authToken;
        }

        /// <summary>
        /// Removing the default header sends later requests without Authorization, including the
        /// downloads that copy it from the defaults.
        /// </summary>
        public void ClearAuthToken()
        {
            _authToken = null;
            _httpClient.DefaultRequestHeaders.Authorization = null;
        }

        /// <summary>
        /// Returns an ApiResponse&lt;T&gt; for every outcome and never throws. Responses of any
        /// status go through ParseResponse; exceptions from initialization or sending become
        /// Success = false, with the exception message as Error.
        /// </summary>
        public async Task<ApiResponse<T>> GetAsync<T>(string endpoint)
        {
            try
            {
                await EnsureInitializedAsync();
                Log.Debug("GET " + endpoint);

                // Für /api/mods Requests URL zu :3000 ändern
                var targetBaseUrl = _baseUrl;
                // Plain substring test, so the text anywhere in the endpoint, even in a query
                // string, triggers routing. For example, "/api/mods/list" goes to _baseUrlForMods
                // while "/api/user" stays on _baseUrl.
                if (endpoint.Contains("/api/mods") || endpoint.Contains("/api/session"))
                {
                    targetBaseUrl = _baseUrlForMods;
                    Log.Information("Routing GET " + endpoint + " to " + targetBaseUrl);
                }

                // Full URL erstellen
                var fullUrl = targetBaseUrl + endpoint;

                using (var request = new HttpRequestMessage(HttpMethod.Get, fullUrl))
                {
                    // The default completion option buffers the whole body before returning, which
                    // lets ParseResponse read it as a string afterwards.
                    var response = await _httpClient.SendAsync(request);

                    // WICHTIG: ALLE Status-Codes passieren den Parser (auch Fehler mit strukturiertem JSON)
                    return await ParseResponse<T>(response);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GET request failed: " + endpoint);
                return new ApiResponse<T> { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Same routing and URL building as GetAsync, with extra request and response logging; null
        /// data sends a POST with no body. Failures become ApiResponse&lt;T&gt; by exception type.
        /// Connection errors name the base URL, cancellations (including the 120-second client
        /// timeout) report a timeout, and anything else is wrapped as unexpected.
        /// </summary>
        public async Task<ApiResponse<T>> PostAsync<T>(string endpoint, object data = null)
        {
            try
            {
                await EnsureInitializedAsync();

                // Für /api/mods Requests URL zu :3000 ändern
                var targetBaseUrl = _baseUrl;
                if (endpoint.Contains("/api/mods") || endpoint.Contains("/api/session"))
                {
                    targetBaseUrl = _baseUrlForMods;
                    Log.Information("Routing POST " + endpoint + " to " + targetBaseUrl);
                }

                // Full URL erstellen
                var fullUrl = targetBaseUrl + endpoint;

                // Detailliertes Logging
                var dtString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                Log.Information("=== POST REQUEST DEBUG ===");
                Log.Information("Endpoint: {Endpoint}", endpoint);
                Log.Information("Full URL: {FullUrl}", fullUrl);
                Log.Information("Base URL: {BaseUrl}", _baseUrl);
                Log.Information("Mods URL: {ModsUrl}", _baseUrlForMods);
                Log.Information("POST Request: {Url}", fullUrl);
                
                // Only the scheme and the token length are logged, never the token itself.
                var hasAuthHeader = _httpClient.DefaultRequestHeaders.Authorization != null;
                var authLength = _httpClient.DefaultRequestHeaders.Authorization?.Parameter?.Length ?? 0;
                
                Console.WriteLine($"\n[{dtString}] === POST REQUEST DEBUG ===");
                Console.WriteLine($"[{dtString}] Endpoint: " + endpoint);
                Console.WriteLine($"[{dtString}] Full URL: " + fullUrl);
                Console.WriteLine($"[{dtString}] Has Authorization Header: {hasAuthHeader}");
                Console.WriteLine($"[{dtString}] Auth Token Length: {authLength}");
                Console.WriteLine($"[{dtString}] Auth Scheme: " + (_httpClient.DefaultRequestHeaders.Authorization?.Scheme ?? "null"));

                Log.Information("Has Authorization Header: {HasAuth}", hasAuthHeader);
                Log.Information("Auth Token Length: {Length}", authLength);
                Log.Information("Auth Scheme: {Scheme}", _httpClient.DefaultRequestHeaders.Authorization?.Scheme ?? "null");
                
                if (!hasAuthHeader)
                {
                    Log.Debug("No Authorization header - Public endpoint or user not logged in");
                }

                // With _jsonOptions, properties whose value is null are left out of the body, so
                // the server sees them as absent rather than null.
                var content = data != null
                    ? new StringContent(JsonSerializer.Serialize(data, _jsonOptions), Encoding.UTF8, "application/json")
                    : null;

                if (data != null)
                {
                    // A second serialization made only for logging. It uses the same options, so
                    // the logged text matches what is sent.
                    var payload = JsonSerializer.Serialize(data, _jsonOptions);
                    Log.Debug("Request payload: {Payload}", payload);
                    _debugLogCollector?.AddLog($"📤 POST Request Body:\n{payload}", DebugLogLevel.RequestResponse);
                }

                using (var request = new HttpRequestMessage(HttpMethod.Post, fullUrl))
                {
                    request.Content = content;

                    if (content != null)
                    {
                        // Replacing the header that StringContent set drops its charset parameter,
                        // so the body goes out labelled as plain "application/json".
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    }

                    Console.WriteLine($"[{dtString}] Sending POST request...");
                    _debugLogCollector?.AddLog($"📤 Sending POST {endpoint}", DebugLogLevel.RequestResponse);
                    // With the default completion option the body is fully buffered here, so it
                    // can be read once for the log and again by ParseResponse.
                    var response = await _httpClient.SendAsync(request);
                    var responseTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    var responseString = await response.Content.ReadAsStringAsync();

                    Console.WriteLine($"[{responseTime}] POST Response received - Status: {response.StatusCode}");
                    Log.Information("Response status: {StatusCode}", response.StatusCode);
                    Log.Information("=== POST REQUEST DEBUG END ===");
                    // Only the first 500 characters of the body go to the collector. Math.Min
                    // keeps Substring in range for shorter bodies, including an empty one.
                    _debugLogCollector?.AddLog($"📥 POST Response: {response.StatusCode}\nBody: {responseString.Substring(0, Math.Min(500, responseString.Length))}", DebugLogLevel.RequestResponse);

                    return await ParseResponse<T>(response);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Reached mainly when the connection itself fails, because ParseResponse handles
                // non-success statuses without throwing.
                Log.Error(httpEx, "HTTP request failed for POST {Endpoint}. Base URL: {BaseUrl}", endpoint, _baseUrl);
                return new ApiResponse<T>
                {
                    Success = false,
                    Error = $"Connection error: {httpEx.Message}. Please check if the server is running at {_baseUrl}"
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                // HttpClient reports its own Timeout expiry as a TaskCanceledException, so this
                // branch covers requests that run past the 120 seconds.
                Log.Error(timeoutEx, "Request timeout for POST {Endpoint}", endpoint);
                return new ApiResponse<T>
                {
                    Success = false,
                    Error = "Request timeout. Server may be unreachable."
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error in POST request: {Endpoint}", endpoint);
                return new ApiResponse<T>
                {
                    Success = false,
                    Error = $"Unexpected error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Unlike GET and POST, the endpoint is passed relative to BaseAddress and there is no mod
        /// routing, so PUT always targets the discovered base URL. Outcomes are mapped to
        /// ApiResponse&lt;T&gt; as in GetAsync.
        /// </summary>
        public async Task<ApiResponse<T>> PutAsync<T>(string endpoint, object data)
        {
            try
            {
                await EnsureInitializedAsync();
                Log.Information("=== PUT REQUEST DEBUG ===");
                Log.Information("Endpoint: {Endpoint}", endpoint);
                Log.Information("BaseAddress: {BaseAddress}", _httpClient.BaseAddress);
                Log.Information("Full URL: {FullUrl}", new Uri(_httpClient.BaseAddress, endpoint).AbsoluteUri);
                // The @ operator makes Serilog record the body object's structure rather than its
                // ToString text.
                Log.Information("Request Body: {@Data}", data);
                Log.Information("Authorization Header Present: {HasAuth}", _httpClient.DefaultRequestHeaders.Authorization != null);
                if (_httpClient.DefaultRequestHeaders.Authorization != null)
                {
                    Log.Information("Auth Scheme: {Scheme}", _httpClient.DefaultRequestHeaders.Authorization.Scheme);
                    Log.Information("Auth Parameter Length: {Length}", _httpClient.DefaultRequestHeaders.Authorization.Parameter?.Length ?? 0);
                }

                // Unlike PostAsync, the content type stays as StringContent sets it, UTF-8 charset
                // included.
                var content = new StringContent(JsonSerializer.Serialize(data, _jsonOptions), Encoding.UTF8, "application/json");
                Log.Information("Sending PUT request...");
                var response = await _httpClient.PutAsync(endpoint, content);

                Log.Information("=== PUT RESPONSE RECEIVED ===");
                Log.Information("Status Code: {StatusCode}", response.StatusCode);
                Log.Information("Is Success: {IsSuccess}", response.IsSuccessStatusCode);
                Log.Information("Content Type: {ContentType}", response.Content.Headers.ContentType);

                return await ParseResponse<T>(response);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "PUT request failed: {Endpoint}. Exception: {Message}, StackTrace: {StackTrace}", endpoint, ex.Message, ex.StackTrace);
                return new ApiResponse<T> { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Resolves the endpoint against BaseAddress like PutAsync, with no mod routing. Every
        /// outcome becomes an ApiResponse&lt;T&gt;, either through ParseResponse or through the
        /// catch.
        /// </summary>
        public async Task<ApiResponse<T>> DeleteAsync<T>(string endpoint)
        {
            try
            {
                await EnsureInitializedAsync();
                Log.Debug("DELETE " + endpoint);
                var response = await _httpClient.DeleteAsync(endpoint);
                return await ParseResponse<T>(response);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "DELETE request failed: " + endpoint);
                return new ApiResponse<T> { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Downloads a body as raw bytes and logs the request, headers, timing and speed step by
        /// step. Unlike the JSON calls it throws: a non-success status raises HttpRequestException
        /// after the error body is logged, and every exception is logged again and rethrown.
        /// </summary>
        public async Task<byte[]> DownloadBytesAsync(string endpoint)
        {
            // One timestamp, taken before the call, tags every log line of this download so its
            // lines can be matched up.
            var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            try
            {
                await EnsureInitializedAsync();

                // Composed only for the log output below.
                var downloadUrl = _baseUrl + endpoint;

                LogToAll($"[{timestamp}] ==================== HTTP REQUEST ====================");
                LogToAll($"[{timestamp}] METHOD: GET");
                LogToAll($"[{timestamp}] URL: {downloadUrl}");
                LogToAll($"[{timestamp}] ENDPOINT: {endpoint}");
                LogToAll($"[{timestamp}] BASE URL: {_baseUrl}");
                LogToAll($"[{timestamp}] TIMEOUT: 10 minutes (600 seconds)");
                
                Log.Information("DownloadBytesAsync starting: {Endpoint}", endpoint);

                // The relative endpoint resolves against BaseAddress, which InitializeAsync set to
                // _baseUrl; this method does no mods routing.
                using (var request = new HttpRequestMessage(HttpMethod.Get, endpoint))
                {
                    // WICHTIG: Erhöhe Timeout für große Downloads (10 Minuten)
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(10)))
                    {
                        // Auth-Header kopieren falls vorhanden (für /api/mods mit JWT-Protection)
                        if (_httpClient.DefaultRequestHeaders.Authorization != null)
                        {
                            // Setting the header on the request, not only in the defaults, makes
                            // it appear in the request header dump below, where it is masked.
                            request.Headers.Authorization = _httpClient.DefaultRequestHeaders.Authorization;
                            var maskedHeader = $"{request.Headers.Authorization.Scheme} [token set]";
                            LogToAll($"[{timestamp}] HEADER Authorization: {maskedHeader}");
                        }
                        else
                        {
                            LogToAll($"[{timestamp}] No Authorization header (public endpoint)", DebugLogLevel.Debug);
                        }

                        LogToAll($"[{timestamp}] REQUEST HEADERS:");
                        foreach (var header in request.Headers)
                        {
                            // A header with several values is joined with ", ", and the
                            // Authorization value is replaced by "[hidden]".
                            var headerValue = header.Key == "Authorization" ? "[hidden]" : string.Join(", ", header.Value);
                            LogToAll($"[{timestamp}]   {header.Key}: {headerValue}");
                        }
                        LogToAll($"[{timestamp}] ====================================================");

                        LogToAll($"[{timestamp}] Sending request...");
                        
                        var requestStartTime = DateTime.Now;
                        // ResponseHeadersRead returns as soon as headers arrive, so status and
                        // headers can be logged before the body is read. The 10-minute token caps
                        // that wait, alongside the client's own Timeout.
                        var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                        var requestDuration = (DateTime.Now - requestStartTime).TotalMilliseconds;
                        
                        LogToAll($"[{timestamp}] ==================== HTTP RESPONSE ===================");
                        LogToAll($"[{timestamp}] STATUS CODE: {(int)response.StatusCode} {response.StatusCode}");
                        LogToAll($"[{timestamp}] REQUEST DURATION: {requestDuration:F0} ms");
                        LogToAll($"[{timestamp}] RESPONSE HEADERS:");
                        foreach (var header in response.Headers)
                        {
                            LogToAll($"[{timestamp}]   {header.Key}: {string.Join(", ", header.Value)}");
                        }
                        
                        if (response.Content.Headers != null)
                        {
                            LogToAll($"[{timestamp}] CONTENT HEADERS:");
                            foreach (var header in response.Content.Headers)
                            {
                                LogToAll($"[{timestamp}]   {header.Key}: {string.Join(", ", header.Value)}");
                            }
                            
                            if (response.Content.Headers.ContentLength.HasValue)
                            {
                                // Example: a Content-Length of 5,242,880 bytes is logged as 5.00
                                // MB.
                                var expectedSizeMB = response.Content.Headers.ContentLength.Value / 1024.0 / 1024.0;
                                LogToAll($"[{timestamp}] CONTENT LENGTH: {response.Content.Headers.ContentLength.Value:N0} bytes ({expectedSizeMB:F2} MB)");
                            }
                        }
                        
                        Log.Information("DownloadBytesAsync Response: {StatusCode} in {Duration}ms", response.StatusCode, requestDuration);

                        // The error body is read and logged first, because the exception from
                        // EnsureSuccessStatusCode does not include it.
                        if (!response.IsSuccessStatusCode)
                        {
                            var errorBody = await response.Content.ReadAsStringAsync();
                            LogToAll($"[{timestamp}] ====================================================", DebugLogLevel.Error);
                            LogToAll($"[{timestamp}] ❌ ERROR RESPONSE BODY:", DebugLogLevel.Error);
                            LogToAll($"[{timestamp}] {errorBody}", DebugLogLevel.Error);
                            LogToAll($"[{timestamp}] ====================================================", DebugLogLevel.Error);
                            Log.Error("Download failed with status {StatusCode}: {Error}", response.StatusCode, errorBody);
                        }

                        // Throws HttpRequestException for any non-2xx status; the catch below logs
                        // it and rethrows.
                        response.EnsureSuccessStatusCode();

                        LogToAll($"[{timestamp}] Reading response content...");
                        
                        var downloadStartTime = DateTime.Now;
                        // Reads the whole remaining body into a single in-memory array.
                        var data = await response.Content.ReadAsByteArrayAsync();
                        var downloadDuration = (DateTime.Now - downloadStartTime).TotalMilliseconds;
                        var totalDuration = (DateTime.Now - requestStartTime).TotalMilliseconds;
                        // Speed is size in MB over the body-read time only; for example, 10 MB
                        // read in 2,000 ms gives 5.00 MB/s. The wait for headers is left out here
                        // but counted in TOTAL TIME.
                        var speedMBps = (data.Length / 1024.0 / 1024.0) / (downloadDuration / 1000.0);
                        
                        LogToAll($"[{timestamp}] ====================================================");
                        LogToAll($"[{timestamp}] ✓ DOWNLOAD SUCCESS");
                        LogToAll($"[{timestamp}] DOWNLOADED: {data.Length:N0} bytes ({data.Length / 1024.0 / 1024.0:F2} MB)");
                        LogToAll($"[{timestamp}] DOWNLOAD TIME: {downloadDuration:F0} ms");
                        LogToAll($"[{timestamp}] TOTAL TIME: {totalDuration:F0} ms");
                        LogToAll($"[{timestamp}] DOWNLOAD SPEED: {speedMBps:F2} MB/s");
                        LogToAll($"[{timestamp}] ====================================================");
                        
                        Log.Information("DownloadBytesAsync Success: {Size} bytes in {Duration}ms ({Speed} MB/s)", data.Length, totalDuration, speedMBps);

                        return data;
                    }
                }
            }
            catch (Exception ex)
            {
                LogToAll($"[{timestamp}] ====================================================", DebugLogLevel.Error);
                LogToAll($"[{timestamp}] ❌ DOWNLOAD EXCEPTION", DebugLogLevel.Error);
                LogToAll($"[{timestamp}] EXCEPTION TYPE: {ex.GetType().Name}", DebugLogLevel.Error);
                LogToAll($"[{timestamp}] MESSAGE: {ex.Message}", DebugLogLevel.Error);
                if (ex.InnerException != null)
                {
                    LogToAll($"[{timestamp}] INNER EXCEPTION: {ex.InnerException.Message}", DebugLogLevel.Error);
                }
                LogToAll($"[{timestamp}] STACK TRACE:", DebugLogLevel.Error);
                LogToAll($"[{timestamp}] {ex.StackTrace}", DebugLogLevel.Error);
                LogToAll($"[{timestamp}] ====================================================", DebugLogLevel.Error);
                
                Log.Error(ex, "Download failed: " + endpoint);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Downloads DLL bytes with real-time progress reporting (chunk-based).
        /// Progress callback is called every 100ms during download.
        /// </summary>
        public async Task<byte[]> DownloadBytesWithProgressAsync(string endpoint, Action<double, long, long> progressCallback)
        {
            // Exceptions, including a non-success status and cancellation after 15 minutes, are
            // logged and rethrown to the caller.
            try
            {
                await EnsureInitializedAsync();

                Log.Information("DownloadBytesWithProgressAsync starting: {Endpoint}", endpoint);

                // The relative endpoint resolves against BaseAddress, with no mods routing.
                using (var request = new HttpRequestMessage(HttpMethod.Get, endpoint))
                {
                    // Long timeout for large downloads with progress reporting
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(15)))
                    {
                        // Copy auth header
                        if (_httpClient.DefaultRequestHeaders.Authorization != null)
                        {
                            request.Headers.Authorization = _httpClient.DefaultRequestHeaders.Authorization;
                        }

                        // Get response with headers first
                        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                        // Throws before any body is read, so a failed status reports no progress
                        // at all.
                        response.EnsureSuccessStatusCode();

                        // Get content length for percentage calculation
                        long totalBytes = response.Content.Headers.ContentLength ?? -1;
                        // A missing Content-Length (-1) or a zero one turns off every progress
                        // call, even the final 100% one; the bytes are still downloaded and
                        // returned.
                        bool canReportProgress = totalBytes > 0;

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var memoryStream = new System.IO.MemoryStream())
                        {
                            // Read in chunks with progress reporting
                            byte[] buffer = new byte[81920]; // 80KB chunks
                            long totalBytesRead = 0;
                            int bytesRead;
                            // MinValue guarantees that the first chunk always reports, since its
                            // gap from MinValue is far beyond 100 ms.
                            DateTime lastReportTime = DateTime.MinValue;

                            // Passing the token here keeps the 15-minute limit in force while the
                            // body streams, not only while waiting for headers.
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                            {
                                await memoryStream.WriteAsync(buffer, 0, bytesRead);
                                totalBytesRead += bytesRead;

                                // Report progress every 100ms
                                if (canReportProgress && (DateTime.Now - lastReportTime).TotalMilliseconds >= 100)
                                {
                                    // Example: 409,600 of 1,000,000 bytes read gives 40.96.
                                    double percent = (double)totalBytesRead / totalBytes * 100;
                                    progressCallback?.Invoke(percent, totalBytesRead, totalBytes);
                                    lastReportTime = DateTime.Now;
                                }
                            }

                            // Final progress report at 100%
                            if (canReportProgress)
                            {
                                // Sent once the stream ends, whatever the last throttled report
                                // showed, so callers always see a final 100 when the length is
                                // known.
                                progressCallback?.Invoke(100, totalBytesRead, totalBytes);
                            }

                            // ToArray copies the buffered bytes into an array sized to exactly
                            // what was read.
                            byte[] data = memoryStream.ToArray();
                            Log.Information("DownloadBytesWithProgressAsync Success: {Size} bytes", data.Length);
                            return data;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Download with progress failed: " + endpoint);
                throw;
            }
        }

        /// <summary>
        /// Download with Response-Header support for AES-256 key exchange.
        /// Returns tuple of (byte[], HttpResponseHeaders) so caller can extract X-Encryption-Key and X-Encryption-IV.
        /// </summary>
        public async Task<(byte[] data, System.Net.Http.Headers.HttpResponseHeaders headers)> DownloadBytesAsyncWithHeaders(string endpoint)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            try
            {
                await EnsureInitializedAsync();
                LogToAll($"[{timestamp}] [DOWNLOAD] Starting download: {endpoint}");

                // Route /api/mods to the mods URL (port 3000)
                var downloadUrl = _baseUrl;
                // Only "/api/mods" routes to _baseUrlForMods here; "/api/session" endpoints stay
                // on _baseUrl, unlike in GetAsync and PostAsync.
                if (endpoint.Contains("/api/mods"))
                {
                    downloadUrl = _baseUrlForMods;
                    LogToAll($"[{timestamp}] [DOWNLOAD] Routing to mod URL: {downloadUrl}");
                }

                // Absolute URL, so BaseAddress is bypassed and the endpoint must bring its own
                // leading slash.
                var fullDownloadUrl = downloadUrl + endpoint;
                LogToAll($"[{timestamp}] [DOWNLOAD] Full URL: {fullDownloadUrl}");

                // Check auth token status
                if (!string.IsNullOrEmpty(_authToken))
                {
                    LogToAll($"[{timestamp}] [DOWNLOAD] Auth token is SET (length: {_authToken.Length})");
                }
                else
                {
                    LogToAll($"[{timestamp}] [DOWNLOAD] ⚠️ Auth token is NULL or EMPTY!", DebugLogLevel.Warning);
                }

                // Check HttpClient default header status
                if (_httpClient.DefaultRequestHeaders.Authorization != null)
                {
                    var scheme = _httpClient.DefaultRequestHeaders.Authorization.Scheme;
                    var maskedParam = "[hidden]";
                    LogToAll($"[{timestamp}] [DOWNLOAD] HttpClient.DefaultRequestHeaders.Authorization = {scheme} {maskedParam}");
                }
                else
                {
                    LogToAll($"[{timestamp}] [DOWNLOAD] ⚠️ HttpClient.DefaultRequestHeaders.Authorization is NULL!", DebugLogLevel.Warning);
                }

                using (var request = new HttpRequestMessage(HttpMethod.Get, fullDownloadUrl))
                {
                    // Auth-Header kopieren falls vorhanden (für /api/mods mit JWT-Protection)
                    if (_httpClient.DefaultRequestHeaders.Authorization != null)
                    {
                        // Copied onto the request so the checks below can confirm it, with the
                        // value masked in the log.
                        request.Headers.Authorization = _httpClient.DefaultRequestHeaders.Authorization;
                        LogToAll($"[{timestamp}] [DOWNLOAD] ✓ Authorization header copied to request");
                    }
                    else
                    {
                        LogToAll($"[{timestamp}] [DOWNLOAD] ❌ Cannot copy Authorization header - DefaultRequestHeaders.Authorization is NULL!", DebugLogLevel.Error);
                    }

                    if (request.Headers.Authorization != null)
                    {
                        LogToAll($"[{timestamp}] [DOWNLOAD] ✓ Request.Headers.Authorization = {request.Headers.Authorization.Scheme} [token set]");
                    }
                    else
                    {
                        LogToAll($"[{timestamp}] [DOWNLOAD] ❌ Request.Headers.Authorization is NULL after copy attempt!", DebugLogLevel.Error);
                    }

                    LogToAll($"[{timestamp}] [DOWNLOAD] Sending HTTP request...");
                    // Without ResponseHeadersRead the whole body is buffered inside SendAsync, so
                    // the client's 120-second Timeout covers the entire download.
                    var response = await _httpClient.SendAsync(request);
                    LogToAll($"[{timestamp}] [DOWNLOAD] Response status: {(int)response.StatusCode} {response.StatusCode}");
                    // A non-success status throws HttpRequestException, which is logged and
                    // rethrown below, so callers never receive data from a failed request.
                    response.EnsureSuccessStatusCode();

                    // Preserve response headers before returning
                    var headers = response.Headers;
                    // Only response headers are returned. Content headers such as Content-Type and
                    // Content-Length live in response.Content.Headers and are not part of this
                    // collection.
                    byte[] data = await response.Content.ReadAsByteArrayAsync();

                    LogToAll($"[{timestamp}] [DOWNLOAD] ✓ Download successful: {data.Length} bytes");
                    return (data, headers);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Covers connection failures and EnsureSuccessStatusCode; the message carries the
                // status text, and the exception is rethrown unchanged.
                LogToAll($"[{timestamp}] [DOWNLOAD] ❌ HTTP request failed for {endpoint} - Status: {httpEx.Message}", DebugLogLevel.Error);
                throw;
            }
            catch (Exception ex)
            {
                LogToAll($"[{timestamp}] [DOWNLOAD] ❌ Download with headers failed: {endpoint} - Exception: {ex.Message}", DebugLogLevel.Error);
                throw;
            }
        }

        /// <summary>
        /// Shared by request serialization and response parsing. Property names match
        /// case-insensitively, numbers may arrive as JSON strings ("42" reads as 42), and
        /// null-valued properties are skipped when writing. As a static field it is built once for
        /// all instances.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            // Custom converters for nullable types
            Converters =
            {
                new NullableDateTimeConverter(),
                new NullableLongConverter()
            }
        };

        /// <summary>
        /// Turns any HttpResponseMessage into an ApiResponse&lt;T&gt;. A non-JSON body yields a
        /// status-code message, a 2xx JSON body is deserialized as-is, and a non-2xx JSON body
        /// contributes its error or message text. The body is read before the try block, so a read
        /// failure propagates to the calling method's catch.
        /// </summary>
        private async Task<ApiResponse<T>> ParseResponse<T>(HttpResponseMessage response)
        {
            var responseString = await response.Content.ReadAsStringAsync();
            // A missing Content-Type header yields "unknown", which the check below treats as
            // non-JSON.
            var contentType = response.Content.Headers.ContentType?.MediaType ?? "unknown";
            var statusCode = (int)response.StatusCode;

            // Log raw response for debugging
            LogToAll($"[PARSE] Status: {statusCode}, Content-Type: {contentType}, Length: {responseString?.Length ?? 0}");
            // The preview is capped at 300 characters.
            LogToAll($"[PARSE] Content preview: {responseString?.Substring(0, Math.Min(300, responseString?.Length ?? 0)) ?? "NULL"}");

            try
            {
                // Check if response is not JSON (e.g., HTML error page from server)
                if (!contentType.Contains("application/json") && !contentType.Contains("json"))
                {
                    // Empty non-JSON bodies fall through to the JSON paths. On 2xx, deserializing
                    // "" throws JsonException and the outer catch reports an invalid format; on an
                    // error status, the inner catch uses the status-code message.
                    if (!string.IsNullOrEmpty(responseString))
                    {
                        LogToAll($"[NON-JSON] Detected HTML/Text response, Status: {statusCode}", DebugLogLevel.Warning);

                        // Use status-code error directly if content is not JSON
                        var statusError = GetDefaultErrorForStatusCode(statusCode);
                        LogToAll($"[NON-JSON] Using status-code error: {statusError}");
                        
                        return new ApiResponse<T>
                        {
                            Success = false,
                            Error = statusError,
                            StatusCode = statusCode
                        };
                    }
                }

                // Backend sends {"success": false, "data": null, "error": "..."} even on errors
                if (response.IsSuccessStatusCode)
                {
                    Log.Information("Attempting to deserialize to ApiResponse<{Type}>", typeof(T).Name);

                    // This branch trusts the body's own success flag, so {"success": false, ...}
                    // with status 200 comes back as a failure. StatusCode is not filled from the
                    // HTTP status on this path.
                    var apiResponse = JsonSerializer.Deserialize<ApiResponse<T>>(responseString, _jsonOptions);

                    Log.Information("Deserialization result:");
                    Log.Information("  - apiResponse is null: {IsNull}", apiResponse == null);
                    Log.Information("  - apiResponse.Success: {Success}", apiResponse?.Success ?? false);
                    Log.Information("  - apiResponse.Data is null: {IsNull}", apiResponse == null || apiResponse.Data == null);
                    Log.Information("  - apiResponse.Error: {Error}", apiResponse?.Error ?? "null");

                    // A JSON null body deserializes to null rather than throwing, hence this
                    // separate check.
                    if (apiResponse == null)
                    {
                        Log.Error("CRITICAL: Deserialization returned NULL!");
                        return new ApiResponse<T>
                        {
                            Success = false,
                            Error = "Deserialization returned null",
                            Data = default
                        };
                    }

                    return apiResponse;
                }
                else
                {
                    // HTTP ERROR - try to parse JSON error response first
                    LogToAll($"[ERROR] HTTP Error Response: {statusCode}", DebugLogLevel.Error);
                    
                    try
                    {
                        // Example: a 403 with {"success":false,"message":"Device limit"} has no
                        // error field, so Message is used and the result is Error "Device limit"
                        // with StatusCode 403.
                        var errorResponse = JsonSerializer.Deserialize<ApiResponse<T>>(responseString, _jsonOptions);
                        
                        // Extract error message from parsed response
                        string errorMsg = null;
                        if (!string.IsNullOrEmpty(errorResponse?.Error))
                        {
                            errorMsg = errorResponse.Error;
                        }
                        else if (!string.IsNullOrEmpty(errorResponse?.Message))
                        {
                            errorMsg = errorResponse.Message;
                        }
                        else
                        {
                            // Also reached when the body is JSON null, because errorResponse is
                            // then null.
                            errorMsg = GetDefaultErrorForStatusCode(statusCode);
                        }
                        
                        LogToAll($"[ERROR] Parsed JSON error: {errorMsg}", DebugLogLevel.Error);
                        
                        return new ApiResponse<T>
                        {
                            Success = false,
                            Error = errorMsg,
                            StatusCode = statusCode
                        };
                    }
                    catch (Exception parseEx)
                    {
                        // Only deserialization can throw inside this inner try, so any malformed
                        // error body ends here with the status-code text.
                        LogToAll($"[ERROR] JSON parse failed: {parseEx.Message}", DebugLogLevel.Error);
                        
                        // Fallback: Use status-code specific error message
                        var statusError = GetDefaultErrorForStatusCode(statusCode);
                        LogToAll($"[ERROR] Using fallback status-code error: {statusError}", DebugLogLevel.Error);
                        
                        return new ApiResponse<T>
                        {
                            Success = false,
                            Error = statusError,
                            StatusCode = statusCode
                        };
                    }
                }
            }
            catch (JsonException jsonEx)
            {
                // Reached when a 2xx JSON body does not fit ApiResponse<T>, or when a 2xx non-JSON
                // body is empty.
                Log.Error(jsonEx, "JSON PARSE ERROR! Content: {Content}", responseString);
                Log.Error("Expected type: ApiResponse<{Type}>", typeof(T).Name);

                return new ApiResponse<T>
                {
                    Success = false,
                    Error = "Invalid response format from server. Check backend status.",
                    StatusCode = (int)response.StatusCode
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "UNEXPECTED ERROR parsing response");

                return new ApiResponse<T>
                {
                    Success = false,
                    Error = $"Connection error: {ex.Message}",
                    StatusCode = (int)response.StatusCode
                };
            }
        }

        /// <summary>
        /// Get default error message based on HTTP status code (fallback for non-JSON responses)
        /// </summary>
        private string GetDefaultErrorForStatusCode(int statusCode)
        {
            // Any unlisted code falls back to its number, e.g. 418 gives "HTTP 418". No 2xx code
            // is listed, so a 2xx status reaching this method also gets this form.
            return statusCode switch
            {
                400 => "Invalid request",
                401 => "Invalid credentials",
                403 => "Access denied - device limit may be exceeded",
                404 => "Resource not found",
                429 => "Too many requests - please wait",
                500 => "Server error",
                502 => "Bad gateway",
                503 => "Service unavailable",
                504 => "Gateway timeout",
                _ => $"HTTP {statusCode}"
            };
        }

        /// <summary>
        /// Extracts error message from HTML/text response body
        /// </summary>
        private string ExtractErrorFromResponse(string content, string contentType)
        {
            // Blank or whitespace-only content yields a message naming only the Content-Type.
            if (string.IsNullOrWhiteSpace(content))
                return $"Backend connection error (Content-Type: {contentType})";
            // "text/html" also contains "text", so HTML has to be tested before the plain-text
            // branch.
            if (contentType.Contains("text/html") || contentType.Contains("html"))
            {
                Log.Information("Extracting error from HTML response");
                var errorPatterns = new[]
                {
                        @"<h[1-2][^>]*>([^<]+)</h[1-2]>",
                        @"<div[^>]*class=""[^""]*error[^""]*""[^>]*>([^<]+)</div>",
                        @"<p[^>]*>([^<]+)</p>",
                        @"Error:\s*([^<\n]+)"
                    };

                // The four patterns are joined into one alternation. Each alternative's capture
                // becomes its own numbered group, 1 to 4 in pattern order.
                var regex = new System.Text.RegularExpressions.Regex(
                    string.Join("|", errorPatterns),
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Match returns the leftmost position where any alternative fits, not the first
                // pattern. So in "<p>a</p><h1>b</h1>" the paragraph text "a" wins.
                var match = regex.Match(content);
                if (match.Success)
                {
                    // Only the group of the alternative that matched succeeds, so the loop skips
                    // the others. If that text is only whitespace, the method returns the fixed
                    // message below, even if a later part of the page would match.
                    for (int i = 1; i < match.Groups.Count; i++)
                    {
                        if (match.Groups[i].Success)
                        {
                            var extracted = match.Groups[i].Value.Trim();
                            if (!string.IsNullOrWhiteSpace(extracted))
                            {
                                Log.Information("Extracted error from HTML: {Error}", extracted);
                                return $"Backend error: {extracted}";
                            }
                        }
                    }
                }

                Log.Warning("Could not extract error message from HTML response");
                return "Sunucu bağlantı hatası. Lütfen internet bağlantınızı kontrol edin.";
            }

            if (contentType.Contains("text/plain") || contentType.Contains("text"))
            {
                Log.Information("Extracting error from text response");
                // Plain text is cut to its first 200 characters.
                var errorText = content.Length > 200 ? content.Substring(0, 200) : content;
                return $"Sunucu hatası: {errorText}";
            }

            // Other content types, such as application/xml, get a fixed message without any of the
            // body.
            return "Sunucu bağlantı hatası. Lütfen daha sonra tekrar deneyin.";
        }

        /// <summary>
        /// True only when GET /health, resolved against BaseAddress (_baseUrl), returns a 2xx
        /// status. Both a non-2xx status and any exception give false.
        /// </summary>
        public async Task<bool> CheckHealthAsync()
        {
            try
            {
                await EnsureInitializedAsync();
                Log.Information("Checking API health at: {BaseUrl}/health", _baseUrl);
                var response = await _httpClient.GetAsync("/health");
                if (response.IsSuccessStatusCode)
                {
                    Log.Information("API health check successful");
                    return true;
                }
                else
                {
                    Log.Warning("API health check failed with status: {StatusCode}", response.StatusCode);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "API health check failed - server may be unreachable at {BaseUrl}", _baseUrl);
                return false;
            }
        }

        /// <summary>
        /// Parses the body by hand with JsonDocument instead of ParseResponse, expecting a root
        /// object with an "announcements" array. Every failure returns an empty list rather than
        /// throwing.
        /// </summary>
        public async Task<List<BrireVo.Core.Models.Announcement>> GetAnnouncementsAsync()
        {
            try
            {
                await EnsureInitializedAsync();
                Log.Information("Fetching active announcements");
                // Relative path resolved against BaseAddress, so announcements always come from
                // _baseUrl.
                var response = await _httpClient.GetAsync("/api/announcements/active");
                var responseString = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var jsonDoc = JsonDocument.Parse(responseString);
                    var announcements = new List<BrireVo.Core.Models.Announcement>();

                    // A 2xx body without an "announcements" property gives an empty list.
                    if (jsonDoc.RootElement.TryGetProperty("announcements", out var announcementsArray))
                    {
                        foreach (var item in announcementsArray.EnumerateArray())
                        {
                            // "id" and "message" are required: GetProperty throws if either is
                            // missing, and GetInt32 throws on a non-number. The catch then
                            // discards the whole list, not just that item. "title" defaults to ""
                            // and "priority" to 0.
                            var announcement = new BrireVo.Core.Models.Announcement
                            {
                                Id = item.GetProperty("id").GetInt32(),
                                Title = item.TryGetProperty("title", out var t) ? t.GetString() : "",
                                Message = item.GetProperty("message").GetString(),
                                Priority = item.TryGetProperty("priority", out var p) ? p.GetInt32() : 0
                            };
                            announcements.Add(announcement);
                        }
                    }

                    Log.Information("Fetched {Count} announcements", announcements.Count);
                    return announcements;
                }
                else
                {
                    Log.Warning("Failed to fetch announcements: {StatusCode}", response.StatusCode);
                    return new List<BrireVo.Core.Models.Announcement>();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error fetching announcements");
                return new List<BrireVo.Core.Models.Announcement>();
            }
        }
    }
}

/*
 * Keeps the signed-in session on the client. It sends register, login and logout calls through
 * ApiClient, stores the token and user it gets back, and copies the token into ApiClient so later
 * requests carry it. A login is accepted only when the server reports success and the returned
 * user has both subscription dates, with an end date that has not passed. A 2FA response goes back
 * to the caller without setting the session; CompleteTwoFactorLogin later applies the same
 * subscription rule before RestoreSession stores it. Events tell listeners about login success,
 * logout and auth errors, and the async methods turn exceptions into failed results instead of
 * rethrowing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BrireVo.Client.Services;

public class AuthService
{
    private readonly ApiClient _apiClient;
    private string? _currentToken;
    private UserData? _currentUser;

    public event EventHandler<UserData>? OnLoginSuccess;
    public event EventHandler? OnLogout;
    public event EventHandler<string>? OnAuthError;

    /// <summary>
    /// Depends only on the stored token: it is set by a full login or RestoreSession and cleared by
    /// ClearSession. A login that stops at the 2FA step leaves it false.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrEmpty(_currentToken);
    public UserData? CurrentUser => _currentUser;

    public AuthService(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// Register new user account
    /// </summary>
    public async Task<AuthResult> RegisterAsync(string username, string email, string password)
    {
        try
        {
            // The hardware id is sent with the registration request alongside the account fields.
            var hardwareId = BrireVo.Security.HardwareId.HardwareIdCollector.GetHardwareId();
            Serilog.Log.Information("Registering user: {Username}", username);
            
            var request = new RegisterRequest
            {
                Username = username,
                Email = email,
                Password = password,
                HardwareId = hardwareId
            };

            var response = await _apiClient.PostAsync<AuthResponseData>("/api/auth/register", request);

            if (response.Success)
            {
                Serilog.Log.Information("Registration successful");
                // A successful registration does not sign the user in; any token in the response
                // is ignored and the user must log in afterwards.
                return new AuthResult { Success = true, Message = response.Message ?? "Registration successful. Please login." };
            }

            Serilog.Log.Warning("Registration failed: {Error}", response.Error);
            OnAuthError?.Invoke(this, response.Error!);
            return new AuthResult { Success = false, Error = response.Error };
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Registration error");
            // Exceptions end up here with a generic message and, unlike a server-reported failure,
            // do not raise OnAuthError.
            return new AuthResult { Success = false, Error = "Registration failed. Please try again." };
        }
    }

    /// <summary>
    /// User login
    /// </summary>
    public async Task<AuthResult> LoginAsync(string username, string password)
    {
        try
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var hardwareId = BrireVo.Security.HardwareId.HardwareIdCollector.GetHardwareId();
            Console.WriteLine($"\n[{timestamp}] === AUTH SERVICE: LoginAsync STARTED ===");
            Console.WriteLine($"[{timestamp}] Username: {username}");
            Console.WriteLine($"[{timestamp}] Password length: {password?.Length ?? 0}");
            // The console line shows at most the first 16 characters of the id and falls back to
            // "null" when there is none.
            Console.WriteLine($"[{timestamp}] Hardware ID (first 16 chars): {hardwareId?.Substring(0, Math.Min(16, hardwareId?.Length ?? 0)) ?? "null"}");
            
            Serilog.Log.Information("Logging in user: {Username}", username);
            Serilog.Log.Debug("Hardware ID: {HardwareId}", hardwareId.Substring(0, 16) + "...");
            
            var request = new LoginRequest
            {
                Username = username,
                Password = password,
                HardwareId = hardwareId
            };

            Console.WriteLine($"[{timestamp}] Calling ApiClient.PostAsync(/api/auth/login)...");
            // Send login request with hardware ID for validation
            var response = await _apiClient.PostAsync<AuthResponseData>("/api/auth/login", request);

            var postTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            Console.WriteLine($"[{postTimestamp}] ApiClient.PostAsync returned");
            Console.WriteLine($"[{postTimestamp}]   - Response is null: {response == null}");
            Console.WriteLine($"[{postTimestamp}]   - Success: {response?.Success}");
            Console.WriteLine($"[{postTimestamp}]   - StatusCode: {response?.StatusCode}");
            Console.WriteLine($"[{postTimestamp}]   - Error: {response?.Error ?? "null"}");
            Console.WriteLine($"[{postTimestamp}]   - Data is null: {response?.Data == null}");
            if (response?.Data != null)
            {
                Console.WriteLine($"[{postTimestamp}]   - Token present: {!string.IsNullOrEmpty(response.Data.Token)}");
                Console.WriteLine($"[{postTimestamp}]   - User data: {response.Data.User?.Username ?? "null"}");
                Console.WriteLine($"[{postTimestamp}]   - Requires2FA: {response.Data.Requires2FA}");
            }

            // A null response becomes an ordinary failure, so the code below has a single failure
            // path.
            response ??= new ApiResponse<AuthResponseData> { Success = false, Error = "Null response from API" };

            // A response marked successful but carrying no Data is treated as a failed login.
            if (response.Success && response.Data != null)
            {
                // Check if 2FA is required
                if (response.Data.Requires2FA)
                {
                    // The 2FA branch returns without storing the token or passing it to ApiClient.
                    // The token goes back to the caller for the verification step, and
                    // CompleteTwoFactorLogin finishes the login.
                    var curTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    Console.WriteLine($"[{curTimestamp}] === 2FA REQUIRED ===");
                    Console.WriteLine($"[{curTimestamp}] User ID: {response.Data.UserId}");
                    Serilog.Log.Information("2FA required for user: {Username}", username);
                    return new AuthResult
                    {
                        Success = true,
                        Requires2FA = true,
                        Token = response.Data.Token,
                        UserId = response.Data.UserId,
                        Username = response.Data.User?.Username ?? username,
                        Message = "2FA verification required"
                    };
                }

                // The token is kept here, but it is copied into ApiClient only after both
                // subscription checks below pass.
                _currentToken = response.Data.Token;
                
                // Construct user from response data
                _currentUser = new UserData
                {
                    Id = response.Data.UserId,
                    Username = response.Data.Username,
                    IsAdmin = response.Data.IsAdmin,
                    SubscriptionStartDate = response.Data.SubscriptionStartDate,
                    SubscriptionEndDate = response.Data.SubscriptionEndDate
                };

                // SUBSCRIPTION VALIDATION: Check if user has active subscription
                var subscriptionCheckTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                Console.WriteLine($"[{subscriptionCheckTime}] === SUBSCRIPTION CHECK ===");
                Console.WriteLine($"[{subscriptionCheckTime}] Response Data Type: {response.Data?.GetType().Name}");
                Console.WriteLine($"[{subscriptionCheckTime}] Subscription Start: {response.Data.SubscriptionStartDate}");
                Console.WriteLine($"[{subscriptionCheckTime}] Subscription End: {response.Data.SubscriptionEndDate}");
                Console.WriteLine($"[{subscriptionCheckTime}] Start is null: {response.Data.SubscriptionStartDate == null}");
                Console.WriteLine($"[{subscriptionCheckTime}] End is null: {response.Data.SubscriptionEndDate == null}");

                // Either date missing blocks the login, even when the server reported success.
                if (response.Data.SubscriptionStartDate == null || response.Data.SubscriptionEndDate == null)
                {
                    var failTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    Console.WriteLine($"[{failTimestamp}] LOGIN BLOCKED: User has no subscription assigned\n");
                    Serilog.Log.Warning("Login blocked: User has no subscription assigned");
                    OnAuthError?.Invoke(this, "User has no subscription assigned");
                    return new AuthResult
                    {
                        Success = false,
                        Error = "User has no subscription assigned"
                    };
                }

                // Check if subscription has expired (use UTC to handle both local and UTC server dates)
                var currentTimeUtc = DateTime.UtcNow;
                // DateTime comparison ignores Kind and compares ticks. An end date of 10:00 with
                // the current UTC time at 10:01 blocks the login, while exactly 10:00 still
                // passes.
                if (currentTimeUtc > response.Data.SubscriptionEndDate)
                {
                    var failTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    Console.WriteLine($"[{failTimestamp}] LOGIN BLOCKED: Subscription has expired");
                    Console.WriteLine($"[{failTimestamp}] End Date: {response.Data.SubscriptionEndDate}");
                    Console.WriteLine($"[{failTimestamp}] Current UTC: {currentTimeUtc}\n");
                    Serilog.Log.Warning("Login blocked: Subscription has expired");
                    OnAuthError?.Invoke(this, "User subscription has expired");
                    return new AuthResult
                    {
                        Success = false,
                        Error = "User subscription has expired"
                    };
                }

                Console.WriteLine($"[{subscriptionCheckTime}] Subscription is valid\n");

                // Set auth token in API client
                _apiClient.SetAuthToken(_currentToken);

                // Reached only after both subscription checks, so the token now on ApiClient
                // belongs to a user with a valid subscription.
                var authSuccessTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                Console.WriteLine($"[{authSuccessTime}] === LOGIN SUCCESSFUL ===");
                Console.WriteLine($"[{authSuccessTime}] User: {_currentUser.Username}");
                Console.WriteLine($"[{authSuccessTime}] User ID: {_currentUser.Id}");
                Console.WriteLine($"[{authSuccessTime}] Token set for subsequent requests\n");
                Serilog.Log.Information("Login successful for user: {Username}", _currentUser.Username);
                // Raised after the token is on ApiClient, so handlers can make authenticated calls
                // right away.
                OnLoginSuccess?.Invoke(this, _currentUser);
                return new AuthResult
                {
                    Success = true,
                    Message = response.Message ?? "Login successful",
                    Token = _currentToken,
                    User = _currentUser
                };
            }

            // Covers server-reported failures, successful responses without Data, and the
            // substitute for a null response.
            var errorTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            Console.WriteLine($"[{errorTimestamp}] === LOGIN FAILED ===");
            Console.WriteLine($"[{errorTimestamp}] Error: {response.Error}");
            Console.WriteLine($"[{errorTimestamp}] StatusCode: {response.StatusCode}\n");
            Serilog.Log.Warning("Login failed: {Error}", response.Error);
            OnAuthError?.Invoke(this, response.Error!);
            return new AuthResult { Success = false, Error = response.Error };
        }
        catch (Exception ex)
        {
            var excTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            Console.WriteLine($"\n[{excTimestamp}] === LOGIN EXCEPTION ===");
            Console.WriteLine($"[{excTimestamp}] Exception Type: {ex.GetType().Name}");
            Console.WriteLine($"[{excTimestamp}] Message: {ex.Message}");
            Console.WriteLine($"[{excTimestamp}] Stack: {ex.StackTrace}\n");
            Serilog.Log.Error(ex, "Login error");
            // As with registration, the exception path uses a generic message and does not raise
            // OnAuthError.
            return new AuthResult { Success = false, Error = "Login failed. Please check your connection." };
        }
    }

    /// <summary>
    /// Logout user and clear session
    /// </summary>
    public async Task<bool> LogoutAsync()
    {
        try
        {
            Serilog.Log.Information("Logging out user: {Username}", _currentUser?.Username);
            // The server call goes out before ClearSession, so the request still carries the
            // current token.
            var response = await _apiClient.PostAsync<object>("/api/auth/logout", null);
            ClearSession();
            Serilog.Log.Information("Logout successful");
            // Returns the server's verdict, but the local session is already cleared in either
            // case.
            return response.Success;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Logout error");
            ClearSession(); // Clear locally even if server request fails
            return false;
        }
    }

    /// <summary>
    /// Clears local state and the ApiClient token first, then raises OnLogout, so listeners see a
    /// signed-out service.
    /// </summary>
    private void ClearSession()
    {
        _currentToken = null;
        _currentUser = null;
        _apiClient.ClearAuthToken();
        OnLogout?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Finishes a 2FA login: the user returned by verify-login must pass the same subscription
    /// rule as LoginAsync before the session is restored.
    /// </summary>
    public AuthResult CompleteTwoFactorLogin(string token, UserData user)
    {
        // Runs the same two checks as LoginAsync: a missing date blocks first, then an end date
        // earlier than the current UTC time.
        string? error = null;
        if (user.SubscriptionStartDate == null || user.SubscriptionEndDate == null)
        {
            error = "User has no subscription assigned";
        }
        else if (DateTime.UtcNow > user.SubscriptionEndDate)
        {
            error = "User subscription has expired";
        }

        if (error != null)
        {
            Serilog.Log.Warning("2FA login blocked: {Error}", error);
            // Removes any token from ApiClient but leaves the service's own fields as they were.
            _apiClient.ClearAuthToken();
            OnAuthError?.Invoke(this, error);
            return new AuthResult { Success = false, Error = error };
        }

        // Stores the session and sets ApiClient's token before OnLoginSuccess is raised, so
        // handlers see an authenticated service.
        RestoreSession(token, user);
        OnLoginSuccess?.Invoke(this, user);
        return new AuthResult { Success = true, Token = token, User = user };
    }

    /// <summary>
    /// Restore session from stored token
    /// </summary>
    public void RestoreSession(string token, UserData user)
    {
        // Performs no subscription check of its own. Callers that need one go through
        // CompleteTwoFactorLogin.
        _currentToken = token;
        _currentUser = user;
        _apiClient.SetAuthToken(token);
        Serilog.Log.Information("Session restored for user: {Username}", user.Username);
    }
}

/// <summary>
/// The explicit JSON names fix the camelCase wire format regardless of the serializer's naming
/// options.
/// </summary>
public class RegisterRequest
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = null!;
    
    [JsonPropertyName("email")]
    public string Email { get; set; } = null!;
    
    [JsonPropertyName("password")]
    public string Password { get; set; } = null!;
    
    [JsonPropertyName("tikTokUsername")]
    public string? TikTokUsername { get; set; }

    [JsonPropertyName("hardwareId")]
    public string HardwareId { get; set; } = null!;
}

public class LoginRequest
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = null!;
    
    [JsonPropertyName("password")]
    public string Password { get; set; } = null!;
    
    /// <summary>
    /// Nullable here, unlike in RegisterRequest, so a login request can be serialized without an
    /// id.
    /// </summary>
    [JsonPropertyName("hardwareId")]
    public string? HardwareId { get; set; }  // Hardware ID for device validation
}

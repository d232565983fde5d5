/*
 * Wraps the server's two-factor endpoints: setup, enabling by verifying a code, disabling,
 * completing a login with a temporary token, and reading status. Each method calls the shared
 * ApiClient, maps the response into its own result object carrying Success and Error, and turns
 * any exception into a failed result holding the exception message, so none of them throw. The
 * enable and disable paths also raise On2FAEnabled or On2FADisabled. The login path stores the
 * returned token on the ApiClient so later requests carry it. The request and response classes
 * below are the JSON shapes for these calls.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Service for managing Two-Factor Authentication (2FA)
    /// </summary>
    public class TwoFactorAuthService
    {
        /// <summary>
        /// Shared with other services. VerifyLogin2FAAsync changes its auth token, which affects
        /// every holder of this instance.
        /// </summary>
        private readonly ApiClient _apiClient;

        /// <summary>
        /// Event fired when 2FA is successfully enabled
        /// </summary>
        public event EventHandler<TwoFactorEventArgs>? On2FAEnabled;

        /// <summary>
        /// Event fired when 2FA is disabled
        /// </summary>
        public event EventHandler<TwoFactorEventArgs>? On2FADisabled;

        public TwoFactorAuthService(ApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// Setup 2FA - Generate secret and QR code
        /// </summary>
        public async Task<TwoFactorSetupResult> Setup2FAAsync()
        {
            try
            {
                Log.Information("Setting up 2FA");

                // Posts with a null body. The server generates the secret and QR code.
                var response = await _apiClient.PostAsync<TwoFactorSetupData>("/api/auth/2fa/setup", null);

                if (response.Success)
                {
                    Log.Information("2FA setup successful");
                    // If a success response arrives without data, the exception from the Data!
                    // dereference is caught below and returned as a failed result with its
                    // message.
                    return new TwoFactorSetupResult
                    {
                        Success = true,
                        Secret = response.Data!.Secret,
                        QRCode = response.Data.QrCode,
                        ManualEntryKey = response.Data.ManualEntryKey
                    };
                }
                else
                {
                    // response.Error is passed through as-is and may be null, so Success is the
                    // field to test.
                    Log.Warning("Failed to setup 2FA: {Error}", response.Error);
                    return new TwoFactorSetupResult
                    {
                        Success = false,
                        Error = response.Error
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting up 2FA");
                return new TwoFactorSetupResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Verify 2FA token and enable 2FA
        /// </summary>
        public async Task<TwoFactorVerifyResult> Verify2FAAsync(string token)
        {
            try
            {
                Log.Information("Verifying 2FA token");

                // The request holds only the code. No secret is sent back, so the server matches
                // it against the secret from setup.
                var request = new TwoFactorVerifyRequest
                {
                    Token = token
                };

                var response = await _apiClient.PostAsync<TwoFactorVerifyData>("/api/auth/2fa/verify", request);

                if (response.Success)
                {
                    Log.Information("2FA enabled successfully");

                    // Fire event
                    On2FAEnabled?.Invoke(this, new TwoFactorEventArgs
                    {
                        Enabled = true,
                        BackupCodes = response.Data!.BackupCodes
                    });

                    // The same BackupCodes array instance goes to both the event handlers and the
                    // caller, so a change made by one is seen by the other.
                    return new TwoFactorVerifyResult
                    {
                        Success = true,
                        BackupCodes = response.Data.BackupCodes,
                        Message = "2FA enabled successfully"
                    };
                }
                else
                {
                    Log.Warning("Failed to verify 2FA: {Error}", response.Error);
                    return new TwoFactorVerifyResult
                    {
                        Success = false,
                        Error = response.Error
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error verifying 2FA");
                return new TwoFactorVerifyResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Disable 2FA
        /// </summary>
        public async Task<TwoFactorDisableResult> Disable2FAAsync(string password, string? token = null)
        {
            try
            {
                Log.Information("Disabling 2FA");

                // Token may be null when only the password is given. How a null field is written
                // depends on ApiClient's serializer.
                var request = new TwoFactorDisableRequest
                {
                    Password = password,
                    Token = token
                };

                // The body type is object because only Success and Error are inspected on this
                // call.
                var response = await _apiClient.PostAsync<object>("/api/auth/2fa/disable", request);

                if (response.Success)
                {
                    Log.Information("2FA disabled successfully");

                    // Fire event
                    On2FADisabled?.Invoke(this, new TwoFactorEventArgs
                    {
                        Enabled = false
                    });

                    return new TwoFactorDisableResult
                    {
                        Success = true,
                        Message = "2FA disabled successfully"
                    };
                }
                else
                {
                    Log.Warning("Failed to disable 2FA: {Error}", response.Error);
                    return new TwoFactorDisableResult
                    {
                        Success = false,
                        Error = response.Error
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error disabling 2FA");
                return new TwoFactorDisableResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Verify 2FA code during login
        /// </summary>
        public async Task<TwoFactorLoginResult> VerifyLogin2FAAsync(string tempToken, string? twoFactorCode = null, string? backupCode = null)
        {
            try
            {
                Log.Information("Verifying 2FA for login with temp token");

                // Either code may be null. The method does not check that at least one is given
                // and leaves that to the server.
                var request = new TwoFactorLoginRequest
                {
                    Token = tempToken,
                    TwoFactorCode = twoFactorCode,
                    BackupCode = backupCode
                };

                var response = await _apiClient.PostAsync<TwoFactorLoginData>("/api/auth/2fa/verify-login", request);

                if (response.Success)
                {
                    Log.Information("2FA login verification successful");

                    // Set authentication token
                    _apiClient.SetAuthToken(response.Data!.Token);

                    return new TwoFactorLoginResult
                    {
                        Success = true,
                        Token = response.Data.Token,
                        User = response.Data.User
                    };
                }
                else
                {
                    Log.Warning("Failed to verify 2FA for login: {Error}", response.Error);
                    return new TwoFactorLoginResult
                    {
                        Success = false,
                        Error = response.Error
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error verifying 2FA for login");
                return new TwoFactorLoginResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Get 2FA status
        /// </summary>
        public async Task<TwoFactorStatusResult> GetStatusAsync()
        {
            try
            {
                var response = await _apiClient.GetAsync<TwoFactorStatusData>("/api/auth/2fa/status");

                if (response.Success)
                {
                    // Fields are copied one to one. On failure Enabled stays false and
                    // RemainingBackupCodes stays 0, so those values only mean something when
                    // Success is true.
                    return new TwoFactorStatusResult
                    {
                        Success = true,
                        Enabled = response.Data!.Enabled,
                        EnabledAt = response.Data.EnabledAt,
                        RemainingBackupCodes = response.Data.RemainingBackupCodes
                    };
                }
                else
                {
                    return new TwoFactorStatusResult
                    {
                        Success = false,
                        Error = response.Error
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting 2FA status");
                return new TwoFactorStatusResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }
    }

    #region DTOs

    /// <summary>
    /// 2FA verify request
    /// </summary>
    public class TwoFactorVerifyRequest
    {
        /// <summary>
        /// Has no JsonPropertyName, so its wire name follows ApiClient's serializer settings.
        /// </summary>
        public string? Token { get; set; }
        
        public TwoFactorVerifyRequest() { }
    }

    /// <summary>
    /// 2FA disable request
    /// </summary>
    public class TwoFactorDisableRequest
    {
        public string? Password { get; set; }
        public string? Token { get; set; }
        
        public TwoFactorDisableRequest() { }
    }

    /// <summary>
    /// 2FA login request
    /// </summary>
    public class TwoFactorLoginRequest
    {
        /// <summary>
        /// Sent as tempToken on the wire even though the property is Token. The other two
        /// attributes pin their names explicitly as well.
        /// </summary>
        [JsonPropertyName("tempToken")]
        public string? Token { get; set; }
        
        [JsonPropertyName("twoFactorCode")]
        public string? TwoFactorCode { get; set; }
        
        [JsonPropertyName("backupCode")]
        public string? BackupCode { get; set; }
        
        public TwoFactorLoginRequest() { }
    }

    /// <summary>
    /// 2FA setup response data
    /// </summary>
    public class TwoFactorSetupData
    {
        public string? Secret { get; set; }
        /// <summary>
        /// Copied into TwoFactorSetupResult.QRCode. The two spellings differ between the server
        /// shape and the result shape.
        /// </summary>
        public string? QrCode { get; set; }
        public string? ManualEntryKey { get; set; }
        
        public TwoFactorSetupData() { }
    }

    /// <summary>
    /// 2FA verify response data
    /// </summary>
    public class TwoFactorVerifyData
    {
        /// <summary>
        /// Returned once, on a successful verify, and passed on both in the event and in
        /// TwoFactorVerifyResult.
        /// </summary>
        public string[]? BackupCodes { get; set; }
        
        public TwoFactorVerifyData() { }
    }

    /// <summary>
    /// 2FA login response data
    /// </summary>
    public class TwoFactorLoginData
    {
        public string? Token { get; set; }
        public UserData? User { get; set; }
        
        public TwoFactorLoginData() { }
    }

    /// <summary>
    /// 2FA status response data
    /// </summary>
    public class TwoFactorStatusData
    {
        public bool Enabled { get; set; }
        public DateTime? EnabledAt { get; set; }
        public int RemainingBackupCodes { get; set; }
        
        public TwoFactorStatusData() { }
    }

    /// <summary>
    /// 2FA setup result
    /// </summary>
    public class TwoFactorSetupResult
    {
        /// <summary>
        /// Success true means the server accepted the call. On failure only Error is filled, with
        /// either the server's error or an exception message.
        /// </summary>
        public bool Success { get; set; }
        public string? Secret { get; set; }
        public string? QRCode { get; set; }
        public string? ManualEntryKey { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// 2FA verify result
    /// </summary>
    public class TwoFactorVerifyResult
    {
        public bool Success { get; set; }
        public string[]? BackupCodes { get; set; }
        public string? Message { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// 2FA disable result
    /// </summary>
    public class TwoFactorDisableResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// 2FA login result
    /// </summary>
    public class TwoFactorLoginResult
    {
        /// <summary>
        /// Token and User are filled only on success. Token is the same value already set on the
        /// ApiClient.
        /// </summary>
        public bool Success { get; set; }
        public string? Token { get; set; }
        public UserData? User { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// 2FA status result
    /// </summary>
    public class TwoFactorStatusResult
    {
        public bool Success { get; set; }
        public bool Enabled { get; set; }
        public DateTime? EnabledAt { get; set; }
        /// <summary>
        /// 0 both when no codes remain and when the call failed, so check Success first.
        /// </summary>
        public int RemainingBackupCodes { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// 2FA event args
    /// </summary>
    public class TwoFactorEventArgs : EventArgs
    {
        /// <summary>
        /// True, with BackupCodes set, when raised from Verify2FAAsync. False, with BackupCodes
        /// left null, when raised from Disable2FAAsync.
        /// </summary>
        public bool Enabled { get; set; }
        public string[]? BackupCodes { get; set; }
    }

    #endregion
}

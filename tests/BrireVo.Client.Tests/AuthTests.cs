/*
 * Exercises the client's AuthService and TwoFactorAuthService against one running backend shared
 * through BackendFixture, whose store the tests also reach into directly to grant subscriptions
 * and look up sessions. Each test registers a fresh user with a random name, so tests sharing the
 * backend never collide. Two-factor tests compute live TOTP codes from the secret that setup
 * returns, so the test clock and the server clock must agree on the current time step. A
 * two-factor login takes three calls in order: LoginAsync returns a pending token,
 * VerifyLogin2FAAsync exchanges it for a session token, and CompleteTwoFactorLogin hands that
 * token to the AuthService.
 */
using BrireVo.Client.Services;
using OtpNet;
using Xunit;

namespace BrireVo.Client.Tests;

/// <summary>
/// IClassFixture gives every test in this class the same BackendFixture, so users from earlier
/// tests stay in its store.
/// </summary>
public class AuthTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public AuthTests(BackendFixture backend) => _backend = backend;

    /// <summary>
    /// The first 8 hex characters of a dash-free GUID, e.g. "user3f9a1c2b", which is 12 characters
    /// long and unique enough that registrations don't clash.
    /// </summary>
    private static string NewName() => "user" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Returns the ApiClient along with the AuthService that wraps it, so tests can check which
    /// token the service leaves on the client.
    /// </summary>
    private async Task<(AuthService Auth, ApiClient Api, string Name)> RegisterAsync()
    {
        var apiClient = TestEnvironment.CreateApiClient(_backend.Url);
        var authService = new AuthService(apiClient);
        string name = NewName();
        // Fails the test at once if registration is refused, because every caller relies on the
        // user existing.
        Assert.True((await authService.RegisterAsync(name, name + "@example.com", "pw")).Success);
        return (authService, apiClient, name);
    }

    /// <summary>
    /// Decodes the Base32 secret and computes the code for the current time step with Otp.NET's
    /// defaults (30-second step, 6 digits, SHA-1).
    /// </summary>
    private static string CurrentCode(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    [Fact]
    public async Task RegisterRefusesATakenName()
    {
        var (auth, _, name) = await RegisterAsync();

        // Same name with a different email, so only the name can cause the refusal.
        AuthResult again = await auth.RegisterAsync(name, "other@example.com", "pw");

        Assert.False(again.Success);
        // The server's exact text for a taken name; the client passes it through unchanged.
        Assert.Equal("Bu kullanıcı adı zaten alınmış", again.Error);
    }

    [Fact]
    public async Task LoginIsRefusedWithoutASubscriptionAndWithAnExpiredOne()
    {
        var (auth, api, name) = await RegisterAsync();

        // Attempted before any subscription exists, to reach the "no subscription" branch.
        AuthResult none = await auth.LoginAsync(name, "pw");
        // A window that started 30 days ago and ended yesterday, so the second attempt reaches the
        // "expired" branch.
        _backend.Server.Store.GrantSubscription(name, DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddDays(-1));
        AuthResult expired = await auth.LoginAsync(name, "pw");

        Assert.Equal("User has no subscription assigned", none.Error);
        Assert.Equal("User subscription has expired", expired.Error);
        Assert.False(none.Success || expired.Success);
        // Neither refused login may leave a token on the client.
        Assert.Null(api.GetAuthToken());
    }

    [Fact]
    public async Task LoginWithASubscriptionHandsTheTokenOn()
    {
        var (auth, api, name) = await RegisterAsync();
        // The window runs from yesterday to 30 days ahead, so it covers the moment of login.
        _backend.Server.Store.GrantSubscription(name, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
        UserData? loggedIn = null;
        // Captures the user data raised on success, to check the event fires with the logged-in
        // user.
        auth.OnLoginSuccess += (_, user) => loggedIn = user;

        AuthResult result = await auth.LoginAsync(name, "pw");

        Assert.True(result.Success);
        // A successful login sets the returned token on the ApiClient that every later request
        // uses.
        Assert.Equal(result.Token, api.GetAuthToken());
        Assert.Equal(name, loggedIn?.Username);
        Assert.True(auth.IsAuthenticated);
    }

    [Fact]
    public async Task WrongPasswordFails()
    {
        var (auth, _, name) = await RegisterAsync();

        AuthResult result = await auth.LoginAsync(name, "wrong");

        Assert.False(result.Success);
        Assert.Equal("Kullanıcı adı veya şifre hatalı", result.Error);
    }

    [Fact]
    public async Task LogoutEndsTheSession()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        // The token is read before logout so the server store can be checked for its session
        // afterwards.
        string token = user.ApiClient.GetAuthToken();

        Assert.True(await user.AuthService.LogoutAsync());

        Assert.False(user.AuthService.IsAuthenticated);
        Assert.Null(user.AuthService.CurrentUser);
        // Logout also deletes the session on the server, not only the client state.
        Assert.Null(_backend.Server.Store.FindSession(token));
    }

    [Fact]
    public async Task TwoFactorSetupVerifyStatusAndDisable()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        var twoFactor = new TwoFactorAuthService(user.ApiClient);

        TwoFactorSetupResult setup = await twoFactor.Setup2FAAsync();
        // Sends "000000", or "111111" in the one time step where "000000" happens to be the valid
        // code, so the wrong-code case is wrong every time.
        TwoFactorVerifyResult wrongCode = await twoFactor.Verify2FAAsync("000000" == CurrentCode(setup.Secret!) ? "111111" : "000000");
        TwoFactorVerifyResult verify = await twoFactor.Verify2FAAsync(CurrentCode(setup.Secret!));
        TwoFactorStatusResult status = await twoFactor.GetStatusAsync();
        // A valid code with a wrong password must still refuse to disable two-factor.
        TwoFactorDisableResult wrongPassword = await twoFactor.Disable2FAAsync("wrong", CurrentCode(setup.Secret!));
        TwoFactorDisableResult disable = await twoFactor.Disable2FAAsync(user.Password, CurrentCode(setup.Secret!));

        Assert.True(setup.Success);
        Assert.False(wrongCode.Success);
        Assert.True(verify.Success);
        // Enabling returns 8 backup codes, and the status reports all 8 as remaining because none
        // has been used.
        Assert.Equal(8, verify.BackupCodes!.Length);
        Assert.True(status.Enabled);
        Assert.Equal(8, status.RemainingBackupCodes);
        Assert.False(wrongPassword.Success);
        Assert.True(disable.Success);
        Assert.False((await twoFactor.GetStatusAsync()).Enabled);
    }

    /// <summary>
    /// Builds a user with two-factor enabled, then logs out, so callers start from a fresh login
    /// that needs the second step.
    /// </summary>
    private async Task<(LoggedInUser User, string Secret, string[] BackupCodes)> UserWithTwoFactorAsync()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        var twoFactor = new TwoFactorAuthService(user.ApiClient);
        string secret = (await twoFactor.Setup2FAAsync()).Secret!;
        string[] backupCodes = (await twoFactor.Verify2FAAsync(CurrentCode(secret))).BackupCodes!;
        await user.AuthService.LogoutAsync();
        return (user, secret, backupCodes);
    }

    [Fact]
    public async Task TwoFactorLoginFinishesWithACode()
    {
        var (user, secret, _) = await UserWithTwoFactorAsync();

        AuthResult login = await user.AuthService.LoginAsync(user.Username, user.Password);
        // login.Token here is the pending token from the first step, not a session token.
        TwoFactorLoginResult verify = await new TwoFactorAuthService(user.ApiClient).VerifyLogin2FAAsync(login.Token, CurrentCode(secret));
        // Hands the verified token and user to the AuthService, which sets the token on the
        // ApiClient.
        AuthResult completed = user.AuthService.CompleteTwoFactorLogin(verify.Token!, verify.User!);

        Assert.True(login.Requires2FA);
        Assert.True(verify.Success, verify.Error);
        Assert.True(completed.Success);
        Assert.Equal(verify.Token, user.ApiClient.GetAuthToken());
        // The profile call only succeeds if the server accepts the newly set token.
        Assert.True((await new UserService(user.ApiClient).GetProfileAsync()) != null);
    }

    [Fact]
    public async Task TwoFactorBackupCodeWorksOnce()
    {
        var (user, _, backupCodes) = await UserWithTwoFactorAsync();
        var twoFactor = new TwoFactorAuthService(user.ApiClient);

        AuthResult first = await user.AuthService.LoginAsync(user.Username, user.Password);
        // The named argument leaves the TOTP code out and sends only the backup code.
        TwoFactorLoginResult firstVerify = await twoFactor.VerifyLogin2FAAsync(first.Token, backupCode: backupCodes[0]);
        AuthResult second = await user.AuthService.LoginAsync(user.Username, user.Password);
        // A second login reuses the same backup code, which the server must refuse because it was
        // consumed.
        TwoFactorLoginResult reused = await twoFactor.VerifyLogin2FAAsync(second.Token, backupCode: backupCodes[0]);

        Assert.True(firstVerify.Success);
        Assert.False(reused.Success);
    }

    [Fact]
    public async Task TwoFactorLoginKeepsTheSubscriptionRule()
    {
        var (user, secret, _) = await UserWithTwoFactorAsync();
        // The subscription is expired after two-factor was set up, so only the final step can
        // catch it.
        _backend.Server.Store.GrantSubscription(user.Username, DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddDays(-1));
        string? authError = null;
        user.AuthService.OnAuthError += (_, error) => authError = error;

        AuthResult login = await user.AuthService.LoginAsync(user.Username, user.Password);
        TwoFactorLoginResult verify = await new TwoFactorAuthService(user.ApiClient).VerifyLogin2FAAsync(login.Token, CurrentCode(secret));
        AuthResult completed = user.AuthService.CompleteTwoFactorLogin(verify.Token!, verify.User!);

        // The code check succeeds; the refusal comes from CompleteTwoFactorLogin, which raises
        // OnAuthError with the expiry text and leaves neither an authenticated state nor a token
        // behind.
        Assert.True(verify.Success);
        Assert.False(completed.Success);
        Assert.Equal("User subscription has expired", authError);
        Assert.False(user.AuthService.IsAuthenticated);
        Assert.Null(user.ApiClient.GetAuthToken());
    }
}

using System.Runtime.CompilerServices;
using BackendStub;
using BrireVo.Client.Services;
using Microsoft.Extensions.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrireVo.Client.Tests;

/// <summary>
/// Points the temp and application-data folders the client uses at a folder of this run, and
/// builds the client's services against the backend stand-in as App.ConfigureServices does.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "brirevo-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    public static string NewFolder()
    {
        string folder = Path.Combine(Root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static IConfiguration Configuration(string baseUrl) =>
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["API:BaseUrl"] = baseUrl }).Build();

    /// <summary>
    /// ApiClient as App.ConfigureServices builds it; API:BaseUrl is always set, so discovery
    /// never probes the network.
    /// </summary>
    public static ApiClient CreateApiClient(string baseUrl, DebugLogCollector? collector = null)
    {
        IConfiguration configuration = Configuration(baseUrl);
        return new ApiClient(new BackendDiscoveryService(configuration), configuration, collector ?? new DebugLogCollector());
    }
}

/// <summary>
/// The backend stand-in on a free 127.0.0.1 port, one per test class.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    public BackendServer Server { get; private set; } = null!;

    public string Url => Server.Url;

    public async Task InitializeAsync() => Server = await BackendServer.StartAsync("http://127.0.0.1:0");

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>
/// A registered user with a subscription, logged in through AuthService.
/// </summary>
internal sealed class LoggedInUser
{
    public required ApiClient ApiClient { get; init; }
    public required AuthService AuthService { get; init; }
    public required string Username { get; init; }
    public required string Password { get; init; }

    public static async Task<LoggedInUser> CreateAsync(BackendFixture backend)
    {
        string username = "user" + Guid.NewGuid().ToString("N")[..8];
        const string password = "Secret123!";
        var apiClient = TestEnvironment.CreateApiClient(backend.Url);
        var authService = new AuthService(apiClient);
        Assert.True((await authService.RegisterAsync(username, username + "@example.com", password)).Success);
        backend.Server.Store.GrantSubscription(username, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
        AuthResult login = await authService.LoginAsync(username, password);
        Assert.True(login.Success, login.Error);
        return new LoggedInUser { ApiClient = apiClient, AuthService = authService, Username = username, Password = password };
    }
}

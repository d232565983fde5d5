using System.Text;
using BrireVo.Client.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace BrireVo.Client.Tests;

/// <summary>
/// Replies that the backend stand-in never gives: error bodies of each shape, HTML, and PUT.
/// </summary>
public sealed class OddRepliesFixture : IAsyncLifetime
{
    private WebApplication _app = null!;

    /// <summary>
    /// Valid only after InitializeAsync has started the app, since that is when the real bound
    /// address is known.
    /// </summary>
    public string Url => _app.Urls.First();

    public async Task InitializeAsync()
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
        // Port 0 makes the OS pick a free port, so parallel test classes do not clash; Url then
        // reads the port that was actually chosen.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        // The body carries both error and message, so the test can show that error wins over
        // message when both are present.
        _app.MapGet("/error-field", () => Results.Json(new { success = false, error = "from error", message = "from message" }, statusCode: 400));
        _app.MapGet("/message-field", () => Results.Json(new { success = false, message = "from message" }, statusCode: 409));
        // Neither text field is present, so only the status code is left to produce the error
        // text.
        _app.MapGet("/no-text", () => Results.Json(new { success = false }, statusCode: 404));
        _app.MapGet("/html", () => Results.Content("<html><h1>Bad Gateway</h1></html>", "text/html", Encoding.UTF8, 502));
        // Status 200 with an HTML body lets the test show that a successful status alone does not
        // make a success response when the body is not JSON.
        _app.MapGet("/html-ok", () => Results.Content("<html>ok</html>", "text/html"));
        _app.MapPut("/echo", async (HttpRequest request) =>
            Results.Json(new { success = true, data = new { body = await new StreamReader(request.Body).ReadToEndAsync() } }));
        await _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

public class EchoData
{
    public string? Body { get; set; }
}

public class ApiClientTests : IClassFixture<BackendFixture>, IClassFixture<OddRepliesFixture>
{
    private readonly BackendFixture _backend;
    private readonly OddRepliesFixture _odd;

    public ApiClientTests(BackendFixture backend, OddRepliesFixture odd)
    {
        _backend = backend;
        _odd = odd;
    }

    [Fact]
    public async Task SuccessEnvelopeCarriesTheData()
    {
        var user = await LoggedInUser.CreateAsync(_backend);

        ApiResponse<UserData> response = await user.ApiClient.GetAsync<UserData>("/api/user/profile");

        Assert.True(response.Success);
        Assert.Equal(user.Username, response.Data!.Username);
    }

    [Fact]
    public async Task ErrorRepliesTakeErrorThenMessageThenTheStatusText()
    {
        var apiClient = TestEnvironment.CreateApiClient(_odd.Url);

        var withError = await apiClient.GetAsync<object>("/error-field");
        var withMessage = await apiClient.GetAsync<object>("/message-field");
        var withNeither = await apiClient.GetAsync<object>("/no-text");

        Assert.Equal(("from error", 400), (withError.Error, withError.StatusCode));
        Assert.Equal(("from message", 409), (withMessage.Error, withMessage.StatusCode));
        // With no text in the body, the test expects the client to fall back to a fixed text
        // chosen by status, here "Resource not found" for 404.
        Assert.Equal(("Resource not found", 404), (withNeither.Error, withNeither.StatusCode));
        Assert.False(withError.Success || withMessage.Success || withNeither.Success);
    }

    [Fact]
    public async Task NonJsonRepliesFailWithTheStatusText()
    {
        var apiClient = TestEnvironment.CreateApiClient(_odd.Url);

        var badGateway = await apiClient.GetAsync<object>("/html");
        var htmlOk = await apiClient.GetAsync<object>("/html-ok");

        // A non-JSON 502 is expected to give the status-based text "Bad gateway" rather than any
        // of the HTML.
        Assert.Equal(("Bad gateway", 502), (badGateway.Error, badGateway.StatusCode));
        Assert.False(htmlOk.Success);
        Assert.Equal(200, htmlOk.StatusCode);
    }

    [Fact]
    public async Task PutSendsItsBodyAsJson()
    {
        var apiClient = TestEnvironment.CreateApiClient(_odd.Url);

        // The null property is there to show that the client leaves null values out; the expected
        // body has only name.
        var response = await apiClient.PutAsync<EchoData>("/echo", new { name = "x", skipped = (string?)null });

        Assert.True(response.Success);
        Assert.Equal("{\"name\":\"x\"}", response.Data!.Body);
    }

    [Fact]
    public async Task PostAndDeleteReachTheServer()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        var sessions = await user.ApiClient.GetAsync<ActiveSessionsResponse>("/api/session/active");
        // Single() fails the test unless the fresh login produced exactly one active session.
        int sessionId = sessions.Data!.Sessions!.Single().Id;

        var heartbeat = await user.ApiClient.PostAsync<HeartbeatResponse>("/api/session/heartbeat");
        var deleted = await user.ApiClient.DeleteAsync<object>($"/api/session/{sessionId}");
        var afterDelete = await user.ApiClient.PostAsync<HeartbeatResponse>("/api/session/heartbeat");

        Assert.True(heartbeat.Success);
        Assert.True(deleted.Success);
        // Deleting the session the client is using makes the next call with the same token come
        // back as 401.
        Assert.Equal(401, afterDelete.StatusCode);
    }

    [Fact]
    public async Task HealthCheckIsFalseWhenNothingListens()
    {
        // Binding to port 0 and stopping at once yields a port that very likely has nothing
        // listening on it, so the second health check meets a refused connection.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int freePort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Checking the live backend first shows that the false result below comes from the missing
        // listener and not from how the client was built.
        Assert.True(await TestEnvironment.CreateApiClient(_backend.Url).CheckHealthAsync());
        Assert.False(await TestEnvironment.CreateApiClient($"http://127.0.0.1:{freePort}").CheckHealthAsync());
    }

    [Fact]
    public async Task AnnouncementsAreRead()
    {
        var announcements = await TestEnvironment.CreateApiClient(_backend.Url).GetAnnouncementsAsync();

        Assert.Equal(_backend.Server.Store.Catalogue.Announcements.Select(a => a.Message), announcements.Select(a => a.Message));
    }

    [Fact]
    public async Task BearerTokenIsSentUntilCleared()
    {
        var user = await LoggedInUser.CreateAsync(_backend);

        Assert.False(string.IsNullOrEmpty(user.ApiClient.GetAuthToken()));
        Assert.True((await user.ApiClient.GetAsync<UserData>("/api/user/profile")).Success);

        user.ApiClient.ClearAuthToken();
        var afterClear = await user.ApiClient.GetAsync<UserData>("/api/user/profile");

        Assert.Null(user.ApiClient.GetAuthToken());
        Assert.Equal(401, afterClear.StatusCode);
    }

    [Fact]
    public async Task DownloadsReturnTheBytesProgressAndHeaders()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        // GetZip caches each folder's zip, so these are the same bytes the server sends for mod 1,
        // whose folder the test takes to be realistic-graphics.
        byte[] expected = _backend.Server.Store.GetZip("realistic-graphics");
        var progress = new List<double>();

        byte[] plain = await user.ApiClient.DownloadBytesAsync("/api/mods/1/download");
        byte[] withProgress = await user.ApiClient.DownloadBytesWithProgressAsync("/api/mods/1/download", (percent, _, _) => progress.Add(percent));
        var (withHeaders, headers) = await user.ApiClient.DownloadBytesAsyncWithHeaders("/api/mods/1/download");

        Assert.Equal(expected, plain);
        Assert.Equal(expected, withProgress);
        // Only the final progress report is checked: it must reach exactly 100.
        Assert.Equal(100, progress.Last());
        Assert.Equal(expected, withHeaders);
        // The X-File-Hash header is expected to be the lowercase hex SHA-256 of the downloaded
        // bytes.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(expected)).ToLowerInvariant(), headers.GetValues("X-File-Hash").Single());
    }

    [Fact]
    public async Task DownloadsThrowOnNotFound()
    {
        var user = await LoggedInUser.CreateAsync(_backend);

        // Mod 999 is not in the catalogue. Unlike GetAsync, which returns a failed response
        // object, all three download methods are expected to throw.
        await Assert.ThrowsAsync<HttpRequestException>(() => user.ApiClient.DownloadBytesAsync("/api/mods/999/download"));
        await Assert.ThrowsAsync<HttpRequestException>(() => user.ApiClient.DownloadBytesWithProgressAsync("/api/mods/999/download", (_, _, _) => { }));
        await Assert.ThrowsAsync<HttpRequestException>(() => user.ApiClient.DownloadBytesAsyncWithHeaders("/api/mods/999/download"));
    }

    [Fact]
    public async Task DiscoveryReturnsTheConfiguredUrl()
    {
        var discovery = new BackendDiscoveryService(TestEnvironment.Configuration(_backend.Url));

        Assert.Equal(_backend.Url, await discovery.GetBackendUrlAsync());
    }
}

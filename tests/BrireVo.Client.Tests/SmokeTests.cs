using Xunit;

namespace BrireVo.Client.Tests;

public class SmokeTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public SmokeTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task HealthCheckReachesTheStandIn()
    {
        var apiClient = TestEnvironment.CreateApiClient(_backend.Url);
        Assert.StartsWith("http://127.0.0.1:", _backend.Url);
        Assert.True(await apiClient.CheckHealthAsync());
    }
}

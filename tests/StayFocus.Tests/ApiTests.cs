/*
 * Runs StayFocusApi against StubServer on a free local port, with a fresh server for each test.
 * The tests check how error bodies and bare HTTP errors become ApiException. They also check that
 * a refused refresh clears the saved credentials, and that concurrent calls with an expired token
 * share one refresh.
 */
using Microsoft.AspNetCore.Builder;
using StayFocus;
using StayFocus.Stubs;

namespace StayFocus.Tests;

// StayFocusApi against the account server's stand-in.
public sealed class ApiTests : IAsyncLifetime
{
    private WebApplication server = null!;
    private string url = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a port, and Urls then gives the bound address.
        server = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        url = server.Urls.First();
    }

    public Task DisposeAsync() => server.StopAsync();

    [Fact]
    public async Task ErrorBodies()
    {
        var api = new StayFocusApi(() => null, _ => { }, "test");
        var e = await Assert.ThrowsAsync<ApiException>(() => api.PairAsync(url, "no-such-code"));
        Assert.Equal((400, "bad_code"), (e.Status, e.Code));
        Assert.Contains("pairing code", e.Message);
        e = await Assert.ThrowsAsync<ApiException>(() => api.CallAsync(url, HttpMethod.Get, "/nowhere", null, null));
        // A response without an error body gets the code 'http' and a generic message.
        Assert.Equal((404, "http", "The server answered 404."), (e.Status, e.Code, e.Message));
    }

    [Fact]
    public async Task RefreshRefusedClearsCredentials()
    {
        // The access token has already expired and the refresh token is unknown to the server, so
        // FreshAsync must refresh and is refused with 401.
        Credentials? c = new(url, "old", DateTimeOffset.UtcNow.AddMinutes(-1), "unknown", "d", "pc", "me");
        var api = new StayFocusApi(() => c, x => c = x, "test");
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(api.FreshAsync)).Status);
        Assert.Null(c);
    }

    [Fact]
    public async Task CallersShareOneRefresh()
    {
        Credentials? c = null;
        var saves = 0;
        var api = new StayFocusApi(() => c, x => { c = x; saves++; }, "test");
        await api.PairAsync(url, (await ServiceTests.Approve($"{url}/connect?state=s&name=pc"))["code"]!);
        // Expiring the access token makes both calls need a refresh.
        c = c! with { AccessExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) };
        // The stand-in refuses a refresh token used twice, so both calls pass only if they share one refresh.
        await Task.WhenAll(
            api.RequestAsync(HttpMethod.Get, "/devices/{deviceId}/rules"),
            api.RequestAsync(HttpMethod.Get, "/devices/{deviceId}/rules"));
        // One save comes from pairing and one from the single shared refresh.
        Assert.Equal(2, saves);
    }
}

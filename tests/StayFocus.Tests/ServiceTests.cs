/*
 * Runs a real Service in the test process against StubServer on a free port, using a temporary
 * data folder, a loopback resolver port and a local UDP upstream. Each test drives the service
 * through the named pipe as the window does. The tests pair through the connect link the service
 * issues, start and stop sessions, check that a locked session refuses to stop, and check
 * device-only sessions, the push stream and UDP answers. xUnit makes a new instance for each test,
 * so InitializeAsync and DisposeAsync give each one its own server and service.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Web;
using Microsoft.AspNetCore.Builder;
using StayFocus;
using StayFocus.Stubs;

namespace StayFocus.Tests;

// The service as its start joins it, against the account server's stand-in, both in this process.
public sealed class ServiceTests : IAsyncLifetime
{
    private readonly string data = Directory.CreateTempSubdirectory("stayfocus-").FullName;
    private readonly UdpClient upstream = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IPEndPoint resolver = new(IPAddress.Loopback, FreePort());
    private CancellationTokenSource stop = new();
    private WebApplication server = null!;
    private string url = null!;
    private Task service = null!;

    /// <summary>
    /// Binding port 0 makes the OS pick an unused UDP port, which is released for the service to
    /// bind.
    /// </summary>
    private static int FreePort()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    public async Task InitializeAsync()
    {
        // Access tokens live 61 s, which the client takes as one: most calls refresh first.
        server = StubServer.Build(["--urls", "http://127.0.0.1:0", "--TokenSeconds", "61"]);
        await server.StartAsync();
        url = server.Urls.First();
        StartService();
        // The upstream resolver answers with the query and one byte more.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var got = await upstream.ReceiveAsync();
                byte[] answer = [.. got.Buffer, 0xAA];
                await upstream.SendAsync(answer, answer.Length, got.RemoteEndPoint);
            }
        });
    }

    /// <summary>
    /// The same data folder is used on a restart, so the saved credentials carry over.
    /// </summary>
    private void StartService() =>
        service = new Service(url, data, resolver, (IPEndPoint)upstream.Client.LocalEndPoint!).RunAsync(stop.Token);

    public async Task DisposeAsync()
    {
        stop.Cancel();
        // RunAsync ends only after its resolver has closed the port.
        await service;
        await server.StopAsync();
        upstream.Dispose();
    }

    /// <summary>
    /// Opens one connection per request, because ServeAsync answers a single line and closes.
    /// ConnectAsync gives up after 3 s.
    /// </summary>
    internal static async Task<PipeReply> Call(PipeRequest r)
    {
        await using var pipe = new NamedPipeClientStream(".", Protocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(3000);
        await new StreamWriter(pipe) { AutoFlush = true }.WriteLineAsync(JsonSerializer.Serialize(r, Protocol.Json));
        return JsonSerializer.Deserialize<PipeReply>((await new StreamReader(pipe).ReadLineAsync())!, Protocol.Json)!;
    }

    // What the browser does with the connect page: its redirect is the pairing link.
    internal static async Task<System.Collections.Specialized.NameValueCollection> Approve(string page)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var link = (await http.GetAsync(page)).Headers.Location!;
        Assert.Equal("pair", link.Host);
        return HttpUtility.ParseQueryString(link.Query);
    }

    private async Task<Status> Pair()
    {
        // connect returns the server's /connect URL with this service's state. Approve turns it
        // into server, code and state, which pair sends back.
        var q = await Approve((await Call(new PipeRequest("connect"))).Url!);
        Assert.True((await Call(new PipeRequest("pair") { Server = q["server"], Code = q["code"], State = q["state"] })).Ok);
        return (await Call(new PipeRequest("status"))).Status!;
    }

    // A second device of the same user, paired straight with the stand-in.
    private async Task<StayFocusApi> OtherDevice()
    {
        // This device's credentials live only in the closure and never touch the service's file.
        Credentials? c = null;
        var api = new StayFocusApi(() => c, x => c = x, "test");
        await api.PairAsync(url, (await Approve($"{url}/connect?state=s&name=laptop"))["code"]!);
        return api;
    }

    /// <summary>
    /// Polls every 100 ms, at most 51 times, and returns the last status even if done never held,
    /// leaving the caller's assert to fail.
    /// </summary>
    private static async Task<Status> WaitFor(Func<Status, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var s = (await Call(new PipeRequest("status"))).Status!;
            if (done(s) || i == 50) return s;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task PairStatusRestartAndDisconnect()
    {
        var q = await Approve((await Call(new PipeRequest("connect"))).Url!);
        // A mismatched state is refused before the code is spent, and the service stays unpaired.
        var refused = await Call(new PipeRequest("pair") { Server = q["server"], Code = q["code"], State = "other" });
        Assert.False(refused.Ok);
        Assert.False((await Call(new PipeRequest("status"))).Status!.Connected);

        var s = await Pair();
        Assert.True(s.Connected);
        Assert.Equal("sam@example.com", s.Email);
        Assert.Null(s.Error);
        Assert.True(s.FilterOn);
        // seed.json is expected to hold a default 'social' list.
        Assert.Contains(s.Blocklists, b => b.Id == "social" && b.IsDefault);

        // Restarted, the service keeps its pairing; a call after the token expired refreshes it.
        stop.Cancel();
        await service;
        stop = new CancellationTokenSource();
        StartService();
        // 1.1 s is past the one second the client allows a 61 s token, so app-count must refresh
        // first.
        await Task.Delay(1100);
        Assert.True((await Call(new PipeRequest("app-count") { ListId = "social", Count = 2 })).Ok);
        Assert.True((await Call(new PipeRequest("status"))).Status!.Connected);

        Assert.True((await Call(new PipeRequest("disconnect"))).Ok);
        s = (await Call(new PipeRequest("status"))).Status!;
        // Disconnect clears the rules as well as the pairing.
        Assert.False(s.Connected || s.Rules.Active);
        Assert.False(File.Exists(Path.Combine(data, "credentials.json")));
        Assert.False((await Call(new PipeRequest("whatever"))).Ok);
    }

    [Fact]
    public async Task StartAndStop()
    {
        await Pair();
        Assert.True((await Call(new PipeRequest("start") { ListId = "social", Minutes = 25 })).Ok);
        var s = (await Call(new PipeRequest("status"))).Status!;
        Assert.True(s.InSession);
        Assert.Equal(["social"], s.Rules.BlocklistIds);
        Assert.Contains("facebook.com", s.Rules.Block);
        // Measured against server time, so clock skew does not matter: 25 minutes, less the time
        // between start and status.
        Assert.InRange((s.Rules.EndsAt!.Value - s.ServerNow).TotalMinutes, 24.9, 25);

        Assert.True((await Call(new PipeRequest("stop"))).Ok);
        Assert.False((await Call(new PipeRequest("status"))).Status!.InSession);
    }

    [Fact]
    public async Task LockedSessionRefusesStop()
    {
        await Pair();
        // 'exam' is expected to be a locked list in seed.json.
        Assert.True((await Call(new PipeRequest("start") { ListId = "exam", Minutes = 25 })).Ok);
        var reply = await Call(new PipeRequest("stop"));
        Assert.False(reply.Ok);
        Assert.Contains("locked", reply.Error);
        // The refused stop leaves the session in force.
        Assert.True((await Call(new PipeRequest("status"))).Status!.Rules.Locked);
    }

    [Fact]
    public async Task OnlyThisDeviceAndPush()
    {
        await Pair();
        var other = await OtherDevice();
        Assert.True((await Call(new PipeRequest("start") { ListId = "social", Minutes = 25, OnlyThisDevice = true })).Ok);
        var rules = await other.RequestAsync(HttpMethod.Get, "/devices/{deviceId}/rules");
        // The session was only for this PC, so the other device's rules stay inactive.
        Assert.False(rules!["rules"]!["active"]!.GetValue<bool>());
        Assert.True((await Call(new PipeRequest("stop"))).Ok);

        // A session for all devices, started on the other one, reaches this PC through the push stream.
        await other.RequestAsync(HttpMethod.Post, "/devices/{deviceId}/sessions",
            new System.Text.Json.Nodes.JsonObject { ["blocklistId"] = "deep", ["minutes"] = 30, ["onlyThisDevice"] = false });
        // Polled, because the change reaches this PC through the push stream and a resync, not
        // through a reply.
        Assert.Equal(["deep"], (await WaitFor(s => s.InSession)).Rules.BlocklistIds);
    }

    [Fact]
    public async Task ResolverBlocksForwardsAndAnswersTheCanary()
    {
        await Pair();
        Assert.True((await Call(new PipeRequest("start") { ListId = "social", Minutes = 25 })).Ok);
        using var client = new UdpClient();
        async Task<byte[]> Ask(string name)
        {
            await client.SendAsync(DnsTests.Query(name), resolver);
            return (await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        }

        var blocked = await Ask("www.facebook.com");
        // The blocked answer ends in four zero bytes.
        Assert.Equal([0, 0, 0, 0], blocked[^4..]);
        // The name is not blocked, so it is forwarded; the upstream's extra 0xAA byte shows the
        // reply came from there.
        Assert.Equal(0xAA, (await Ask("example.org"))[^1]);
        // Byte 3 holds the low flag bits, and 0x83 matches the NoSuchName answer in DnsTests.
        Assert.Equal(0x83, (await Ask(Dns.FirefoxCanary))[3]);
    }
}

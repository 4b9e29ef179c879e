/*
 * Runs three jobs at once: a named-pipe server that answers one JSON request per connection, a
 * sync with the account server that keeps the current rules, blocklists and clock offset, and a
 * UDP resolver that answers blocked names itself and forwards the rest upstream. The pairing is
 * loaded from credentials.json at construction, and StayFocusApi reads and saves it through two
 * delegates. After pairing, BeginAsync syncs once and starts a push loop that resyncs whenever the
 * server's stream signals or drops. The pipe handlers, the push loop and the resolver share these
 * fields without locking, and each sync replaces them.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StayFocus;

/// <summary>The service: keeps the pairing and the rules in sync with the server, answers the
/// window over the pipe and runs the device resolver.</summary>
public sealed class Service
{
    private readonly string server;
    private readonly string credentialsFile;
    private readonly IPEndPoint resolverAt;
    private readonly IPEndPoint? upstream;
    private readonly StayFocusApi api;
    private Credentials? credentials;
    private Rules rules = Rules.None;
    private Blocklist[] blocklists = [];
    /// <summary>
    /// Server clock minus local clock, in ms, from the last sync. The resolver adds it to UtcNow,
    /// so session ends follow server time.
    /// </summary>
    private long offsetMs;
    private string? error;
    /// <summary>
    /// State of the last connect link. A pair must carry it, and it is cleared once used, so only
    /// the newest link works.
    /// </summary>
    private string? state;
    private bool filterOn;
    private CancellationTokenSource? push;

    public Service(string server, string dataDir, IPEndPoint resolverAt, IPEndPoint? upstream)
    {
        this.server = server.TrimEnd('/');
        this.resolverAt = resolverAt;
        this.upstream = upstream;
        Directory.CreateDirectory(dataDir);
        credentialsFile = Path.Combine(dataDir, "credentials.json");
        if (File.Exists(credentialsFile))
            credentials = JsonSerializer.Deserialize<Credentials>(File.ReadAllText(credentialsFile), Protocol.Json);
        // The API reads credentials through this closure, so a refresh that calls Save is seen by
        // every later request.
        api = new StayFocusApi(() => credentials, Save, "StayFocus.Service");
    }

    /// <summary>This machine's first non-loopback DNS server, from its network settings.</summary>
    public static IPEndPoint? SystemResolver() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().DnsAddresses)
            .Where(a => !IPAddress.IsLoopback(a))
            .Select(a => new IPEndPoint(a, 53))
            .FirstOrDefault();

    public async Task RunAsync(CancellationToken ct)
    {
        var resolver = ResolveAsync(ct);
        // Not awaited, so the pipe opens at once while the first sync runs.
        if (credentials is not null) _ = BeginAsync();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A new server instance for each connection lets several clients be served at
                // once. Each instance is handed to ServeAsync while the loop waits for the next
                // client.
                var pipe = new NamedPipeServerStream(Protocol.PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try { await pipe.WaitForConnectionAsync(ct); }
                catch { pipe.Dispose(); throw; }
                _ = ServeAsync(pipe);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            push?.Cancel();
            // The resolver watches the same token, so awaiting it waits until its socket is
            // closed.
            await resolver;
        }
    }

    private void Save(Credentials? c)
    {
        credentials = c;
        // Disconnect passes null, and deleting the file makes a restart come up unpaired.
        if (c is null) File.Delete(credentialsFile);
        else File.WriteAllText(credentialsFile, JsonSerializer.Serialize(c, Protocol.Json));
    }

    private Status Snapshot()
    {
        var c = credentials;
        return new Status(c is not null, c?.Email, c?.DeviceName, rules, offsetMs, filterOn, blocklists, c?.Server, error);
    }

    // One request line, one reply line.
    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        try
        {
            var line = await new StreamReader(pipe).ReadLineAsync();
            if (line is null) return;
            PipeReply reply;
            try { reply = await HandleAsync(JsonSerializer.Deserialize<PipeRequest>(line, Protocol.Json)!); }
            // An ApiException carries the server's own words.
            catch (Exception e) { reply = new PipeReply(false, e.Message); }
            await new StreamWriter(pipe) { AutoFlush = true }.WriteLineAsync(JsonSerializer.Serialize(reply, Protocol.Json));
        }
        catch (IOException) { }
    }

    private async Task<PipeReply> HandleAsync(PipeRequest r)
    {
        switch (r.Cmd)
        {
            case "status":
                return new PipeReply(true, Status: Snapshot());
            case "connect":
                // 16 random bytes, written as 32 hex characters.
                state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                return new PipeReply(true, Url: $"{server}/connect?state={state}&name={Uri.EscapeDataString(Environment.MachineName)}");
            case "pair":
                // Checked before anything is sent, so a foreign or incomplete link spends no
                // pairing code.
                if (r.State is null || r.State != state || r.Server is null || r.Code is null)
                    return new PipeReply(false, "This pairing link was not made on this PC. Use Connect this PC again.");
                // Cleared before pairing, so the same link cannot pair twice even if PairAsync
                // throws.
                state = null;
                await api.PairAsync(r.Server, r.Code);
                await BeginAsync();
                return new PipeReply(true);
            case "start":
                await api.RequestAsync(HttpMethod.Post, "/devices/{deviceId}/sessions", new JsonObject
                {
                    ["blocklistId"] = r.ListId, ["minutes"] = r.Minutes, ["onlyThisDevice"] = r.OnlyThisDevice ?? false,
                });
                await SyncAsync();
                return new PipeReply(true);
            case "stop":
                // If a locked session makes the server refuse, the exception ends the loop. The
                // reply then carries the server's message, and later sessions are not tried.
                foreach (var id in rules.SessionIds)
                    await api.RequestAsync(HttpMethod.Post, $"/sessions/{Uri.EscapeDataString(id)}/stop");
                await SyncAsync();
                return new PipeReply(true);
            case "app-count":
                // The doubled braces yield the literal '{deviceId}' used by the other paths.
                await api.RequestAsync(HttpMethod.Put, $"/devices/{{deviceId}}/blocklists/{Uri.EscapeDataString(r.ListId ?? "")}/apps",
                    new JsonObject { ["count"] = r.Count ?? 0 });
                return new PipeReply(true);
            case "disconnect":
                // The server is told first. If it fails, the exception leaves the local pairing in
                // place.
                await api.RequestAsync(HttpMethod.Delete, "/devices/{deviceId}");
                push?.Cancel();
                Save(null);
                rules = Rules.None;
                blocklists = [];
                error = null;
                return new PipeReply(true);
            default:
                return new PipeReply(false, $"Unknown command: {r.Cmd}");
        }
    }

    private async Task BeginAsync()
    {
        // The first sync happens before pair replies, so status already shows rules. Any older
        // push loop is cancelled before a new one starts.
        await SyncAsync();
        push?.Cancel();
        push = new CancellationTokenSource();
        _ = PushAsync(push.Token);
    }

    // While paired: held open on the server's stream, and after it ends a wait, a sync and again.
    private async Task PushAsync(CancellationToken ct)
    {
        // The loop ends on disconnect, or when credentials are cleared, as a refused refresh does.
        while (!ct.IsCancellationRequested && credentials is not null)
        {
            // StreamAsync gets SyncAsync to call on changes. When the stream ends or fails, the 3
            // s wait and one sync pick up anything missed while it was down.
            try { await api.StreamAsync(SyncAsync, ct); }
            catch (Exception) { }
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (OperationCanceledException) { return; }
            await SyncAsync();
        }
    }

    private async Task SyncAsync()
    {
        try
        {
            var res = (await api.RequestAsync(HttpMethod.Get, "/devices/{deviceId}/rules"))!;
            rules = Rules.FromJson(res["rules"] is { } r ? JsonSerializer.SerializeToElement(r) : null);
            blocklists = res["blocklists"].Deserialize<Blocklist[]>(Protocol.Json) ?? [];
            // Offset is the server's time minus local time: a server at 10:00:05 and a local clock
            // at 10:00:02 give 3000.
            offsetMs = (long)(res["now"]!.GetValue<DateTimeOffset>() - DateTimeOffset.UtcNow).TotalMilliseconds;
            error = null;
        }
        // The last rules stay in force.
        catch (Exception e) { error = e.Message; }
    }

    private async Task ResolveAsync(CancellationToken ct)
    {
        UdpClient udp;
        // If the port cannot be bound, the service runs without DNS filtering, and FilterOn stays
        // false.
        try { udp = new UdpClient(resolverAt); }
        catch (SocketException) { return; }
        using (udp)
        {
            filterOn = true;
            try
            {
                while (true) _ = AnswerAsync(udp, await udp.ReceiveAsync(ct));
            }
            catch (Exception) { }
            finally { filterOn = false; }
        }
    }

    private async Task AnswerAsync(UdpClient udp, UdpReceiveResult got)
    {
        try
        {
            var query = got.Buffer;
            if (Dns.ParseQuestion(query) is not { } q) return;
            // The server's host goes to Decide so that it stays reachable; while unpaired, the
            // host is empty.
            var host = credentials is { } c ? new Uri(c.Server).Host : "";
            var answer = Dns.Decide(q.Name, rules, host, DateTimeOffset.UtcNow.AddMilliseconds(offsetMs)) switch
            {
                Dns.Decision.Blocked => Dns.BlockedAnswer(query, q),
                Dns.Decision.NoSuchName => Dns.NoSuchName(query, q),
                _ => await ForwardAsync(query),
            };
            // Null comes back when there is no upstream. The client then gets no reply, just as
            // when forwarding times out and the catch drops the query.
            if (answer is not null) await udp.SendAsync(answer, got.RemoteEndPoint);
        }
        catch (Exception) { }
    }

    private async Task<byte[]?> ForwardAsync(byte[] query)
    {
        if (upstream is null) return null;
        using var u = new UdpClient(upstream.AddressFamily);
        await u.SendAsync(query, upstream);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // After 5 s with no datagram, ReceiveAsync throws. Otherwise the upstream's reply is
        // returned exactly as received.
        return (await u.ReceiveAsync(timeout.Token)).Buffer;
    }
}

// A stand-in for the account server (README): pairing, token rotation, the rules a device's
// sessions give it, the push stream, sessions and app counts. In memory, seeded from seed.json.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace StayFocus.Stubs;

public sealed record Seed(string Email, string[] Exceptions, SeedList[] Blocklists);
public sealed record SeedList(string Id, string Name, bool IsDefault, string Mode, string[] Block, string[] Allow, bool Locked);

public static class StubServer
{
    private sealed class Device(string id, string name)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public readonly Dictionary<string, int> AppCounts = new();
        public readonly List<Channel<bool>> Streams = new();
    }

    private sealed record Session(string Id, string DeviceId, SeedList List, bool OnlyThisDevice, DateTimeOffset EndsAt)
    {
        public bool Stopped { get; set; }
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")),
            JsonSerializerOptions.Web)!;
        // How long an access token lives, in seconds (setting TokenSeconds).
        var tokenSeconds = app.Configuration.GetValue("TokenSeconds", 3600);
        var gate = new object();
        var codes = new Dictionary<string, string>();
        var devices = new Dictionary<string, Device>();
        var access = new Dictionary<string, (Device Device, DateTimeOffset Expires)>();
        var refresh = new Dictionary<string, Device>();
        var sessions = new List<Session>();

        static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        static IResult Error(int status, string code, string message) =>
            Results.Json(new { error = new { code, message } }, statusCode: status);

        JsonObject Tokens(Device d)
        {
            var a = Token();
            var r = Token();
            access[a] = (d, DateTimeOffset.UtcNow.AddSeconds(tokenSeconds));
            refresh[r] = d;
            return new JsonObject { ["accessToken"] = a, ["refreshToken"] = r, ["expiresIn"] = tokenSeconds };
        }

        // The device the bearer token belongs to, while the token lives.
        Device? Caller(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && access.TryGetValue(header[7..], out var t)
                   && t.Expires > DateTimeOffset.UtcNow && devices.ContainsKey(t.Device.Id) ? t.Device : null;
        }

        IResult Unauthorized() => Error(401, "unauthorized", "The access token is missing, unknown or expired.");

        bool Covers(Session s, Device d) => !s.OnlyThisDevice || s.DeviceId == d.Id;

        IEnumerable<Session> InForce(Device d) =>
            sessions.Where(s => !s.Stopped && s.EndsAt > DateTimeOffset.UtcNow && Covers(s, d));

        // Wakes each device's push streams that the session touches.
        void Notify(Session s)
        {
            foreach (var d in devices.Values.Where(d => Covers(s, d)))
            foreach (var c in d.Streams)
                c.Writer.TryWrite(true);
        }

        app.Use(async (http, next) =>
        {
            await next();
            Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {http.Request.Method} {http.Request.Path}{http.Request.QueryString} -> {http.Response.StatusCode}");
        });

        app.MapGet("/connect", (HttpContext http, string state, string? name) =>
        {
            var code = Token();
            lock (gate) codes[code] = string.IsNullOrWhiteSpace(name) ? "This PC" : name;
            var self = $"{http.Request.Scheme}://{http.Request.Host}";
            return Results.Redirect($"stayfocus://pair?server={Uri.EscapeDataString(self)}&code={code}&state={Uri.EscapeDataString(state)}");
        });

        var api = app.MapGroup("/api/v1");

        api.MapPost("/auth/pair", (JsonObject body) =>
        {
            lock (gate)
            {
                // A code works once.
                if (body["code"]?.GetValue<string>() is not { } code || !codes.Remove(code, out var name))
                    return Error(400, "bad_code", "This pairing code is unknown or was used already.");
                var d = new Device(Token()[..12], name);
                devices[d.Id] = d;
                var res = Tokens(d);
                res["deviceId"] = d.Id;
                res["deviceName"] = d.Name;
                res["user"] = new JsonObject { ["email"] = seed.Email };
                return Results.Json(res);
            }
        });

        api.MapPost("/auth/refresh", (JsonObject body) =>
        {
            lock (gate)
            {
                if (body["refreshToken"]?.GetValue<string>() is not { } old || !refresh.Remove(old, out var d)
                    || !devices.ContainsKey(d.Id))
                    return Error(401, "bad_refresh", "This refresh token is unknown or was used already.");
                Console.WriteLine($"refresh token rotated for device {d.Id}");
                return Results.Json(Tokens(d));
            }
        });

        api.MapGet("/sync/stream", async (HttpContext http) =>
        {
            var channel = Channel.CreateUnbounded<bool>();
            Device d;
            lock (gate)
            {
                if (Caller(http) is not { } caller) return Unauthorized();
                d = caller;
                d.Streams.Add(channel);
            }
            http.Response.ContentType = "text/event-stream";
            try
            {
                await http.Response.WriteAsync(": connected\n\n", http.RequestAborted);
                await http.Response.Body.FlushAsync(http.RequestAborted);
                while (!http.RequestAborted.IsCancellationRequested)
                {
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted);
                    wait.CancelAfter(TimeSpan.FromSeconds(25));
                    bool changed;
                    try { changed = await channel.Reader.ReadAsync(wait.Token); }
                    catch (OperationCanceledException) when (!http.RequestAborted.IsCancellationRequested) { changed = false; }
                    await http.Response.WriteAsync(changed ? "event: change\ndata: {}\n\n" : ": still here\n\n", http.RequestAborted);
                    await http.Response.Body.FlushAsync(http.RequestAborted);
                }
            }
            catch (Exception e) when (e is OperationCanceledException or ChannelClosedException) { }
            finally { lock (gate) d.Streams.Remove(channel); }
            return Results.Empty;
        });

        api.MapGet("/devices/{id}/rules", (HttpContext http, string id) =>
        {
            lock (gate)
            {
                if (Caller(http) is not { } d || d.Id != id) return Unauthorized();
                var now = InForce(d).ToList();
                var lists = now.Select(s => s.List).ToList();
                return Results.Json(new
                {
                    rules = new
                    {
                        active = now.Count > 0,
                        mode = lists.Select(l => l.Mode).FirstOrDefault() ?? "block",
                        block = lists.SelectMany(l => l.Block).Distinct(),
                        allow = lists.SelectMany(l => l.Allow).Distinct(),
                        exceptions = seed.Exceptions,
                        blocklistIds = lists.Select(l => l.Id).Distinct(),
                        sessionIds = now.Select(s => s.Id),
                        locked = now.Any(s => s.List.Locked),
                        endsAt = now.Count > 0 ? now.Max(s => s.EndsAt) : (DateTimeOffset?)null,
                    },
                    blocklists = seed.Blocklists.Select(l => new { l.Id, l.Name, l.IsDefault }),
                    now = DateTimeOffset.UtcNow,
                }, JsonSerializerOptions.Web);
            }
        });

        api.MapPost("/devices/{id}/sessions", (HttpContext http, string id, JsonObject body) =>
        {
            lock (gate)
            {
                if (Caller(http) is not { } d || d.Id != id) return Unauthorized();
                var listId = body["blocklistId"]?.GetValue<string>();
                if (seed.Blocklists.FirstOrDefault(l => l.Id == listId) is not { } list)
                    return Error(404, "no_blocklist", "There is no such blocklist.");
                var minutes = body["minutes"]?.GetValue<int>() ?? 0;
                if (minutes <= 0) return Error(400, "bad_minutes", "A session lasts at least a minute.");
                var s = new Session(Token()[..12], d.Id, list, body["onlyThisDevice"]?.GetValue<bool>() ?? false,
                    DateTimeOffset.UtcNow.AddMinutes(minutes));
                sessions.Add(s);
                Notify(s);
                return Results.Json(new { id = s.Id });
            }
        });

        api.MapPost("/sessions/{id}/stop", (HttpContext http, string id) =>
        {
            lock (gate)
            {
                if (Caller(http) is null) return Unauthorized();
                if (sessions.FirstOrDefault(s => s.Id == id) is not { } s)
                    return Error(404, "no_session", "There is no such session.");
                if (s.List.Locked && s.EndsAt > DateTimeOffset.UtcNow)
                    return Error(409, "locked", $"This session is locked until {s.EndsAt:u}.");
                s.Stopped = true;
                Notify(s);
                return Results.Json(new { });
            }
        });

        api.MapPut("/devices/{id}/blocklists/{listId}/apps", (HttpContext http, string id, string listId, JsonObject body) =>
        {
            lock (gate)
            {
                if (Caller(http) is not { } d || d.Id != id) return Unauthorized();
                d.AppCounts[listId] = body["count"]?.GetValue<int>() ?? 0;
                Console.WriteLine($"device {d.Id} blocks {d.AppCounts[listId]} apps with list {listId}");
                return Results.Json(new { });
            }
        });

        api.MapDelete("/devices/{id}", (HttpContext http, string id) =>
        {
            lock (gate)
            {
                if (Caller(http) is not { } d || d.Id != id) return Unauthorized();
                devices.Remove(d.Id);
                foreach (var c in d.Streams) c.Writer.TryComplete();
                return Results.Json(new { });
            }
        });

        return app;
    }
}

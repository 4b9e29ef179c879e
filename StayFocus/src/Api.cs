/*
 * Wraps the server's JSON HTTP API and keeps this device's credentials current. Pairing trades a
 * code for tokens and stores them through the save callback. Every authenticated call first goes
 * through FreshAsync, which renews the access token when it is near expiry. CallAsync sends each
 * request and turns failed answers into ApiException. StreamAsync holds an event stream open and
 * calls back on change events.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StayFocus;

public sealed record Credentials(
    string Server, string AccessToken, DateTimeOffset AccessExpiresAt,
    string RefreshToken, string DeviceId, string DeviceName, string Email);

/// <summary>
/// Status is the HTTP status. Code is the server's error code, "http" when the body gives none, or
/// "not_paired" with 401 when no credentials are stored.
/// </summary>
public sealed class ApiException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>Talks to the StayFocus server. Owns rotating the refresh token –
/// refreshes are serialised so two callers never present the same refresh
/// token at once.</summary>
public sealed class StayFocusApi(
    Func<Credentials?> load, Action<Credentials?> save, string userAgent)
{
    /// <summary>
    /// This client's 20-second timeout covers ordinary calls only. The stream uses its own client
    /// with no timeout.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// A count of one makes refreshing a critical section. A second caller waits, then finds the
    /// token already renewed instead of presenting a refresh token that was just rotated out.
    /// </summary>
    private readonly SemaphoreSlim refreshing = new(1, 1);

    public async Task<Credentials> PairAsync(string server, string code)
    {
        var res = (await CallAsync(server, HttpMethod.Post, "/auth/pair", null,
            new JsonObject { ["code"] = code }))!;
        var c = new Credentials(
            server,
            res["accessToken"]!.GetValue<string>(),
            DateTimeOffset.UtcNow.AddSeconds(res["expiresIn"]!.GetValue<double>() - 60),
            res["refreshToken"]!.GetValue<string>(),
            res["deviceId"]!.GetValue<string>(),
            res["deviceName"]!.GetValue<string>(),
            res["user"]!["email"]!.GetValue<string>());
        save(c);
        return c;
    }

    public async Task<Credentials> FreshAsync()
    {
        await refreshing.WaitAsync();
        try
        {
            // Credentials are loaded inside the lock, so a caller that waited sees the result of
            // the refresh that ran ahead of it.
            var c = load() ?? throw new ApiException(401, "not_paired", "This PC is not connected.");
            if (c.AccessExpiresAt > DateTimeOffset.UtcNow) return c;

            JsonNode res;
            try
            {
                res = (await CallAsync(c.Server, HttpMethod.Post, "/auth/refresh", null,
                    new JsonObject { ["refreshToken"] = c.RefreshToken }))!;
            }
            catch (ApiException e) when (e.Status == 401)
            {
                save(null);
                throw;
            }
            // Only the token fields and expiry change; server, device and email carry over.
            var next = c with
            {
                AccessToken = res["accessToken"]!.GetValue<string>(),
                RefreshToken = res["refreshToken"]!.GetValue<string>(),
                AccessExpiresAt = DateTimeOffset.UtcNow.AddSeconds(res["expiresIn"]!.GetValue<double>() - 60),
            };
            save(next);
            return next;
        }
        finally { refreshing.Release(); }
    }

    /// <summary>Authenticated call. {deviceId} in <paramref name="path"/> is
    /// replaced with this PC's id.</summary>
    public async Task<JsonNode?> RequestAsync(HttpMethod method, string path, JsonNode? body = null)
    {
        var creds = await FreshAsync();
        return await CallAsync(creds.Server, method, path.Replace("{deviceId}", creds.DeviceId),
            creds.AccessToken, body);
    }

    public async Task<JsonNode?> CallAsync(string server, HttpMethod method, string path, string? token, JsonNode? body)
    {
        // A trailing slash on the server is trimmed, so a server ending in "/" with path
        // /auth/pair still gives a single slash before api/v1/auth/pair.
        using var req = new HttpRequestMessage(method, server.TrimEnd('/') + "/api/v1" + path);
        req.Headers.UserAgent.ParseAdd(userAgent);
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var res = await http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            var code = "http";
            var msg = $"The server answered {(int)res.StatusCode}.";
            try
            {
                // An error body is read as error.code and error.message. Text that is not JSON
                // keeps the generic code and the message with the status number.
                var err = JsonNode.Parse(text)?["error"];
                code = err?["code"]?.GetValue<string>() ?? code;
                msg = err?["message"]?.GetValue<string>() ?? msg;
            }
            catch (JsonException) { }
            throw new ApiException((int)res.StatusCode, code, msg);
        }
        // An empty body becomes an empty object, so callers can index the result without a null
        // check.
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text);
    }

    /// <summary>Held-open push connection; returns when it dies (caller
    /// reconnects). One-way by design: it only wakes us.</summary>
    public async Task StreamAsync(Func<Task> onChange, CancellationToken ct)
    {
        var c = await FreshAsync();
        using var req = new HttpRequestMessage(HttpMethod.Get, c.Server.TrimEnd('/') + "/api/v1/sync/stream");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.AccessToken);
        req.Headers.Accept.ParseAdd("text/event-stream");
        // Reading only the headers before returning lets lines be consumed as they arrive on this
        // open-ended response.
        using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync(ct));
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        while (!ct.IsCancellationRequested)
        {
            var read = reader.ReadLineAsync(ct).AsTask();
            // If no line arrives within 60 seconds, the connection is treated as dead and the
            // method returns so the caller can reconnect.
            if (await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(60), ct)) != read) return;
            var line = await read;
            if (line is null) return;
            // Only "event:" lines naming change trigger the callback; data and other lines are
            // ignored.
            if (line.StartsWith("event:") && line[6..].Trim() == "change")
                await onChange();
        }
    }
}

namespace StayFocus;

/// <summary>Request from the UI to the service over the named pipe.</summary>
public sealed record PipeRequest(
    string Cmd,
    string? Server = null,
    string? Code = null,
    string? State = null,
    int? Minutes = null,
    string? ListId = null,
    bool? OnlyThisDevice = null,
    int? Count = null);

/// <summary>
/// IsDefault marks one list among the Blocklists a status carries.
/// </summary>
public sealed record Blocklist(string Id, string Name, bool IsDefault);

/// <summary>Snapshot of the service state for the UI.</summary>
public sealed record Status(
    bool Connected,
    string? Email,
    string? DeviceName,
    Rules Rules,
    long OffsetMs,
    bool FilterOn,
    Blocklist[] Blocklists,
    string? Server,
    string? Error)
{
    /// <summary>
    /// Server time is estimated as the local UTC clock shifted by OffsetMs, so a positive offset
    /// means the server runs ahead; an offset of 1500 adds 1.5 seconds.
    /// </summary>
    public DateTimeOffset ServerNow => DateTimeOffset.UtcNow.AddMilliseconds(OffsetMs);
    /// <summary>
    /// A session counts as running only while connected, even when the cached rules would still be
    /// in force.
    /// </summary>
    public bool InSession => Connected && Rules.InForce(ServerNow);
}

/// <summary>Response to a PipeRequest.</summary>
public sealed record PipeReply(
    bool Ok,
    string? Error = null,
    Status? Status = null,
    string? Url = null);

/*
 * Sets the pipe name and JSON settings both pipe ends share: web defaults, camelCase names, and
 * null properties left out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StayFocus;

/// <summary>Local interprocess contract over a named pipe.</summary>
public static class Protocol
{
    public const string PipeName = "StayFocus.Service";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

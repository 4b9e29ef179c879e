using System.Linq;
using System.Text.Json;

namespace StayFocus
{
    // ── The blocking rules as a value ───────────────────────────
    public sealed record Rules(
        bool Active,
        string Mode,
        string[] Block,
        string[] Allow,
        string[] Exceptions,
        string[] BlocklistIds,
        string[] SessionIds,
        bool Locked,
        System.DateTimeOffset? EndsAt)
    {
        /// <summary>
        /// Inactive rules, so InForce is false and IsBlocked returns false for every host.
        /// </summary>
        public static readonly Rules None = new(false, "block", [], [], [], [], [], false, null);

        // Domains the machine depends on to know it IS on the internet, to keep its clock,
        // to get updates and to check certificates. These are never blocked.
        public static readonly string[] Essential =
        [
            "msftconnecttest.com",
            "msftncsi.com",
            "time.windows.com",
            "windowsupdate.com",
            "update.microsoft.com",
            "ctldl.windowsupdate.com",
            "login.live.com",
            "login.microsoftonline.com",
            "ocsp.digicert.com",
            "crl.microsoft.com",
        ];

        /// <summary>
        /// A null EndsAt means no end time. The end is exclusive: at serverNow == EndsAt the rules
        /// are already out of force.
        /// </summary>
        public bool InForce(System.DateTimeOffset serverNow) =>
            Active && (EndsAt is not { } end || end > serverNow);

        // Suffix match: "social.example.com" is covered by a block on
        // "example.com", and "example.com" itself is too. The dot keeps
        // "notexample.com" out.
        public static bool Matches(string host, string domain) =>
            host == domain || host.EndsWith("." + domain, System.StringComparison.Ordinal);

        /// <param name="rawHost">What the user asked for.</param>
        /// <param name="serverHost">The configured server, which is never blocked.</param>
        public bool IsBlocked(string rawHost, string serverHost, System.DateTimeOffset serverNow)
        {
            if (!InForce(serverNow)) return false;
            // Lowercasing and dropping a trailing root dot put "Example.COM." in the same form as
            // "example.com", because Matches compares ordinally and exactly.
            var host = rawHost.ToLowerInvariant().TrimEnd('.');
            // A host that was empty or only dots is never blocked.
            if (host.Length == 0) return false;
            // Keeps the configured server reachable in every mode, including "all", so fresh rules
            // can still be fetched.
            if (serverHost != null && Matches(host, serverHost)) return false;
            // Exceptions first, so individual domains someone has opted out of still
            // resolve in any mode.
            if (Exceptions.Any(d => Matches(host, d))) return false;
            // Essential hosts are checked before the block list, so a listing never
            // cuts the machine off from them.
            if (Essential.Any(d => Matches(host, d))) return false;
            // The block list wins over every mode, so a listed domain stays blocked even in allow
            // mode when it also appears in Allow.
            if (Block.Any(d => Matches(host, d))) return true;
            // Unknown mode strings fall through to plain block-list behaviour, which blocks
            // nothing beyond Block.
            return Mode switch
            {
                "all" => true,
                "allow" => !Allow.Any(d => Matches(host, d)),
                _ => false,
            };
        }

        // A missing value degrades to "nothing is blocked", and missing fields to their
        // defaults.
        public static Rules FromJson(JsonElement? e)
        {
            // Null input or a non-object such as an array gives None.
            if (e is not { ValueKind: JsonValueKind.Object } o) return None;
            // A missing or non-array field yields an empty list. A null entry becomes "".
            string[] Strings(JsonElement el, string name) =>
                el.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
                    ? a.EnumerateArray().Select(v => v.GetString() ?? "").ToArray()
                    : [];
            // A missing, non-string or unparsable endsAt gives null, which means no end time.
            System.DateTimeOffset? ends = o.TryGetProperty("endsAt", out var x) &&
                                    x.ValueKind == JsonValueKind.String &&
                                    System.DateTimeOffset.TryParse(x.GetString(), out var d)
                ? d
                : null;
            // Only a JSON true turns active or locked on. Any other value, including the string
            // "true", reads as false.
            return new Rules(
                o.TryGetProperty("active", out var act) && act.ValueKind == JsonValueKind.True,
                o.TryGetProperty("mode", out var m) ? m.GetString() ?? "block" : "block",
                Strings(o, "block"),
                Strings(o, "allow"),
                Strings(o, "exceptions"),
                Strings(o, "blocklistIds"),
                Strings(o, "sessionIds"),
                o.TryGetProperty("locked", out var lk) && lk.ValueKind == JsonValueKind.True,
                ends);
        }
    }
}

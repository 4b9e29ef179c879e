/*
 * Decides how the local resolver answers a query and builds the raw DNS wire-format replies.
 * Decide checks the canary name first, then whether the rules are in force, then the encrypted-DNS
 * host list, then the rules themselves. ParseQuestion pulls the id, lowercased name, type and end
 * offset from a query. BlockedAnswer and NoSuchName use that end offset to copy the header and
 * question into the reply.
 */
namespace StayFocus;

/// <summary>Decides and builds answers for the device resolver. A name
/// resolves only if nothing blocks it.</summary>
public static class Dns
{
    /// <summary>
    /// This name always gets NXDOMAIN, whatever the rules say, which tells browsers to keep using
    /// the system resolver.
    /// </summary>
    public const string FirefoxCanary = "use-application-dns.net";

    /// <summary>Public DoH/DoT resolvers browsers may switch to. Refused in
    /// full while the rules are in force.</summary>
    public static readonly string[] EncryptedDnsHosts =
    [
        "dns.google", "dns.google.com", "dns64.dns.google",
        "cloudflare-dns.com", "one.one.one.one", "mozilla.cloudflare-dns.com",
        "chrome.cloudflare-dns.com", "security.cloudflare-dns.com", "family.cloudflare-dns.com",
        "dns.quad9.net", "dns9.quad9.net", "dns10.quad9.net", "dns11.quad9.net",
        "doh.opendns.com", "doh.familyshield.opendns.com",
        "dns.nextdns.io",
        "dns.adguard-dns.com", "unfiltered.adguard-dns.com", "family.adguard-dns.com", "dns.adguard.com",
        "doh.cleanbrowsing.org", "doh.dns.sb", "dns.alidns.com", "doh.pub",
        "dns.mullvad.net", "doh.mullvad.net", "dns.controld.com", "freedns.controld.com",
        "doh.libredns.gr", "doh.applied-privacy.net", "dns.switch.ch", "doh.xfinity.com",
        "ordns.he.net",
    ];

    public enum Decision { Forward, Blocked, NoSuchName }

    public static Decision Decide(string name, Rules rules, string serverHost, DateTimeOffset serverNow)
    {
        if (name == FirefoxCanary) return Decision.NoSuchName;
        if (!rules.InForce(serverNow)) return Decision.Forward;
        // Listed hosts are refused while the rules are in force, so a browser cannot resolve
        // through its own encrypted resolver.
        if (EncryptedDnsHosts.Any(h => Rules.Matches(name, h))) return Decision.Blocked;
        return rules.IsBlocked(name, serverHost, serverNow) ? Decision.Blocked : Decision.Forward;
    }

    /// <summary>
    /// Reads a big-endian 16-bit value; for example, the bytes 0x01 0x1C give 284.
    /// </summary>
    public static int U16(ReadOnlySpan<byte> b, int at) => (b[at] << 8) | b[at + 1];

    /// <summary>
    /// End is the offset just past the question's type and class fields, where answer records
    /// begin.
    /// </summary>
    public sealed record Question(int Id, string Name, int Type, int End);

    public static Question? ParseQuestion(ReadOnlySpan<byte> msg)
    {
        // Seventeen bytes is the 12-byte header plus the smallest question: one root byte and four
        // bytes of type and class.
        if (msg.Length < 17) return null;
        var flags = U16(msg, 2);
        // Rejects responses, which have the QR bit set, and any opcode other than a standard
        // query.
        if ((flags & 0x8000) != 0 || (flags >> 11 & 0xF) != 0) return null;
        if (U16(msg, 4) < 1) return null;
        var parts = new List<string>();
        var at = 12;
        var length = 0;
        while (true)
        {
            if (at >= msg.Length) return null;
            var n = msg[at++];
            if (n == 0) break;
            // Fails on labels over 63 bytes, compression pointers (first byte 0xC0 or above, so
            // over 63) and labels running past the buffer.
            if (n > 63 || at + n > msg.Length) return null;
            length += n + 1;
            // The name's wire length, counting each label's length byte, may not exceed 255.
            if (length > 255) return null;
            parts.Add(System.Text.Encoding.UTF8.GetString(msg.Slice(at, n)).ToLowerInvariant());
            at += n;
        }
        // Type and class must both fit; class is skipped.
        if (at + 4 > msg.Length) return null;
        return new Question(U16(msg, 0), string.Join('.', parts), U16(msg, at), at + 4);
    }

    /// <summary>Hosts-file style: the name resolves to 0.0.0.0 / ::.</summary>
    public static byte[] BlockedAnswer(ReadOnlySpan<byte> query, Question q)
    {
        var v4 = q.Type == 1;
        var v6 = q.Type == 28;
        // The header keeps the id and the client's RD bit, and sets QR, RA and NOERROR. It
        // declares one question, with one answer only for A or AAAA.
        var res = new List<byte>
        {
            query[0], query[1], (byte)(0x80 | (query[2] & 1)), 0x80, 0, 1, 0, (byte)(v4 || v6 ? 1 : 0), 0, 0, 0, 0,
        };
        res.AddRange(query.Slice(12, q.End - 12).ToArray());
        if (v4 || v6)
        {
            // The answer's name points back to offset 12. It repeats the type, uses class IN and a
            // one-second TTL, and ends with a zero address of 4 bytes for A or 16 for AAAA.
            res.AddRange([0xC0, 0x0C, 0, (byte)q.Type, 0, 1, 0, 0, 0, 1]);
            var len = v4 ? 4 : 16;
            res.Add(0); res.Add((byte)len);
            res.AddRange(new byte[len]);
        }
        return [.. res];
    }

    /// <summary>NXDOMAIN answer echoing the question.</summary>
    public static byte[] NoSuchName(ReadOnlySpan<byte> query, Question q)
    {
        // Copying only up to End drops anything after the first question.
        var res = query.Slice(0, q.End).ToArray();
        res[2] = (byte)(0x80 | (query[2] & 1));
        res[3] = 0x83; // RA + NXDOMAIN
        for (var i = 6; i < 12; i++) res[i] = 0; // no answer, authority or additional records
        return res;
    }
}

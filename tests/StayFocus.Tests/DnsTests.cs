/*
 * Checks how Dns parses questions and the exact bytes of its blocked and no-such-name answers.
 * Query builds the DNS query packets by hand.
 */
using System.Text;
using StayFocus;

namespace StayFocus.Tests;

public class DnsTests
{
    /// <summary>
    /// Builds the id 0x1234, the given flags and one question, then the name as length-prefixed
    /// labels, the type and class IN. The default flags set only recursion desired.
    /// </summary>
    internal static byte[] Query(string name, int type = 1, int flags = 0x0100)
    {
        var b = new List<byte> { 0x12, 0x34, (byte)(flags >> 8), (byte)flags, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.'))
        {
            b.Add((byte)label.Length);
            b.AddRange(Encoding.ASCII.GetBytes(label));
        }
        b.AddRange([0, 0, (byte)type, 0, 1]);
        return [.. b];
    }

    [Fact]
    public void ParseQuestionRejects()
    {
        // The name comes back lowercased. The last field, 33, equals this query's length: 12
        // header bytes, 17 for the labels and 4 for type and class.
        Assert.Equal(new Dns.Question(0x1234, "www.example.com", 28, 33), Dns.ParseQuestion(Query("WWW.example.com", 28)));
        Assert.Null(Dns.ParseQuestion(Query("example.com", flags: 0x8180))); // a response
        Assert.Null(Dns.ParseQuestion(Query("example.com", flags: 0x2800))); // an update
        // The packet is cut off inside the name.
        Assert.Null(Dns.ParseQuestion(Query("example.com")[..16]));
        var compressed = Query("example.com");
        // A compression pointer stands where the first label length belongs.
        compressed[12] = 0xC0;
        Assert.Null(Dns.ParseQuestion(compressed));
        // Four 63-byte labels make a 257-byte name, over the 255-byte DNS limit.
        Assert.Null(Dns.ParseQuestion(Query(string.Join('.', Enumerable.Repeat(new string('a', 63), 4)))));
    }

    [Fact]
    public void AnswerBytes()
    {
        var query = Query("x.io");
        var q = Dns.ParseQuestion(query)!;
        Assert.Equal(
            [0x12, 0x34, 0x81, 0x80, 0, 1, 0, 1, 0, 0, 0, 0, 1, (byte)'x', 2, (byte)'i', (byte)'o', 0, 0, 1, 0, 1,
             0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 1, 0, 4, 0, 0, 0, 0],
            Dns.BlockedAnswer(query, q));
        var aaaa = Query("x.io", 28);
        // The A answer above is 16 bytes longer than its 22-byte query; the AAAA answer is
        // expected to be 28 longer.
        Assert.Equal(aaaa.Length + 12 + 16, Dns.BlockedAnswer(aaaa, Dns.ParseQuestion(aaaa)!).Length);
        Assert.Equal(
            [0x12, 0x34, 0x81, 0x83, 0, 1, 0, 0, 0, 0, 0, 0, 1, (byte)'x', 2, (byte)'i', (byte)'o', 0, 0, 1, 0, 1],
            Dns.NoSuchName(query, q));
    }
}

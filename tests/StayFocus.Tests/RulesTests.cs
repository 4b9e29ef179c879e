/*
 * Checks Rules.IsBlocked across the modes, the exceptions, the server host, the end time and the
 * active flag. It also checks how Rules.FromJson copes with missing, wrongly typed and null
 * fields.
 */
using System.Text.Json;
using StayFocus;

namespace StayFocus.Tests;

public class RulesTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Builds an active rule set ending in 5 minutes; its fifth list, 'ok.example.com', acts as an
    /// exception in the checks below.
    /// </summary>
    private static Rules On(string mode = "block", string[]? block = null, string[]? allow = null) =>
        new(true, mode, block ?? [], allow ?? [], ["ok.example.com"], ["l"], ["s"], false, Now.AddMinutes(5));

    [Fact]
    public void IsBlocked()
    {
        var rules = On(block: ["example.com"]);
        // Matching ignores case and a trailing dot and covers subdomains, but 'notexample.com' is
        // not a subdomain of 'example.com'.
        Assert.True(rules.IsBlocked("News.Example.COM.", "api.focus", Now));
        Assert.False(rules.IsBlocked("notexample.com", "api.focus", Now));
        Assert.False(rules.IsBlocked("ok.example.com", "api.focus", Now));
        // The server host stays reachable even when a block entry covers it.
        Assert.False(On(block: ["focus.test"]).IsBlocked("api.focus.test", "api.focus.test", Now));
        // Mode 'all' blocks everything except some names, such as this one.
        Assert.False(On("all").IsBlocked("time.windows.com", "api.focus", Now));
        Assert.True(On("all").IsBlocked("anything.net", "api.focus", Now));
        // In allow mode, a block entry wins over an allow entry for the same name.
        Assert.True(On("allow", block: ["wiki.org"], allow: ["wiki.org"]).IsBlocked("wiki.org", "api.focus", Now));
        Assert.False(On("allow", allow: ["wiki.org"]).IsBlocked("en.wiki.org", "api.focus", Now));
        Assert.True(On("allow", allow: ["wiki.org"]).IsBlocked("news.net", "api.focus", Now));
        // An unrecognised mode blocks nothing.
        Assert.False(On("unknown").IsBlocked("news.net", "api.focus", Now));
        // An EndsAt equal to now already counts as ended.
        Assert.False((rules with { EndsAt = Now }).IsBlocked("example.com", "api.focus", Now));
        Assert.False((rules with { Active = false }).IsBlocked("example.com", "api.focus", Now));
    }

    [Fact]
    public void FromJson()
    {
        Assert.Same(Rules.None, Rules.FromJson(null));
        // A JSON value that is not an object gives the same None instance.
        Assert.Same(Rules.None, Rules.FromJson(JsonDocument.Parse("[]").RootElement));
        var r = Rules.FromJson(JsonDocument.Parse(
            """{"active":"true","block":"x.com","allow":["a.com",null],"locked":true,"endsAt":"soon"}""").RootElement);
        Assert.Equal(new Rules(false, "block", [], [], [], [], [], true, null) with { Allow = r.Allow }, r);
        // A null array entry becomes an empty string.
        Assert.Equal(["a.com", ""], r.Allow);
        Assert.Equal(DateTimeOffset.Parse("2026-01-01T10:00:00Z"),
            Rules.FromJson(JsonDocument.Parse("""{"active":true,"endsAt":"2026-01-01T10:00:00Z"}""").RootElement).EndsAt);
    }
}

/*
 * Tests for the tray app. They drive the app blocker, the main window's rendering, the saved app
 * choices, the time formatting and the link handling against real WinForms objects. The
 * constructor points XDG_DATA_HOME at a temp folder shared by the whole class, and creates the
 * user directory there before each test, so apps.json is read and written only under that folder.
 * Private MainForm controls are read by reflection, so renaming those fields breaks these tests.
 */
using System.Diagnostics;
using System.Reflection;

namespace StayFocus.Ui.Tests;

// Runs under Mono and Xvfb; apps.json lives in a folder of the test's own.
public class WindowTests
{
    /// <summary>
    /// Static, so every test in the class shares one folder; the Guid keeps it apart from other
    /// runs.
    /// </summary>
    private static readonly string Data = Path.Combine(Path.GetTempPath(), "stayfocus-ui-" + Guid.NewGuid().ToString("N"));

    public WindowTests()
    {
        // Set in the constructor, so it is in place before any test reads Paths.UserDir.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Directory.CreateDirectory(Paths.UserDir);
    }

    private static Status Connected(Rules rules, params Blocklist[] lists) =>
        new(true, "sam@example.com", "pc", rules, 0, true, lists, "http://127.0.0.1", null);

    /// <summary>
    /// The session ends five minutes from now, so it stays active for the whole test.
    /// </summary>
    private static Rules Session(bool locked = false, params string[] lists) =>
        Rules.None with { Active = true, BlocklistIds = lists, Locked = locked, EndsAt = DateTimeOffset.UtcNow.AddMinutes(5) };

    /// <summary>
    /// Reads a private instance field by name; an unknown name throws a NullReferenceException
    /// because of the ! operators.
    /// </summary>
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    [Fact]
    public void AppBlockerEndsChosenAppsOnlyInSession()
    {
        // A program of its own name, so that nothing else on the machine is ended.
        var exe = Path.Combine(Data, "sfblocktarget");
        File.Copy("/bin/sleep", exe, true);
        Process.Start("chmod", $"+x {exe}")!.WaitForExit();
        // The chosen entry differs from the executable's name in case and extension, so the
        // blocker is expected to match it anyway.
        AppChoices.Save(new() { ["deep"] = ["SFBlockTarget.exe"] });
        using var app = Process.Start(exe, "30")!;
        using var blocker = new AppBlocker();
        try
        {
            // With no session, and then with a session that uses another list, the process must
            // still be running after 1.5 seconds.
            blocker.Update(Connected(Rules.None));
            blocker.Update(Connected(Session(false, "other")));
            Assert.False(app.WaitForExit(1500));

            // Once the session includes "deep", the process must end within 2 seconds and a
            // visible overlay with content must appear.
            blocker.Update(Connected(Session(false, "deep")));
            Assert.True(app.WaitForExit(2000));
            Assert.Contains(Application.OpenForms.OfType<Overlay>(), o => o.Visible && o.Controls.Count > 0);
        }
        finally { if (!app.HasExited) app.Kill(); }
    }

    [Fact]
    public void RenderShowsOneCardAndErrorsInOrder()
    {
        using var form = new MainForm();
        form.Show();
        var a = new Blocklist("a", "A", false);
        var b = new Blocklist("b", "B", true);

        form.Render(new PipeReply(true, Status: Connected(Rules.None, a, b)));
        Assert.True(Field<Panel>(form, "startCard").Visible);
        Assert.False(Field<Panel>(form, "connectCard").Visible || Field<Panel>(form, "activeCard").Visible);
        // Selection lands on b, the list whose third argument is true.
        Assert.Equal("b", ((Blocklist)Field<ComboBox>(form, "lists").SelectedItem).Id);

        // A locked session hides both the stop button and the disconnect link.
        form.Render(new PipeReply(true, Status: Connected(Session(true, "b"), a, b)));
        Assert.True(Field<Panel>(form, "activeCard").Visible);
        Assert.False(Field<Button>(form, "stop").Visible || Field<LinkLabel>(form, "disconnect").Visible);

        form.Render(new PipeReply(true, Status: Connected(Rules.None) with { Connected = false }));
        Assert.True(Field<Panel>(form, "connectCard").Visible);

        // A failed call wins over the status's error; an action's error outlives a good poll.
        var error = Field<Label>(form, "error");
        // A failed reply shows its message and hides both the start and connect cards.
        form.Render(new PipeReply(false, "down"));
        Assert.Equal("down", error.Text);
        Assert.False(Field<Panel>(form, "startCard").Visible || Field<Panel>(form, "connectCard").Visible);
        form.Render(new PipeReply(true, Status: Connected(Rules.None) with { Error = "sync failed" }));
        Assert.Equal("sync failed", error.Text);
        // A good poll with no error clears the label.
        form.Render(new PipeReply(true, Status: Connected(Rules.None)));
        Assert.Equal("", error.Text);
        // Tag "action" marks the text as an action's error, so the next good poll keeps it.
        error.Tag = "action";
        error.Text = "refused";
        form.Render(new PipeReply(true, Status: Connected(Rules.None)));
        Assert.Equal("refused", error.Text);
    }

    [Fact]
    public void AppChoicesMissingOrCorrupt()
    {
        var file = Path.Combine(Paths.UserDir, "apps.json");
        File.Delete(file);
        Assert.Empty(AppChoices.Load());
        File.WriteAllText(file, "{not json");
        Assert.Empty(AppChoices.Load());
        // The literal "null" parses as a null value; Load still returns an empty result.
        File.WriteAllText(file, "null");
        Assert.Empty(AppChoices.Load());
    }

    [Fact]
    public void Remaining()
    {
        // Negative time shows as 0:00, and hours appear only from one hour up, so 90 minutes gives
        // 1:30:00.
        Assert.Equal("0:00", Theme.Remaining(TimeSpan.FromSeconds(-5)));
        Assert.Equal("25:00", Theme.Remaining(TimeSpan.FromMinutes(25)));
        Assert.Equal("1:30:00", Theme.Remaining(TimeSpan.FromMinutes(90)));
    }

    /// <summary>
    /// Each link must be handled within 2 seconds.
    /// </summary>
    [Fact]
    public void HandleLinkIgnoresOtherLinks()
    {
        // A pairing link would call the service; with none running, that ends in a message box.
        foreach (var link in new[] { "https://focus.example/pair?code=1", "stayfocus://open?code=1", "not a link" })
            Assert.True(Task.Run(() => Tray.HandleLink(link)).Wait(2000), link);
    }
}

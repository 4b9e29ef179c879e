/*
 * Runs the app from the tray. The context owns the notify icon, the main form and the app blocker,
 * and polls status every two seconds. Each reply renders the form, updates app blocking and sets
 * the tray tooltip. A named event lets a second launch bring this window forward, and pairing
 * links are passed on to the pipe service. Quit ends the message loop.
 */
namespace StayFocus.Ui;

// An ApplicationContext rather than Form.ShowDialog: it keeps the process alive
// with the window closed, and App Blocking keeps running until someone really quits.
internal sealed class Tray : ApplicationContext
{
    /// <summary>
    /// The Local prefix scopes the event to the current logon session, so launches by other users
    /// do not find it.
    /// </summary>
    private const string ShowEvent = @"Local\StayFocus.Show";
    private readonly NotifyIcon icon;
    private readonly MainForm form;
    private readonly AppBlocker blocker = new();
    /// <summary>
    /// Creating the event here is what lets SignalRunning succeed in a later launch. Because it is
    /// auto-reset, each Set wakes the waiting thread once.
    /// </summary>
    private readonly EventWaitHandle show = new(false, EventResetMode.AutoReset, ShowEvent);
    private Status? status;
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 2000 };

    public Tray(bool showWindow)
    {
        // Changed points at Refresh, so form actions poll status at once instead of waiting up to
        // two seconds.
        form = new MainForm { Changed = Refresh };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Stay Focus", null, (_, _) => Open());
        menu.Items.Add("Open the dashboard", null, (_, _) => Browser("https://focus.example/app"));
        var quit = menu.Items.Add("Quit (stops app blocking)", null, (_, _) => Quit());
        // Blocking is an agreement while it is on.
        menu.Opening += (_, _) => quit.Visible = status?.InSession != true;

        icon = new NotifyIcon
        {
            Icon = Theme.AppIcon(), Text = "Stay Focus", ContextMenuStrip = menu, Visible = true,
        };
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Open(); };

        poll.Tick += async (_, _) => await Refresh();
        poll.Start();
        // The first poll runs immediately rather than after the first timer interval.
        _ = Refresh();

        // Reading Handle creates the window handle without showing the form; BeginInvoke from the
        // listener thread needs that handle.
        _ = form.Handle;

        // A second launch signals us instead of starting another process.
        new Thread(() =>
        {
            while (show.WaitOne()) form.BeginInvoke(Open);
        }) { IsBackground = true }.Start();

        if (showWindow) Open();
    }

    public static bool SignalRunning()
    {
        // Returns false when no instance has created the event. Otherwise it wakes that instance
        // and returns true.
        if (!EventWaitHandle.TryOpenExisting(ShowEvent, out var e)) return false;
        e.Set();
        e.Dispose();
        return true;
    }

    // Pairing links carry the server, code and state in their query.
    public static void HandleLink(string link)
    {
        // Anything that is not an absolute URI with host "pair" is ignored without a message.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Host != "pair") return;
        var q = System.Web.HttpUtility.ParseQueryString(uri.Query);
        // The call is waited on synchronously, and a failure is shown as a warning box.
        var reply = Client.CallAsync(new PipeRequest("pair")
        {
            Server = q["server"], Code = q["code"], State = q["state"],
        }).GetAwaiter().GetResult();
        if (!reply.Ok)
            MessageBox.Show(reply.Error, "Stay Focus", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // Mono opens no URL by shell execute: on Unix the desktop's opener takes it.
    public static void Browser(string url) => System.Diagnostics.Process.Start(
        Environment.OSVersion.Platform == PlatformID.Unix
            ? new System.Diagnostics.ProcessStartInfo("xdg-open", $"\"{url}\"") { UseShellExecute = false }
            : new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    private void Open()
    {
        form.Show();
        // A minimized window is restored before Activate so it comes back on screen.
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Activate();
    }

    private async Task Refresh()
    {
        var reply = await Client.CallAsync(new PipeRequest("status"), 5);
        status = reply.Status;
        form.Render(reply);
        // The blocker gets the same status as the form, including a null status.
        blocker.Update(status);
        // The tooltip names an end time only for timed sessions; an open-ended session shows plain
        // "Stay Focus".
        icon.Text = status?.InSession == true && status.Rules.EndsAt is { } end
            ? $"Stay Focus: session until {end.ToLocalTime():t}"
            : status?.Connected == true ? "Stay Focus" : "Stay Focus: not connected";
    }

    private void Quit()
    {
        // The icon is hidden first so a stale icon does not linger in the tray. ExitThread then
        // ends the message loop run with this context.
        icon.Visible = false;
        blocker.Dispose();
        ExitThread();
    }
}

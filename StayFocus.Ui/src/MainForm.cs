/*
 * Shows one of three cards built from the latest status reply: linking this PC, starting a session
 * from a chosen blocklist and length, or a dark countdown card with a stop button. Render is the
 * only way status reaches the form. Buttons go through Act, which sends a pipe request, keeps any
 * failure on screen and then awaits Changed so a fresh status is rendered. A one-second timer
 * redraws the countdown from the last reply the form keeps. When the user closes the window it is
 * only hidden.
 */
namespace StayFocus.Ui;

// The window reveals one state at a time: sign in, choose, or watch.
internal sealed class MainForm : Form
{
    /// <summary>
    /// The tray sets this to its status refresh, so after every action the form is re-rendered from
    /// fresh status.
    /// </summary>
    public Func<Task>? Changed;
    /// <summary>
    /// The reply most recently passed to Render; the countdown timer and ChooseApps read session
    /// state from it between polls.
    /// </summary>
    private PipeReply? last;

    private readonly Panel connectCard, startCard, activeCard;
    private readonly Label subtitle = Theme.Label("", color: Theme.Muted);
    private readonly Label error = Theme.Label("", 9.5f, color: Color.FromArgb(0xa3, 0x36, 0x1f));
    private readonly Button connect = Theme.Primary("Connect this PC");
    private readonly Label connectHint = Theme.Label("", 9.5f, color: Theme.Muted);

    private readonly ComboBox lists = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Theme.Font(10) };
    private readonly ComboBox length = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Theme.Font(10) };
    private readonly Button start = Theme.Primary("Start session");
    private readonly CheckBox onlyHere = new()
    {
        Text = "Only on this PC", AutoSize = true, Font = Theme.Font(10), ForeColor = Theme.Text,
        Margin = new Padding(0, 10, 0, 0),
    };
    private readonly LinkLabel apps = new()
    {
        AutoSize = true, Font = Theme.Font(10), LinkColor = Theme.Accent, Margin = new Padding(0, 10, 0, 0),
    };

    private readonly Label countdown = new()
    {
        AutoSize = true, Font = Theme.Font(34, FontStyle.Bold), ForeColor = Color.White,
        Margin = new Padding(0, 4, 0, 0),
    };
    private readonly Label endsAt = new() { AutoSize = true, Font = Theme.Font(10), ForeColor = Color.FromArgb(0xb9, 0xc9, 0xc4) };
    private readonly Button stop = Theme.Secondary("Stop session");

    private readonly Label health = Theme.Label("", 9.5f, color: Theme.Muted);
    private readonly LinkLabel disconnect = new()
    {
        Text = "Disconnect this PC", AutoSize = true, Font = Theme.Font(9.5f), LinkColor = Theme.Muted,
    };
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 1000 };

    /// <summary>
    /// Display text and minutes for the length box. Items are added in this order, so the box's
    /// SelectedIndex indexes straight back into this array in Start.
    /// </summary>
    private static readonly (string Name, int Minutes)[] Lengths =
        { ("25 minutes", 25), ("50 minutes", 50), ("1 hour", 60), ("1 hour 30 minutes", 90), ("2 hours", 120), ("3 hours", 180) };

    public MainForm()
    {
        Text = "Stay Focus";
        Icon = Theme.AppIcon();
        ClientSize = new Size(480, 600);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Page;
        Font = Theme.Font(10);
        AutoScaleMode = AutoScaleMode.Dpi;

        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(28, 24, 28, 20),
        };
        var heading = Theme.Label("Stay Focus", 18, FontStyle.Bold, Theme.Accent);
        heading.Margin = new Padding(0);
        column.Controls.AddRange(new Control[]
        {
            heading,
            subtitle,
        });

        connectCard = Card(
            Theme.Label("Connect this PC", 13, FontStyle.Bold),
            Theme.Label("Link this PC to your Stay Focus account. Your browser opens; approve there and this window updates by itself.", color: Theme.Muted),
            connect, connectHint);
        connect.Click += async (_, _) => await Connect();

        foreach (var (name, _) in Lengths) length.Items.Add(name);
        // Preselecting the first length keeps SelectedIndex at 0 or above, which Start relies on
        // when it indexes Lengths.
        length.SelectedIndex = 0;
        lists.DisplayMember = "Name";
        lists.SelectedIndexChanged += (_, _) => UpdateAppsLink();
        start.Margin = new Padding(0, 14, 0, 0);
        start.Click += async (_, _) => await Start();
        apps.LinkClicked += (_, _) => ChooseApps();
        startCard = Card(
            Theme.Label("Start a session", 13, FontStyle.Bold),
            Theme.Label("Blocklist", 9.5f, color: Theme.Muted), lists, Spacer(8),
            Theme.Label("Length", 9.5f, color: Theme.Muted), length,
            onlyHere, start, apps);

        stop.Margin = new Padding(0, 16, 0, 0);
        // Stop goes through Act like the other actions, so it disables the form, reports a failure
        // and refreshes.
        stop.Click += async (_, _) => await Act(new PipeRequest("stop"));
        activeCard = Card(
            new Label
            {
                Text = "In a focus session", AutoSize = true,
                Font = Theme.Font(11, FontStyle.Bold), ForeColor = Theme.Mint,
            },
            countdown, endsAt, stop);
        activeCard.BackColor = Theme.Night;

        disconnect.LinkClicked += async (_, _) =>
        {
            if (MessageBox.Show(this, "Disconnect this PC from your account? Blocking stops on this PC.",
                "Stay Focus", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                await Act(new PipeRequest("disconnect"));
            }
        };
        var dashboard = new LinkLabel
        {
            Text = "Open the dashboard", AutoSize = true, Font = Theme.Font(9.5f), LinkColor = Theme.Accent,
            Margin = new Padding(0, 0, 16, 0),
        };
        dashboard.LinkClicked += (_, _) => Tray.Browser("https://focus.example/app");
        var footer = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        footer.Controls.AddRange(new Control[] { dashboard, disconnect });

        // All three cards sit in the column, and Render makes at most one of connectCard,
        // activeCard and startCard visible at a time.
        column.Controls.AddRange(new Control[] { connectCard, activeCard, startCard, error, health, footer });
        Controls.Add(column);

        tick.Tick += (_, _) => Countdown();
        tick.Start();

        FormClosing += (_, e) =>
        {
            // Closing hides to the tray; quitting is a deliberate choice there.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Other close reasons, such as Windows shutting down or the application exiting,
                // are not cancelled.
                e.Cancel = true;
                Hide();
            }
        };
    }

    private static Panel Card(params Control[] children)
    {
        // A MinimumSize width of 424 is the 480-pixel client width minus the column's 28-pixel
        // padding on each side, so every card fills the column even when its content is short.
        var card = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.White,
            Padding = new Padding(20, 18, 20, 18),
            Margin = new Padding(0, 16, 0, 0),
            MinimumSize = new Size(424, 0),
        };
        card.Controls.AddRange(children);
        return card;
    }

    // FlowLayoutPanel children only space by Margin; an invisible control is the
    // clean way to keep a fixed gap without fighting the layout engine.
    private static Control Spacer(int h) => new Panel { Height = h, Width = 1, Margin = new Padding(0) };

    public void Render(PipeReply reply)
    {
        last = reply;
        var s = reply.Status;
        // Layout is suspended while visibility and texts change and resumed at the end, so the
        // flow panel lays out once per render.
        SuspendLayout();

        // With no status at all (s null), none of the three cards is shown and the subtitle is
        // blank.
        connectCard.Visible = s is { Connected: false };
        activeCard.Visible = s?.InSession ?? false;
        startCard.Visible = s is { Connected: true, InSession: false };

        subtitle.Text = s is null ? "" : s.Connected ? $"{s.DeviceName} · {s.Email}" : "Not connected";
        // During a locked session both Disconnect and Stop are hidden. Otherwise Disconnect shows
        // whenever the PC is connected.
        disconnect.Visible = s is { Connected: true } && !(s.InSession && s.Rules.Locked);
        stop.Visible = s?.InSession == true && !s.Rules.Locked;

        // A failed reply comes first, then an error carried in the status. Otherwise the text is
        // cleared, unless Act tagged it as an action failure, so a failed Start or Stop stays
        // visible across the two-second polls until a successful action resets the tag.
        if (!reply.Ok) error.Text = reply.Error ?? "";
        else if (s?.Error is { } sessionError) error.Text = sessionError;
        else if (error.Tag as string != "action") error.Text = "";
        error.Visible = error.Text.Length > 0;

        health.Text = s is { Connected: true }
            ? (s.FilterOn ? "Website blocking is on." : "Website blocking is off: the filter is not running.")
                + " App blocking is on while this app runs."
            : "";

        if (s is not null)
        {
            // The selected id is remembered before a possible rebuild so the user's choice can
            // survive it.
            var current = (lists.SelectedItem as Blocklist)?.Id;
            // The box is rebuilt only when the sequence of blocklist ids changes; otherwise each
            // poll would clear it and reset the selection.
            if (!s.Blocklists.Select(b => b.Id).SequenceEqual(lists.Items.Cast<Blocklist>().Select(b => b.Id)))
            {
                lists.Items.Clear();
                foreach (var b in s.Blocklists) lists.Items.Add(b);
                // Selection falls back from the previous id, to the list marked IsDefault, to the
                // first list. With b selected and the ids changing from [a,b] to [b,c], b stays
                // selected.
                var pick = s.Blocklists.FirstOrDefault(b => b.Id == current)
                    ?? s.Blocklists.FirstOrDefault(b => b.IsDefault)
                    ?? s.Blocklists.FirstOrDefault();
                if (pick is not null) lists.SelectedItem = lists.Items.Cast<Blocklist>().First(b => b.Id == pick.Id);
            }
            // With no blocklists, Start is disabled and the apps link turns into a hint instead.
            start.Enabled = lists.Items.Count > 0;
            if (lists.Items.Count == 0) apps.Text = "Make a blocklist in the dashboard first.";
            else UpdateAppsLink();
        }

        Countdown();
        ResumeLayout();
    }

    private void UpdateAppsLink()
    {
        if (lists.SelectedItem is not Blocklist b) return;
        // Counts come from the saved app choices for this list id; a list with no entry counts as
        // zero.
        var count = AppChoices.Load().GetValueOrDefault(b.Id)?.Count ?? 0;
        apps.Text = count == 0 ? "Choose apps to block with this list" : $"Apps blocked with this list: {count} (change)";
    }

    private void Countdown()
    {
        var s = last?.Status;
        // Outside a session a tick does nothing, and the hidden active card keeps its old texts.
        if (s is not { InSession: true }) return;
        if (s.Rules.EndsAt is { } end)
        {
            // Remaining time is measured against the server's clock from the status, not the local
            // clock. An EndsAt of 10:30 with a ServerNow of 10:05 gives 25 minutes, shown as
            // "25:00".
            countdown.Text = Theme.Remaining(end - s.ServerNow);
            endsAt.Text = $"{(s.Rules.Locked ? "Locked · " : "")}Ends at {end.ToLocalTime():t}";
        }
        else
        {
            countdown.Text = "On";
            endsAt.Text = "Until you stop it";
        }
    }

    private async Task<PipeReply> Act(PipeRequest r)
    {
        UseWaitCursor = true;
        // Disabling the whole form blocks a second click while the request runs. The finally block
        // re-enables it even if the call or the refresh throws.
        Enabled = false;
        try
        {
            var reply = await Client.CallAsync(r);
            // Tagging a failure as "action" tells Render not to clear it on the next poll; success
            // clears both the tag and the text.
            error.Tag = reply.Ok ? null : "action";
            error.Text = reply.Ok ? "" : reply.Error ?? "";
            // The refresh runs before the form is enabled again, so the controls come back already
            // showing the new state.
            if (Changed is not null) await Changed();
            return reply;
        }
        finally
        {
            Enabled = true;
            UseWaitCursor = false;
        }
    }

    private async Task Connect()
    {
        var reply = await Act(new PipeRequest("connect"));
        // A reply without a URL leaves the browser closed and the hint unchanged.
        if (reply.Url is null) return;
        Tray.Browser(reply.Url);
        connectHint.Text = "Waiting for you to approve in the browser…";
    }

    private async Task Start()
    {
        if (lists.SelectedItem is not Blocklist list) return;
        // Choosing "1 hour" (index 2) sends Minutes 60 with the selected list's id and the
        // checkbox state.
        await Act(new PipeRequest("start") { Minutes = Lengths[length.SelectedIndex].Minutes, ListId = list.Id, OnlyThisDevice = onlyHere.Checked });
    }

    // Opens the app chooser and reports how many apps the list now blocks.
    private void ChooseApps()
    {
        if (lists.SelectedItem is not Blocklist list) return;
        // locked is true only when a locked session is running and this list is one of that
        // session's blocklists; the flag is handed to the chooser.
        var locked = last?.Status is { InSession: true } s && s.Rules.Locked
            && s.Rules.BlocklistIds.Contains(list.Id);
        using var chooser = new ChooseAppsForm(list, locked);
        if (chooser.ShowDialog(this) != DialogResult.OK) return;
        UpdateAppsLink();
        // The new count is sent to the service without awaiting, and its reply is discarded; the
        // link text has already been updated from the local choices.
        _ = Client.CallAsync(new PipeRequest("app-count") { ListId = list.Id, Count = chooser.Count });
    }
}

/*
 * A borderless, topmost window that covers one screen while a blocked app is in front. Cover
 * stores the latest Status, sets the message and shows the window. While visible, a one-second
 * timer reruns UpdateTime, which hides the window once the rules are no longer in force. The Back
 * button and Escape also only hide it, so the same instance can be covered again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace StayFocus.Ui;

// The page that covers a blocked app: one clear message and a way back to work.
internal sealed class Overlay : Form
{
    private static readonly string[] Nudges =
    [
        "The urge to check usually fades within a few minutes. Let this one pass.",
        "You decided this when your head was clear. That version of you was right.",
        "Nothing there is going anywhere. It will all still be there later.",
        "One more minute on the task usually turns into ten.",
    ];

    /// <summary>
    /// Stays null until the first Cover, so UpdateTime before that shows no countdown and never
    /// hides.
    /// </summary>
    private Status? status;

    private readonly Label headline = new()
    {
        AutoSize = true, Font = Theme.Font(28, FontStyle.Bold), ForeColor = Color.White,
        Anchor = AnchorStyles.None,
    };
    private readonly Label nudge = new()
    {
        AutoSize = true, Font = Theme.Font(12), ForeColor = ColorTranslator.FromHtml("#c4d1cd"),
        MaximumSize = new Size(560, 0), Anchor = AnchorStyles.None,
        TextAlign = ContentAlignment.MiddleCenter,
    };
    private readonly Label time = new()
    {
        AutoSize = true, Font = Theme.Font(44, FontStyle.Bold), ForeColor = Color.White,
        Anchor = AnchorStyles.None, Margin = new Padding(0, 28, 0, 0),
    };
    private readonly Label ends = new()
    {
        AutoSize = true, Font = Theme.Font(10.5f), ForeColor = ColorTranslator.FromHtml("#9fb2ad"),
        Anchor = AnchorStyles.None,
    };

    public Overlay()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Theme.Night;
        StartPosition = FormStartPosition.Manual;
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;

        var back = new Button
        {
            Text = "Back to focus", FlatStyle = FlatStyle.Flat,
            BackColor = ColorTranslator.FromHtml("#5cc4ad"), ForeColor = ColorTranslator.FromHtml("#0b1513"),
            Font = Theme.Font(11, FontStyle.Bold), AutoSize = true, Padding = new Padding(22, 8, 22, 8),
            Anchor = AnchorStyles.None, Margin = new Padding(0, 32, 0, 0), Cursor = Cursors.Hand,
        };
        back.FlatAppearance.BorderSize = 0;
        // Hide rather than Close keeps the form alive for the next Cover call.
        back.Click += (_, _) => Hide();

        var card = new TableLayoutPanel
        {
            AutoSize = true, ColumnCount = 1, Anchor = AnchorStyles.None, BackColor = Theme.Night,
        };
        var brand = new Label
        {
            Text = "Stay Focus", AutoSize = true, Font = Theme.Font(12, FontStyle.Bold), ForeColor = Theme.Mint,
            Anchor = AnchorStyles.None, Margin = new Padding(0, 0, 0, 36),
        };
        // The insertion order sets the top-to-bottom order in the single-column card.
        foreach (Control c in new Control[] { brand, headline, nudge, time, ends, back })
            card.Controls.Add(c);

        // A one-cell table with the card anchored to None keeps the card centred on the screen.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, BackColor = Theme.Night };
        root.Controls.Add(card);
        Controls.Add(root);

        tick.Tick += (_, _) => UpdateTime();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Hide(); };
        // The timer runs only while the window is shown, so a hidden overlay does no ticking.
        VisibleChanged += (_, _) => tick.Enabled = Visible;
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this timer already exists when the
    /// constructor subscribes to Tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 1000 };

    /// <summary>
    /// Showing the form also activates it, so it takes focus away from the app underneath.
    /// </summary>
    protected override bool ShowWithoutActivation => false;

    // Put the overlay over one screen, for this app.
    public void Cover(Screen screen, string app, Status s)
    {
        status = s;
        var text = $"{app} can wait.";
        // Repeated Cover calls for the same app keep the current nudge, and only a different app
        // picks a new one.
        if (headline.Text != text)
        {
            // New app: pick a new nudge.
            headline.Text = text;
            nudge.Text = Nudges[Random.Shared.Next(Nudges.Length)];
        }
        UpdateTime();
        // This takes the full screen bounds, not the working area, so the taskbar is covered too.
        Bounds = screen.Bounds;
        if (!Visible) Show();
        // This runs even when already visible, so a repeat Cover pulls the overlay back above the
        // app.
        Activate();
        BringToFront();
    }

    private void UpdateTime()
    {
        // With no end time the session is open-ended, so no countdown is shown.
        if (status?.Rules.EndsAt is { } end)
        {
            // The countdown runs off the moment the blocking was checked —
            // the verifiable clock, not this PC's — so changing the clock
            // changes nothing.
            time.Text = Theme.Remaining(end - status.ServerNow);
            // The end time is shown in local short-time format and labelled as locked when the
            // rules say so.
            ends.Text = $"{(status.Rules.Locked ? "Locked session" : "Session")} ends at {end.ToLocalTime():t}";
        }
        else
        {
            time.Text = "";
            ends.Text = "Back when you stop the session.";
        }

        // The blocking lifted: step aside.
        if (status is not null && !status.Rules.InForce(status.ServerNow))
            Hide();
    }
}

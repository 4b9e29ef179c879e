/*
 * Holds the palette as fields and factory methods that build a fresh, configured control on every
 * call, so each control gets its own Font instance. Remaining formats a span for the session
 * countdown.
 */
namespace StayFocus.Ui;

// The app owns its own look rather than fighting the OS theme per control: one
// page colour, one teal accent, flat buttons.
internal static class Theme
{
    public static readonly Color Accent = Color.FromArgb(0x17, 0x69, 0x5a);
    public static readonly Color AccentSoft = Color.FromArgb(0xe3, 0xf1, 0xed);
    public static readonly Color Text = Color.FromArgb(0x1b, 0x1f, 0x1e);
    public static readonly Color Muted = Color.FromArgb(0x5f, 0x6b, 0x68);
    public static readonly Color Line = Color.FromArgb(0xe2, 0xe6, 0xe4);
    public static readonly Color Page = Color.FromArgb(0xf7, 0xf8, 0xf7);
    public static readonly Color Night = Color.FromArgb(0x0d, 0x11, 0x10);
    public static readonly Color Mint = Color.FromArgb(0x7f, 0xd8, 0xc3);

    public static Font Font(float size, FontStyle style = FontStyle.Regular) =>
        new("Segoe UI", size, style);

    // The icon the project ships, used by the window and the tray alike.
    public static Icon AppIcon()
    {
        using var stream = typeof(Theme).Assembly.GetManifestResourceStream("StayFocus.ico");
        // If the embedded "StayFocus.ico" resource is missing, the stock application icon is used
        // instead.
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }

    public static Button Primary(string text) =>
        Style(new Button { Text = text }, Accent, Color.White);

    public static Button Secondary(string text) =>
        Style(new Button { Text = text }, Color.White, Text);

    private static Button Style(Button b, Color back, Color fore)
    {
        b.FlatStyle = FlatStyle.Flat;
        // A white button would vanish on the white cards, so it gets the light Line colour as its
        // border; coloured buttons use their own fill as the border.
        b.FlatAppearance.BorderColor = back == Color.White ? Line : back;
        b.BackColor = back;
        b.ForeColor = fore;
        b.Font = Font(10, FontStyle.Bold);
        b.AutoSize = true;
        b.Padding = new Padding(14, 6, 14, 6);
        b.Cursor = Cursors.Hand;
        return b;
    }

    public static Label Label(string text, float size = 10, FontStyle style = FontStyle.Regular, Color? color = null) =>
        new()
        {
            Text = text, Font = Font(size, style), ForeColor = color ?? Text, AutoSize = true,
            MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 6),
        };

    public static string Remaining(TimeSpan t)
    {
        // Negative spans, such as after the end time has passed, show as zero.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // An hour or more is shown as hours:minutes:seconds, anything less as minutes:seconds. 90
        // minutes gives "1:30:00", and 25 minutes 4 seconds gives "25:04".
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }
}

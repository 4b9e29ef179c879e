using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace StayFocus.Ui;

// Which apps a blocklist blocks — apps, not sites. There is deliberately no way
// to block all programs, and the shell, the blocker and Task Manager are never
// offered: blocking any of them would lock you out of the PC.
internal sealed class ChooseAppsForm : Form
{
    /// <summary>
    /// Matched by file name, ignoring case. It filters both the running apps offered and programs
    /// picked by hand.
    /// </summary>
    public static readonly HashSet<string> Never = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "stayfocus.exe", "applicationframehost.exe", "dwm.exe",
        "textinputhost.exe", "searchhost.exe", "startmenuexperiencehost.exe",
        "shellexperiencehost.exe", "lockapp.exe", "taskmgr.exe", "systemsettings.exe",
        "winlogon.exe",
    };

    private readonly CheckedListBox list = new() { Dock = DockStyle.Fill, CheckOnClick = true, Font = Theme.Font(10), BorderStyle = BorderStyle.None, IntegralHeight = false };
    private readonly HashSet<string> before;
    private readonly bool locked;
    private readonly string listId;
    public int Count { get; private set; }

    private sealed record Item(string Exe, string Name)
    {
        /// <summary>
        /// Example: Name "notepad" with Exe "notepad.exe" shows "notepad.exe"; Name "Paint" with
        /// Exe "mspaint.exe" shows "Paint  (mspaint.exe)".
        /// </summary>
        public override string ToString() =>
            string.Equals(Name + ".exe", Exe, StringComparison.OrdinalIgnoreCase) ? Exe : $"{Name}  ({Exe})";
    }

    public ChooseAppsForm(Blocklist blocklist, bool locked)
    {
        this.locked = locked;
        Text = $"Apps to block: {blocklist.Name}";
        Icon = Theme.AppIcon();
        ClientSize = new Size(440, 480);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        BackColor = Color.White;
        Font = Theme.Font(10);
        AutoScaleMode = AutoScaleMode.Dpi;
        listId = blocklist.Id;

        // A list with no saved entry, or an unreadable file, starts with nothing chosen.
        before = new HashSet<string>(AppChoices.Load().GetValueOrDefault(listId) ?? [], StringComparer.OrdinalIgnoreCase);

        // Apps: the ones with a window right now, and the ones already chosen —
        // so you can change your mind without first opening what you blocked.
        var rows = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        // Chosen apps go in first, so they show even when not running and keep these names over
        // running copies.
        foreach (var exe in before)
            rows[exe] = new Item(exe, Path.GetFileNameWithoutExtension(exe));

        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Only apps with a window on this user's session; background and other users'
                // processes are left out.
                if (p.MainWindowHandle == IntPtr.Zero || p.SessionId != Process.GetCurrentProcess().SessionId)
                    continue;
                var exe = p.ProcessName + ".exe";
                // Several processes of one program show as a single row.
                if (Never.Contains(exe) || rows.ContainsKey(exe)) continue;
                var name = p.ProcessName;
                // Reading another process's module can throw, for example for elevated processes;
                // the process name is kept then.
                try { var d = p.MainModule?.FileVersionInfo.FileDescription; name = d is { Length: > 0 } ? AppBlocker.CleanName(d) : name; }
                catch { }
                rows[exe] = new Item(exe.ToLowerInvariant(), name);
            }
            catch { /* gone, or not visible to us */ }
            finally { p.Dispose(); }
        }

        // Sorted by the name shown, in the user's culture.
        foreach (var item in rows.Values.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
            list.Items.Add(item, before.Contains(item.Exe));

        // In a locked session nothing already there may come off: that is the
        // lock. New apps may join, just like new sites.
        list.ItemCheck += (_, e) =>
        {
            // Only apps saved before this dialog opened are held; apps ticked here can still be
            // unticked.
            if (locked && e.NewValue == CheckState.Unchecked && before.Contains(((Item)list.Items[e.Index]).Exe))
            {
                e.NewValue = CheckState.Checked;
                MessageBox.Show(this, "This list is in a locked session: you can add apps, but not remove them until it ends.", "Stay Focus");
            }
        };

        var hint = Theme.Label("Tick the apps to block while this list is in a session. Open an app first to see it here, or add any program.", 10f, color: Theme.Muted);
        hint.MaximumSize = new Size(390, 0);

        var add = Theme.Secondary("Add a program…");
        add.Click += (_, _) => AddProgram();
        var save = Theme.Primary("Save");
        save.Click += (_, _) => Save();
        var cancel = Theme.Secondary("Cancel");
        cancel.DialogResult = DialogResult.Cancel;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true, Padding = new Padding(16, 8, 16, 14),
        };
        // Laid out right to left: Save sits at the far right, then Cancel, then Add.
        buttons.Controls.AddRange([save, cancel, add]);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 6, 20, 6) };
        body.Controls.Add(list);
        var head = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(20, 16, 20, 0) };
        head.Controls.Add(hint);

        // The last control added docks first: the buttons take the bottom, the header the top, and
        // the list fills the rest.
        Controls.Add(body);
        Controls.Add(head);
        Controls.Add(buttons);
    }

    // Any program on the PC, whether it has a window right now or not.
    private void AddProgram()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Programs (*.exe)|*.exe",
            Title = "Choose a program to block",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // Only the file name counts: that is what the blocker matches, across
        // versions and install folders.
        var exe = Path.GetFileName(dialog.FileName).ToLowerInvariant();
        if (Never.Contains(exe))
        {
            MessageBox.Show(this, "That is part of Windows and can't be blocked.", "Stay Focus");
            return;
        }

        // An app already in the list is ticked, not added a second time.
        var existing = list.Items.Cast<Item>().ToList().FindIndex(i => i.Exe == exe);
        if (existing >= 0)
        {
            list.SetItemChecked(existing, true);
            return;
        }

        var name = Path.GetFileNameWithoutExtension(exe);
        try
        {
            var d = FileVersionInfo.GetVersionInfo(dialog.FileName).FileDescription;
            name = d is { Length: > 0 } ? AppBlocker.CleanName(d) : name;
        }
        catch { }
        list.Items.Add(new Item(exe, name), true);
    }

    private void Save()
    {
        var chosen = list.CheckedItems.Cast<Item>().Select(i => i.Exe.ToLowerInvariant()).ToList();
        // Never forget a locked app by tidying the list.
        if (locked) chosen = chosen.Union(before, StringComparer.OrdinalIgnoreCase).ToList();

        // Read fresh, so the other lists' choices are kept and only this list is replaced.
        var all = AppChoices.Load();
        all[listId] = chosen;
        AppChoices.Save(all);
        // The caller reads this after the dialog returns OK.
        Count = chosen.Count;
        DialogResult = DialogResult.OK;
    }
}

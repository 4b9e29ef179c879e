/*
 * Once a second, and whenever Update passes a new status, kills running processes whose executable
 * name is among the saved app choices of the blocklists in force. For each one it ends, it covers
 * the screen under the cursor with the overlay naming that app. The timer and Update both run
 * Check against the status Update last stored, and Dispose stops the timer and frees the overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace StayFocus.Ui;

// Ends the apps that the lists in session block, and covers the screen with the overlay.
internal sealed class AppBlocker : IDisposable
{
    private readonly Overlay overlay = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private Status? status;

    public AppBlocker()
    {
        timer.Tick += (_, _) => Check();
        timer.Start();
    }

    public void Update(Status? s)
    {
        status = s;
        Check();
    }

    private void Check()
    {
        // Outside a session nothing is touched.
        if (status is not { InSession: true } s) return;
        var choices = AppChoices.Load();
        // Union of the exe names saved for each blocklist in force, compared without regard to
        // case; a list with no saved choice adds nothing.
        var blocked = new HashSet<string>(
            s.Rules.BlocklistIds.SelectMany(id => choices.GetValueOrDefault(id) ?? []), StringComparer.OrdinalIgnoreCase);
        blocked.ExceptWith(ChooseAppsForm.Never);
        if (blocked.Count == 0) return;

        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // ProcessName has no extension, so a process named 'notepad' is tested as
                // 'notepad.exe'.
                if (!blocked.Contains(p.ProcessName + ".exe")) continue;
                var name = p.ProcessName;
                // When the main module can be read, its file description gives the overlay a
                // friendlier name than the process name.
                try { var d = p.MainModule?.FileVersionInfo.FileDescription; name = d is { Length: > 0 } ? CleanName(d) : name; }
                catch { }
                p.Kill();
                overlay.Cover(Screen.FromPoint(Cursor.Position), name, s);
            }
            catch { /* gone, or not ours to end */ }
            finally { p.Dispose(); }
        }
    }

    // "Contoso® Player™" shows as "Contoso Player".
    public static string CleanName(string description) =>
        description.Replace("®", "").Replace("™", "").Replace("(R)", "").Replace("(TM)", "").Trim();

    public void Dispose()
    {
        timer.Dispose();
        overlay.Dispose();
    }
}

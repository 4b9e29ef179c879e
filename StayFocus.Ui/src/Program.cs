using System;
using System.Linq;
using System.Windows.Forms;

namespace StayFocus.Ui;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The browser hands a pairing link over as the first argument.
        if (args.Length > 0) Tray.HandleLink(args[0]);
        // Another instance took the signal and shows its window.
        if (Tray.SignalRunning()) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Tray(!args.Contains("--background")));
    }
}

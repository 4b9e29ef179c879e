using System;
using System.IO;

namespace StayFocus.Ui;

internal static class Paths
{
    // This user's own folder: local application data + StayFocus.
    public static string UserDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StayFocus");
}

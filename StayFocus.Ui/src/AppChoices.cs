using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace StayFocus.Ui;

// Which apps each blocklist blocks. An ordinary file in your own folder: no
// administrator, and nothing off this PC.
internal static class AppChoices
{
    private static string File => Path.Combine(Paths.UserDir, "apps.json");

    public static Dictionary<string, List<string>> Load()
    {
        try
        {
            // A missing, unreadable or corrupt file counts as no choices at all, and so does a
            // file holding JSON null.
            return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(System.IO.File.ReadAllText(File))
                   ?? new Dictionary<string, List<string>>();
        }
        catch
        {
            return new Dictionary<string, List<string>>();
        }
    }

    public static void Save(Dictionary<string, List<string>> choices)
    {
        // Creates the folder on the first save; this does nothing if it already exists.
        Directory.CreateDirectory(Paths.UserDir);
        // Every save rewrites the whole file with all lists.
        System.IO.File.WriteAllText(File, JsonSerializer.Serialize(choices));
    }
}

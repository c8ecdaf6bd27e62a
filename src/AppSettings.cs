using System.IO;
using System.Text.Json;

namespace BrontoPDF;

/// <summary>
/// Saved settings: recently opened files and the automatic-update-check bookkeeping. Settings
/// saved under the program's earlier name are taken over on first launch.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Oldest entries beyond this count are dropped in AddRecent.
    /// </summary>
    private const int MaxRecent = 12;

    public List<string> Recent { get; set; } = new List<string>();

    /// <summary>The last automatic update check.</summary>
    public string? LastUpdateCheck { get; set; }

    /// <summary>A newer release noticed by the background check.</summary>
    public string? UpdateFound { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BrontoPDF", "settings.json");

    // The settings last lived under this name; pick them up on first launch and remove it.
    private static string LegacyFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PdfPresenter", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // Migrates only when no current settings exist, so a present settings.json always wins
            // over the old one.
            if (!File.Exists(FilePath) && File.Exists(LegacyFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.Copy(LegacyFilePath, FilePath);
                // Failing to delete the old folder is tolerated; the copy already exists, so
                // migration is not tried again.
                try { Directory.Delete(Path.GetDirectoryName(LegacyFilePath)!, recursive: true); } catch { /* keep it */ }
            }
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { /* damaged -> defaults */ }
        // Reached when no file exists or reading, copying or parsing threw.
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Any write failure is swallowed, so callers never see an exception from Save.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* settings are a nicety */ }
    }

    public void AddRecent(string path)
    {
        // Paths are matched case-insensitively, so the same file with different casing appears
        // once.
        Recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        // Most recent first, e.g. [a,b,c] plus b gives [b,a,c].
        Recent.Insert(0, path);
        if (Recent.Count > MaxRecent)
            Recent.RemoveRange(MaxRecent, Recent.Count - MaxRecent);
    }
}

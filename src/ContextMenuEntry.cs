using Microsoft.Win32;

namespace BrontoPDF;

/// <summary>Keeps the program's entry in the Explorer right-click menu for PDF files current.</summary>
public static class ContextMenuEntry
{
    private const string KeyPath = @"Software\Classes\SystemFileAssociations\.pdf\shell\BrontoPDF";
    private const string LegacyKeyPath = @"Software\Classes\SystemFileAssociations\.pdf\shell\PdfPresenter";

    /// <summary>
    /// Empty when the process path is unknown; the entry would then point at an empty path.
    /// </summary>
    private static string ExePath => Environment.ProcessPath ?? "";

    /// <summary>
    /// Both paths are quoted so that paths with spaces reach the program as one argument each.
    /// </summary>
    private static string Command => $"\"{ExePath}\" \"%1\"";

    private static void Register()
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
        key.SetValue("", Strings.Get("windows.contextMenuEntry"));
        key.SetValue("Icon", $"\"{ExePath}\",0");
        using var cmd = key.CreateSubKey("command")!;
        cmd.SetValue("", Command);
    }

    /// <summary>Call at startup: replaces the old-name entry with the current one, and rewrites an
    /// existing entry whose path is stale (the binary was moved between launches); does nothing otherwise.</summary>
    public static void RefreshIfMoved()
    {
        try
        {
            var legacy = Registry.CurrentUser.OpenSubKey(LegacyKeyPath);
            if (legacy is not null)
            {
                // The handle is closed before the key tree is deleted.
                legacy.Dispose();
                // The old-name entry is removed and the current one written, even if no current
                // entry existed before.
                Registry.CurrentUser.DeleteSubKeyTree(LegacyKeyPath, throwOnMissingSubKey: false);
                Register();
                return;
            }

            // Only an entry that already exists is rewritten; this never creates one.
            using var cmd = Registry.CurrentUser.OpenSubKey(KeyPath + @"\command");
            // Any difference from the current command, including a missing value, triggers a
            // rewrite.
            if (cmd is not null && cmd.GetValue("") as string != Command)
                Register();
        }
        catch
        {
            // No rights for the registry — harmless.
        }
    }
}

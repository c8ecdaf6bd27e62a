/*
 * Tests AppSettings: the recent-file list, saving and loading it, taking over a settings folder
 * kept under the older name, and falling back to defaults when the file cannot be read. TestSetup
 * points XDG_CONFIG_HOME at a temporary folder, so these tests never touch the real user's
 * settings.
 */
namespace BrontoPDF.Tests;

public class AppSettingsTests
{
    private static readonly string Current = Path.Combine(TestSetup.ConfigHome, "BrontoPDF");
    private static readonly string Legacy = Path.Combine(TestSetup.ConfigHome, "PdfPresenter");

    public AppSettingsTests()
    {
        // xUnit builds a new instance for each test, so every test starts with neither folder
        // present and Load sees only what that test writes.
        foreach (var dir in new[] { Current, Legacy })
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public void AddRecentPutsNewestFirstDropsDuplicatesAndKeepsTwelve()
    {
        var settings = new AppSettings();
        // After fourteen adds only the twelve newest, 13 down to 2, are kept.
        for (int i = 0; i < 14; i++) settings.AddRecent($"/slides/{i}.pdf");
        // This matches /slides/5.pdf without regard to case. The old entry is removed and the new
        // spelling goes first, leaving new, 13…6, 4, 3, 2.
        settings.AddRecent("/SLIDES/5.PDF");
        Assert.Equal(12, settings.Recent.Count);
        Assert.Equal(["/SLIDES/5.PDF", "/slides/13.pdf", "/slides/12.pdf"], settings.Recent.Take(3));
        Assert.DoesNotContain("/slides/5.pdf", settings.Recent);
        // Entries 0 and 1 were dropped by the limit. Removing the duplicate leaves 2 in the last
        // slot rather than pushing it out.
        Assert.Equal("/slides/2.pdf", settings.Recent[^1]);
    }

    [Fact]
    public void SaveThenLoadGivesTheListBack()
    {
        var settings = new AppSettings();
        settings.AddRecent("/a.pdf");
        settings.AddRecent("/b.pdf");
        settings.Save();
        Assert.Equal(["/b.pdf", "/a.pdf"], AppSettings.Load().Recent);
    }

    [Fact]
    public void SettingsUnderTheOldNameAreTakenOver()
    {
        Directory.CreateDirectory(Legacy);
        File.WriteAllText(Path.Combine(Legacy, "settings.json"), """{"Recent":["/old.pdf"]}""");
        Assert.Equal(["/old.pdf"], AppSettings.Load().Recent);
        // Load moves the file under the current name and removes the old folder.
        Assert.True(File.Exists(Path.Combine(Current, "settings.json")));
        Assert.False(Directory.Exists(Legacy));
    }

    [Fact]
    public void DamagedFileGivesDefaults()
    {
        Directory.CreateDirectory(Current);
        File.WriteAllText(Path.Combine(Current, "settings.json"), "{ not json");
        var settings = AppSettings.Load();
        Assert.Empty(settings.Recent);
        Assert.Null(settings.LastUpdateCheck);
    }
}

using System.Runtime.CompilerServices;

// The tests share one settings file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrontoPDF.Tests;

internal static class TestSetup
{
    /// <summary>The temporary folder that stands for the user's ApplicationData.</summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "brontopdf-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The update manifest that Updater reads; its folder holds the releases.</summary>
    public static readonly string Manifest = Path.Combine(ConfigHome, "releases", "downloads.json");

    /// <summary>Runs before any test touches AppSettings or Updater: no test writes the real user's
    /// settings, and Updater, which reads BRONTO_UPDATE_URL once, asks the test manifest.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Manifest)!);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Environment.SetEnvironmentVariable("BRONTO_UPDATE_URL", new Uri(Manifest).AbsoluteUri);
    }
}

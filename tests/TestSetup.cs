using System.Runtime.CompilerServices;

// The tests share one settings file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrontoPDF.Tests;

internal static class TestSetup
{
    /// <summary>The temporary folder that stands for the user's ApplicationData.</summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "brontopdf-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Runs before any test touches AppSettings, so no test writes the real user's settings.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }
}

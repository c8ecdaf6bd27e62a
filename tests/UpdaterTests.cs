/*
 * Tests Updater against a manifest file in TestSetup's releases folder, which BRONTO_UPDATE_URL
 * names. Each test starts with no manifest and a small fake release file whose hash is ExeSha.
 * WriteManifest signs "BrontoPDF windows {version} {sha}" with update-key.pem from the test output
 * folder and can sign values other than the ones it writes. The tests cover finding a newer
 * release, rejecting one that is not newer, detecting changes made after signing, treating a
 * missing or broken manifest as offline, refusing to install, and comparing versions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BrontoPDF.Tests;

public class UpdaterTests
{
    private static readonly string Releases = Path.GetDirectoryName(TestSetup.Manifest)!;
    private static readonly byte[] Exe = Encoding.UTF8.GetBytes("a new release");
    /// <summary>
    /// The hash is written in lowercase hex, the same form that WriteManifest puts in the sha256
    /// field.
    /// </summary>
    private static readonly string ExeSha = Convert.ToHexString(SHA256.HashData(Exe)).ToLowerInvariant();

    /// <summary>
    /// CheckAsync records UpdateFound and LastUpdateCheck here, so each test checks a fresh
    /// instance.
    /// </summary>
    private readonly AppSettings _settings = new();
    private readonly Updater _updater;

    public UpdaterTests()
    {
        // File.Delete does not throw when the file is absent, so the first test also starts clean.
        File.Delete(TestSetup.Manifest);
        File.WriteAllBytes(Path.Combine(Releases, "BrontoPDF.exe"), Exe);
        _updater = new Updater(_settings);
    }

    /// <summary>Writes the manifest as the release server does, signing signedVersion and
    /// signedSha with the stand-in's key.</summary>
    private static void WriteManifest(string version, string sha256, string? signedVersion = null, string? signedSha = null)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-key.pem")));
        // When no override is given, the signature covers exactly the written version and hash, so
        // the manifest verifies.
        var signature = key.SignData(Encoding.UTF8.GetBytes(
            $"BrontoPDF windows {signedVersion ?? version} {signedSha ?? sha256}"), HashAlgorithmName.SHA256);
        File.WriteAllText(TestSetup.Manifest, new JsonObject
        {
            ["windows"] = new JsonObject
            {
                ["version"] = version, ["file"] = "BrontoPDF.exe", ["bytes"] = Exe.Length,
                ["sha256"] = sha256, ["signature"] = Convert.ToBase64String(signature),
            },
        }.ToJsonString());
    }

    [Fact]
    public async Task CheckFindsANewerSignedReleaseAndRecordsIt()
    {
        WriteManifest("9.9.9", ExeSha);
        var release = await _updater.CheckAsync();
        Assert.NotNull(release);
        Assert.Equal(("9.9.9", Exe.Length, ExeSha), (release.Version, release.Bytes, release.Sha256));
        // The file name is resolved against the manifest's folder.
        Assert.Equal(Path.Combine(Releases, "BrontoPDF.exe"), release.Url.LocalPath);
        Assert.Equal("9.9.9", _settings.UpdateFound);
        // LastUpdateCheck is stored as a date string that must parse to a moment within the last
        // minute.
        Assert.True(DateTime.UtcNow - DateTime.Parse(_settings.LastUpdateCheck!).ToUniversalTime() < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task ReleaseNotNewerThanTheRunningVersionGivesNull()
    {
        // Appending ".0" gives an equal version under IsNewer's rules, as in the "1.2" versus
        // "1.2.0" row below, so nothing is found.
        WriteManifest(Updater.CurrentVersion + ".0", ExeSha);
        Assert.Null(await _updater.CheckAsync());
        Assert.Null(_settings.UpdateFound);
    }

    [Theory]
    [InlineData("9.9.10", null)]
    [InlineData(null, "0000000000000000000000000000000000000000000000000000000000000000")]
    public async Task ChangeUnderTheOldSignatureIsNotAuthentic(string? version, string? sha)
    {
        // The signature covers 9.9.9 and ExeSha, but the manifest then carries a changed version
        // or a changed hash.
        WriteManifest(version ?? "9.9.9", sha ?? ExeSha, signedVersion: "9.9.9", signedSha: ExeSha);
        var failure = await Assert.ThrowsAsync<UpdateFailure>(_updater.CheckAsync);
        Assert.Equal(UpdateFailure.Kind.NotAuthentic, failure.Reason);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"windows\": ")]
    public async Task MissingOrMalformedManifestIsOffline(string? content)
    {
        // The null row leaves no manifest at all. The other row writes JSON that stops in the
        // middle.
        if (content != null) File.WriteAllText(TestSetup.Manifest, content);
        var failure = await Assert.ThrowsAsync<UpdateFailure>(_updater.CheckAsync);
        Assert.Equal(UpdateFailure.Kind.Offline, failure.Reason);
    }

    [Fact]
    public async Task InstallOutsideAnExeIsReadOnlyAndDownloadsNothing()
    {
        WriteManifest("9.9.9", ExeSha);
        var reports = new List<double>();
        // The test host is not the application's exe, so InstallAsync fails before any download:
        // no .new file, no progress reports, and IsBusy is cleared.
        var failure = await Assert.ThrowsAsync<UpdateFailure>(() => _updater.InstallAsync(new Progress<double>(reports.Add)));
        Assert.Equal(UpdateFailure.Kind.ReadOnly, failure.Reason);
        Assert.False(File.Exists(Environment.ProcessPath + ".new"));
        Assert.Empty(reports);
        Assert.False(_updater.IsBusy);
    }

    [Theory]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.2.1", "1.2", true)]
    [InlineData("1.x", "1.0", false)]
    public void IsNewerComparesNumericPartsAndCountsOthersAsZero(string a, string b, bool newer)
        => Assert.Equal(newer, Updater.IsNewer(a, b));
}

using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace BrontoPDF;

/// Checks the download manifest and verifies its ECDSA signature. It then downloads
/// the release, verifies its SHA‑256 and swaps the running exe in place. A swap
/// failure leaves the running app untouched.
///
/// BRONTO_UPDATE_URL points the whole flow at another manifest. That manifest is
/// still signature‑verified.
public sealed class Updater
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
    /// The longest a download waits for the response headers, or for any one read.
    private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(30);
    public static readonly Uri SiteUrl = new("https://updates.example/");
    private static readonly string? TryUrl = Environment.GetEnvironmentVariable("BRONTO_UPDATE_URL");
    private static readonly Uri ManifestUrl = new(TryUrl ?? "https://updates.example/download/downloads.json");

    private static readonly ECDsa? PublicKey = LoadPublicKey();
    private const string Platform = "windows";
    private static readonly string BuildVersion =
        typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BrontoVersion")?.Value ?? "";

    private readonly HttpClient _http = NewClient(TimeSpan.FromSeconds(20));
    /// <summary>
    /// No overall timeout on the download client; stalls are caught on the header wait and per read in DownloadAsync.
    /// </summary>
    private readonly HttpClient _downloadHttp = NewClient(Timeout.InfiniteTimeSpan);
    private readonly AppSettings _settings;
    private CancellationTokenSource? _download;

    public static bool IsTrying => TryUrl != null;

    public Updater(AppSettings settings) => _settings = settings;

    private static HttpClient NewClient(TimeSpan timeout) => new()
    {
        Timeout = timeout,
        DefaultRequestHeaders = { CacheControl = new() { NoCache = true } },
    };

    // A build without a version stamp is a dev build and reports version "0".
    public static bool IsDevBuild => BuildVersion.Length == 0;
    public static string CurrentVersion => IsDevBuild ? "0" : BuildVersion;

    private static ECDsa? LoadPublicKey()
    {
        try
        {
            using var stream = typeof(Updater).Assembly.GetManifestResourceStream("BrontoPDF.update-key.pub");
            if (stream is null) return null;
            using var reader = new StreamReader(stream);
            var raw = Convert.FromBase64String(reader.ReadToEnd().Trim());
            // Accepts only an uncompressed P-256 point: 0x04 followed by 32-byte X and 32-byte Y.
            // Any other form leaves the key null and every signature check then fails.
            if (raw.Length != 65 || raw[0] != 4) return null;
            return ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = { X = raw[1..33], Y = raw[33..65] },
            });
        }
        catch { return null; }
    }

    public sealed record Release(string Version, Uri Url, long Bytes, string Sha256);

    public bool IsBusy { get; private set; }

    public static bool IsNewer(string a, string b)
    {
        // Parts that are not numbers count as 0, and missing trailing parts also count as 0, so
        // "1.2" equals "1.2.0" and is not newer.
        int[] Parts(string v) => v.Split('.').Select(r => int.TryParse(r, out var n) ? n : 0).ToArray();
        var (x, y) = (Parts(a), Parts(b));
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var (m, n) = (i < x.Length ? x[i] : 0, i < y.Length ? y[i] : 0);
            if (m != n) return m > n;
        }
        return false;
    }

    public static bool Verify(string signature, string message)
    {
        try
        {
            return PublicKey != null && PublicKey.VerifyData(
                System.Text.Encoding.UTF8.GetBytes(message),
                Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// The startup check asks at most once a day; in between it reports the
    /// recorded result.
    public async Task<string?> CheckIfDueAsync()
    {
        if (IsDevBuild) return null;
        // The stored time uses round-trip ("o") format; if it is missing or unreadable, a fresh
        // check is made.
        if (DateTime.TryParse(_settings.LastUpdateCheck, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var last)
            && DateTime.UtcNow - last.ToUniversalTime() < CheckInterval)
            return _settings.UpdateFound is { } recorded && IsNewer(recorded, CurrentVersion) ? recorded : null;
        try
        {
            return (await CheckAsync())?.Version;
        }
        catch { return null; }
    }

    /// The explicit check always asks and records the answer.
    public async Task<Release?> CheckAsync()
    {
        var release = await FetchReleaseAsync(CancellationToken.None);
        _settings.LastUpdateCheck = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        _settings.UpdateFound = release?.Version;
        _settings.Save();
        return release;
    }

    private async Task<Release?> FetchReleaseAsync(CancellationToken cancel)
    {
        byte[] data;
        try
        {
            data = ManifestUrl.IsFile
                ? await File.ReadAllBytesAsync(ManifestUrl.LocalPath, cancel)
                : await _http.GetByteArrayAsync(ManifestUrl, cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw new UpdateFailure(UpdateFailure.Kind.Cancelled); }
        catch { throw new UpdateFailure(UpdateFailure.Kind.Offline); }
        return Parse(data);
    }

    private static Release? Parse(byte[] data)
    {
        JsonObject? entry;
        // Malformed JSON is reported as Offline, the same as an unreachable server.
        try { entry = (JsonNode.Parse(data) as JsonObject)?[Platform] as JsonObject; }
        catch { throw new UpdateFailure(UpdateFailure.Kind.Offline); }

        var version = Text(entry?["version"]);
        // No entry for this platform, or no newer version, means up to date rather than an error.
        if (entry == null || version == null || !IsNewer(version, CurrentVersion)) return null;

        var file = Text(entry["file"]);
        // Lower-cased so it compares equal to the lower-case hex digest computed after download.
        var hash = Text(entry["sha256"])?.ToLowerInvariant();
        var signature = Text(entry["signature"]);
        var bytes = (entry["bytes"] as JsonValue)?.TryGetValue<long>(out var n) == true ? (long?)n : null;
        if (file == null || hash == null || signature == null || bytes == null
            || !Verify(signature, $"BrontoPDF {Platform} {version} {hash}"))
            throw new UpdateFailure(UpdateFailure.Kind.NotAuthentic);

        // Only an https address is accepted, unless a test manifest is in use.
        var url = Text(entry["url"]) is { } absolute && Uri.TryCreate(absolute, UriKind.Absolute, out var u)
            ? u : Uri.TryCreate(ManifestUrl, file, out var sibling) ? sibling : null;
        if (url == null || (url.Scheme != Uri.UriSchemeHttps && !IsTrying))
            throw new UpdateFailure(UpdateFailure.Kind.NotAuthentic);
        return new Release(version, url, bytes.Value, hash);
    }

    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    /// Fetch, verify, swap and hand off to the new exe.
    public async Task InstallAsync(IProgress<double> progress)
    {
        // A second install while one runs is reported as Cancelled, so it leaves the running
        // download alone.
        if (IsBusy) throw new UpdateFailure(UpdateFailure.Kind.Cancelled);
        var exe = Environment.ProcessPath ?? "";
        if (!CanReplace(exe)) throw new UpdateFailure(UpdateFailure.Kind.ReadOnly);

        IsBusy = true;
        _download = new();
        // Written beside the exe so the later move stays inside one folder and volume.
        var fresh = exe + ".new";
        try
        {
            // Fetched again so the signed release, not a stale answer, is what runs.
            var release = await FetchReleaseAsync(_download.Token)
                ?? throw new UpdateFailure(UpdateFailure.Kind.UpToDate);
            await DownloadAsync(release, fresh, progress, _download.Token);
            progress.Report(1);
            Replace(exe, fresh);
            // Cleared before the restart so the new process does not offer the same update again.
            _settings.UpdateFound = null;
            _settings.Save();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            });
        }
        catch (Exception ex)
        {
            // Any failure removes the partial download; Replace has already restored the original
            // exe if it threw.
            TryDelete(fresh);
            if (ex is UpdateFailure) throw;
            throw new UpdateFailure(UpdateFailure.Kind.Other, ex.Message);
        }
        finally
        {
            IsBusy = false;
            _download?.Dispose();
            _download = null;
        }
    }

    public void Cancel()
    {
        // Cancel can race with the finally block that disposes the source.
        try { _download?.Cancel(); }
        catch (ObjectDisposedException) { /* finished on its own; nothing left to stop */ }
    }

    /// The exe can be replaced only if its folder accepts a probe file and the exe
    /// itself is not read-only.
    private static bool CanReplace(string exe)
    {
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(exe)) return false;
        // A random name keeps the probe from clashing with a real file or another instance.
        var probe = Path.Combine(Path.GetDirectoryName(exe)!, $".brontopdf-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(probe, []); File.Delete(probe);
            return (File.GetAttributes(exe) & FileAttributes.ReadOnly) == 0;
        }
        catch { return false; }
    }

    private async Task DownloadAsync(Release release, string target, IProgress<double> progress, CancellationToken cancel)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long written = 0;
        var writing = false;
        try
        {
            Stream source;
            HttpResponseMessage? response = null;
            if (release.Url.IsFile)
                source = File.OpenRead(release.Url.LocalPath);
            else
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, release.Url);
                // The header wait gets the same stall limit as each read below.
                using var headers = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                headers.CancelAfter(StallLimit);
                response = await _downloadHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token);
                // The response is disposed here if it fails before the using block takes it.
                try
                {
                    response.EnsureSuccessStatusCode();
                    source = await response.Content.ReadAsStreamAsync(cancel);
                }
                catch { response.Dispose(); throw; }
            }
            using (response)
            await using (source)
            {
                // The writing flag sorts failures: errors while opening or writing the target file
                // are local (ReadOnly or Other), while errors while reading are treated as
                // Offline.
                writing = true;
                await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
                writing = false;
                var buffer = new byte[65536];
                var lastPercent = -1;
                while (true)
                {
                    // ReadAsync has no timeout of its own, and _downloadHttp has
                    // none either (a large exe on a slow line must not be cut off),
                    // so a dropped connection would hang here forever.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    // The 30 second limit applies to each read, not to the whole download, so a
                    // slow but moving transfer still finishes.
                    stall.CancelAfter(StallLimit);
                    var read = await source.ReadAsync(buffer, stall.Token);
                    if (read == 0) break;
                    hash.AppendData(buffer, 0, read);
                    writing = true;
                    await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                    writing = false;
                    written += read;
                    // Stop once the download runs past the announced size, and
                    // never report more than 99% before it is verified.
                    if (written > release.Bytes) break;
                    // Reports only when the whole percent changes, e.g. 1,000,000 bytes give at
                    // most about 100 reports, not one per 64 KB read. Math.Max avoids dividing by
                    // zero when the manifest says 0 bytes.
                    var percent = (int)(written * 100 / Math.Max(1, release.Bytes));
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        // Capped at 0.99 so the bar reaches 1 only after the hash check passes;
                        // the caller reports 1 itself.
                        progress.Report(Math.Min(0.99, (double)written / release.Bytes));
                    }
                }
                // Set before disposing the output so a failed flush on close counts as a local
                // write error.
                writing = true;
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw new UpdateFailure(UpdateFailure.Kind.Cancelled); }
        catch (UnauthorizedAccessException) when (writing) { throw new UpdateFailure(UpdateFailure.Kind.ReadOnly); }
        catch (Exception ex) when (writing) { throw new UpdateFailure(UpdateFailure.Kind.Other, ex.Message); }
        catch { throw new UpdateFailure(UpdateFailure.Kind.Offline); }

        var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // Both the byte count and the digest must match the signed manifest; a download cut short
        // or run long fails here even when no read error occurred.
        if (written != release.Bytes || digest != release.Sha256) throw new UpdateFailure(UpdateFailure.Kind.NotAuthentic);
    }

    /// The running file cannot be overwritten, so it is renamed aside first. If the
    /// rename aside succeeds but the move-in fails, the original is put back before
    /// rethrowing, so a failed swap leaves the old exe exactly where it was.
    /// A previous update may still be running from its `name.old`, in which case
    /// the rename aside is refused; then the spare takes a unique name instead.
    private static void Replace(string exe, string fresh)
    {
        var previous = exe + ".old";
        // A leftover .old that cannot be deleted is still locked by an earlier process that runs
        // from it, so the spare takes a fresh unique name rather than failing the move aside.
        if (File.Exists(previous) && !TryDelete(previous)) previous = $"{exe}.{Guid.NewGuid():N}.old";
        // Windows allows renaming a running exe but not overwriting it, so the rename comes first;
        // if it throws, nothing has moved and the old exe stays in place.
        File.Move(exe, previous);
        try { File.Move(fresh, exe); }
        catch { File.Move(previous, exe); throw; }
    }

    /// Sweep up `*.old` spares left by earlier swaps once nothing is locking them.
    public static void CleanUp()
    {
        if (Environment.ProcessPath is not { } me || Path.GetDirectoryName(me) is not { } dir) return;
        var name = Path.GetFileName(me);
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 15; attempt++)
            {
                string[] spares;
                try { spares = Directory.GetFiles(dir, name + "*.old"); }
                catch { return; }
                // Retries once a second for up to 15 seconds, giving the previous process time to
                // exit and release its file.
                if (spares.Count(f => !TryDelete(f)) == 0) return;
                await Task.Delay(1000);
            }
        });
    }

    private static bool TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); return true; }
        catch { return false; }
    }
}

using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using GalveBex.Configuration;
using Microsoft.Extensions.Logging;

namespace GalveBex.Services;

/// <summary>
/// Self-update. The service watches a small JSON manifest; when the
/// published version is newer it downloads the installer for this
/// architecture and launches it silently. The installer stops and restarts
/// the running service, so the revamped code picks itself up — no manual
/// reinstalls on the branch fleet.
///
/// Manifest (served over HTTPS):
///   { "version": "1.2.0", "x64": "https://…/setup.exe",
///     "x86": "https://…/setup.exe", "x64Sha256": "…", "x86Sha256": "…",
///     "notes": "…" }
/// Both the manifest and the installer URLs are validated to vendor-updates.example so a
/// tampered config can't redirect downloads elsewhere, and the installer
/// runs only when its SHA-256 is the one the manifest publishes for it.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Shared by every check and download. GetAsync buffers the whole body, so the three-minute
    /// timeout covers the complete installer download, not just the headers.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    private readonly IConfigProvider _config;
    private readonly ILogger<UpdateService> _log;

    public UpdateService(IConfigProvider config, ILogger<UpdateService> log)
    {
        _config = config;
        _log = log;
    }

    public static string CurrentVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Every architecture other than X86 reads the x64 entries of the manifest.
    /// </summary>
    private static string Arch => RuntimeInformation.ProcessArchitecture != Architecture.X86 ? "x64" : "x86";

    public async Task<UpdateStatus> CheckAsync(CancellationToken ct)
    {
        var url = _config.Current.Update.ManifestUrl?.Trim() ?? "";
        // An empty, relative, non-HTTPS or foreign URL stops here without any network call.
        if (!IsTrusted(url))
            return new UpdateStatus(CurrentVersion, null, false, null, null, null, "Update manifest URL is not configured / not trusted.");

        try
        {
            using var res = await Http.GetAsync(url, ct);
            res.EnsureSuccessStatusCode();
            var body = await res.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            var latest = root.TryGetProperty("version", out var v) ? v.GetString() : null;
            var dl = root.TryGetProperty(Arch, out var d) ? d.GetString() : null;
            var sha = root.TryGetProperty($"{Arch}Sha256", out var h) ? h.GetString() : null;
            var notes = root.TryGetProperty("notes", out var n) ? n.GetString() : null;

            // An update counts only with a version that is newer and a download URL that passes
            // the same host check as the manifest.
            var available = latest != null && IsNewer(latest, CurrentVersion) && dl != null && IsTrusted(dl);
            return new UpdateStatus(CurrentVersion, latest, available, available ? dl : null, available ? sha : null, notes, null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "update check failed");
            return new UpdateStatus(CurrentVersion, null, false, null, null, null, ex.Message);
        }
    }

    /// <summary>
    /// Download the installer and launch it silently. The installer restarts
    /// this very service once it lands the new files, so we return right away.
    /// </summary>
    public async Task<(bool ok, string message)> ApplyAsync(CancellationToken ct)
    {
        // The manifest is fetched again, so the URL and checksum used both come from this one
        // response.
        var status = await CheckAsync(ct);
        if (!status.updateAvailable || status.downloadUrl is null)
            return (false, status.error ?? "No update available.");

        // A fresh name each time. With CreateNew, an existing file makes the write fail rather
        // than be overwritten.
        var tmp = Path.Combine(Path.GetTempPath(), $"galveBexSetup-{Guid.NewGuid():N}.exe");
        try
        {
            _log.LogInformation("downloading update {Version} from {Url}", status.latestVersion, status.downloadUrl);
            using (var res = await Http.GetAsync(status.downloadUrl, ct))
            {
                res.EnsureSuccessStatusCode();
                await using var fs = new FileStream(tmp, FileMode.CreateNew);
                await res.Content.CopyToAsync(fs, ct);
            }

            var size = new FileInfo(tmp).Length;
            // Files under 1,000,000 bytes are refused before hashing.
            if (size < 1_000_000)
                return (false, "Downloaded installer looks invalid (too small).");
            // A manifest without a checksum leaves null here, which never equals the hex digest,
            // so the installer does not run.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(tmp, ct))), status.sha256, StringComparison.OrdinalIgnoreCase))
                return (false, "Downloaded installer does not match its published checksum.");

            // /VERYSILENT — installer shows nothing; it stops + restarts this
            // service as part of the upgrade.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = tmp,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL /NOICONS",
                UseShellExecute = true,
            });
            _log.LogInformation("update installer launched");
            // This returns once the process has started; the installer's outcome is not awaited.
            return (true, $"מתקין גרסה {status.latestVersion}. השירות יופעל מחדש בעוד מספר שניות.");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "update apply failed");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// The host must be the domain itself or a subdomain: "a.vendor-updates.example" passes, but
    /// "xvendor-updates.example" fails because the suffix begins with a dot.
    /// </summary>
    private static bool IsTrusted(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && (u.Host.Equals("vendor-updates.example", StringComparison.OrdinalIgnoreCase)
            || u.Host.EndsWith(".vendor-updates.example", StringComparison.OrdinalIgnoreCase));

    /// <summary>Dotted-number compare: is candidate > baseline?</summary>
    private static bool IsNewer(string candidate, string baseline)
    {
        // Non-numeric parts count as 0, so "1.2.0-beta" parses to 1, 2, 0, 0.
        static int[] Parse(string s) =>
            s.Split('.', '-', '+').Select(p => int.TryParse(p, out var x) ? x : 0).ToArray();
        var a = Parse(candidate);
        var b = Parse(baseline);
        // Missing trailing parts count as 0: "1.10" beats "1.9.3", while "1.2" equals "1.2.0" and
        // gives false.
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    public sealed record UpdateStatus(
        string currentVersion,
        string? latestVersion,
        bool updateAvailable,
        string? downloadUrl,
        string? sha256,
        string? notes,
        string? error);
}

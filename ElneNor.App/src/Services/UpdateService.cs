/*
 * Decides whether a published release is newer than this assembly's version. It downloads the
 * installer to a temp folder while reporting progress, checks the file's SHA-256 against the
 * release, and starts the installer elevated. ReleaseInfo carries the feed fields these steps
 * read.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ElneNor.App.Services;

/// <summary>
/// Compares the published release with this build, downloads its installer and starts it.
/// </summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static string CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Percent done (0-100) while DownloadAsync runs.</summary>
    public event Action<double>? DownloadProgress;

    /// <summary>
    /// A leading v is stripped, so "v1.5.0" compares as 1.5.0. A null release or an unparsable
    /// version gives false. Version ranks a missing part lower, so 1.5 is below 1.5.0.
    /// </summary>
    public static bool HasUpdate(ReleaseInfo? release) =>
        release != null
        && Version.TryParse(release.Version.Trim().TrimStart('v', 'V'), out var latest)
        && latest > Version.Parse(CurrentVersion);

    /// <summary>Downloads the installer and checks its SHA-256. Returns its path, or null on failure.</summary>
    public async Task<string?> DownloadAsync(ReleaseInfo release)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ElneNor-update");
        var path = Path.Combine(dir, "ElneNor-Setup-" + release.Version + ".exe");
        try
        {
            Directory.CreateDirectory(dir);
            // ResponseHeadersRead returns once the headers arrive, so the body streams in chunks
            // and progress can be reported along the way.
            using var res = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead);
            res.EnsureSuccessStatusCode();
            // Without a Content-Length, total is 0 and no progress is reported at all.
            var total = res.Content.Headers.ContentLength ?? 0;
            await using (var src = await res.Content.ReadAsStreamAsync())
            await using (var dst = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n));
                    done += n;
                    if (total > 0) DownloadProgress?.Invoke(done * 100.0 / total);
                }
            }
            // The hash is taken after the write stream has been disposed, so it covers the whole
            // flushed file.
            using (var file = File.OpenRead(path))
                if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(file)), release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Installer checksum does not match.");
            return path;
        }
        catch
        {
            // Any failure, a checksum mismatch included, deletes the partial or rejected file and
            // returns null.
            try { File.Delete(path); } catch { /* ignore */ }
            return null;
        }
    }

    /// <summary>Starts the installer elevated. False when it could not start (e.g. the UAC prompt was declined).</summary>
    public static bool Launch(string path)
    {
        try
        {
            // The runas verb with shell execute asks Windows for elevation. Declining the prompt
            // throws, which turns into false.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch { return false; }
    }
}

public sealed class ReleaseInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("released")]
    public string? Released { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}

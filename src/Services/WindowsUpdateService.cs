/*
 * Checks a JSON update manifest on the platform host, then downloads, verifies and unpacks a newer
 * Windows release. CheckAsync builds the feed address from LocalState.PlatformApi and reads at
 * most 32 KB. It returns a Release only when the version is newer than BrilaVanVersion.Current and
 * the hash and ZIP address pass validation, and otherwise returns null or throws.
 * DownloadAndStageAsync takes that Release and writes the ZIP into a unique folder under
 * DataPath/updates. It then checks the SHA-256, screens the entries, extracts them, confirms the
 * executable's file version and returns the payload folder path.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrilaVan.Windows.Services;

public sealed class WindowsUpdateService {
    public sealed class Release {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Missing Build or Revision parts are -1, which makes "1.2" sort below "1.2.0". Clamping them
    /// to 0 makes both equal 1.2.0.0.
    /// </summary>
    static Version NormalizedVersion(Version version) => new(
        version.Major,
        version.Minor,
        Math.Max(0, version.Build),
        Math.Max(0, version.Revision));

    public static Uri FeedUrl(LocalState state) => new(new Uri(state.PlatformApi).GetLeftPart(UriPartial.Authority) + "/brilavan/windows/latest.json");

    public static async Task<Release?> CheckAsync(LocalState state, HttpClient http, CancellationToken ct) {
        var feed = FeedUrl(state);
        using var request = new HttpRequestMessage(HttpMethod.Get, feed);
        // Tells caches not to serve a stored copy, so a newly published manifest is seen.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // No content or not found means nothing is published, so the result is "no update" rather
        // than an error.
        if (response.StatusCode is System.Net.HttpStatusCode.NoContent or System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        // The header check rejects early, but the header can be absent. The read loop below
        // enforces the same 32 KB limit on the bytes actually received.
        if (response.Content.Headers.ContentLength > 32 * 1024) throw new InvalidOperationException("Windows update manifest exceeds the allowed size.");
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        using var limited = new MemoryStream();
        var buffer = new byte[4096]; int read;
        while ((read = await body.ReadAsync(buffer, ct)) > 0) {
            if (limited.Length + read > 32 * 1024) throw new InvalidOperationException("Update manifest is too large.");
            limited.Write(buffer, 0, read);
        }
        var release = JsonSerializer.Deserialize<Release>(limited.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (release is null || !Version.TryParse(release.Version, out var latest) || !Version.TryParse(BrilaVanVersion.Current.ToString(), out var current))
            throw new InvalidOperationException("The Windows update feed has an invalid version.");
        if (NormalizedVersion(latest).CompareTo(NormalizedVersion(current)) <= 0) return null;
        // Exactly 64 hex digits, matching a 32-byte digest; case is ignored when compared after
        // download.
        if (!Regex.IsMatch(release.Sha256, @"\A[a-fA-F0-9]{64}\z")) throw new InvalidOperationException("Update SHA-256 is missing or invalid.");
        // The ZIP must be HTTPS on the feed's own authority, under /brilavan/windows/, ending in
        // .zip, with no user info, query or fragment.
        if (!Uri.TryCreate(release.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length != 0 || !url.Authority.Equals(feed.Authority, StringComparison.OrdinalIgnoreCase) || !url.AbsolutePath.StartsWith("/brilavan/windows/", StringComparison.OrdinalIgnoreCase) || !url.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || url.Query.Length != 0 || url.Fragment.Length != 0)
            throw new InvalidOperationException("Update ZIP must be published under the configured HTTPS master host.");
        return release;
    }

    /// <summary>
    /// Url is only parsed here, not revalidated, so the Release should come from CheckAsync.
    /// </summary>
    public static async Task<string> DownloadAndStageAsync(Release release, LocalState state, HttpClient http, IProgress<int> progress, CancellationToken ct) {
        var downloadUrl = new Uri(release.Url);
        var updateRoot = Path.Combine(state.DataPath, "updates");
        Directory.CreateDirectory(updateRoot);
        // A fresh folder per attempt, such as v2-1-0 plus a 32-digit GUID, lets CreateNew below
        // succeed and cleanup remove only this attempt.
        var stage = Path.Combine(updateRoot, "v" + release.Version.Replace('.', '-') + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try {
            var zip = Path.Combine(stage, "release.zip");
            using (var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct)) {
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength > 1_500_000_000) throw new InvalidOperationException("Windows update download exceeds 1.5 GB.");
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, true);
                var buffer = new byte[81_920]; long received = 0; var total = response.Content.Headers.ContentLength;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0) {
                    received += read; if (received > 1_500_000_000) throw new InvalidOperationException("Update is too large.");
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Progress is shown only when the length is known and is capped at 99. The
                    // value 100 is reported after verification and extraction succeed.
                    if (total is > 0) progress?.Report((int)Math.Min(99, received * 100 / total.Value));
                }
            }
            // Hashing starts after the response block has closed the write stream, so the digest
            // covers the complete file.
            await using (var checksumStream = File.OpenRead(zip)) {
                var digest = Convert.ToHexString(await SHA256.HashDataAsync(checksumStream, ct));
                if (!digest.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Update integrity verification failed (SHA-256). Installation was cancelled.");
            }
            var payload = Path.Combine(stage, "payload");
            Directory.CreateDirectory(payload);
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip)) {
                long expanded = 0;
                if (archive.Entries.Count > 25_000) throw new InvalidOperationException("Update archive contains too many files.");
                foreach (var entry in archive.Entries) {
                    var name = entry.FullName.Replace('\\', '/');
                    // Rejects absolute, drive-qualified and parent-traversing names. It also
                    // rejects entries whose Unix mode bits, in the upper 16 bits of
                    // ExternalAttributes, mark a symbolic link.
                    if (name.StartsWith('/') || name.Contains(':') || name.Split('/').Any(part => part == "..") || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidOperationException("Unsafe path or link in the update archive.");
                    // Sums the declared uncompressed sizes before anything is extracted.
                    expanded += entry.Length;
                    if (expanded > 4_000_000_000) throw new InvalidOperationException("Update archive expands beyond 4 GB.");
                }
                // FullName is compared without slash normalization, so the executable must sit at
                // the archive root, not in a subfolder.
                if (!archive.Entries.Any(entry => entry.FullName.Equals("BrilaVan.Windows.exe", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Windows release ZIP does not contain BrilaVan.Windows.exe at its root.");
                System.IO.Compression.ZipFileExtensions.ExtractToDirectory(archive, payload);
            }
            var info = FileVersionInfo.GetVersionInfo(Path.Combine(payload, "BrilaVan.Windows.exe"));
            // The extracted executable's file version must equal the feed version and still be
            // newer than the installed one.
            if (!Version.TryParse(info.FileVersion, out var staged) || !Version.TryParse(release.Version, out var expected) || !NormalizedVersion(staged).Equals(NormalizedVersion(expected)) || NormalizedVersion(staged).CompareTo(NormalizedVersion(BrilaVanVersion.Current)) <= 0)
                throw new InvalidOperationException(
                    $"Update package version mismatch: feed {release.Version}, EXE {info.FileVersion}, " +
                    $"installed {BrilaVanVersion.Current}. Refusing to reinstall a stale release.");
            progress?.Report(100);
            return payload;
        } catch {
            // Any failure, including cancellation, removes the whole attempt folder and then
            // rethrows the original exception. Errors during the delete are ignored.
            try { Directory.Delete(stage, true); } catch { /* best effort cleanup */ }
            throw;
        }
    }
}

/*
 * Builds a program guide for a session's channels by merging several sources of different
 * priority, and keeps a per-session JSON cache on disk. Fetch seeds the guide from that cache at
 * strength 0. It then runs three tasks at once: configured XMLTV URLs at strength 3, an authorized
 * API after 1.5 seconds at strength 2, and a public search after 3 seconds at strength 1. All
 * three feed batches into one merge guarded by a lock. Each change is reported through onProgress
 * and periodically saved, and downloaded XMLTV files are cached per session and URL.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrilaVan.Windows.Models;

namespace BrilaVan.Windows.Services;

internal static class AutoEpgPipeline
{
    private static readonly string CacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaVanOTT", "AutoEpg");
    private static string Hash(string value) { return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))); }
    /// <summary>
    /// The cache name hashes the mode, service code, license, account key and device id, so each
    /// distinct session gets its own file and those values do not appear in the path.
    /// </summary>
    private static string SessionCache(ClientSession s) { return Path.Combine(CacheDir, Hash($"time-local-v2|{s.Mode}|{s.ServiceCode}|{s.LicenseId}|{s.AccountKey}|{s.DeviceId}") + ".json"); }
    public static List<EpgEntry> LoadCached(ClientSession session, IReadOnlyList<Channel> channels)
    {
        // Returns an empty list when the file is missing, larger than 40 MB or unreadable.
        // Otherwise it keeps entries whose channel key is in the list, that have not ended and
        // that start within five days, with duplicates dropped.
        try { var f = SessionCache(session); if (!File.Exists(f) || new FileInfo(f).Length > 40_000_000) return new(); var known = channels.Select(EpgNameMatcher.Key).ToHashSet(StringComparer.OrdinalIgnoreCase); return (JsonSerializer.Deserialize<List<EpgEntry>>(File.ReadAllText(f)) ?? new()).Where(e => known.Contains(e.ChannelId) && e.End > DateTimeOffset.UtcNow && e.Start < DateTimeOffset.UtcNow.AddDays(5)).DistinctBy(e => (e.ChannelId, e.Start, e.End, e.Title)).ToList(); }
        catch (Exception) { return new(); }
    }
    public static async Task SaveCached(ClientSession session, IReadOnlyList<EpgEntry> entries, CancellationToken ct = default)
    {
        // An empty list leaves the existing cache untouched. Writing to a unique temp file and
        // then moving it means readers never see half-written JSON, and the finally block removes
        // the temp file if the move did not happen. Only caller cancellation escapes.
        if (entries.Count == 0) return; try { Directory.CreateDirectory(CacheDir); string path = SessionCache(session), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { var trimmed = entries.Where(e => e.End > DateTimeOffset.UtcNow).OrderBy(e => e.Start).Take(150_000).ToList(); await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(trimmed), ct).ConfigureAwait(false); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); } }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception) { }
    }
    public static async Task<List<EpgEntry>> Fetch(BrilaVanApi api, ClientSession session, IReadOnlyList<Channel> channels, IReadOnlyList<string> configuredUrls, Action<IReadOnlyList<EpgEntry>, string> onProgress, CancellationToken ct)
    {
        if (channels.Count == 0) return new();
        // acceptedKeys, priority and byChannel are shared by all three tasks and are only touched
        // under guard.
        var guard = new object(); var acceptedKeys = channels.Select(EpgNameMatcher.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var priority = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var byChannel = new Dictionary<string, List<EpgEntry>>(StringComparer.OrdinalIgnoreCase);
        var lastCacheUpdate = DateTimeOffset.MinValue; var pendingSave = Task.CompletedTask;
        // For each channel in a batch, a lower strength than the stored one is ignored. An equal
        // strength merges with the stored list, and a higher strength replaces it. For example, a
        // strength-3 batch arriving over strength-2 data starts from an empty list. Each channel
        // keeps its 128 earliest entries.
        void Offer(IReadOnlyList<EpgEntry> batch, int strength, string source)
        {
            if (ct.IsCancellationRequested || batch.Count == 0) return; List<EpgEntry>? snapshot = null;
            lock (guard)
            {
                bool changed = false;
                foreach (var g in batch.Where(e => e.End > DateTimeOffset.UtcNow && e.End > e.Start && acceptedKeys.Contains(e.ChannelId)).GroupBy(e => e.ChannelId, StringComparer.OrdinalIgnoreCase))
                {
                    var key = g.Key; if (priority.TryGetValue(key, out var oldStrength) && oldStrength > strength) continue;
                    var incoming = g.DistinctBy(e => (e.Start, e.End, e.Title)).ToList();
                    var existing = priority.GetValueOrDefault(key) == strength && byChannel.TryGetValue(key, out var old) ? old : new List<EpgEntry>();
                    var merged = existing.Concat(incoming).DistinctBy(e => (e.Start, e.End, e.Title)).OrderBy(e => e.Start).Take(128).ToList();
                    // oldStrength is 0 when the key is absent. A change is detected only by a
                    // differing entry count or strength.
                    if (existing.Count != merged.Count || oldStrength != strength) { byChannel[key] = merged; priority[key] = strength; changed = true; }
                }
                if (changed) snapshot = byChannel.Values.SelectMany(v => v).ToList();
            }
            // onProgress receives the full snapshot outside the lock. Saves run at most once per
            // 12 seconds and are chained onto pendingSave with no token, so they run one after
            // another and finish even if ct is cancelled.
            if (snapshot != null) { onProgress(snapshot, source); lock (guard) { if (DateTimeOffset.UtcNow - lastCacheUpdate > TimeSpan.FromSeconds(12)) { lastCacheUpdate = DateTimeOffset.UtcNow; pendingSave = pendingSave.ContinueWith(_ => SaveCached(session, snapshot, CancellationToken.None), TaskScheduler.Default).Unwrap(); } } }
        }
        Offer(LoadCached(session, channels), 0, "saved guide");
        var urls = BrilaVanApi.SafeUrls(configuredUrls).Take(24).ToArray();
        var xmlTv = Task.Run(async () =>
        {
            foreach (var url in urls)
            {
                // Before each URL, it recomputes which channels still lack XMLTV data. It stops
                // early once none remain, and only those channels are parsed.
                ct.ThrowIfCancellationRequested(); Channel[] missing; lock (guard) missing = channels.Where(c => priority.GetValueOrDefault(EpgNameMatcher.Key(c)) < 3).ToArray(); if (missing.Length == 0) break;
                // Each URL gets 55 seconds linked to ct. A failing URL is skipped so the next one
                // is tried.
                try { using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(55)); var data = await LoadXmlTvBytes(api, session, url, timeout.Token).ConfigureAwait(false); var parsed = await Task.Run(() => PlaylistAndGuide.ParseXmlTv(data, missing, timeout.Token), timeout.Token).ConfigureAwait(false); Offer(parsed, 3, "playlist XMLTV"); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception) { }
            }
        }, ct);
        var authorized = Task.Run(async () =>
        {
            // The delay gives XMLTV a head start, and channels that already have strength-3 data
            // are not requested.
            await Task.Delay(1500, ct).ConfigureAwait(false); Channel[] missing; lock (guard) missing = channels.Where(c => priority.GetValueOrDefault(EpgNameMatcher.Key(c)) < 3).ToArray(); if (missing.Length == 0) return;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(80));
            try { await api.GetAutomaticEpg(session, missing, timeout.Token, rows => Offer(rows, 2, "authorized Auto EPG")).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception) { }
        }, ct);
        var search = Task.Run(async () =>
        {
            // Only channels with no data, or with data only from the saved cache, are searched,
            // within a three-minute limit.
            await Task.Delay(3000, ct).ConfigureAwait(false); Channel[] missing; lock (guard) missing = channels.Where(c => !priority.ContainsKey(EpgNameMatcher.Key(c)) || priority.GetValueOrDefault(EpgNameMatcher.Key(c)) == 0).ToArray(); if (missing.Length == 0) return;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromMinutes(3));
            try { await PublicAutoEpg.GetGuideAsync(missing, timeout.Token, rows => Offer(rows, 1, "automatic guide search")).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception) { }
        }, ct);
        await Task.WhenAll(xmlTv, authorized, search).ConfigureAwait(false);
        // The final snapshot is taken under the lock. Pending chained saves finish before the
        // complete list is written once more.
        List<EpgEntry> completed; Task saving; lock (guard) { completed = byChannel.Values.SelectMany(v => v).ToList(); saving = pendingSave; } await saving.ConfigureAwait(false); await SaveCached(session, completed, ct).ConfigureAwait(false); return completed;
    }
    private static async Task<byte[]> LoadXmlTvBytes(BrilaVanApi api, ClientSession session, string url, CancellationToken ct)
    {
        // The name hashes the session cache path together with the URL, keeping one file per
        // session and URL.
        var path = Path.Combine(CacheDir, Hash(SessionCache(session) + "|" + url) + ".xmltv");
        // A non-empty copy written within the last six hours is reused without downloading.
        if (File.Exists(path) && new FileInfo(path).Length > 0 && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromHours(6)) return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        try { var bytes = await api.DownloadBytes(url, ct).ConfigureAwait(false); if (bytes.Length == 0) throw new InvalidDataException("Empty XMLTV guide"); Directory.CreateDirectory(CacheDir); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); } return bytes; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromDays(2)) return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false); throw; }
    }
}

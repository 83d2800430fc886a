/*
 * Builds upcoming programme listings for a playlist in three steps: it guesses the playlist's
 * countries, picks XMLTV feeds for those countries, and parses each feed against the channels that
 * are still unmatched. GetGuideAsync scores countries from guide-id suffixes, region prefixes, the
 * cached channel registry and call signs. It then asks the two index readers for feed URLs and
 * adds fixed feeds after them. Feeds are tried in order through a disk cache under local app data
 * and streamed by ParseXmltv; a channel matched by an earlier feed is left out of later ones.
 * NameKeys and Canon put playlist names, registry names and feed display names into one shared key
 * form so they can be compared.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using BrilaVan.Windows.Models;

namespace BrilaVan.Windows.Services;

/// <summary>
/// Builds a guide for Public IPTV channels from free XMLTV feeds. The playlist's
/// likely countries choose the feeds. A channel is matched by its guide id, or by a
/// display name that points to exactly one channel of a feed.
/// </summary>
internal static class PublicAutoEpg
{
    /// <summary>
    /// The registry is a JSON array whose entries carry country, id, name and alt_names;
    /// GetCatalogCountriesAsync reads those four properties.
    /// </summary>
    private const string RegistryUrl = "https://iptv-org.github.io/api/channels.json";
    /// <summary>
    /// HTML page that is scanned for links to open-epg .xml.gz files.
    /// </summary>
    private const string OpenEpgIndex = "https://www.open-epg.com/app/epgguide.php";
    /// <summary>
    /// Base for open-epg feed URLs; GetGuideFileAsync also uses this prefix to give these feeds a
    /// one-day cache life instead of six hours.
    /// </summary>
    private const string OpenEpgFiles = "https://www.open-epg.com/files/";
    /// <summary>
    /// Directory listing whose matched file names are appended to this same URL to form EPGShare
    /// feed addresses.
    /// </summary>
    private const string EpgShareIndex = "https://epgshare01.online/epgshare01/";
    /// <summary>
    /// Maps a country code to the file stem that open-epg uses; countries missing here get no
    /// open-epg feeds at all.
    /// </summary>
    private static readonly Dictionary<string, string> OpenEpgCountryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["US"]="unitedstates", ["GB"]="unitedkingdom", ["CA"]="canada", ["AU"]="australia",
        ["NZ"]="newzealand", ["AE"]="unitedarabemirates", ["KR"]="korea", ["AR"]="argentina",
        ["AT"]="austria", ["BR"]="brazil", ["CL"]="chile", ["CN"]="china", ["CO"]="colombia",
        ["CR"]="costarica", ["DK"]="denmark", ["DO"]="dominican", ["EC"]="ecuador", ["EG"]="egypt",
        ["SV"]="elsalvador", ["EE"]="estonia", ["FI"]="finland", ["FR"]="france", ["GE"]="georgia",
        ["DE"]="germany", ["GR"]="greece", ["IN"]="india", ["ID"]="indonesia", ["IE"]="ireland",
        ["IL"]="israel", ["IT"]="italy", ["JM"]="jamaica", ["JP"]="japan", ["KE"]="kenya",
        ["LV"]="latvia", ["LT"]="lithuania", ["MY"]="malaysia", ["MX"]="mexico", ["NL"]="netherlands",
        ["NG"]="nigeria", ["NO"]="norway", ["PK"]="pakistan", ["PE"]="peru", ["PH"]="philippines",
        ["PL"]="poland", ["PT"]="portugal", ["RO"]="romania", ["SA"]="saudiarabia",
        ["SG"]="singapore", ["ZA"]="southafrica", ["ES"]="spain", ["SE"]="sweden",
        ["CH"]="switzerland", ["TW"]="taiwan", ["TZ"]="tanzania", ["TH"]="thailand",
        ["TT"]="trinidad", ["TR"]="turkey", ["UG"]="uganda", ["UA"]="ukraine",
        ["UY"]="uruguay", ["UZ"]="uzbekistan", ["VE"]="venezuela", ["VN"]="vietnam",
        ["ZM"]="zambia", ["ZW"]="zimbabwe",
    };
    /// <summary>
    /// One shared client serves every request; the three-minute timeout applies to each request,
    /// including large guide downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };
    /// <summary>
    /// Replaced at the end of each GetGuideAsync run that gets past the empty-playlist check.
    /// </summary>
    public static string LastDiagnostics { get; private set; } = "Guide lookup not started";
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrilaVanOTT", "PublicAutoEPG");
    /// <summary>
    /// Only these codes can earn country points or enter the catalog map, so a prefix such as "CNN
    /// |" that is not a listed code scores nothing.
    /// </summary>
    private static readonly HashSet<string> Supported = new(
        "AL AR AM AU AT BY BE BO BA BR BG CA CL CO CR HR CW CZ DK DO SV FI FR GE DE GH GR GT HN HK HU IS IN ID IL IT JM JP LV LT LU MY MT MX ME NL NZ NI NG NO PA PY PE PL RO RS SK SI ZA KR ES SE CH TW TH TR UG UA AE GB US UY VE VN ZW".Split(
            ' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// onProgress receives each feed's matches as soon as that feed is parsed, before the final
    /// filtering and de-duplication of the returned list.
    /// </summary>
    public static async Task<List<EpgEntry>> GetGuideAsync(
        IReadOnlyList<Channel> playlist, CancellationToken ct = default,
        Action<IReadOnlyList<EpgEntry>>? onProgress = null)
    {
        if (playlist.Count == 0) return [];
        // Count country evidence from guide ids, region prefixes, catalog names
        // and US call signs in the channel names.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Normalises the value through CountryAliases, so "UK" and "ENG" both score for GB; blank
        // or unsupported values are ignored.
        void Add(string? value, int points)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            string country = CountryAliases.GetValueOrDefault(value.ToUpperInvariant(), value.ToUpperInvariant());
            if (Supported.Contains(country)) counts[country] = counts.GetValueOrDefault(country) + points;
        }
        var names = await GetCatalogCountriesAsync(ct).ConfigureAwait(false);
        var alreadyCovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var channel in playlist)
        {
            // A guide id such as "CNN.us" yields "us" and scores 6, the strongest signal; an id
            // without a two-letter suffix gives an empty group and scores nothing.
            Add(CountrySuffix.Match(channel.EpgId?.Trim() ?? "").Groups[1].Value, 6);
            foreach (var text in new[] { channel.TvgName, channel.Name, channel.Group })
            {
                var match = Region.Match(text ?? "");
                if (match.Success) Add(match.Groups[1].Value, 3);
            }
            // All name keys of the channel are looked up in the registry map; the country scores
            // only when every hit points to one single country.
            var countries = NameKeys(channel.TvgName).Concat(NameKeys(channel.Name))
                .Where(names.ContainsKey).SelectMany(v => names[v]).Distinct().ToArray();
            if (countries.Length == 1) Add(countries[0], 1);
            // Call signs are matched case-sensitively, so "WABC-TV" in a name adds 3 to US.
            if (Callsign.IsMatch(channel.TvgName ?? "") || Callsign.IsMatch(channel.Name ?? "")) Add("US", 3);
        }
        // With no evidence each fallback scores 1, and the key tie-break then orders them AU, CA,
        // GB, US.
        if (counts.Count == 0) foreach (string c in new[] { "US", "GB", "CA", "AU" }) Add(c, 1);
        // Highest score first; equal scores are ordered alphabetically. For example, US=9 and GB=3
        // gives US, then GB.
        string[] picked = counts.OrderByDescending(v => v.Value).ThenBy(v => v.Key).Select(v => v.Key).ToArray();
        // Discover current feed URLs from the public feed indexes; fixed feeds follow.
        var sources = await DiscoverOpenEpgAsync(picked, ct).ConfigureAwait(false);
        sources.AddRange(await DiscoverEpgShareAsync(picked, ct).ConfigureAwait(false));
        foreach (var c in picked)
        {
            // Fixed feeds go after the discovered ones, following the order of the picked
            // countries.
            if (c == "US") sources.Add("https://epg-mirror.example/US-EPG/merged_epg.xml.gz");
            if (c is "US" or "GB" or "CA" or "AU") sources.Add($"https://epg.pw/xmltv/epg_{c}.xml.gz");
        }
        // Distinct keeps the first occurrence, so a URL keeps the position of its earliest,
        // higher-priority appearance.
        sources = sources.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        int attempted = 0, downloaded = 0;
        var errors = new List<string>();
        var results = new List<EpgEntry>();
        foreach (var url in sources)
        {
            ct.ThrowIfCancellationRequested();
            // Coverage is keyed by Key(channel), the same value used as ChannelId in results, so a
            // channel matched by an earlier feed is never offered to a later one.
            var remaining = playlist.Where(c => !alreadyCovered.Contains(Key(c))).ToArray();
            // Stops fetching further feeds once every channel has a guide.
            if (remaining.Length == 0) break;
            attempted++;
            try
            {
                string path = await GetGuideFileAsync(url, ct).ConfigureAwait(false);
                downloaded++;
                // Parsing runs on the thread pool and receives only the still-unmatched channels.
                var parsed = await Task.Run(() => ParseXmltv(path, remaining, ct), ct).ConfigureAwait(false);
                foreach (var p in parsed) { results.Add(p); alreadyCovered.Add(p.ChannelId); }
                if (parsed.Count > 0) onProgress?.Invoke(parsed);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // At most four errors are kept, each reduced to host and exception type so the
                // diagnostics line stays short.
                if (errors.Count < 4) errors.Add(new Uri(url).Host + ": " + ex.GetType().Name);
            }
        }
        // The matched count is the number of distinct channel keys, which can differ from the
        // playlist count when channels share a key.
        LastDiagnostics = $"Auto EPG checked {attempted}/{sources.Count} feeds, read {downloaded}, " +
            $"matched {alreadyCovered.Count}/{playlist.Count} channels" + (errors.Count > 0 ? " · " + string.Join("; ", errors) : "");
        // Drops programmes that have already ended, removes duplicates that overlapping feeds
        // produce for the same channel, and sorts by start time.
        return results
            .Where(p => p.End > DateTimeOffset.UtcNow)
            .DistinctBy(p => (p.ChannelId, p.Start, p.End, p.Title))
            .OrderBy(p => p.Start)
            .ToList();
    }

    // Reads the open-epg guide index and returns only the selected countries' feeds.
    private static async Task<List<string>> DiscoverOpenEpgAsync(string[] countries, CancellationToken ct)
    {
        // File stems are stored in lower case, which allows the ordinal StartsWith comparison
        // against the lower-case stems below.
        var discovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string html = await GetCachedIndexAsync(OpenEpgIndex, "open-epg-index.html", ct).ConfigureAwait(false);
            // Accepts both relative "/files/x.xml.gz" links and absolute ones on the open-epg
            // host.
            foreach (Match m in Regex.Matches(html, @"(?:/files/|https?://(?:www\.)?open-epg\.com/files/)([a-z0-9]+)\.xml\.gz", RegexOptions.IgnoreCase))
                discovered.Add(m.Groups[1].Value.ToLowerInvariant());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { /* hard-coded popular feeds remain as offline/discovery fallback */ }
        var result = new List<string>();
        foreach (string country in countries)
        {
            // A stem-plus-number name qualifies, but a stem followed by other text does not. For
            // example, "unitedstates", "unitedstates10" and "unitedstates2" order as bare, 2, 10,
            // because sorting is by number, not by text.
            if (!OpenEpgCountryNames.TryGetValue(country, out string? stem)) continue;
            // Use the discovered feeds of this country, the bare stem first, then by number.
            var best = discovered.Where(name => name == stem ||
                    (name.StartsWith(stem, StringComparison.Ordinal) && int.TryParse(name[stem.Length..], out _)))
                .OrderBy(name => name == stem ? 0 : int.TryParse(name[stem.Length..], out int n) ? n : int.MaxValue)
                .ToList();
            // Also reached when the index could not be read at all.
            if (best.Count == 0)
            {
                // Without discovery, known multi-file countries get their numbered
                // feeds and all others the bare country stem.
                if (country == "US") best.AddRange(Enumerable.Range(1, 11).Select(n => stem + n));
                else if (country is "JP" or "CL" or "CO" or "CN" or "KR" or "TW" or "EG" or "UG" or "GE") best.AddRange(Enumerable.Range(1, 3).Select(n => stem + n));
                else best.Add(stem);
            }
            // Keeps the picked-country order, so feeds of the highest-scoring country are tried
            // first.
            result.AddRange(best.Select(name => OpenEpgFiles + name + ".xml.gz"));
        }
        return result;
    }

    private static async Task<List<string>> DiscoverEpgShareAsync(string[] countries, CancellationToken ct)
    {
        var found = new List<string>();
        try
        {
            string html = await GetCachedIndexAsync(EpgShareIndex, "epgshare-index.html", ct).ConfigureAwait(false);
            // Captures a two-letter code, an optional underscore tag such as SPORTS or LOCALS, and
            // a number. For example, "epg_ripper_UK1.xml.gz" gives UK, which the alias map turns
            // into GB.
            foreach (Match m in Regex.Matches(html, @"epg_ripper_([A-Z]{2})(?:_([A-Z_]+))?(\d+)\.xml\.gz", RegexOptions.IgnoreCase))
            {
                string country = CountryAliases.GetValueOrDefault(m.Groups[1].Value.ToUpperInvariant(), m.Groups[1].Value.ToUpperInvariant());
                if (countries.Contains(country, StringComparer.OrdinalIgnoreCase))
                {
                    // The matched file name is appended to the index URL, so links are expected to
                    // be relative to that listing.
                    found.Add(EpgShareIndex + m.Value);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { /* known EPGShare fallbacks below remain */ }
        // The fixed list is used only when nothing was found, whether because the index failed or
        // because it listed no file for the picked countries.
        if (found.Count == 0)
        {
            if (countries.Contains("US")) found.AddRange(["https://epgshare01.online/epgshare01/epg_ripper_US2.xml.gz", "https://epgshare01.online/epgshare01/epg_ripper_US_SPORTS1.xml.gz", "https://epgshare01.online/epgshare01/epg_ripper_US_LOCALS1.xml.gz"]);
            if (countries.Contains("GB")) found.Add("https://epgshare01.online/epgshare01/epg_ripper_UK1.xml.gz");
            if (countries.Contains("CA")) found.Add("https://epgshare01.online/epgshare01/epg_ripper_CA2.xml.gz");
        }
        // OrderBy is stable, so general feeds come first, then SPORTS, then LOCALS, and the index
        // order is kept within each group.
        return found.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(u => u.Contains("_LOCALS", StringComparison.OrdinalIgnoreCase) ? 2 : u.Contains("_SPORTS", StringComparison.OrdinalIgnoreCase) ? 1 : 0).ToList();
    }

    /// <summary>
    /// Returns the cached copy if it is under a day old; otherwise downloads, saves and returns it.
    /// </summary>
    private static async Task<string> GetCachedIndexAsync(string url, string fileName, CancellationToken ct)
    {
        Directory.CreateDirectory(CacheDir);
        string path = Path.Combine(CacheDir, fileName);
        if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromDays(1)) return await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        // If the download fails for any reason other than cancellation, an older cached copy is
        // returned; with no copy the error reaches the caller, whose catch falls back to fixed
        // feeds.
        try
        {
            using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // The size is checked twice: once by the declared length, and again by the string
            // length when no length header is sent.
            if (response.Content.Headers.ContentLength > 2_000_000) throw new InvalidDataException("Guide index too large");
            string html = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (html.Length > 2_000_000) throw new InvalidDataException("Guide index too large");
            await File.WriteAllTextAsync(path, html, ct).ConfigureAwait(false);
            return html;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { if (File.Exists(path)) return await File.ReadAllTextAsync(path, ct).ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Channel identity is the trimmed guide id, else the trimmed tvg name, else the trimmed
    /// display name. Results, coverage and de-duplication all use this key.
    /// </summary>
    private static string Key(Channel c) => string.IsNullOrWhiteSpace(c.EpgId) ? (string.IsNullOrWhiteSpace(c.TvgName) ? c.Name.Trim() : c.TvgName.Trim()) : c.EpgId.Trim();

    // iptv-org's channel registry maps channel names and alternates to countries.
    private static async Task<Dictionary<string, HashSet<string>>> GetCatalogCountriesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Ordinal comparison is enough because every key comes from Canon and is already
        // upper-case.
        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        string cache = Path.Combine(CacheDir, "iptv-org-channels.json");
        try
        {
            Directory.CreateDirectory(CacheDir);
            // The registry is refreshed when it is missing or more than seven days old; otherwise
            // the cached copy is parsed without any network access.
            if (!File.Exists(cache) || DateTime.UtcNow - File.GetLastWriteTimeUtc(cache) > TimeSpan.FromDays(7))
            {
                // Reading only the headers first lets an oversized declared length be rejected
                // before the body is read.
                using var response = await Http.GetAsync(RegistryUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength > 16_000_000) throw new InvalidDataException("Channel catalog too large");
                byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                if (bytes.Length > 16_000_000) throw new InvalidDataException("Channel catalog too large");
                // Writing to a temporary file and then moving it over the cache means a cut-off
                // download never replaces a good registry copy.
                string temp = cache + ".tmp";
                await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
                File.Move(temp, cache, true);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            // The registry is optional: without it, country inference relies on
            // guide ids, region prefixes and call signs alone.
        }
        // With no cached file, an empty map is returned and only the other country signals count.
        if (!File.Exists(cache)) return result;
        // Any read or parse failure returns an empty map instead of a partly filled one.
        try
        {
            string json = await File.ReadAllTextAsync(cache, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                // Entries without a country, or with one outside Supported, are skipped.
                if (!entry.TryGetProperty("country", out var cv) || cv.GetString() is not { } country || !Supported.Contains(country)) continue;
                var names = new List<string>();
                foreach (string propertyName in new[] { "id", "name" })
                    if (entry.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String) names.Add(value.GetString() ?? "");
                if (entry.TryGetProperty("alt_names", out var alts) && alts.ValueKind == JsonValueKind.Array)
                    foreach (var alt in alts.EnumerateArray()) if (alt.ValueKind == JsonValueKind.String) names.Add(alt.GetString() ?? "");
                // Every name variant of an entry maps to its country; a key shared by channels of
                // several countries ends up with several countries and is then ignored by
                // GetGuideAsync.
                foreach (string name in names)
                    foreach (string key in NameKeys(name))
                    {
                        if (!result.TryGetValue(key, out var countries)) result[key] = countries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        countries.Add(country);
                    }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return new Dictionary<string, HashSet<string>>(); }
        return result;
    }
    // Cached guide files avoid repeated multi-megabyte downloads; a previous good
    // file is kept when a refresh fails.
    private static async Task<string> GetGuideFileAsync(string url, CancellationToken ct)
    {
        Directory.CreateDirectory(CacheDir);
        // The file name is the hex SHA-256 of the URL, so each feed URL gets a stable cache slot.
        string cacheKey = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)));
        string path = Path.Combine(CacheDir, cacheKey + ".xml.gz");
        // A cached file is reused only if it is larger than 100 bytes, starts with the GZip
        // signature, and is fresh: one day for open-epg files, six hours for other feeds.
        if (File.Exists(path) && new FileInfo(path).Length > 100 && IsGzip(path) &&
            DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < (url.StartsWith(OpenEpgFiles, StringComparison.OrdinalIgnoreCase) ? TimeSpan.FromDays(1) : TimeSpan.FromHours(6)))
            return path;

        string temp = path + ".tmp";
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Refuses before downloading when the declared length is over the limit; the loop
            // below enforces the same limit when no length is declared.
            if (response.Content.Headers.ContentLength > 80_000_000)
                throw new InvalidDataException("Compressed guide is too large for client-side EPG");
            // 80 MB response limit plus a 64 KB copy buffer.
            using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var file = File.Create(temp);
            var buffer = new byte[64 * 1024];
            long total = 0;
            int n;
            while ((n = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                total += n;
                // Counts the bytes actually received and aborts as soon as the running total
                // passes 80,000,000.
                if (total > 80_000_000) throw new InvalidDataException("Compressed guide exceeded size limit");
                await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            }
            await file.FlushAsync(ct).ConfigureAwait(false);
            // The file must be closed before IsGzip reopens it and before File.Move replaces the
            // cache entry.
            await file.DisposeAsync().ConfigureAwait(false);
            // Every feed used here is GZip.
            if (!IsGzip(temp)) throw new InvalidDataException("Guide returned HTML or invalid GZip, not XMLTV");
            // The temporary file replaces the cached guide only after it passes the GZip check.
            File.Move(temp, path, true);
            return path;
        }
        catch
        {
            // Leftover temporary data is removed, and any error during that cleanup is ignored so
            // the original error or the fallback still wins.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            // Never discard a previous good guide when a freshness attempt fails.
            if (File.Exists(path)) return path;
            throw;
        }
    }

    /// <summary>
    /// Checks only the two-byte GZip signature 0x1f 0x8b; any I/O error counts as not GZip.
    /// </summary>
    private static bool IsGzip(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return stream.ReadByte() == 0x1f && stream.ReadByte() == 0x8b;
        }
        catch { return false; }
    }
    // Streams an XMLTV file and keeps programmes only for channels matched by
    // guide id or by a display name that belongs to a single feed channel.
    private static List<EpgEntry> ParseXmltv(string path, IReadOnlyList<Channel> wanted, CancellationToken ct)
    {
        // Maps each feed channel id to itself so that a case-insensitive lookup of a playlist
        // guide id returns the id spelled as the feed has it.
        var liveIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each name key to the feed channel ids that carry it; a key with more than one id is
        // too ambiguous to match on.
        var nameIndex = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Maps a feed channel id to the playlist keys it serves, because several playlist channels
        // can share one feed channel.
        var acceptedChannels = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var results = new List<EpgEntry>();
        // MaxCharactersInDocument=800 million permits large all-country feeds while
        // preventing accidental unbounded parser expansion. DTD/XmlResolver stay off.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true, MaxCharactersInDocument = 800_000_000 };
        // Cached paths end in .xml.gz, so the stream is decompressed on the fly and the XML is
        // never fully loaded into memory.
        using var file = File.OpenRead(path);
        using Stream input = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? new GZipStream(file, CompressionMode.Decompress) : file;
        using var reader = XmlReader.Create(input, settings);
        bool matched = false;
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            if (reader.NodeType != XmlNodeType.Element) continue;
            // Indexes every display-name of the channel plus the id itself, so a playlist name
            // equal to the feed id can also match.
            if (reader.LocalName == "channel")
            {
                string id = reader.GetAttribute("id") ?? "";
                if (id.Length == 0) continue;
                liveIds[id] = id;
                using var sub = reader.ReadSubtree();
                foreach (string name in XElement.Load(sub).Elements().Where(e => e.Name.LocalName == "display-name").Select(e => e.Value).Append(id))
                    foreach (string key in NameKeys(name))
                    {
                        if (!nameIndex.TryGetValue(key, out var ids)) nameIndex[key] = ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        ids.Add(id);
                    }
            }
            else if (reader.LocalName == "programme")
            {
                // Matching runs once, at the first programme, so it sees only the channel elements
                // that came before any programme in the feed.
                if (!matched)
                {
                    matched = true;
                    foreach (var channel in wanted)
                    {
                        // An exact guide-id match, ignoring case, is tried first; names are only a
                        // fallback.
                        string? liveId = liveIds.GetValueOrDefault(channel.EpgId ?? "");
                        if (liveId is null)
                            foreach (string name in new[] { channel.TvgName, channel.Name })
                            {
                                // TvgName is tried before Name, and the first key that points to
                                // exactly one feed channel decides the match.
                                foreach (string key in NameKeys(name)) if (nameIndex.TryGetValue(key, out var ids) && ids.Count == 1) { liveId = ids.First(); break; }
                                if (liveId is not null) break;
                            }
                        if (liveId is null) continue;  // blank is better than cross-matching.
                        if (!acceptedChannels.TryGetValue(liveId, out var assignedKeys)) acceptedChannels[liveId] = assignedKeys = new List<string>();
                        string channelKey = Key(channel);
                        // Duplicate playlist keys are added once, so a programme is not emitted
                        // twice for the same key.
                        if (!assignedKeys.Contains(channelKey, StringComparer.OrdinalIgnoreCase)) assignedKeys.Add(channelKey);
                    }
                }
                string liveChannel = reader.GetAttribute("channel") ?? "";
                // Programmes of channels that no wanted channel matched are skipped before any
                // time parsing.
                if (!acceptedChannels.TryGetValue(liveChannel, out var assigned)) continue;
                string? startText = reader.GetAttribute("start"), stopText = reader.GetAttribute("stop");
                // Programmes with missing or invalid times, a stop at or before the start, or a
                // stop already in the past are skipped.
                if (!TryTime(startText, out var start) || !TryTime(stopText, out var end) || end <= start || end < DateTimeOffset.UtcNow) continue;
                if (start > DateTimeOffset.UtcNow.AddDays(4)) continue;  // only the next four days are kept.
                // Loading the subtree moves the reader past this programme element, so the outer
                // loop continues with the next node.
                using var sub = reader.ReadSubtree();
                var e = XElement.Load(sub);
                string? title = e.Elements().FirstOrDefault(x => x.Name.LocalName == "title")?.Value?.Trim();
                // A programme without a title is dropped; the description may be empty.
                if (string.IsNullOrWhiteSpace(title)) continue;
                string desc = e.Elements().FirstOrDefault(x => x.Name.LocalName == "desc")?.Value ?? "";
                // Each programme is copied once for every playlist key assigned to its feed
                // channel.
                foreach (string channelKey in assigned) results.Add(new EpgEntry(channelKey, start, end, title, desc));
                // Caps one feed at 150,000 entries by leaving the read loop.
                if (results.Count >= 150000) break;
            }
        }
        return results;
    }
    // XMLTV times such as 20260506223100 +0200; without an offset the time is local.
    private static bool TryTime(string? text, out DateTimeOffset time)
    {
        time = default;
        if (text is null) return false;
        // Takes 12 to 14 digits plus an optional ±hhmm offset; any trailing text is ignored.
        var match = Regex.Match(text, @"^(\d{12,14})(?:\s*([+-]\d{4}))?");
        // Missing seconds are padded with zeros, so "202605062231" is read as 20260506223100.
        if (!(match.Success && DateTime.TryParseExact(match.Groups[1].Value.PadRight(14, '0'), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))) return false;
        string offset = match.Groups[2].Value;
        // A local time that falls in a daylight-saving gap does not exist and is rejected.
        if (offset.Length == 0 && TimeZoneInfo.Local.IsInvalidTime(local)) return false;
        var offsetValue = offset.Length == 0 ? TimeZoneInfo.Local.GetUtcOffset(local) : TimeSpan.Zero;
        if (offset.Length == 5)
        {
            // Valid UTC offsets are -12:00 through +14:00 and minutes are 00-59.
            // DateTime/DateTimeOffset otherwise throw on invalid source data.
            if (!int.TryParse(offset.Substring(1, 2), out int hours) || !int.TryParse(offset.Substring(3, 2), out int minutes) ||
                hours > 14 || minutes >= 60 || (hours == 14 && minutes != 0)) return false;
            // For example, "-0530" gives hours 5 and minutes 30, so the offset becomes -05:30.
            offsetValue = new TimeSpan(hours, minutes, 0) * (offset[0] == '-' ? -1 : 1);
        }
        // The constructor still throws when the resulting UTC instant is out of range; that case
        // returns false.
        try { time = new DateTimeOffset(local, offsetValue); return true; }
        catch (ArgumentException) { return false; }
    }
    /// <summary>
    /// Upper-cases, HTML-decodes, spells "&amp;" as AND, and turns runs of other characters into
    /// single spaces. For example, " Sky Sports &amp; News " becomes "SKY SPORTS AND NEWS".
    /// </summary>
    private static string Canon(string value) => Regex.Replace(WebUtility.HtmlDecode((value ?? "").Trim().ToUpperInvariant()).Replace("&", " AND "), @"[^\p{L}\p{N}]+", " ").Trim();
    /// <summary>
    /// Yields each distinct canonical form of a name with a region prefix, a quality tag and a
    /// country suffix stripped in turn, followed by any call signs found in it.
    /// </summary>
    private static IEnumerable<string> NameKeys(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) yield break;
        string source = raw.Trim();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // For example, "US: CNN HD" yields "US CNN HD", "CNN HD", "US CNN" and "CNN"; the suffix
        // variants repeat earlier keys and are skipped.
        foreach (string candidate in new[] { source, Region.Replace(source, ""), Quality.Replace(source, ""),
            Quality.Replace(Region.Replace(source, ""), ""), CountrySuffix.Replace(source, ""),
            CountrySuffix.Replace(Region.Replace(source, ""), "") }.Concat(Callsign.Matches(source).Cast<Match>().Select(m => m.Value)))
        {
            string key = Canon(candidate);
            if (key.Length > 0 && seen.Add(key)) yield return key;
        }
    }
    /// <summary>
    /// Matches a two- or three-letter prefix followed by "|", ":" or "-", as in "UK: BBC One".
    /// </summary>
    private static readonly Regex Region = new(@"^\s*([a-z]{2,3})\s*[|:\-]\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a two-letter code after a final dot, as in "CNN.us".
    /// </summary>
    private static readonly Regex CountrySuffix = new(@"\.([a-z]{2})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches one trailing quality tag, either bare or inside brackets or parentheses.
    /// </summary>
    private static readonly Regex Quality = new(@"\s*(?:\[(?:SD|HD|FHD|FULL HD|UHD|4K|8K|HEVC|H265|H264)\]|\((?:SD|HD|FHD|FULL HD|UHD|4K|8K|HEVC|H265|H264)\)|(?:SD|HD|FHD|FULL HD|UHD|4K|8K|HEVC|H265|H264))\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Callsign = new(@"\b[KW][A-Z]{2,4}(?:-TV)?\b", RegexOptions.Compiled);
    /// <summary>
    /// Maps three-letter and common non-ISO codes to the two-letter codes used by Supported and
    /// OpenEpgCountryNames.
    /// </summary>
    private static readonly Dictionary<string, string> CountryAliases = new(StringComparer.OrdinalIgnoreCase)
    { ["USA"] = "US", ["UK"] = "GB", ["ENG"] = "GB", ["CAN"] = "CA", ["AUS"] = "AU", ["UAE"] = "AE", ["KOR"] = "KR", ["IND"] = "IN" };
}

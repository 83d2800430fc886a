/*
 * Reads an M3U playlist into channels and into the XMLTV guide URLs named in its header, and turns
 * an XMLTV payload (plain or gzip) into guide entries keyed by playlist channel. ParseXmlTv
 * streams the XML once. It indexes each channel element's names to its XML ids, and at the first
 * programme element it builds a fixed map from XML id to playlist keys. That map uses each
 * channel's EpgId and its unambiguous name keys. Channel elements that come after the first
 * programme are read but never join that map, and programmes are kept only from one hour ago to
 * four days ahead.
 */
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using BrilaVan.Windows.Models;

namespace BrilaVan.Windows.Services;

public static class PlaylistAndGuide
{
    /// <summary>
    /// Captures name="value" pairs whose names are word characters or hyphens; a value ends at the
    /// next double quote.
    /// </summary>
    private static readonly Regex Attrs = new("([\\w-]+)=\"([^\"]*)\"", RegexOptions.Compiled);

    public static List<string> ExtractXmlTvUrls(string playlist)
    {
        // Only the header line is searched, after any byte-order mark is stripped; e.g. #EXTM3U
        // url-tvg="a.xml,b.xml" yields two candidates, and each must be an absolute http or https
        // URL.
        var first = playlist.Split('\n', 2)[0].TrimStart('\uFEFF').Trim();
        if (!first.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase)) return [];
        var urls = new List<string>();
        foreach (Match m in Regex.Matches(first, @"(?:url-tvg|x-tvg-url|tvg-url)\s*=\s*[""']([^""']+)[""']",
            RegexOptions.IgnoreCase))
            foreach (var item in WebUtility.HtmlDecode(m.Groups[1].Value).Split(','))
            {
                var value = item.Trim();
                // Values with user info are dropped, and duplicates are compared
                // case-insensitively so the first spelling and its order are kept.
                if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                    uri.Scheme is "https" or "http" && uri.UserInfo.Length == 0 &&
                    !urls.Contains(value, StringComparer.OrdinalIgnoreCase)) urls.Add(value);
            }
        return urls;
    }

    /// <summary>
    /// Each #EXTINF line arms pending metadata, and the next non-comment line that is an absolute
    /// http(s) URL consumes it as one channel. URL lines with nothing pending are skipped.
    /// </summary>
    public static List<Channel> ParseM3u(string playlist)
    {
        var result = new List<Channel>();
        var name = "";
        var group = "Other";
        var logo = "";
        var id = "";
        var tvgName = "";
        var pending = false;
        foreach (var raw in playlist.Split('\n'))
        {
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                var comma = line.IndexOf(',');
                // Name is everything after the first comma; e.g. #EXTINF:-1 tvg-id="x",News gives
                // name News and attributes from #EXTINF:-1 tvg-id="x". A line without a comma gets
                // the name Channel.
                name = comma >= 0 ? line[(comma + 1)..].Trim() : "Channel";
                var meta = comma >= 0 ? line[..comma] : line;
                var attr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Attribute names are case-insensitive, a repeated attribute keeps its last value,
                // and values are HTML-decoded.
                foreach (Match m in Attrs.Matches(meta)) attr[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
                // Group is reset on every #EXTINF, so an #EXTGRP line only affects the entry it
                // follows until the URL arrives.
                group = attr.GetValueOrDefault("group-title", "Other");
                logo = attr.GetValueOrDefault("tvg-logo", "");
                id = attr.GetValueOrDefault("tvg-id", "");
                tvgName = attr.GetValueOrDefault("tvg-name", "");
                pending = true;
            }
            else if (line.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase)) group = line[8..].Trim();
            else if (pending && !line.StartsWith('#') && Uri.TryCreate(line, UriKind.Absolute, out var uri) &&
                     uri.Scheme is "http" or "https")
            {
                result.Add(new(string.IsNullOrWhiteSpace(name) ? "Channel" : name, line,
                    string.IsNullOrWhiteSpace(group) ? "Other" : group, logo, id) { TvgName = tvgName });
                pending = false;
                // Parsing stops after 30000 channels.
                if (result.Count >= 30000) break;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns entries keyed by EpgNameMatcher.Key of each playlist channel. With no channels
    /// given, no programme can match and the result is empty.
    /// </summary>
    public static List<EpgEntry> ParseXmlTv(byte[] payload, IEnumerable<Channel>? channels = null,
        CancellationToken ct = default)
    {
        if (payload.Length == 0) return [];
        // Input starting with the gzip magic bytes 0x1F 0x8B is decompressed while reading;
        // anything else is parsed as raw XML.
        using var input = new MemoryStream(payload);
        using Stream stream = payload.Length > 1 && payload[0] == 31 && payload[1] == 139
            ? new GZipStream(input, CompressionMode.Decompress) : input;
        // DTDs are refused, no external resolver is used, and documents are capped at 800 million
        // characters.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 800_000_000, IgnoreWhitespace = true };
        using var reader = XmlReader.Create(stream, settings);
        var selectedChannels = (channels ?? []).ToArray();
        // xmlNames maps a name key to XML channel ids. byName maps a name key to the playlist
        // channels that produce it, so keys shared by several playlist channels can be skipped
        // later.
        var xmlNames = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var byName = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var channel in selectedChannels)
            foreach (var key in EpgNameMatcher.Keys(channel.TvgName).Concat(EpgNameMatcher.Keys(channel.Name)))
            {
                if (!byName.TryGetValue(key, out var sources)) byName[key] = sources = new(StringComparer.OrdinalIgnoreCase);
                sources.Add(EpgNameMatcher.Key(channel));
            }
        var playlistByXml = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var result = new List<EpgEntry>();
        var hasLookup = false;
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            if (reader.NodeType != XmlNodeType.Element) continue;
            if (reader.LocalName == "channel")
            {
                var xmlId = reader.GetAttribute("id") ?? "";
                if (xmlId.Length == 0) continue;
                // The subtree reader is disposed before continue, which leaves the outer reader at
                // the channel's end so the next Read moves past it.
                using var sub = reader.ReadSubtree();
                // The id itself is added as a name, so a playlist name equal to the XML id can
                // match without a display-name.
                var names = XElement.Load(sub).Elements().Where(e => e.Name.LocalName == "display-name")
                    .Select(e => e.Value.Trim()).Where(v => v.Length > 0).Append(xmlId);
                foreach (var name in names)
                    foreach (var key in EpgNameMatcher.Keys(name))
                    {
                        if (!xmlNames.TryGetValue(key, out var ids)) xmlNames[key] = ids = new(StringComparer.OrdinalIgnoreCase);
                        ids.Add(xmlId);
                    }
                continue;
            }
            if (reader.LocalName != "programme") continue;
            // Built only once, so it reflects only the channel elements read before the first
            // programme.
            if (!hasLookup)
            {
                hasLookup = true;
                foreach (var channel in selectedChannels)
                {
                    var playlistKey = EpgNameMatcher.Key(channel);
                    var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (!string.IsNullOrWhiteSpace(channel.EpgId)) ids.Add(channel.EpgId.Trim());
                    foreach (var key in EpgNameMatcher.Keys(channel.TvgName).Concat(EpgNameMatcher.Keys(channel.Name)))
                    {
                        // A key is used only if one playlist channel owns it and it points to
                        // exactly one XML id. E.g. two playlist channels both named News are never
                        // linked by that name, though an explicit EpgId still works.
                        if (byName.TryGetValue(key, out var owners) && owners.Count > 1) continue;
                        if (xmlNames.TryGetValue(key, out var exact) && exact.Count == 1) ids.Add(exact.First());
                    }
                    foreach (var id in ids)
                    {
                        // Several playlist channels can share one XML id, and each programme for
                        // that id is then copied to all of them.
                        if (!playlistByXml.TryGetValue(id, out var mapped)) playlistByXml[id] = mapped = [];
                        if (!mapped.Contains(playlistKey, StringComparer.OrdinalIgnoreCase)) mapped.Add(playlistKey);
                    }
                }
            }
            var xmlChannelId = reader.GetAttribute("channel") ?? "";
            if (!playlistByXml.TryGetValue(xmlChannelId, out var keys)) continue;
            // Programmes need both times valid, a stop after the start, a stop no earlier than one
            // hour ago and a start no later than four days ahead.
            if (!ParseDate(reader.GetAttribute("start"), out var start) || !ParseDate(reader.GetAttribute("stop"), out var end) ||
                end <= start || end < DateTimeOffset.UtcNow.AddHours(-1) || start > DateTimeOffset.UtcNow.AddDays(4)) continue;
            using var program = reader.ReadSubtree();
            var doc = XElement.Load(program);
            var title = doc.Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(title)) continue;
            var description = doc.Elements().FirstOrDefault(e => e.Name.LocalName == "desc")?.Value ?? "";
            foreach (var key in keys) result.Add(new(key, start, end, title, description));
            // The count is checked after all copies of a programme are added, so the list can end
            // slightly above 150000.
            if (result.Count >= 150_000) break;
        }
        // Copies with the same channel, start, end and title collapse to the first one seen.
        return result.DistinctBy(x => (x.ChannelId, x.Start, x.End, x.Title)).ToList();
    }

    /// <summary>
    /// Reads XMLTV timestamps of 12 to 14 leading digits, right-padded with zeros to seconds, so a
    /// 12-digit value gets 00 seconds. An optional offset of the form +HHMM or -HHMM may follow.
    /// </summary>
    private static bool ParseDate(string? input, out DateTimeOffset date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var match = Regex.Match(input, @"^(\d{12,14})(?:\s*([+-]\d{4}))?");
        if (!match.Success || !DateTime.TryParseExact(match.Groups[1].Value.PadRight(14, '0'),
            "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var value)) return false;
        var zone = match.Groups[2].Value;
        // Without an offset the time is taken as local, and local times skipped by a
        // daylight-saving change are rejected.
        if (zone.Length == 0 && TimeZoneInfo.Local.IsInvalidTime(value)) return false;
        var offset = zone.Length == 0 ? TimeZoneInfo.Local.GetUtcOffset(value) : TimeSpan.Zero;
        if (zone.Length == 5)
        {
            if (!int.TryParse(zone[1..3], out var hours) || !int.TryParse(zone[3..], out var minutes) ||
                hours > 14 || minutes >= 60 || hours == 14 && minutes != 0) return false;
            offset = new TimeSpan(hours, minutes, 0) * (zone[0] == '-' ? -1 : 1);
        }
        date = new DateTimeOffset(value, offset);
        return true;
    }
}

/*
 * Matches guide labels to playlist channels by building normalized name variants. Keys strips
 * region prefixes, quality tags and country suffixes, and ChannelIndex stores both exact EpgId
 * entries and these alias keys. Find tries exact ids for every label before it tries any alias,
 * and aliases shared by unrelated channels never match.
 */
using System.Net;
using System.Text.RegularExpressions;
using BrilaVan.Windows.Models;

namespace BrilaVan.Windows.Services;

internal static class EpgNameMatcher
{
    private static readonly Regex Region = new(@"^(?:[A-Z]{2,3})\s*(?:\||:|-)\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Quality = new(@"\s*(?:\[(?:HD|FHD|FULL HD|UHD|SD|4K|8K|HEVC)\]|\((?:HD|FHD|FULL HD|UHD|SD|4K|8K|HEVC)\)|(?:HD|FHD|FULL HD|UHD|SD|4K|8K|HEVC))\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Country = new(@"\.[a-z]{2}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Callsign = new(@"\b[KW][A-Z]{2,4}(?:-TV)?\b", RegexOptions.Compiled);

    /// <summary>
    /// Identity of a channel: the trimmed EpgId, else TvgName, else Name.
    /// </summary>
    public static string Key(Channel c) =>
        string.IsNullOrWhiteSpace(c.EpgId)
            ? string.IsNullOrWhiteSpace(c.TvgName) ? c.Name.Trim() : c.TvgName.Trim()
            : c.EpgId.Trim();

    public static string Normalize(string? raw)
    {
        // For example, "A&amp;E" decodes to "A&E", becomes "A AND E", and then the runs of other
        // characters collapse to single spaces.
        var normalized = WebUtility.HtmlDecode(raw ?? "").Trim().ToUpperInvariant().Replace("&", " AND ");
        return Regex.Replace(normalized, @"[^\p{L}\p{N}]+", " ").Trim();
    }

    public static IEnumerable<string> Keys(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) yield break;
        var original = value.Trim();
        var shortName = Region.Replace(original, "").Trim();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // "US | CNN HD" yields "US CNN HD", "CNN HD", "US CNN" and "CNN". Callsign matching is
        // case-sensitive and runs on the raw short name.
        foreach (var candidate in new[] { original, shortName, Quality.Replace(original, ""), Quality.Replace(shortName, ""), Country.Replace(original, ""), Country.Replace(shortName, "") }.Concat(Callsign.Matches(shortName).Select(m => m.Value)))
        {
            var key = Normalize(candidate);
            // Blank and repeated keys are dropped, so each key is yielded once.
            if (key.Length > 0 && seen.Add(key)) yield return key;
        }
    }

    internal sealed class ChannelIndex
    {
        private readonly Dictionary<string, Channel> _exact = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A null value marks an alias claimed by channels with different Key values. That entry
        /// stays null, so later channels cannot take it back.
        /// </summary>
        private readonly Dictionary<string, Channel?> _aliases = new(StringComparer.Ordinal);

        public ChannelIndex(IEnumerable<Channel> channels)
        {
            foreach (var channel in channels)
            {
                if (!string.IsNullOrWhiteSpace(channel.EpgId)) _exact.TryAdd(channel.EpgId.Trim(), channel);
                foreach (var alias in Keys(channel.TvgName).Concat(Keys(channel.Name)))
                {
                    // If two channels share the same Key, the first one added keeps the alias.
                    if (!_aliases.TryAdd(alias, channel))
                    {
                        var existing = _aliases[alias];
                        if (existing is not null && !string.Equals(Key(existing), Key(channel), StringComparison.OrdinalIgnoreCase))
                            _aliases[alias] = null;
                    }
                }
            }
        }

        public Channel? Find(params string?[] labels)
        {
            // Exact ids win over aliases even when they come from a later label.
            foreach (var label in labels.Where(label => !string.IsNullOrWhiteSpace(label)))
            {
                if (_exact.TryGetValue(label!.Trim(), out var channel)) return channel;
            }
            foreach (var label in labels)
            {
                // Keys yields nothing for null or blank labels, so those need no filter here.
                foreach (var alias in Keys(label) )
                {
                    if (_aliases.TryGetValue(alias, out var channel) && channel is not null) return channel;
                }
            }
            return null;
        }
    }
}

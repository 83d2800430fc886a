/*
 * Holds the filter settings for the internet catalog and applies them in three ways: as a TMDB
 * discover route, as a metadata locale, and as local checks on feed items and catalog rows. Read
 * builds an instance from a JSON object and normalizes the country codes, ids and numbers it
 * finds. DiscoverRoute turns the settings into a query string, and CatalogKey embeds the movie
 * form of that route. The two Allows overloads re-apply a subset of the same rules locally.
 * MetadataLanguage uses only the first region to choose a locale.
 */
using System.Text.Json.Nodes;

namespace BrilaVan.Windows.Models;

/// <summary>
/// Geo filter for the internet catalog. Regions are sent to TMDB discover as origin_country.
/// </summary>
public sealed class ServiceVodPreferences
{
    /// <summary>
    /// Order matters, because MetadataLanguage reads only the first entry. When loaded through
    /// Read, entries are trimmed, upper-case, two-letter codes with no duplicates.
    /// </summary>
    public List<string> Regions { get; set; } = new();
    /// <summary>
    /// Case-insensitive, so the check in Allows matches "de" against a stored "DE". Read builds it
    /// with the same comparer.
    /// </summary>
    public HashSet<string> ExcludeCountries { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool IncludeAdult { get; set; }
    /// <summary>
    /// Defaults to true, and Read keeps it true when the key is absent, so an older or empty
    /// settings object still shows both movies and series.
    /// </summary>
    public bool IncludeMovie { get; set; } = true;
    public bool IncludeSeries { get; set; } = true;
    /// <summary>
    /// Included genre ids are joined with "|" in the route, while excluded genre ids are joined
    /// with ",".
    /// </summary>
    public HashSet<int> IncludeGenres { get; set; } = new();
    public HashSet<int> ExcludeGenres { get; set; } = new();
    public HashSet<int> IncludeKeywords { get; set; } = new();
    public HashSet<int> ExcludeKeywords { get; set; } = new();
    /// <summary>
    /// Bounds are whole, inclusive years. DiscoverRoute widens them to the first and last day of
    /// that year.
    /// </summary>
    public int? MinYear { get; set; }
    public int? MaxYear { get; set; }
    public double? MinRating { get; set; }
    public double? MaxRating { get; set; }
    public int? MinRuntime { get; set; }
    public int? MaxRuntime { get; set; }
    /// <summary>
    /// An empty string means no language filter. Both DiscoverRoute and Allows skip the check when
    /// the length is zero.
    /// </summary>
    public string Language { get; set; } = "";
    public string WatchRegion { get; set; } = "";
    /// <summary>
    /// HasRestrictions and Read compare against this same literal, so changing the default means
    /// changing all three.
    /// </summary>
    public string SortBy { get; set; } = "popularity.desc";

    /// <summary>
    /// Anything that is not a JSON object yields all defaults. A missing or blank sortBy falls back
    /// to popularity.desc, and the movie and series toggles stay on unless their key is present.
    /// </summary>
    public static ServiceVodPreferences Read(JsonNode? node)
    {
        if (node is not JsonObject) return new ServiceVodPreferences();
        return new ServiceVodPreferences
        {
            Regions = countries(node, "regions").ToList(),
            ExcludeCountries = countries(node, "excludeCountries").ToHashSet(StringComparer.OrdinalIgnoreCase),
            IncludeAdult = JsonRead.Bool(node, "includeAdult"),
            IncludeMovie = node["includeMovie"] is null || JsonRead.Bool(node, "includeMovie"),
            IncludeSeries = node["includeSeries"] is null || JsonRead.Bool(node, "includeSeries"),
            IncludeGenres = ids(node, "includeGenres"),
            ExcludeGenres = ids(node, "excludeGenres"),
            IncludeKeywords = ids(node, "includeKeywords"),
            ExcludeKeywords = ids(node, "excludeKeywords"),
            MinYear = number(node, "minYear"),
            MaxYear = number(node, "maxYear"),
            MinRating = fraction(node, "minRating"),
            MaxRating = fraction(node, "maxRating"),
            MinRuntime = number(node, "minRuntime"),
            MaxRuntime = number(node, "maxRuntime"),
            Language = JsonRead.Str(node, "language"),
            WatchRegion = JsonRead.Str(node, "watchRegion"),
            SortBy = string.IsNullOrWhiteSpace(JsonRead.Str(node, "sortBy")) ? "popularity.desc" : JsonRead.Str(node, "sortBy"),
        };
    }

    /// <summary>
    /// TMDB metadata locale derived from the user's first region so titles, overviews,
    /// and posters come back localized. Countries without a mapped language use English;
    /// a missing or invalid region gives en-US.
    /// </summary>
    internal string MetadataLanguage
    {
        get
        {
            // The first region is trimmed and upper-cased, so "de" becomes "DE" and the method
            // returns "de-DE". An empty list gives null, which fails the next check.
            var country = Regions.FirstOrDefault()?.Trim().ToUpperInvariant();
            // Anything other than exactly two ASCII letters, such as "USA", "1A" or null, returns
            // "en-US" without reaching the switch.
            if (country is not { Length: 2 } || country.Any(c => c is < 'A' or > 'Z')) return "en-US";
            var lang = country switch
            {
                "NA" => "af",
                "GH" => "ak",
                "ET" => "am",
                "AE" or "BH" or "DZ" or "EG" or "EH" or "IQ" or "JO" or "KM" or "KW" or "LB"
                or "LY" or "MA" or "MR" or "OM" or "PS" or "QA" or "SA" or "SD" or "SY" or "TD"
                or "TN" or "YE" => "ar",
                "AZ" => "az",
                "BY" => "be",
                "BG" => "bg",
                "VU" => "bi",
                "ML" => "bm",
                "BD" => "bn",
                "BA" => "bs",
                "AD" => "ca",
                "CZ" => "cs",
                "DK" => "da",
                "AT" or "CH" or "DE" or "LI" => "de",
                "MV" => "dv",
                "BT" => "dz",
                "CY" or "GR" => "el",
                "AR" or "BO" or "CL" or "CO" or "CR" or "CU" or "DO" or "EC" or "ES" or "GQ"
                or "GT" or "HN" or "MX" or "NI" or "PA" or "PE" or "PR" or "PY" or "SV" or "UY"
                or "VE" => "es",
                "EE" => "et",
                "AF" or "IR" => "fa",
                "FI" => "fi",
                "FO" => "fo",
                "BF" or "BJ" or "BL" or "CD" or "CG" or "CI" or "CM" or "DJ" or "FR" or "GA"
                or "GF" or "GN" or "GP" or "LU" or "MC" or "MF" or "MQ" or "MU" or "NC" or "PF"
                or "PM" or "RE" or "SC" or "TF" or "TG" or "WF" or "YT" => "fr",
                "NE" => "ha",
                "IL" => "he",
                "IN" => "hi",
                "HR" => "hr",
                "HT" => "ht",
                "HU" => "hu",
                "AM" => "hy",
                "ID" => "id",
                "IS" => "is",
                "IT" or "SM" or "VA" => "it",
                "JP" => "ja",
                "GE" => "ka",
                "KZ" => "kk",
                "GL" => "kl",
                "KH" => "km",
                "KP" or "KR" => "ko",
                "KG" => "ky",
                "LA" => "lo",
                "LT" => "lt",
                "LV" => "lv",
                "MG" => "mg",
                "MK" => "mk",
                "MN" => "mn",
                "BN" or "CC" or "MY" => "ms",
                "MT" => "mt",
                "MM" => "my",
                "NP" => "ne",
                "AW" or "BE" or "BQ" or "CW" or "NL" or "SR" or "SX" => "nl",
                "BV" or "NO" or "SJ" => "no",
                "PL" => "pl",
                "AO" or "BR" or "CV" or "GW" or "MZ" or "PT" or "ST" or "TL" => "pt",
                "BI" => "rn",
                "MD" or "RO" => "ro",
                "RU" => "ru",
                "RW" => "rw",
                "CF" => "sg",
                "LK" => "si",
                "SK" => "sk",
                "SI" => "sl",
                "WS" => "sm",
                "ZW" => "sn",
                "SO" => "so",
                "AL" or "XK" => "sq",
                "ME" or "RS" => "sr",
                "LS" => "st",
                "AX" or "SE" => "sv",
                "KE" or "TZ" => "sw",
                "TJ" => "tg",
                "TH" => "th",
                "ER" => "ti",
                "TM" => "tk",
                "PH" => "tl",
                "TO" => "to",
                "TR" => "tr",
                "UA" => "uk",
                "PK" => "ur",
                "UZ" => "uz",
                "VN" => "vi",
                "SN" => "wo",
                "CN" or "HK" or "MO" or "TW" => "zh",
                _ => "en",
            };
            // The language prefix is paired with the country. For example, "BR" gives "pt-BR".
            // "US" is not listed, so it falls to "en" and gives "en-US".
            return lang + "-" + country;
        }
    }

    /// <summary>
    /// Key identifying the catalog query: the content type toggles plus the movie discover route.
    /// </summary>
    internal string CatalogKey => $"{IncludeMovie}/{IncludeSeries}/{DiscoverRoute("movie")}";

    /// <summary>
    /// False when every filter is at its default, i.e. nothing refines the catalog.
    /// </summary>
    public bool HasRestrictions =>
        Regions.Count > 0 || ExcludeCountries.Count > 0 || IncludeAdult || !IncludeMovie || !IncludeSeries ||
        IncludeGenres.Count > 0 || ExcludeGenres.Count > 0 || IncludeKeywords.Count > 0 || ExcludeKeywords.Count > 0 ||
        MinYear != null || MaxYear != null || MinRating != null || MaxRating != null ||
        MinRuntime != null || MaxRuntime != null || Language.Length > 0 || WatchRegion.Length > 0 ||
        SortBy != "popularity.desc";

    /// <summary>
    /// TMDB discover as a route under the catalog proxy, e.g. discover/movie?…
    /// Multiple regions use pipe (OR), matching TMDB docs.
    /// </summary>
    public string DiscoverRoute(string kind)
    {
        // Any kind other than "movie" produces the tv route and the first_air_date keys.
        var movie = kind == "movie";
        // sort_by and include_adult are always sent. Every other parameter is added only when its
        // filter is set.
        var kv = new List<(string K, string V)>
        {
            ("sort_by", SortBy),
            ("include_adult", IncludeAdult ? "true" : "false"),
        };
        // Pipe-joined codes mean any of them may match. For example, Regions DE and FR give
        // with_origin_country=DE|FR before escaping.
        if (Regions.Count > 0) kv.Add(("with_origin_country", string.Join("|", Regions)));
        if (ExcludeCountries.Count > 0) kv.Add(("without_origin_country", string.Join("|", ExcludeCountries)));
        if (IncludeGenres.Count > 0) kv.Add(("with_genres", string.Join("|", IncludeGenres)));
        // Exclusions are comma-joined, unlike the pipe-joined inclusion lists.
        if (ExcludeGenres.Count > 0) kv.Add(("without_genres", string.Join(",", ExcludeGenres)));
        if (IncludeKeywords.Count > 0) kv.Add(("with_keywords", string.Join("|", IncludeKeywords)));
        if (ExcludeKeywords.Count > 0) kv.Add(("without_keywords", string.Join(",", ExcludeKeywords)));
        if (Language.Length > 0) kv.Add(("with_original_language", Language));
        if (WatchRegion.Length > 0) kv.Add(("watch_region", WatchRegion));
        // MinYear 1990 becomes primary_release_date.gte=1990-01-01 for movies, or
        // first_air_date.gte=1990-01-01 for tv.
        if (MinYear != null) kv.Add((movie ? "primary_release_date.gte" : "first_air_date.gte", MinYear + "-01-01"));
        if (MaxYear != null) kv.Add((movie ? "primary_release_date.lte" : "first_air_date.lte", MaxYear + "-12-31"));
        // Invariant culture keeps 7.5 as "7.5" under locales that would print "7,5".
        if (MinRating != null) kv.Add(("vote_average.gte", MinRating.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (MaxRating != null) kv.Add(("vote_average.lte", MaxRating.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (MinRuntime != null) kv.Add(("with_runtime.gte", MinRuntime.ToString()!));
        if (MaxRuntime != null) kv.Add(("with_runtime.lte", MaxRuntime.ToString()!));
        // Each key and value is percent-escaped separately. The pipe in "DE|FR" therefore travels
        // as "DE%7CFR", and the "&" and "=" separators stay unescaped.
        return "discover/" + (movie ? "movie" : "tv") + "?" +
               string.Join("&", kv.Select(kv => Uri.EscapeDataString(kv.K) + "=" + Uri.EscapeDataString(kv.V)));
    }

    /// <summary>Client-side mirror of discover query for feed JSON items (type, adult, genres, regions, language, year, rating).</summary>
    public bool Allows(JsonNode item, string type)
    {
        // A type other than movie, tv or series is not affected by the content toggles.
        if ((type == "movie" && !IncludeMovie) || ((type == "tv" || type == "series") && !IncludeSeries)) return false;
        if (JsonRead.Bool(item, "adult") && !IncludeAdult) return false;
        // When include genres are set, an item needs at least one matching id. An item with no
        // genre_ids is rejected, because Any over an empty list is false.
        if (IncludeGenres.Count > 0 && !JsonRead.Items(item, "genre_ids").Any(id =>
            int.TryParse(id.ToString(), out var n) && IncludeGenres.Contains(n))) return false;
        if (JsonRead.Items(item, "genre_ids").Any(id => int.TryParse(id.ToString(), out var n) && ExcludeGenres.Contains(n))) return false;
        var codes = JsonRead.Strings(item, "origin_country");
        // Items without origin_country pass the region filter. Codes are compared
        // case-insensitively against Regions.
        if (Regions.Count > 0 && codes.Count > 0 && !codes.Any(code => Regions.Contains(code, StringComparer.OrdinalIgnoreCase))) return false;
        // The check goes through the set's own case-insensitive comparer. Any excluded code among
        // the item's countries rejects it.
        if (codes.Any(ExcludeCountries.Contains)) return false;
        if (Language.Length > 0 && !string.Equals(JsonRead.Str(item, "original_language"), Language, StringComparison.OrdinalIgnoreCase)) return false;
        // The year is taken from the first four characters of the date, so "2014-05-02" gives
        // 2014. A date that is shorter or non-numeric skips both year bounds.
        var date = JsonRead.Str(item, type == "tv" || type == "series" ? "first_air_date" : "release_date");
        if (date.Length >= 4 && int.TryParse(date[..4], out var year))
        {
            if (MinYear is { } lo && year < lo) return false;
            if (MaxYear is { } hi && year > hi) return false;
        }
        // vote_average is read as text and parsed with invariant culture. If parsing fails, the
        // item passes both rating bounds.
        if (double.TryParse(JsonRead.Str(item, "vote_average"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var vote))
        {
            if (MinRating is { } rl && vote < rl) return false;
            if (MaxRating is { } rh && vote > rh) return false;
        }
        return true;
    }

    /// <summary>Catalog rows use watchlist-style fields; only the type, year and genre filters apply.</summary>
    public bool Allows(VodItem item)
    {
        // Uses the same type rule as the feed overload. Rows of any other media type pass.
        if ((item.MediaType == "movie" && !IncludeMovie) || (item.MediaType is "series" or "tv" && !IncludeSeries)) return false;
        // A Year that does not parse as an integer skips both bounds instead of rejecting the row.
        if (int.TryParse(item.Year, out var year))
        {
            if (MinYear is { } lo && year < lo) return false;
            if (MaxYear is { } hi && year > hi) return false;
        }
        // GenreIds is a comma-separated string. Unparseable and non-positive entries are dropped,
        // so "28,abc,0,12" yields [28, 12].
        var ids = item.GenreIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var n) ? n : 0).Where(n => n > 0).ToArray();
        // Unlike the feed overload, a row with no genre ids passes the include-genre filter.
        if (IncludeGenres.Count > 0 && ids.Length > 0 && !ids.Any(IncludeGenres.Contains)) return false;
        if (ids.Any(ExcludeGenres.Contains)) return false;
        return true;
    }

    /// <summary>
    /// Unparseable and non-positive values are discarded, so ["18", "x", -3] yields {18}.
    /// </summary>
    internal static HashSet<int> ids(JsonNode? root, string field) =>
        JsonRead.Items(root, field).Select(n => int.TryParse(n.ToString(), out var i) ? i : 0).Where(i => i > 0).ToHashSet();

    /// <summary>
    /// Each code is trimmed and upper-cased, so " gb " becomes "GB". Codes that are not two A–Z
    /// letters, such as "UK1", are dropped. Duplicates are removed with the first occurrence kept
    /// in place, which preserves which region comes first.
    /// </summary>
    internal static IEnumerable<string> countries(JsonNode? root, string field) =>
        JsonRead.Strings(root, field)
            .Select(country => country.Trim().ToUpperInvariant())
            .Where(country => country.Length == 2 && country.All(c => c >= 'A' && c <= 'Z'))
            .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// A missing or non-integer value gives null, which every consumer treats as no bound.
    /// </summary>
    internal static int? number(JsonNode? root, string field) =>
        int.TryParse(JsonRead.Str(root, field), out var n) ? n : null;

    /// <summary>
    /// Parsed with invariant culture, so "7.5" gives 7.5 and anything unparseable gives null.
    /// </summary>
    internal static double? fraction(JsonNode? root, string field) =>
        double.TryParse(JsonRead.Str(root, field), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
}

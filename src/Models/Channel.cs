/*
 * Immutable record types carry live channel, on-demand title and programme-guide data, and their
 * ToString overrides give a one-line text form of each item.
 */
namespace BrilaVan.Windows.Models;

/// <summary>Live TV channel.</summary>
public sealed record Channel(string Name, string StreamUrl, string Group, string Logo, string EpgId) {
    public string TvgName { get; init; } = "";

    public override string ToString() => Name;
}

/// <summary>VOD title: movies and series.</summary>
public sealed record VodItem(
    long Id,
    string Title,
    string Description,
    string PosterUrl,
    string PlaybackUrl,
    string MediaType,
    string Year,
    string ExternalId) {
    public string GenreIds { get; init; } = "";
    public string Genres { get; init; } = "";
    public string CatalogCategory { get; init; } = "";

    /// <summary>
    /// Joins title, year and media type with spaced middle dots, so Title "Dune", Year "2021" and
    /// MediaType "movie" give "Dune  ·  2021  ·  movie".
    /// </summary>
    public override string ToString() => $"{Title}  ·  {Year}  ·  {MediaType}";
}

/// <summary>Single EPG row for a channel.</summary>
public sealed record EpgEntry(
    string ChannelId,
    DateTimeOffset Start,
    DateTimeOffset End,
    string Title,
    string Description) {
    /// <summary>
    /// Both times are converted to the machine's local zone before 24-hour formatting, so
    /// 20:00–21:00 UTC reads 22:00–23:00 at UTC+2.
    /// </summary>
    public override string ToString() => $"{Start.ToLocalTime():HH:mm}–{End.ToLocalTime():HH:mm}   {Title}";
}

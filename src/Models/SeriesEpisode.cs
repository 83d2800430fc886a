/*
 * Immutable season and episode records that format metadata for display, using generated labels
 * when names or titles are blank.
 */
using System.Linq;

namespace BrilaVan.Windows.Models;

public sealed record SeriesSeason(
    int Number,
    string Name,
    int EpisodeCount)
{
    /// <summary>
    /// A blank name falls back to "Specials" for season 0, otherwise to a label such as "Season 3".
    /// </summary>
    public override string ToString()
        => !string.IsNullOrWhiteSpace(Name)
            ? Name
            : Number == 0 ? "Specials" : $"Season {Number}";
}

public sealed record SeriesEpisode(
    int Season,
    int Number,
    string Title,
    string Description,
    string StillUrl,
    string AirDate,
    int RuntimeMinutes)
{
    public string Badge => $"E{Number}";
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title)
        ? $"Episode {Number}"
        : Title;
    /// <summary>
    /// Blank parts are dropped before joining, so a missing air date leaves just "45 min" with no
    /// separator.
    /// </summary>
    public string Meta => string.Join(
        "  •  ",
        new[]
        {
            AirDate,
            RuntimeMinutes > 0 ? $"{RuntimeMinutes} min" : ""
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
}

namespace BrilaVan.Windows.Models;

/// <summary>One person credited on a VOD title (cast or crew).</summary>
public sealed record VodCredit(string Name, string Role, string PortraitUrl)
{
    /// <summary>
    /// TMDB person id when known, 0 otherwise.
    /// </summary>
    public long PersonId { get; init; }
}

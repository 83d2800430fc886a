namespace BrilaVan.Windows.Services;

public sealed record SportsHubLeague(string Code, int Count)
{
    public override string ToString() => $"{Code}  ·  {Count} sources";
}

public sealed record SportsHubSource(
    long Id,
    string League,
    string Title,
    string MatchText,
    string PlaybackType,
    string PlaybackUrl,
    int Priority)
{
    public string Caption => $"{Title}   •   {PlaybackType.ToUpperInvariant()}   •   priority {Priority}";

    public override string ToString() => Caption;
}

public sealed record SportsHubGame(
    string Id,
    string League,
    string Home,
    string Away,
    string HomeShort,
    string AwayShort,
    string HomeScore,
    string AwayScore,
    string State,
    string Status,
    string HomeLogo = "",
    string AwayLogo = "")
{
    public string ScoreLine => State == "pre" ? "VS" : $"{AwayScore} – {HomeScore}";
    public string ActionLabel => State switch
    {
        "post" => "▶ Replay",
        "pre" => "▶ Find",
        _ => "▶ Watch",
    };
    public string StateLabel => State switch
    {
        "in" => "● LIVE",
        "post" => "FINAL",
        _ => "UPCOMING",
    };
    public string Caption => $"{League}    {Away}  {AwayScore}  –  {HomeScore}  {Home}    ·    {Status}";
    public string Matchup => $"{Away} vs {Home}";
    public bool InProgress => State.Equals("in", System.StringComparison.OrdinalIgnoreCase);

    public override string ToString() => Caption;
}

// SKELETON (issue "Sports"): signatures from the callers; the bodies are still to be written.
public sealed class SportsHubService
{
    public SportsHubService(LocalState state) => throw new NotImplementedException();
    public Task<IReadOnlyList<SportsHubGame>> GetScoresAsync(bool force) => throw new NotImplementedException();
    public Task<IReadOnlyList<(string, string, string)>> GetStatsAsync(SportsHubGame game) => throw new NotImplementedException();
    public Task<IEnumerable<SportsHubLeague>> GetLeaguesAsync(BrilaVan.Windows.Models.ClientSession session, CancellationToken token) => throw new NotImplementedException();
    public Task<IReadOnlyList<SportsHubSource>> GetSourcesAsync(BrilaVan.Windows.Models.ClientSession session, string league, CancellationToken token) => throw new NotImplementedException();
    public static IEnumerable<SportsHubSource> ForGame(SportsHubGame game, IReadOnlyList<SportsHubSource> sources) => throw new NotImplementedException();
}

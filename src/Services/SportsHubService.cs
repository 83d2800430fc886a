/*
 * Fetches each league's scoreboard from a public JSON feed, turns it into game records, and pairs
 * those games with the streaming sources the account imported. GetScoresAsync queries every league
 * in the table at once and caches the merged list for two minutes. GetStatsAsync uses the same
 * table to find a game's summary path. GetLeaguesAsync and GetSourcesAsync each fetch a fresh
 * source list through GetImportedSourcesAsync, and ForGame ranks those sources against a game by
 * normalized name matching. The Read methods are static parsers kept apart from the network calls.
 */
using System.Text.Json.Nodes;
using BrilaVan.Windows.Models;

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
    /// <summary>
    /// A game in state "pre" has no score yet, so it shows "VS"; otherwise the away score comes
    /// first, so away 3 and home 7 give "3 – 7".
    /// </summary>
    public string ScoreLine => State == "pre" ? "VS" : $"{AwayScore} – {HomeScore}";
    /// <summary>
    /// Any state other than "post" or "pre", including an empty one, gets the Watch label;
    /// StateLabel likewise falls back to UPCOMING for anything but "in" and "post".
    /// </summary>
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

/// <summary>Scores from an unofficial public scoreboard feed, and the Sports Bot sources the account imported in Master.</summary>
public sealed class SportsHubService
{
    private const string Feed = "https://site.api.espn.com/apis/site/v2/sports/";
    /// <summary>
    /// The codes become SportsHubGame.League, which GetStatsAsync looks up here and ForGame
    /// compares with source leagues; each path is appended to Feed to build a request.
    /// </summary>
    private static readonly (string Code, string Path)[] Leagues =
    [
        ("NFL", "football/nfl"), ("NCAAF", "football/college-football"), ("NBA", "basketball/nba"), ("WNBA", "basketball/wnba"),
        ("NCAAM", "basketball/mens-college-basketball"), ("NCAAW", "basketball/womens-college-basketball"), ("NHL", "hockey/nhl"),
        ("MLB", "baseball/mlb"), ("MLS", "soccer/usa.1"), ("EPL", "soccer/eng.1"), ("UCL", "soccer/uefa.champions")
    ];

    private readonly HttpClient _http = TorConnection.CreateHttpClient(TimeSpan.FromSeconds(10));
    private readonly BrilaVanApi _api;
    /// <summary>
    /// Null until the first fetch; together with _scoresUpdated it forms the two-minute cache read
    /// by GetScoresAsync.
    /// </summary>
    private IReadOnlyList<SportsHubGame>? _scores;
    private DateTimeOffset _scoresUpdated;

    public SportsHubService(LocalState state) => _api = new BrilaVanApi(state);

    /// <summary>Every league's games of the day; a league whose feed fails is left out, and the last good list is kept when all fail.</summary>
    public async Task<IReadOnlyList<SportsHubGame>> GetScoresAsync(bool force)
    {
        // Only a non-forced call within two minutes of the last refresh is served from the cache;
        // force always refetches.
        if (!force && _scores is not null && DateTimeOffset.UtcNow - _scoresUpdated < TimeSpan.FromMinutes(2)) return _scores;
        // All leagues are requested in parallel, and any failure in one of them (network, HTTP
        // status or parse) becomes an empty list, so that league is simply absent.
        var results = await Task.WhenAll(Leagues.Select(async league =>
        {
            try { return ReadScoreboard(league.Code, await GetJsonAsync(league.Path + "/scoreboard")).ToList(); }
            catch { return new List<SportsHubGame>(); }
        })).ConfigureAwait(false);
        // If every league came back empty, the previous list is kept; on the very first call an
        // empty list is stored instead, so callers never get null. The timestamp is updated either
        // way, so a kept list is served for another two minutes.
        if (results.Any(x => x.Count > 0) || _scores is null) _scores = results.SelectMany(x => x).ToList();
        _scoresUpdated = DateTimeOffset.UtcNow;
        return _scores;
    }

    /// <summary>The game's box score: (stat label, away value, home value).</summary>
    public async Task<IReadOnlyList<(string Label, string Away, string Home)>> GetStatsAsync(SportsHubGame game)
    {
        // When no league matches, the default tuple has a null Path, so an unknown league yields
        // no stats; feed errors here are not caught and reach the caller.
        var path = Leagues.FirstOrDefault(x => x.Code == game.League).Path;
        if (path is null) return [];
        return ReadBoxScore(await GetJsonAsync(path + "/summary?event=" + Uri.EscapeDataString(game.Id)));
    }

    /// <summary>
    /// Sources are not cached, so each call goes back to the account's server.
    /// </summary>
    public async Task<IEnumerable<SportsHubLeague>> GetLeaguesAsync(ClientSession session, CancellationToken token) =>
        (await GetImportedSourcesAsync(session, token)).GroupBy(x => x.League).Select(g => new SportsHubLeague(g.Key, g.Count()));

    public async Task<IReadOnlyList<SportsHubSource>> GetSourcesAsync(ClientSession session, string league, CancellationToken token) =>
        (await GetImportedSourcesAsync(session, token)).Where(x => x.League == league).ToList();

    /// <summary>The league's sources for this game (their text names one of its teams) first, then the league-wide ones (no match text).</summary>
    public static IEnumerable<SportsHubSource> ForGame(SportsHubGame game, IReadOnlyList<SportsHubSource> sources) => sources
        .Where(x => x.League.Equals(game.League, StringComparison.OrdinalIgnoreCase))
        .Select(x => (Source: x, Text: NormalizeForNameMatch(x.MatchText + " " + x.Title)))
        .Select(x => (x.Source, Names: MentionsName(x.Text, game.Home, game.HomeShort) || MentionsName(x.Text, game.Away, game.AwayShort)))
        .Where(x => x.Names || string.IsNullOrWhiteSpace(x.Source.MatchText))
        .OrderByDescending(x => x.Names)
        .Select(x => x.Source);

    /// <summary>
    /// Lowercases, turns every non-letter or non-digit into a space, collapses the gaps and pads
    /// one space on each side, so Contains matches only whole words: "L.A. Lakers!" becomes " l a
    /// lakers ".
    /// </summary>
    internal static string NormalizeForNameMatch(string input) =>
        " " + string.Join(" ", input.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ')
            .Aggregate("", (a, b) => a + b).Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";

    /// <summary>
    /// A name counts if the text holds the full name, its last word or the abbreviation, each as
    /// whole words; the length gates keep very short names from matching too much. For "Boston
    /// Celtics"/"BOS", the text " celtics at knicks " matches through " celtics ".
    /// </summary>
    internal static bool MentionsName(string text, string name, string abbreviation)
    {
        var fullName = NormalizeForNameMatch(name);
        var lastWord = NormalizeForNameMatch(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "");
        var shortName = NormalizeForNameMatch(abbreviation);
        return (name.Length >= 4 && text.Contains(fullName, StringComparison.Ordinal)) ||
            (lastWord.Trim().Length >= 4 && text.Contains(lastWord, StringComparison.Ordinal)) ||
            (abbreviation.Length >= 3 && text.Contains(shortName, StringComparison.Ordinal));
    }

    /// <summary>
    /// Throws on a non-success status or a JSON null body; GetScoresAsync catches this per league,
    /// GetStatsAsync does not.
    /// </summary>
    private async Task<JsonNode> GetJsonAsync(string path)
    {
        using var response = await _http.GetAsync(Feed + path).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
            ?? throw new InvalidOperationException("Empty score feed.");
    }

    /// <summary>Master → Sports Bot Sources: every source the account imported, through the account's own server.</summary>
    private async Task<List<SportsHubSource>> GetImportedSourcesAsync(ClientSession session, CancellationToken token)
    {
        // The plan check comes before any network call.
        if (!session.Allows("liveTv")) throw new InvalidOperationException("Sports are not included in this service's plan.");
        // Managed-operator accounts and direct accounts call different server methods, but both
        // replies are parsed the same way by ReadSources.
        var data = session.Mode == AccountMode.ManagedOperator
            ? await _api.ManagedCall(session, "sports_sources", ct: token)
            : await _api.DirectCall(session, "gc_sports_sources", ct: token);
        return ReadSources(data);
    }

    internal static List<SportsHubSource> ReadSources(JsonNode data) => JsonRead.Items(data, "sources").Select(x => new SportsHubSource(
        JsonRead.Long(x, "id"), JsonRead.Str(x, "league"), JsonRead.Str(x, "title"), JsonRead.Str(x, "match_text"),
        JsonRead.Str(x, "playback_type"), JsonRead.Str(x, "playback_url"), (int)JsonRead.Long(x, "priority"))).ToList();

    internal static IEnumerable<SportsHubGame> ReadScoreboard(string league, JsonNode feed) => JsonRead.Items(feed, "events").Select(e =>
    {
        // Only the first competition of each event is read.
        var competitors = JsonRead.Items(JsonRead.Items(e, "competitions").FirstOrDefault()!, "competitors").ToList();
        var home = competitors.FirstOrDefault(c => JsonRead.Str(c, "homeAway") == "home");
        var away = competitors.FirstOrDefault(c => JsonRead.Str(c, "homeAway") == "away");
        // Events without both a home and an away competitor yield null, and OfType at the end
        // drops them.
        if (home is null || away is null) return null;
        var status = e["status"]?["type"];
        return new SportsHubGame(JsonRead.Str(e, "id"), league,
            JsonRead.Str(home["team"]!, "displayName"), JsonRead.Str(away["team"]!, "displayName"),
            JsonRead.Str(home["team"]!, "abbreviation"), JsonRead.Str(away["team"]!, "abbreviation"),
            JsonRead.Str(home, "score"), JsonRead.Str(away, "score"),
            JsonRead.Str(status!, "state"), JsonRead.Str(status!, "shortDetail"),
            JsonRead.Str(home["team"]!, "logo"), JsonRead.Str(away["team"]!, "logo"));
    }).OfType<SportsHubGame>();

    internal static List<(string Label, string Away, string Home)> ReadBoxScore(JsonNode summary)
    {
        var teams = JsonRead.Items(summary["boxscore"]!, "teams").ToList();
        var home = teams.FirstOrDefault(t => JsonRead.Str(t, "homeAway") == "home");
        var away = teams.FirstOrDefault(t => JsonRead.Str(t, "homeAway") == "away");
        if (home is null || away is null) return [];
        // Home statistics are keyed by label, and a duplicate label keeps its first value. The
        // result follows the away team's order and keeps only non-empty labels that both teams
        // report, so away "Rebounds" 40 and home "Rebounds" 38 give ("Rebounds", "40", "38").
        var homeStats = JsonRead.Items(home, "statistics").GroupBy(s => JsonRead.Str(s, "label"))
            .ToDictionary(g => g.Key, g => JsonRead.Str(g.First(), "displayValue"));
        return JsonRead.Items(away, "statistics")
            .Where(s => JsonRead.Str(s, "label").Length > 0 && homeStats.ContainsKey(JsonRead.Str(s, "label")))
            .Select(s => (JsonRead.Str(s, "label"), JsonRead.Str(s, "displayValue"), homeStats[JsonRead.Str(s, "label")])).ToList();
    }
}

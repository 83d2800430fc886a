using System.Text.Json.Nodes;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows.Tests;

public class SportsTests
{
    private static JsonNode Team(string homeAway, string name, string abbreviation, string score) => new JsonObject
    {
        ["homeAway"] = homeAway, ["score"] = score,
        ["team"] = new JsonObject { ["displayName"] = name, ["abbreviation"] = abbreviation, ["logo"] = $"https://img.test/{abbreviation}.png" }
    };

    [Fact]
    public void ScoreboardFeedBecomesGamesWithHomeAndAwaySides()
    {
        var feed = new JsonObject
        {
            ["events"] = new JsonArray(
                new JsonObject
                {
                    ["id"] = "401",
                    ["competitions"] = new JsonArray(new JsonObject
                    {
                        ["competitors"] = new JsonArray(Team("home", "Boston Celtics", "BOS", "98"), Team("away", "Los Angeles Lakers", "LAL", "101"))
                    }),
                    ["status"] = JsonNode.Parse("""{"type":{"state":"in","shortDetail":"Q4 2:10"}}""")
                },
                new JsonObject
                {
                    ["id"] = "402",
                    ["competitions"] = new JsonArray(new JsonObject { ["competitors"] = new JsonArray(Team("home", "Only Home", "OH", "0")) }),
                    ["status"] = JsonNode.Parse("""{"type":{"state":"pre","shortDetail":"7:30 PM"}}""")
                })
        };

        var games = SportsHubService.ReadScoreboard("NBA", feed).ToList();

        var game = Assert.Single(games);
        Assert.Equal(new SportsHubGame("401", "NBA", "Boston Celtics", "Los Angeles Lakers", "BOS", "LAL", "98", "101", "in", "Q4 2:10",
            "https://img.test/BOS.png", "https://img.test/LAL.png"), game);
    }

    [Fact]
    public void BoxScorePairsEachAwayStatWithTheHomeOne()
    {
        var summary = JsonNode.Parse("""
            {"boxscore":{"teams":[
              {"homeAway":"home","statistics":[{"label":"FG","displayValue":"40-88"},{"label":"REB","displayValue":"45"},{"label":"","displayValue":"x"}]},
              {"homeAway":"away","statistics":[{"label":"FG","displayValue":"38-90"},{"label":"AST","displayValue":"22"},{"label":"REB","displayValue":"41"},{"label":"","displayValue":"y"}]}
            ]}}
            """)!;

        Assert.Equal([("FG", "38-90", "40-88"), ("REB", "41", "45")], SportsHubService.ReadBoxScore(summary));
        Assert.Empty(SportsHubService.ReadBoxScore(JsonNode.Parse("""{"header":{}}""")!));
    }

    [Fact]
    public void MasterSourcesAreReadFromTheServerResponse()
    {
        var data = JsonNode.Parse("""
            {"active":true,"sources":[
              {"id":7,"league":"NBA","title":"Court Cam","match_text":"Lakers","playback_type":"embed","playback_url":"https://play.test/7","priority":3},
              {"id":"8","league":"NHL","title":"Ice","playback_type":"hls","playback_url":"https://play.test/8.m3u8"}
            ]}
            """)!;

        var sources = SportsHubService.ReadSources(data);

        Assert.Equal(
        [
            new SportsHubSource(7, "NBA", "Court Cam", "Lakers", "embed", "https://play.test/7", 3),
            new SportsHubSource(8, "NHL", "Ice", "", "hls", "https://play.test/8.m3u8", 0)
        ], sources);
    }

    [Fact]
    public async Task MasterSourcesStayBehindTheLicenceGate()
    {
        var service = new SportsHubService(new LocalState());
        var noNetwork = new CancellationToken(true);
        var withoutLiveTv = new ClientSession { Mode = AccountMode.ManagedOperator, SessionToken = "t", DeviceId = "d" };
        var expiredTrial = new ClientSession { Mode = AccountMode.DirectBrilaVan, IsTrial = true, ExpiresAtMs = 1 };
        var trial = new ClientSession { Mode = AccountMode.DirectBrilaVan, IsTrial = true, ExpiresAtMs = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds() };

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetLeaguesAsync(withoutLiveTv, noNetwork));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetSourcesAsync(expiredTrial, "NBA", noNetwork));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetSourcesAsync(trial, "NBA", noNetwork));
    }

    [Fact]
    public void ForGamePicksTheGamesSourcesThenTheLeagueWideOnes()
    {
        var game = new SportsHubGame("1", "NBA", "Boston Celtics", "Los Angeles Lakers", "BOS", "LAL", "0", "0", "pre", "7:30 PM");
        SportsHubSource Source(long id, string league, string title, string matchText) => new(id, league, title, matchText, "hls", "https://play.test/" + id, 0);
        var leagueWide = Source(1, "NBA", "NBA Channel", "");
        var otherGame = Source(2, "NBA", "Heat at Knicks", "Miami Heat New York Knicks");
        var byLastWord = Source(3, "NBA", "Feed A", "lakers");
        var byAbbreviation = Source(4, "NBA", "BOS-LAL main feed", "");
        var otherLeague = Source(5, "NHL", "Boston Bruins", "");
        var tooShort = Source(6, "NBA", "Feed B", "LA");
        var partOfWord = Source(7, "NBA", "Feed C", "Celticsfan");

        var picked = SportsHubService.ForGame(game, [leagueWide, otherGame, byLastWord, byAbbreviation, otherLeague, tooShort, partOfWord]).ToList();

        Assert.Equal([byLastWord, byAbbreviation, leagueWide], picked);
    }
}

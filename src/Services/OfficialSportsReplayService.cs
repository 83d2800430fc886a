/*
 * Builds a list of sports videos by reading several YouTube channel Atom feeds and keeping only
 * entries whose titles mark them as full replays or highlights, then appending a fixed featured
 * list. GetVideosAsync runs LoadFeedAsync for every feed, at most three at a time, merges the
 * results, removes duplicates by URL and caches the merged list in instance fields for thirty
 * minutes. A feed that fails adds nothing, so one bad channel does not spoil the refresh. The
 * public static directory of catalog pages is separate from this fetch path, and Dispose releases
 * the one HttpClient that all feed requests share.
 */
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;

namespace BrilaVan.Windows.Services;

public sealed class OfficialSportsReplayService : IDisposable
{
    /// <summary>
    /// One client is shared by every feed request and released in Dispose; it is created by
    /// TorConnection.CreateHttpClient with a ten-second TimeSpan argument.
    /// </summary>
    private readonly HttpClient _http = TorConnection.CreateHttpClient(TimeSpan.FromSeconds(10));
    /// <summary>
    /// Catalog pages to browse, built from the SportsReplayEntry constructor's positional
    /// arguments: title, sport, provider, page URL, kind and access label. GetVideosAsync never
    /// adds these to its results.
    /// </summary>
    public static readonly IReadOnlyList<SportsReplayEntry> Directory = new List<SportsReplayEntry>
    {
        new("FIFA+ Archive","Soccer","FIFA+ Archive","https://www.plus.fifa.com/en/catalogue/archive","Official catalog","FREE SELECTION"),
        new("RugbyPass TV","Rugby","RugbyPass TV","https://rugbypass.tv/","Official catalog","FREE SIGN-IN"),
        new("Red Bull TV","Action Sports","Red Bull TV","https://www.redbull.com/us-en/live-events","Official catalog","FREE SELECTION"),
        new("Formula E Race Replays","Motorsports","Formula E Race Replays","https://www.fiaformulae.com/en/news/races/full-races-every-formula-e-race-available-to-watch-now-in-full","Official catalog","FREE SIGN-IN"),
        new("NASCAR Race Replays","Motorsports","NASCAR Race Replays","https://www.nascar.com/youtube-race-replay/","Official catalog","FREE SELECTION"),
        new("24 Hours of Le Mans","Motorsports","24 Hours of Le Mans","https://live.lemans.org/en/news/2026-24-hours-of-le-mans-watch-the-full-race-replay-on-youtube-60891","Official catalog","FREE SELECTION"),
        new("IMSA Official","Motorsports","IMSA Official","https://www.youtube.com/@imsaofficial/videos","Official catalog","FREE SELECTION"),
        new("NBA Classic Games","Basketball","NBA Classic Games","https://www.nba.com/watch/featured","Official catalog","FREE NBA ID"),
        new("FIBA Basketball","Basketball","FIBA Basketball","https://www.youtube.com/@FIBA/videos","Official catalog","FREE SELECTION"),
        new("ANOC.TV","Olympic Sports","ANOC.TV","https://www.anocolympic.org/anoc-tv/","Official catalog","FREE SELECTION"),
        new("PGA TOUR Free Channel","Golf","PGA TOUR Free Channel","https://www.pgatour.com/products/fast-channels","Official catalog","FREE SELECTION"),
        new("NCAA Videos","College Sports","NCAA Videos","https://www.ncaa.com/video","Official catalog","FREE SELECTION"),
        new("NCAA Championships","College Sports","NCAA Championships","https://www.ncaa.com/championships","Official catalog","FREE SELECTION"),
        new("Major League Table Tennis","Table Tennis","Major League Table Tennis","https://get.tabletennis.tv/","Official catalog","FREE SELECTION"),
        new("World Athletics+","Athletics","World Athletics+","https://worldathletics.org/videos","Official catalog","FREE SIGN-IN / REGION"),
        new("Volleyball World","Volleyball","Volleyball World","https://www.youtube.com/@volleyballworld/videos","Official catalog","FREE SELECTION"),
        new("BWF TV","Badminton","BWF TV","https://www.youtube.com/@bwftv/videos","Official catalog","REGION DEPENDENT"),
        new("World Surf League","Surfing","World Surf League","https://www.youtube.com/@wsl/videos","Official catalog","FREE SELECTION"),
        new("World Rugby","Rugby","World Rugby","https://www.youtube.com/@WorldRugby/videos","Official catalog","FREE SELECTION"),
        new("ONE Championship","Combat","ONE Championship","https://www.youtube.com/@ONEChampionship/videos","Official catalog","SELECTED FREE FIGHTS"),
        new("NHL Videos","Hockey","NHL Videos","https://www.nhl.com/video","Official catalog","FREE SELECTION"),
        new("MLB Videos","Baseball","MLB Videos","https://www.mlb.com/video","Official catalog","FREE SELECTION"),
        new("NFL Videos","Football","NFL Videos","https://www.nfl.com/videos","Official catalog","FREE SELECTION"),
        new("NFL Throwback","Football","NFL Throwback","https://www.youtube.com/@NFLThrowback/videos","Official catalog","FREE SELECTION"),
        new("ICC Cricket","Cricket","ICC Cricket","https://www.icc-cricket.com/videos","Official catalog","FREE SELECTION"),
        new("SailGP","Sailing","SailGP","https://www.youtube.com/@SailGP/videos","Official catalog","FREE SELECTION"),
        new("F1 Video","Motorsports","F1 Video","https://www.formula1.com/en/video","Official catalog","FREE SELECTION"),
        new("Wimbledon","Tennis","Wimbledon","https://www.youtube.com/@Wimbledon/videos","Official catalog","FREE SELECTION")
    };
    /// <summary>
    /// Hand-picked replays added after the feed results on every refresh. Because de-duplication
    /// keeps the first entry for each URL, a feed entry with the same watch URL replaces the
    /// featured one.
    /// </summary>
    private static readonly IReadOnlyList<SportsReplayEntry> Featured = new List<SportsReplayEntry>
    {
        new("2026 Daytona International Speedway — NASCAR Full Race","Motorsports","NASCAR","https://www.youtube.com/watch?v=hDw6KI5RMtU","Replay","FREE VIDEO"),
        new("2025 Berlin E-Prix Round 14 — Full Race","Motorsports","Formula E","https://www.youtube.com/watch?v=hEJ9COLhaY0","Replay","FREE VIDEO"),
        new("Iran vs Poland (2017) — Full Volleyball Match","Volleyball","Volleyball World","https://www.youtube.com/watch?v=OMOyso9VOcs","Replay","FREE VIDEO"),
        new("Brazil vs Turkey (2017) — Full Volleyball Match","Volleyball","Volleyball World","https://www.youtube.com/watch?v=y4gMZyLGy60","Replay","FREE VIDEO"),
        new("Jonathan Haggerty vs Yuki Yoza — Full Fight","Combat","ONE Championship","https://www.youtube.com/watch?v=yQj1QZxC63o","Replay","FREE VIDEO")
    };
    /// <summary>
    /// The feed supplies only a title and a video id, so Provider and Sport here are stamped onto
    /// every entry read from that channel.
    /// </summary>
    private static readonly (string Id, string Provider, string Sport)[] Feeds =
    [
        ("UC-DuRqsBQOEk_5o1q4Ze-Fg","Formula E","Motorsports"), ("UC58em84jwiyM20qR-iqBDZw","IMSA Official","Motorsports"),
        ("UCNMg6XDhRZI2QzL4pWOvP_w","Volleyball World","Volleyball"), ("UCE28rwYoaV7jvU6GVzdu_GQ","World Rugby","Rugby"),
        ("UCblfuW_4rakIf2h6aqANefA","Red Bull","Action Sports"), ("UCuN9hYw2RpoAW8rZ3VK3isA","NASCAR","Motorsports"),
        ("UChuLeaTGRcfzo0UjL-2qSbQ","World Surf League","Surfing"), ("UCWJ2lWNubArHWmf3FIHbfcQ","NBA","Basketball")
    ];

    /// <summary>
    /// Merged list from the last refresh; only GetVideosAsync sets it and _updated.
    /// </summary>
    private IReadOnlyList<SportsReplayEntry>? _cache;
    private DateTimeOffset _updated;

    public async Task<IReadOnlyList<SportsReplayEntry>> GetVideosAsync(bool force, CancellationToken ct)
    {
        // Serves the cache when the call is not forced and the last refresh is under thirty
        // minutes old. For example, 20 minutes gives a cache hit and 31 minutes a refetch.
        if (!force && _cache is not null && DateTimeOffset.UtcNow - _updated < TimeSpan.FromMinutes(30)) return _cache;
        // Caps concurrent feed downloads at three: of the eight feeds, the fourth waits until one
        // of the first three releases. The using disposes the semaphore only after Task.WhenAll
        // has finished and every slot has been released.
        using var throttle = new SemaphoreSlim(3);
        var results = await Task.WhenAll(Feeds.Select(async feed =>
        {
            // The wait sits outside the try, so a wait cancelled before it takes a slot never
            // reaches the finally and never releases a slot it does not hold.
            await throttle.WaitAsync(ct).ConfigureAwait(false);
            // Cancellation requested by the caller is rethrown and fails the whole WhenAll. Any
            // other failure in one feed (network, HTTP status or malformed XML) becomes an empty
            // list for that feed.
            try { return await LoadFeedAsync(feed.Id, feed.Provider, feed.Sport, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return Array.Empty<SportsReplayEntry>(); }
            finally { throttle.Release(); }
        })).ConfigureAwait(false);
        // Feed entries come first, in feed order, then Featured; DistinctBy keeps the first entry
        // for each URL.
        var all = results.SelectMany(x => x).Concat(Featured).DistinctBy(x => x.Url).ToList();
        // The cache is replaced only when at least one feed returned entries, or on the first
        // load. For example, if a 40-entry cache exists and all eight feeds come back empty, the
        // 40 entries are kept and the featured-only list is thrown away.
        if (results.Any(x => x.Count > 0) || _cache is null) _cache = all;
        // The timestamp moves even when the cache was kept, so a refresh in which every feed
        // failed still starts a new thirty-minute window.
        _updated = DateTimeOffset.UtcNow;
        // After an all-empty refresh this returns the older cached list, not all.
        return _cache ?? all;
    }

    /// <summary>
    /// Fetches one channel's Atom feed and turns each qualifying entry into a SportsReplayEntry.
    /// HTTP, parse and cancellation errors propagate to GetVideosAsync, which decides how to handle
    /// them.
    /// </summary>
    private async Task<IReadOnlyList<SportsReplayEntry>> LoadFeedAsync(string channelId, string provider, string sport, CancellationToken ct)
    {
        using var response = await _http.GetAsync("https://www.youtube.com/feeds/videos.xml?channel_id=" + Uri.EscapeDataString(channelId), ct).ConfigureAwait(false);
        // A non-success status throws here, and GetVideosAsync turns that into an empty result for
        // this channel.
        response.EnsureSuccessStatusCode();
        var document = XDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // The entry and title elements live in the Atom namespace and videoId in YouTube's. A
        // lookup by an unqualified name would find nothing.
        XNamespace atom = "http://www.w3.org/2005/Atom";
        XNamespace yt = "http://www.youtube.com/xml/schemas/2015";
        var entries = new List<SportsReplayEntry>();
        foreach (var entry in document.Descendants(atom + "entry"))
        {
            var title = (string?)entry.Element(atom + "title") ?? "";
            var id = (string?)entry.Element(yt + "videoId") ?? "";
            // Skips entries whose video id is missing, shorter than seven characters, or holds
            // anything but ASCII letters, digits, '-' and '_'. The id is later appended to the
            // watch URL without escaping.
            if (id.Length < 7 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) continue;
            var lowered = title.ToLowerInvariant();
            // Titles are matched lowercase. "Match Highlights" counts as a highlight, but a title
            // that also says "full replay" does not.
            var highlight = lowered.Contains("highlight") && !lowered.Contains("full replay");
            // A title such as "Full Race Highlights" sets both flags; "Press Conference" sets
            // neither and is dropped.
            var replay = new[] { "full match", "full game", "full race", "full fight", "full replay", "full event", "complete match", "entire race", "full heat" }.Any(lowered.Contains);
            // When both flags are set, replay wins the kind label. The title keeps its original
            // casing.
            if (highlight || replay) entries.Add(new(title, sport, provider, "https://www.youtube.com/watch?v=" + id, replay ? "Replay" : "Highlights", "OFFICIAL VIDEO"));
        }
        return entries;
    }

    /// <summary>
    /// Releases the shared client; every later feed request fails inside GetVideosAsync's catch-all
    /// and adds nothing.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
    }
}

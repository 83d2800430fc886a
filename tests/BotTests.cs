/*
 * Checks the bot's release search and streaming through BotStreamService's static helpers and live
 * instances. Entry and Streams build add-on JSON responses that RankReleases must filter and order
 * for movies and episodes, SelectVideos picks files inside a release, and size labels are checked
 * under the invariant culture. A loopback server from Serve is probed with byte ranges, HEAD and
 * wrong paths, then shut down. A final test expects InspectAsync to end in a TimeoutException when
 * a release's metadata never arrives.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows.Tests;

public class BotTests
{
    // A Stremio add-on's stream entry as Torrentio writes it: the release name, then its peers and size, in the title.
    private static string Entry(string name, string hash, int seeders, string size, string extra = "") =>
        $$"""{"name":"Add-on\n1080p","title":"{{name}}\n👤 {{seeders}} 💾 {{size}} ⚙️ Index","infoHash":"{{hash.ToLowerInvariant()}}"{{extra}}}""";

    /// <summary>
    /// Wraps the entries in {"streams":[...]} and keeps the object items read by JsonRead.Items.
    /// </summary>
    private static IEnumerable<JsonObject> Streams(params string[] entries) =>
        JsonRead.Items(JsonNode.Parse($$"""{"streams":[{{string.Join(",", entries)}}]}""")!, "streams").OfType<JsonObject>();

    /// <summary>
    /// Forty copies of one uppercased character, the length of a hex infohash.
    /// </summary>
    private static string Hash(char c) => new(char.ToUpperInvariant(c), 40);
    /// <summary>
    /// Binary units: GB is 1024 MB and MB is 1024 × 1024 bytes.
    /// </summary>
    private const long GB = 1_073_741_824, MB = 1_048_576;

    /// <summary>
    /// Records every progress value in order; the lock keeps the list whole if reports arrive on
    /// different threads.
    /// </summary>
    private sealed class Collect : IProgress<int>
    {
        public readonly List<int> Values = [];
        public void Report(int value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public void SizesReadAsTheReleaseAndFileLabelsShowThem()
    {
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture fixes "." as the decimal separator; the finally block restores the
        // caller's culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // Zero bytes reads as unknown; bytes show whole, KB and MB one decimal, GB two: 1536
            // gives "1.5 KB".
            Assert.Equal("Size unknown", BotStreamService.FormatSize(0));
            Assert.Equal("512 B", BotStreamService.FormatSize(512));
            Assert.Equal("1.5 KB", BotStreamService.FormatSize(1536));
            Assert.Equal("700.0 MB", BotStreamService.FormatSize(700 * MB));
            Assert.Equal("1.50 GB", BotStreamService.FormatSize(GB + GB / 2));
            // Positional arguments: name, hash, magnet, estimated bytes, seeders, language,
            // quality.
            var release = new BotRelease("Film.2020.1080p", Hash('a'), "magnet:?xt=urn:btih:" + Hash('a'), 2 * GB, 12, "English", "1080p");
            Assert.Equal("2.00 GB · release estimate", release.SizeLabel);
            // A release with no estimate reads "Unverified size", unlike a plain zero in
            // FormatSize.
            Assert.Equal("Unverified size", (release with { EstimatedBytes = 0 }).SizeLabel);
            Assert.Equal("Film.mkv  •  Size unknown  •  English", new BotVideo(0, "Film.mkv", 0, "English").DisplayLabel);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task MovieSearchReadsTheAddOnsTorrentEntriesAndRanksLanguageSeedersQualityAndSize()
    {
        // Entries cover the cases: a 2160p release, a direct-URL entry with no infoHash, a
        // zero-seeder one, an episode, a repeated hash, a French tag, an entry with only a
        // description, and one with no title.
        var streams = Streams(
            Entry("Dune.2021.2160p.UHD.BluRay.x265", Hash('1'), 900, "40 GB"),
            Entry("Dune.2021.720p.WEBRip.x264", Hash('2'), 40, "1 GB"),
            $$"""{"name":"Add-on","title":"Dune.2021.1080p.WEB-DL.x264\n👤 20 ⚙️ Index","infoHash":"{{Hash('3')}}","fileIdx":0,"sources":["tracker:udp://tracker.example:1337/announce","dht:""" +
            $$"""{{Hash('3')}}"],"behaviorHints":{"filename":"Dune.mkv","videoSize":{{3 * GB}} } }""",
            Entry("Dune.2021.1080p.FRENCH.WEB", Hash('4'), 500, "3 GB"),
            $$"""{"name":"Add-on\nCAM","description":"Dune.2021.HDCAM.x264\n👤 2000 💾 800 MB","infoHash":"{{Hash('5')}}"}""",
            Entry("Dune.2021.1080p.BluRay.Tiny", Hash('6'), 3, "2 GB"),
            Entry("Dune.2021.1080p.Fake", Hash('7'), 60, "80 MB"),
            $$"""{"name":"Other add-on","infoHash":"{{Hash('d')}}","behaviorHints":{"filename":"Dune.2021.1080p.BluRay.x264.mkv","videoSize":{{9 * GB}} } }""",
            Entry("Dune.2021.1080p.Dead", Hash('b'), 0, "3 GB"),
            Entry("Dune.S01E01.1080p", Hash('c'), 50, "1 GB"),
            Entry("Dune.2021.1080p.Again", Hash('3'), 99, "3 GB"),
            """{"name":"Direct","title":"Dune 1080p","url":"https://cdn.example/dune.mp4"}""");
        var ranked = BotStreamService.RankReleases(streams, 0, 0, deep: false);
        // Dropped from the expected list: the explicit zero-seeder "Dead" entry, the S01E01
        // episode, the second hash-3 entry and the direct URL; the French release comes last.
        Assert.Equal([Hash('3'), Hash('2'), Hash('5'), Hash('7'), Hash('1'), Hash('6'), Hash('d'), Hash('4')], ranked.Select(r => r.Hash));
        var best = ranked[0];
        // The first hash-3 entry is the one kept; with no 💾 in its title its size comes from
        // behaviorHints.videoSize, and language defaults to English.
        Assert.Equal(("Dune.2021.1080p.WEB-DL.x264", "1080p", "English", 20, 3 * GB), (best.Name, best.Quality, best.Language, best.Seeders, best.EstimatedBytes));
        // The magnet carries dn with the release name and a URL-encoded tr for each "tracker:"
        // source; the "dht:" source adds none.
        Assert.Equal("magnet:?xt=urn:btih:" + Hash('3') + "&dn=Dune.2021.1080p.WEB-DL.x264&tr=udp%3A%2F%2Ftracker.example%3A1337%2Fannounce", best.Magnet);
        Assert.Equal("magnet:?xt=urn:btih:" + Hash('2') + "&dn=Dune.2021.720p.WEBRip.x264", ranked[1].Magnet);
        // A CAM tag on the add-on's name line sets the quality, and an entry with only a
        // description still yields seeders and size.
        Assert.Equal(("CAM", 800 * MB, 2000), (ranked[2].Quality, ranked[2].EstimatedBytes, ranked[2].Seeders));
        // An entry with no title takes its name from behaviorHints.filename and counts zero
        // seeders, yet stays in the list.
        Assert.Equal(("Dune.2021.1080p.BluRay.x264.mkv", 0, 9 * GB), (ranked[6].Name, ranked[6].Seeders, ranked[6].EstimatedBytes));
        Assert.Equal(("French", "1080p"), (ranked[^1].Language, ranked[^1].Quality));

        // Deep Search keeps English-labeled releases only; without an IMDb id the add-ons are not asked and there is none.
        var deep = BotStreamService.RankReleases(streams, 0, 0, deep: true);
        // Deep mode removes only the French release and keeps the order of the rest.
        Assert.Equal(ranked.SkipLast(1).Select(r => r.Hash), deep.Select(r => r.Hash));
        await using var bot = new BotStreamService(isolateTorClient: false);
        Assert.Empty(await bot.SearchAsync("Dune", "2021", 0, 0, Task.FromResult(""), deep: false, CancellationToken.None));
    }

    [Fact]
    public void EpisodeSearchAndFileSelectionFindTheEpisodeInReleasesAndPacks()
    {
        // The escaped "\\n" becomes a JSON newline, so the first title holds the pack name and
        // then the episode file line.
        var streams = Streams(
            Entry("The.Office.US.S02.Complete.720p\\nThe.Office.US.S02E03.720p.mkv", Hash('1'), 80, "12 GB", ",\"fileIdx\":2"),
            Entry("The Office US S02E03 720p HDTV", Hash('2'), 30, "300 MB"),
            Entry("The.Office.US.S02E01-E04.1080p", Hash('3'), 25, "2 GB"),
            Entry("The.Office.US.S02E04.720p", Hash('4'), 90, "300 MB"),
            Entry("The.Office.US.S03E03.720p", Hash('5'), 90, "300 MB"),
            Entry("The.Office.US.Season.3.720p", Hash('6'), 90, "9 GB"),
            Entry("The.Office.US.Complete.Series.720p", Hash('7'), 90, "40 GB", ",\"behaviorHints\":{\"filename\":\"The.Office.US.S02E03.mkv\"}"),
            Entry("The.Office.US.Complete.Series.1080p", Hash('8'), 90, "60 GB"));
        var ranked = BotStreamService.RankReleases(streams, 2, 3, deep: false);
        // Kept: the E01-E04 range covering E03, the spaced S02E03 name, the complete series whose
        // filename hint names S02E03, and the season pack; E04, season 3 and the unhinted series
        // drop out.
        Assert.Equal([Hash('3'), Hash('2'), Hash('7'), Hash('1')], ranked.Select(r => r.Hash));

        var pack = new List<(string, long)>
        {
            ("The.Office.US.S02/The.Office.US.S02E02.720p.mkv", 300 * MB),
            ("The.Office.US.S02/The.Office.US.S02E03.720p.mkv", 310 * MB),
            ("The.Office.US.S02/Sample/The.Office.US.S02E03.sample.mkv", 20 * MB),
            ("The.Office.US.S02/The.Office.US.S02E03.720p.srt", 60_000),
        };
        // Only the real S02E03 video survives; the sample and the subtitle drop, and Index keeps
        // the file's place in the listing.
        var videos = BotStreamService.SelectVideos(pack, "The.Office.US.S02.Complete.720p", 2, 3);
        Assert.Equal(new BotVideo(1, pack[1].Item1, 310 * MB, "English"), Assert.Single(videos));
        Assert.Empty(BotStreamService.SelectVideos(pack, "The.Office.US.S02.Complete.720p", 2, 9));
        // A single-episode release picks its only video even without an episode tag, skipping the
        // image.
        var single = BotStreamService.SelectVideos([("episode.mkv", 300 * MB), ("cover.jpg", 1000)], "The.Office.US.S02E03.720p", 2, 3);
        Assert.Equal(0, Assert.Single(single).Index);
        var movie = BotStreamService.SelectVideos([("Extras/Trailer.mp4", 90 * MB), ("Film.ITALIAN.mkv", 5 * GB), ("Film.mkv", 4 * GB)], "Film.2020", 0, 0);
        // The trailer under Extras drops; the untagged film ranks ahead of the ITALIAN-tagged one.
        Assert.Equal([(2, "English"), (1, "Italian")], movie.Select(v => (v.Index, v.Language)));
    }

    [Fact]
    public async Task LoopbackServerAnswersByteRangesAndBuffersTheHead()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Three MiB with a repeating pattern, so any misplaced slice fails the comparison.
        var bytes = Enumerable.Range(0, 3 * 1024 * 1024).Select(i => (byte)(i * 7)).ToArray();
        await using var bot = new BotStreamService(isolateTorClient: false);
        // The served URL names the file video plus the source path's extension, on 127.0.0.1.
        var url = bot.Serve(new MemoryStream(bytes), "Show/Episode.mkv");
        var address = new Uri(url);
        Assert.Equal(("http", "127.0.0.1"), (address.Scheme, address.Host));
        Assert.EndsWith("/video.mkv", address.AbsolutePath);
        // UseProxy false sends requests straight to the loopback server.
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false });

        async Task<(HttpStatusCode Status, byte[] Body, string? Range)> Get(string target, HttpMethod method, long? from, long? to)
        {
            using var request = new HttpRequestMessage(method, target);
            // A Range header is added when either bound is set; null from with a set to gives a
            // suffix range.
            if (from is not null || to is not null) request.Headers.Range = new RangeHeaderValue(from, to);
            using var response = await http.SendAsync(request, timeout.Token);
            return (response.StatusCode, await response.Content.ReadAsByteArrayAsync(timeout.Token), response.Content.Headers.ContentRange?.ToString());
        }

        // "bytes=10-19" is inclusive: ten bytes, which is bytes[10..20].
        var part = await Get(url, HttpMethod.Get, 10, 19);
        Assert.Equal((HttpStatusCode.PartialContent, $"bytes 10-19/{bytes.Length}"), (part.Status, part.Range));
        Assert.Equal(bytes[10..20], part.Body);
        // The suffix range "bytes=-5" returns the last five bytes.
        var tail = await Get(url, HttpMethod.Get, null, 5);
        Assert.Equal(bytes[^5..], tail.Body);
        var open = await Get(url, HttpMethod.Get, bytes.Length - 3, null);
        Assert.Equal(bytes[^3..], open.Body);
        var whole = await Get(url, HttpMethod.Get, null, null);
        Assert.Equal((HttpStatusCode.OK, bytes.Length), (whole.Status, whole.Body.Length));
        Assert.Equal(bytes, whole.Body);
        var beyond = await Get(url, HttpMethod.Get, bytes.Length, null);
        Assert.Equal((HttpStatusCode.RequestedRangeNotSatisfiable, $"bytes */{bytes.Length}"), (beyond.Status, beyond.Range));
        Assert.Empty((await Get(url, HttpMethod.Head, null, null)).Body);
        Assert.Equal(HttpStatusCode.NotFound, (await Get(url.Replace("/video.mkv", "/other.mkv"), HttpMethod.Get, null, null)).Status);

        var progress = new Collect();
        await bot.BufferSelectedAsync(new BotVideo(0, "Show/Episode.mkv", bytes.Length, "English"), url, progress, deep: true, timeout.Token);
        Assert.Equal(100, progress.Values[^1]);
        // Progress must end at 100 and never go backwards.
        Assert.Equal(progress.Values.Order(), progress.Values);

        await bot.StopCurrentAsync();
        // After StopCurrentAsync the server no longer answers, so the request fails at the
        // connection.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetAsync(url, timeout.Token));
    }

    [Fact]
    public async Task AReleaseWithoutMetadataInTimeFailsAsATimeoutNotAsTheUsersCancellation()
    {
        // The stand-in's torrents never get their metadata: the 60 s deadline is what ends the wait.
        await using var bot = new BotStreamService(isolateTorClient: true);
        var release = new BotRelease("Film.2020.1080p", Hash('a'), "magnet:?xt=urn:btih:" + Hash('a'), GB, 5, "English", "1080p");
        // CancellationToken.None means only the service's own deadline can end the wait, which
        // must surface as TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => bot.InspectAsync(release, 0, 0, deep: false, CancellationToken.None));
    }
}

using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows.Tests;

public class BotTests
{
    private static string Row(string name, string hash, int seeders, long size, string imdb = "") =>
        $$"""{"id":"1","name":"{{name}}","info_hash":"{{hash}}","leechers":"3","seeders":"{{seeders}}","num_files":"1","size":"{{size}}","username":"u","added":"1700000000","status":"member","category":"207","imdb":"{{imdb}}"}""";

    private static string Hash(char c) => new(char.ToUpperInvariant(c), 40);
    private const long GB = 1_073_741_824, MB = 1_048_576;

    private sealed class Collect : IProgress<int>
    {
        public readonly List<int> Values = [];
        public void Report(int value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public void SizesReadAsTheReleaseAndFileLabelsShowThem()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("Size unknown", BotStreamService.FormatSize(0));
            Assert.Equal("512 B", BotStreamService.FormatSize(512));
            Assert.Equal("1.5 KB", BotStreamService.FormatSize(1536));
            Assert.Equal("700.0 MB", BotStreamService.FormatSize(700 * MB));
            Assert.Equal("1.50 GB", BotStreamService.FormatSize(GB + GB / 2));
            var release = new BotRelease("Film.2020.1080p", Hash('a'), "magnet:?xt=urn:btih:" + Hash('a'), 2 * GB, 12, "English", "1080p");
            Assert.Equal("2.00 GB · release estimate", release.SizeLabel);
            Assert.Equal("Unverified size", (release with { EstimatedBytes = 0 }).SizeLabel);
            Assert.Equal("Film.mkv  •  Size unknown  •  English", new BotVideo(0, "Film.mkv", 0, "English").DisplayLabel);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void MovieSearchKeepsTheTitleAndRanksLanguageSeedersQualityAndSize()
    {
        var first = "[" + string.Join(",",
            Row("Dune.2021.2160p.UHD.BluRay.x265", Hash('1'), 900, 40 * GB),
            Row("Dune.2021.720p.WEBRip.x264", Hash('2'), 40, 1 * GB),
            Row("Dune.2021.1080p.WEB-DL.x264", Hash('3'), 20, 3 * GB),
            Row("Dune.2021.1080p.FRENCH.WEB", Hash('4'), 500, 3 * GB),
            Row("Dune.2021.HDCAM.x264", Hash('5'), 2000, 800 * MB),
            Row("Dune.2021.1080p.BluRay.Tiny", Hash('6'), 3, 2 * GB),
            Row("Dune.2021.1080p.Fake", Hash('7'), 60, 80 * MB),
            Row("Dune.Part.Two.2024.1080p.WEB", Hash('8'), 999, 3 * GB),
            Row("Dune.1984.1080p.BluRay", Hash('9'), 300, 8 * GB, "tt0087182"),
            Row("Dune.2021.1080p.Dead", Hash('b'), 0, 3 * GB),
            Row("Dune.S01E01.1080p", Hash('c'), 50, 1 * GB),
            Row("No results returned", Hash('0'), 0, 0)) + "]";
        var ranked = BotStreamService.RankReleases([first], "Dune", "2021", 0, 0, null, deep: false);
        Assert.Equal([Hash('3'), Hash('2'), Hash('5'), Hash('7'), Hash('1'), Hash('6'), Hash('4')], ranked.Select(r => r.Hash));
        var best = ranked[0];
        Assert.Equal(("1080p", "English", 20, 3 * GB), (best.Quality, best.Language, best.Seeders, best.EstimatedBytes));
        Assert.StartsWith("magnet:?xt=urn:btih:" + Hash('3') + "&dn=Dune.2021.1080p.WEB-DL.x264&tr=", best.Magnet);
        Assert.Equal(("French", "1080p"), (ranked[^1].Language, ranked[^1].Quality));
        Assert.Equal("CAM", ranked[2].Quality);

        // Once the IMDb id is known: releases tagged with another title go, the tagged one stays whatever its name,
        // a release met in two answers counts once, and Deep Search keeps English-labeled releases only.
        var byId = "[" + Row("Dune.Part.One.2021.1080p.BluRay", Hash('d'), 70, 4 * GB, "tt1160419") + "," +
                   Row("Dune.2021.1080p.WEB-DL.x264", Hash('3'), 20, 3 * GB, "tt1160419") + "]";
        var deep = BotStreamService.RankReleases([first, byId], "Dune", "2021", 0, 0, "tt1160419", deep: true);
        Assert.Equal([Hash('d'), Hash('3'), Hash('2'), Hash('5'), Hash('7'), Hash('1'), Hash('6')], deep.Select(r => r.Hash));
        Assert.DoesNotContain(deep, r => r.Hash == Hash('9') || r.Language != "English");
    }

    [Fact]
    public void EpisodeSearchAndFileSelectionFindTheEpisodeInReleasesAndPacks()
    {
        var answer = "[" + string.Join(",",
            Row("The.Office.US.S02.Complete.720p", Hash('1'), 80, 12 * GB),
            Row("The Office US S02E03 720p HDTV", Hash('2'), 30, 300 * MB),
            Row("The.Office.US.S02E01-E04.1080p", Hash('3'), 25, 2 * GB),
            Row("The.Office.US.S02E04.720p", Hash('4'), 90, 300 * MB),
            Row("The.Office.US.S03E03.720p", Hash('5'), 90, 300 * MB),
            Row("The.Office.US.Season.3.720p", Hash('6'), 90, 9 * GB),
            Row("The Officer S02E03 720p", Hash('7'), 90, 300 * MB)) + "]";
        var ranked = BotStreamService.RankReleases([answer], "The Office US", "2005", 2, 3, null, deep: false);
        Assert.Equal([Hash('3'), Hash('2'), Hash('1')], ranked.Select(r => r.Hash));

        var pack = new List<(string, long)>
        {
            ("The.Office.US.S02/The.Office.US.S02E02.720p.mkv", 300 * MB),
            ("The.Office.US.S02/The.Office.US.S02E03.720p.mkv", 310 * MB),
            ("The.Office.US.S02/Sample/The.Office.US.S02E03.sample.mkv", 20 * MB),
            ("The.Office.US.S02/The.Office.US.S02E03.720p.srt", 60_000),
        };
        var videos = BotStreamService.SelectVideos(pack, "The.Office.US.S02.Complete.720p", 2, 3);
        Assert.Equal(new BotVideo(1, pack[1].Item1, 310 * MB, "English"), Assert.Single(videos));
        Assert.Empty(BotStreamService.SelectVideos(pack, "The.Office.US.S02.Complete.720p", 2, 9));
        var single = BotStreamService.SelectVideos([("episode.mkv", 300 * MB), ("cover.jpg", 1000)], "The.Office.US.S02E03.720p", 2, 3);
        Assert.Equal(0, Assert.Single(single).Index);
        var movie = BotStreamService.SelectVideos([("Extras/Trailer.mp4", 90 * MB), ("Film.ITALIAN.mkv", 5 * GB), ("Film.mkv", 4 * GB)], "Film.2020", 0, 0);
        Assert.Equal([(2, "English"), (1, "Italian")], movie.Select(v => (v.Index, v.Language)));
    }

    [Fact]
    public async Task LoopbackServerAnswersByteRangesAndBuffersTheHead()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var bytes = Enumerable.Range(0, 3 * 1024 * 1024).Select(i => (byte)(i * 7)).ToArray();
        await using var bot = new BotStreamService(isolateTorClient: false);
        var url = bot.Serve(new MemoryStream(bytes), "Show/Episode.mkv");
        var address = new Uri(url);
        Assert.Equal(("http", "127.0.0.1"), (address.Scheme, address.Host));
        Assert.EndsWith("/video.mkv", address.AbsolutePath);
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false });

        async Task<(HttpStatusCode Status, byte[] Body, string? Range)> Get(string target, HttpMethod method, long? from, long? to)
        {
            using var request = new HttpRequestMessage(method, target);
            if (from is not null || to is not null) request.Headers.Range = new RangeHeaderValue(from, to);
            using var response = await http.SendAsync(request, timeout.Token);
            return (response.StatusCode, await response.Content.ReadAsByteArrayAsync(timeout.Token), response.Content.Headers.ContentRange?.ToString());
        }

        var part = await Get(url, HttpMethod.Get, 10, 19);
        Assert.Equal((HttpStatusCode.PartialContent, $"bytes 10-19/{bytes.Length}"), (part.Status, part.Range));
        Assert.Equal(bytes[10..20], part.Body);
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
        Assert.Equal(progress.Values.Order(), progress.Values);

        await bot.StopCurrentAsync();
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetAsync(url, timeout.Token));
    }
}

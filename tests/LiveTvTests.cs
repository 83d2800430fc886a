using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows.Tests;

public class LiveTvTests
{
    private static string XmlTvTime(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyyMMddHHmmss") + " +0000";

    [Fact]
    public void PlaylistAndGuideLoadAChannelWithItsProgrammes()
    {
        var playlist = "#EXTM3U url-tvg=\"https://guide.test/a.xml, https://guide.test/b.xml.gz\"\n" +
                       "#EXTINF:-1 tvg-id=\"news.uk\" tvg-logo=\"https://img.test/n.png\" group-title=\"News\",UK: News HD\n" +
                       "https://stream.test/news.m3u8\n" +
                       "#EXTINF:-1,Movies One\n#EXTGRP:Films\nhttps://stream.test/movies.ts\n";
        Assert.Equal(["https://guide.test/a.xml", "https://guide.test/b.xml.gz"], PlaylistAndGuide.ExtractXmlTvUrls(playlist));
        var channels = PlaylistAndGuide.ParseM3u(playlist);
        Assert.Equal(2, channels.Count);
        Assert.Equal(new Channel("UK: News HD", "https://stream.test/news.m3u8", "News", "https://img.test/n.png", "news.uk"), channels[0]);
        Assert.Equal("Films", channels[1].Group);

        var now = DateTimeOffset.UtcNow;
        var guide = $"""
            <tv>
              <channel id="NEWS1"><display-name>News</display-name></channel>
              <channel id="MOV"><display-name>MOVIES ONE</display-name></channel>
              <programme channel="news.uk" start="{XmlTvTime(now.AddMinutes(-30))}" stop="{XmlTvTime(now.AddMinutes(30))}"><title>Evening News</title><desc>Headlines</desc></programme>
              <programme channel="MOV" start="{XmlTvTime(now)}" stop="{XmlTvTime(now.AddHours(2))}"><title>Feature</title></programme>
              <programme channel="OTHER" start="{XmlTvTime(now)}" stop="{XmlTvTime(now.AddHours(1))}"><title>Unlisted</title></programme>
            </tv>
            """;
        var entries = PlaylistAndGuide.ParseXmlTv(Encoding.UTF8.GetBytes(guide), channels);
        Assert.Equal(2, entries.Count);
        Assert.Contains(entries, e => e.ChannelId == "news.uk" && e.Title == "Evening News" && e.Description == "Headlines");
        Assert.Contains(entries, e => e.ChannelId == EpgNameMatcher.Key(channels[1]) && e.Title == "Feature");

        var index = new EpgNameMatcher.ChannelIndex(channels);
        Assert.Same(channels[0], index.Find("news.uk"));
        Assert.Same(channels[1], index.Find("movies one hd"));
        Assert.Null(index.Find("Sports"));
    }

    // Serves each path's bytes on 127.0.0.1 (any other path: 404) and counts the requests.
    private sealed class GuideServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly Dictionary<string, int> Hits = new();
        public string Root { get; }

        public GuideServer(Dictionary<string, byte[]> files)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    var path = context.Request.Url!.AbsolutePath;
                    lock (Hits) Hits[path] = Hits.GetValueOrDefault(path) + 1;
                    if (files.TryGetValue(path, out var body)) await context.Response.OutputStream.WriteAsync(body);
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public int HitsOf(string path) { lock (Hits) return Hits.GetValueOrDefault(path); }
        public void Dispose() => _listener.Close();
    }

    private static byte[] Gzip(string text)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(Encoding.UTF8.GetBytes(text));
        return output.ToArray();
    }

    [Fact]
    public async Task AutoEpgPipelineTakesEachChannelFromTheFirstPlaylistGuideThatHasIt()
    {
        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaVanOTT", "AutoEpg");
        Directory.CreateDirectory(cacheDir);
        var before = Directory.GetFiles(cacheDir).ToHashSet();
        // A trial session: the account's automatic guide is not asked, so only the test's guides are read.
        var session = new ClientSession { IsTrial = true, ServiceCode = Guid.NewGuid().ToString("N"), DeviceId = Guid.NewGuid().ToString("N") };
        var alpha = new Channel("Alpha", "https://stream.test/a.m3u8", "News", "", "a.test");
        var beta = new Channel("Beta HD", "https://stream.test/b.m3u8", "Entertainment", "", "");
        Channel[] channels = [alpha, beta];
        var now = DateTimeOffset.UtcNow;
        try
        {
            // The saved guide: replaced by the playlist's guides; its entries for unknown channels and ended ones are not read.
            await AutoEpgPipeline.SaveCached(session, [
                new("a.test", now.AddMinutes(-10), now.AddMinutes(50), "Old Alpha", ""),
                new("Beta HD", now.AddMinutes(-10), now.AddMinutes(50), "Old Beta", ""),
                new("gone.test", now.AddMinutes(-10), now.AddMinutes(50), "Gone", "")]);
            var saved = AutoEpgPipeline.LoadCached(session, channels);
            Assert.Equal(["Old Alpha", "Old Beta"], saved.Select(e => e.Title).Order());

            var first = $"""
                <tv>
                  <programme channel="a.test" start="{XmlTvTime(now.AddMinutes(-90))}" stop="{XmlTvTime(now.AddMinutes(-30))}"><title>Earlier</title></programme>
                  <programme channel="a.test" start="{XmlTvTime(now.AddMinutes(-30))}" stop="{XmlTvTime(now.AddMinutes(30))}"><title>News at Nine</title></programme>
                  <programme channel="a.test" start="{XmlTvTime(now.AddMinutes(30))}" stop="{XmlTvTime(now.AddMinutes(150))}"><title>Late Film</title></programme>
                </tv>
                """;
            var second = $"""
                <tv>
                  <channel id="beta.uk"><display-name>BETA</display-name></channel>
                  <programme channel="a.test" start="{XmlTvTime(now.AddMinutes(-30))}" stop="{XmlTvTime(now.AddMinutes(30))}"><title>Other Alpha</title></programme>
                  <programme channel="beta.uk" start="{XmlTvTime(now.AddMinutes(-5))}" stop="{XmlTvTime(now.AddMinutes(55))}"><title>Beta Morning</title></programme>
                </tv>
                """;
            using var server = new GuideServer(new() { ["/one.xml"] = Encoding.UTF8.GetBytes(first), ["/two.xml.gz"] = Gzip(second) });
            string[] urls = [server.Root + "missing.xml", server.Root + "one.xml", server.Root + "two.xml.gz"];
            using var api = new BrilaVanApi(new LocalState());
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var sources = new List<string>();
            var result = await AutoEpgPipeline.Fetch(api, session, channels, urls, (_, source) => { lock (sources) sources.Add(source); }, timeout.Token);

            Assert.Equal(["a.test|Late Film", "a.test|News at Nine", "Beta HD|Beta Morning"], result.Select(e => e.ChannelId + "|" + e.Title).Order());
            Assert.Equal("saved guide", sources[0]);
            Assert.Contains("playlist XMLTV", sources);
            Assert.Equal(result.Select(e => e.Title).Order(), AutoEpgPipeline.LoadCached(session, channels).Select(e => e.Title).Order());
            Assert.Equal((1, 1, 1), (server.HitsOf("/missing.xml"), server.HitsOf("/one.xml"), server.HitsOf("/two.xml.gz")));

            // Within six hours a guide that was downloaded is read from its copy; a failed one is asked again.
            var again = await AutoEpgPipeline.Fetch(api, session, channels, urls, (_, _) => { }, timeout.Token);
            Assert.Equal(result.Select(e => e.Title).Order(), again.Select(e => e.Title).Order());
            Assert.Equal((2, 1, 1), (server.HitsOf("/missing.xml"), server.HitsOf("/one.xml"), server.HitsOf("/two.xml.gz")));
        }
        finally
        {
            foreach (var file in Directory.GetFiles(cacheDir).Where(f => !before.Contains(f))) File.Delete(file);
        }
    }

    [Fact]
    public void EpgNameMatcherMatchesNamesAcrossCaseTagsAndPunctuationButNotAmbiguousOnes()
    {
        Assert.Equal("TÉLÉ QUÉBEC", EpgNameMatcher.Normalize("  télé-québec "));
        Assert.Equal("AT AND T SPORTSNET", EpgNameMatcher.Normalize("AT&amp;T SportsNet"));

        var quebec = new Channel("Télé-Québec", "https://s.test/1", "CA", "", "");
        var sky = new Channel("UK: Sky News HD", "https://s.test/2", "UK", "", "");
        var cnn = new Channel("CNN International", "https://s.test/3", "US", "", "") { TvgName = "CNN.us" };
        var abc = new Channel("ABC 7 New York (WABC)", "https://s.test/4", "US", "", "");
        var ukNews = new Channel("UK: News HD", "https://s.test/5", "UK", "", "");
        var usNews = new Channel("US: News", "https://s.test/6", "US", "", "");
        var film = new Channel("Film4", "https://s.test/7", "UK", "", "");
        var filmBackup = new Channel("Film4", "https://backup.test/7", "UK", "", "");
        var index = new EpgNameMatcher.ChannelIndex([quebec, sky, cnn, abc, ukNews, usNews, film, filmBackup]);

        Assert.Same(quebec, index.Find("TÉLÉ QUÉBEC HD"));
        Assert.Same(sky, index.Find("sky news"));
        Assert.Same(sky, index.Find("Sky-News [FHD]"));
        Assert.Same(cnn, index.Find("CNN"));
        Assert.Same(abc, index.Find("WABC"));
        // "News" belongs to two channels: it matches neither, while the full name still finds its own.
        Assert.Null(index.Find("News"));
        Assert.Same(ukNews, index.Find("UK: News HD"));
        Assert.Same(usNews, index.Find("US | NEWS"));
        // Two entries of one channel (same guide key) keep their shared name usable.
        Assert.Same(film, index.Find("FILM4 (HD)"));
        Assert.Null(index.Find("", null, "   "));
    }

    [Fact]
    public void PlaylistXmlTvAddressesComeOnlyFromTheHeaderAndOnlyPlainWebAddresses()
    {
        var header = "\uFEFF#EXTM3U x-tvg-url='https://a.test/one.xml,ftp://b.test/two.xml, https://user:secret@c.test/three.xml'"
            + " tvg-url=\"/relative.xml\" URL-TVG=\"http://d.test/g.xml?x=1&amp;y=2,HTTPS://A.TEST/ONE.XML,javascript:alert(1)\"\n"
            + "#EXTINF:-1 url-tvg=\"https://ignored.test/late.xml\",Channel\nhttps://stream.test/1.ts\n";
        Assert.Equal(["https://a.test/one.xml", "http://d.test/g.xml?x=1&y=2"], PlaylistAndGuide.ExtractXmlTvUrls(header));
        Assert.Empty(PlaylistAndGuide.ExtractXmlTvUrls("#EXTINF:-1,No header\n#EXTM3U url-tvg=\"https://a.test/g.xml\"\n"));
        Assert.Empty(PlaylistAndGuide.ExtractXmlTvUrls(""));

        // The account's own guide addresses pass the same rules.
        Assert.Equal(["https://a.test/one.xml", "http://d.test/g.xml"],
            BrilaVanApi.SafeUrls(["https://a.test/one.xml", "file:///etc/guide.xml", "https://u:p@c.test/x.xml", "http://d.test/g.xml", "https://a.test/one.xml", "not a url"]));
    }

    [Fact]
    public void XmlTvProgrammeCrossingMidnightKeepsItsOffsetAndBadOffsetsAreSkipped()
    {
        static (DateTimeOffset Start, DateTimeOffset End) AroundMidnight(TimeSpan offset)
        {
            var midnight = new DateTimeOffset(DateTimeOffset.UtcNow.ToOffset(offset).Date.AddDays(1), offset);
            return (midnight.AddMinutes(-45), midnight.AddMinutes(75));
        }
        static string Local(DateTimeOffset t, string zone) => t.ToString("yyyyMMddHHmmss") + " " + zone;
        var india = AroundMidnight(new TimeSpan(5, 30, 0));
        var pacific = AroundMidnight(TimeSpan.FromHours(-8));
        var now = DateTimeOffset.UtcNow;
        var noZone = DateTime.Now.AddMinutes(10);
        noZone = noZone.AddTicks(-(noZone.Ticks % TimeSpan.TicksPerSecond));
        var guide = $"""
            <tv>
              <programme channel="late.test" start="{Local(india.Start, "+0530")}" stop="{Local(india.End, "+0530")}"><title>Midnight Mumbai</title></programme>
              <programme channel="late.test" start="{Local(pacific.Start, "-0800")}" stop="{Local(pacific.End, "-0800")}"><title>Midnight Pacific</title></programme>
              <programme channel="late.test" start="{now.UtcDateTime:yyyyMMddHHmm} +0000" stop="{now.UtcDateTime.AddHours(1):yyyyMMddHHmm} +0000"><title>Minutes Only</title></programme>
              <programme channel="late.test" start="{noZone:yyyyMMddHHmmss}" stop="{noZone.AddHours(1):yyyyMMddHHmmss}"><title>Local Time</title></programme>
              <programme channel="late.test" start="{Local(india.Start, "+1500")}" stop="{Local(india.End, "+1500")}"><title>Beyond Fourteen</title></programme>
              <programme channel="late.test" start="{Local(india.Start, "+0575")}" stop="{Local(india.End, "+0575")}"><title>Bad Minutes</title></programme>
              <programme channel="late.test" start="{Local(india.Start, "+1430")}" stop="{Local(india.End, "+1430")}"><title>Fourteen And Half</title></programme>
            </tv>
            """;
        var entries = PlaylistAndGuide.ParseXmlTv(Encoding.UTF8.GetBytes(guide), [new Channel("Late", "https://s.test/l", "", "", "late.test")])
            .ToDictionary(e => e.Title);

        Assert.Equal(["Local Time", "Midnight Mumbai", "Midnight Pacific", "Minutes Only"], entries.Keys.Order());
        var mumbai = entries["Midnight Mumbai"];
        Assert.Equal((india.Start, india.End), (mumbai.Start, mumbai.End));
        Assert.Equal(new TimeSpan(5, 30, 0), mumbai.Start.Offset);
        Assert.NotEqual(mumbai.Start.Day, mumbai.End.Day);
        Assert.Equal(TimeSpan.FromHours(2), mumbai.End - mumbai.Start);
        Assert.Equal((pacific.Start.UtcDateTime, pacific.End.UtcDateTime), (entries["Midnight Pacific"].Start.UtcDateTime, entries["Midnight Pacific"].End.UtcDateTime));
        Assert.Equal(now.UtcDateTime.AddTicks(-(now.UtcDateTime.Ticks % TimeSpan.TicksPerMinute)), entries["Minutes Only"].Start.UtcDateTime);
        Assert.Equal(new DateTimeOffset(noZone, TimeZoneInfo.Local.GetUtcOffset(noZone)), entries["Local Time"].Start);
    }
}

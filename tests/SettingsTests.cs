using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows.Tests;

public class SettingsTests
{
    private sealed class FeedHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(respond(request));
        }
    }

    private static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    private static string Feed(string version, string url, string sha) =>
        $$"""{"version":"{{version}}","url":"{{url}}","sha256":"{{sha}}"}""";

    private const string PackageUrl = "https://ott.example/brilavan/windows/BrilaVan-Windows.zip";
    private static readonly string ValidSha = new('a', 64);

    [Fact]
    public async Task CheckAsyncReturnsANewerReleaseFromTheMasterFeed()
    {
        var handler = new FeedHandler(_ => Ok(Encoding.UTF8.GetBytes(Feed("99.1.0", PackageUrl, ValidSha))));
        using var http = new HttpClient(handler);

        var release = await WindowsUpdateService.CheckAsync(new LocalState(), http, CancellationToken.None);

        Assert.NotNull(release);
        Assert.Equal(("99.1.0", PackageUrl, ValidSha), (release.Version, release.Url, release.Sha256));
        var request = Assert.Single(handler.Requests);
        Assert.Equal("https://ott.example/brilavan/windows/latest.json", request.RequestUri!.AbsoluteUri);
        Assert.True(request.Headers.CacheControl!.NoCache);
    }

    [Fact]
    public async Task CheckAsyncFindsNoUpdateForTheInstalledVersionOrAMissingFeed()
    {
        using var current = new HttpClient(new FeedHandler(_ => Ok(Encoding.UTF8.GetBytes(Feed("1.0.0", PackageUrl, ValidSha)))));
        Assert.Null(await WindowsUpdateService.CheckAsync(new LocalState(), current, CancellationToken.None));
        using var missing = new HttpClient(new FeedHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
        Assert.Null(await WindowsUpdateService.CheckAsync(new LocalState(), missing, CancellationToken.None));
    }

    [Theory]
    [InlineData("99.1.0", "https://cdn.other.example/brilavan/windows/BrilaVan-Windows.zip", "HTTPS master host")]
    [InlineData("99.1.0", "http://ott.example/brilavan/windows/BrilaVan-Windows.zip", "HTTPS master host")]
    [InlineData("99.1.0", "https://ott.example/downloads/BrilaVan-Windows.zip", "HTTPS master host")]
    [InlineData("99.1.0", "https://ott.example/brilavan/windows/BrilaVan-Windows.zip?mirror=1", "HTTPS master host")]
    [InlineData("99.1.0", PackageUrl, "SHA-256")]
    [InlineData("newest", PackageUrl, "invalid version")]
    public async Task CheckAsyncRefusesAFeedWhosePackageHostHashOrVersionIsWrong(string version, string url, string reason)
    {
        var sha = reason == "SHA-256" ? "not-a-digest" : ValidSha;
        using var http = new HttpClient(new FeedHandler(_ => Ok(Encoding.UTF8.GetBytes(Feed(version, url, sha)))));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsUpdateService.CheckAsync(new LocalState(), http, CancellationToken.None));
        Assert.Contains(reason, error.Message);
    }

    // Any managed assembly newer than the app stands in for the release's BrilaVan.Windows.exe:
    // its file version is read the same way.
    private static string StandInExe => typeof(FactAttribute).Assembly.Location;

    private static byte[] Zip(params (string Name, byte[] Body)[] entries)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, body) in entries)
                using (var stream = archive.CreateEntry(name).Open()) stream.Write(body);
        return memory.ToArray();
    }

    private static string UpdatesRoot => Path.Combine(new LocalState().DataPath, "updates");

    private static string[] StageFolders() => Directory.Exists(UpdatesRoot) ? Directory.GetDirectories(UpdatesRoot) : [];

    [Fact]
    public async Task DownloadAndStageAsyncStagesTheVerifiedRelease()
    {
        var exe = File.ReadAllBytes(StandInExe);
        var version = FileVersionInfo.GetVersionInfo(StandInExe).FileVersion!;
        var zip = Zip(("BrilaVan.Windows.exe", exe), ("Assets/readme.txt", "notes"u8.ToArray()));
        var release = new WindowsUpdateService.Release { Version = version, Url = PackageUrl, Sha256 = Convert.ToHexString(SHA256.HashData(zip)) };
        var handler = new FeedHandler(request => request.RequestUri!.AbsoluteUri == PackageUrl ? Ok(zip) : new HttpResponseMessage(HttpStatusCode.NotFound));
        using var http = new HttpClient(handler);
        var reports = new List<int>();

        var payload = await WindowsUpdateService.DownloadAndStageAsync(release, new LocalState(), http, new SyncProgress(reports.Add), CancellationToken.None);
        try
        {
            Assert.Equal(exe, File.ReadAllBytes(Path.Combine(payload, "BrilaVan.Windows.exe")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(payload, "Assets", "readme.txt")));
            Assert.StartsWith(Path.Combine(UpdatesRoot, "v" + version.Replace('.', '-') + "-"), payload);
            Assert.Equal(100, reports[^1]);
        }
        finally { Directory.Delete(Path.GetDirectoryName(payload)!, true); }
    }

    [Theory]
    [InlineData("hash", "SHA-256")]
    [InlineData("no-exe", "does not contain BrilaVan.Windows.exe")]
    [InlineData("unsafe-path", "Unsafe path")]
    [InlineData("stale-exe", "version mismatch")]
    public async Task DownloadAndStageAsyncRefusesAPackageThatFailsVerificationAndLeavesNothingStaged(string fault, string reason)
    {
        var exe = File.ReadAllBytes(StandInExe);
        var version = FileVersionInfo.GetVersionInfo(StandInExe).FileVersion!;
        var zip = fault switch
        {
            "no-exe" => Zip(("BrilaVan/BrilaVan.Windows.exe", exe)),
            "unsafe-path" => Zip(("BrilaVan.Windows.exe", exe), ("../outside.txt", "x"u8.ToArray())),
            _ => Zip(("BrilaVan.Windows.exe", exe))
        };
        var release = new WindowsUpdateService.Release
        {
            Version = fault == "stale-exe" ? "99.0.0" : version,
            Url = PackageUrl,
            Sha256 = fault == "hash" ? Convert.ToHexString(SHA256.HashData(Zip(("BrilaVan.Windows.exe", [1, 2, 3])))) : Convert.ToHexString(SHA256.HashData(zip))
        };
        using var http = new HttpClient(new FeedHandler(_ => Ok(zip)));
        var before = StageFolders();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            WindowsUpdateService.DownloadAndStageAsync(release, new LocalState(), http, new SyncProgress(_ => { }), CancellationToken.None));

        Assert.Contains(reason, error.Message);
        Assert.Equal(before, StageFolders());
    }

    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }

    /// <summary>An HTTP server on 127.0.0.1 that serves fixed bodies by path and records what was asked for.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, byte[]> _bodies;
        public List<string> Requested { get; } = new();
        public Uri Root { get; }

        public LoopbackServer(Dictionary<string, byte[]> bodies)
        {
            _bodies = bodies;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(Root.AbsoluteUri);
            _listener.Start();
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
                var path = context.Request.Url!.AbsolutePath;
                lock (Requested) Requested.Add(path);
                if (_bodies.TryGetValue(path, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    private static string TempFolder() => Path.Combine(Path.GetTempPath(), "brilavan-hls-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task SegmentedHlsDownloadSavesTheLowestVariantWithItsSegmentsAsALocalPlaylist()
    {
        var media = "#EXTM3U\n#EXT-X-VERSION:7\n#EXT-X-TARGETDURATION:6\n#EXT-X-MAP:URI=\"init.mp4\"\n" +
                    "#EXTINF:6.0,\nseg1.m4s\n#EXTINF:4.0,\n/vod/low/seg2.m4s?token=1\n#EXT-X-ENDLIST\n";
        using var server = new LoopbackServer(new()
        {
            ["/vod/master.m3u8"] = Encoding.UTF8.GetBytes("#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=2400000\nhigh/index.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=800000\nlow/index.m3u8\n"),
            ["/vod/low/index.m3u8"] = Encoding.UTF8.GetBytes(media),
            ["/vod/low/init.mp4"] = [1, 1, 1],
            ["/vod/low/seg1.m4s"] = [2, 2],
            ["/vod/low/seg2.m4s"] = [3],
        });
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var folder = TempFolder();
        var progress = new List<(int, int)>();
        try
        {
            var path = await SegmentedHlsDownload.SaveAsync(http, new Uri(server.Root, "vod/master.m3u8"), folder, "Title", (done, total) => progress.Add((done, total)), limit.Token);

            Assert.Equal(Path.Combine(folder, "Title.m3u8"), path);
            Assert.Equal("#EXTM3U\n#EXT-X-VERSION:7\n#EXT-X-TARGETDURATION:6\n#EXT-X-MAP:URI=\"init-00000.mp4\"\n" +
                         "#EXTINF:6.0,\nsegment-000000.m4s\n#EXTINF:4.0,\nsegment-000001.m4s\n#EXT-X-ENDLIST\n", File.ReadAllText(path));
            Assert.Equal(new byte[] { 1, 1, 1 }, File.ReadAllBytes(Path.Combine(folder, "init-00000.mp4")));
            Assert.Equal(new byte[] { 2, 2 }, File.ReadAllBytes(Path.Combine(folder, "segment-000000.m4s")));
            Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(folder, "segment-000001.m4s")));
            Assert.Equal([(1, 2), (2, 2)], progress);
            Assert.DoesNotContain(server.Requested, p => p.Contains("/high/"));
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData("#EXTM3U\n#EXT-X-KEY:METHOD=AES-128,URI=\"key\"\n#EXTINF:6,\na.ts\n#EXT-X-ENDLIST\n", typeof(NotSupportedException))]
    [InlineData("#EXTM3U\n#EXT-X-MEDIA-SEQUENCE:40\n#EXTINF:6,\na.ts\n", typeof(NotSupportedException))]
    [InlineData("<html>not a playlist</html>", typeof(InvalidDataException))]
    [InlineData("#EXTM3U\n#EXTINF:6,\nmissing.ts\n#EXT-X-ENDLIST\n", typeof(HttpRequestException))]
    public async Task SegmentedHlsDownloadRefusesStreamsItCannotSaveWhole(string playlist, Type expected)
    {
        using var server = new LoopbackServer(new() { ["/vod/index.m3u8"] = Encoding.UTF8.GetBytes(playlist) });
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var folder = TempFolder();
        try
        {
            var error = await Record.ExceptionAsync(() => SegmentedHlsDownload.SaveAsync(http, new Uri(server.Root, "vod/index.m3u8"), folder, "Title", (_, _) => { }, limit.Token));
            Assert.IsType(expected, error);
            Assert.False(File.Exists(Path.Combine(folder, "Title.m3u8")));
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }
}

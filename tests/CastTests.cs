/*
 * Exercises the casting pieces against loopback endpoints only. LoopbackServer with ServeVideo
 * plays an upstream media host, and GetAsync speaks raw HTTP from a chosen source address so a
 * refused connection shows as an empty reply. A UDP socket on port 1900 and a scripted renderer
 * answer like a DLNA TV, recording each SOAP action. The tests check that both relays serve only
 * their receiver and their own files with byte ranges, that LanCastService discovers, starts,
 * controls and stops a renderer in order, and the media-type rules of CastMediaInfo.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows.Tests;

public class CastTests
{
    /// <summary>
    /// A thousand bytes whose pattern makes every range distinct.
    /// </summary>
    private static readonly byte[] Video = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>An HTTP server on 127.0.0.1 that the test answers for.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public int Port { get; }

        public LoopbackServer(Func<HttpListenerContext, Task> handle)
        {
            // Binding port 0 and releasing it finds a free port for the listener to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Prefixes.Add($"http://localhost:{Port}/");
            _listener.Start();
            // Serves one request at a time until the listener closes.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Handler exceptions, failed asserts included, become a 500, which the code
                    // under test then sees as a refusal.
                    try { await handle(context); } catch { context.Response.StatusCode = 500; }
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>Serves <see cref="Video"/> as application/octet-stream, honouring "Range: bytes=a-b".</summary>
    private static async Task ServeVideo(HttpListenerContext context)
    {
        var response = context.Response;
        response.ContentType = "application/octet-stream";
        var range = context.Request.Headers["Range"];
        // Without a Range header the whole file is sent with status 200.
        int start = 0, end = Video.Length - 1;
        if (range is not null)
        {
            // Parses only "bytes=a-b" with both bounds present.
            var bounds = range["bytes=".Length..].Split('-');
            start = int.Parse(bounds[0]);
            end = int.Parse(bounds[1]);
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{end}/{Video.Length}");
        }
        // Bounds are inclusive: 10-19 sends ten bytes.
        response.ContentLength64 = end - start + 1;
        await response.OutputStream.WriteAsync(Video.AsMemory(start, end - start + 1));
    }

    /// <summary>A raw GET from <paramref name="from"/>; a refused request reads as an empty reply.</summary>
    private static async Task<(string Head, byte[] Body)> GetAsync(Uri uri, string? range = null, IPAddress? from = null)
    {
        using var tcp = new TcpClient(new IPEndPoint(from ?? IPAddress.Loopback, 0));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Always connects to loopback, whatever host the URI names.
        await tcp.ConnectAsync(IPAddress.Loopback, uri.Port, timeout.Token);
        var stream = tcp.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"GET {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Authority}\r\n{(range is null ? "" : $"Range: {range}\r\n")}\r\n"), timeout.Token);
        var all = new MemoryStream();
        // A reset connection raises IOException, which leaves whatever was read, often nothing.
        try { await stream.CopyToAsync(all, timeout.Token); } catch (IOException) { }
        var bytes = all.ToArray();
        // Splits at the first blank line; with none, all text is the head and the body is empty.
        var split = Encoding.ASCII.GetString(bytes).IndexOf("\r\n\r\n", StringComparison.Ordinal);
        return split < 0 ? (Encoding.ASCII.GetString(bytes), []) : (Encoding.ASCII.GetString(bytes, 0, split), bytes[(split + 4)..]);
    }

    [Fact]
    public async Task OfflineCastRelayServesTheDownloadAndItsSegmentsToTheReceiverOnly()
    {
        var folder = Directory.CreateTempSubdirectory("brilavan-cast").FullName;
        try
        {
            // The playlist lists seg0.ts and a parent-directory path; notes.ts exists on disk but
            // is not listed.
            File.WriteAllText(Path.Combine(folder, "film.m3u8"), "#EXTM3U\n#EXTINF:4,\nseg0.ts\n#EXTINF:4,\n../outside.ts\n");
            File.WriteAllBytes(Path.Combine(folder, "seg0.ts"), Video);
            File.WriteAllText(Path.Combine(folder, "notes.ts"), "not listed");
            // Arguments: local address, receiver address, playlist path.
            await using var relay = new OfflineCastRelay(IPAddress.Loopback, IPAddress.Loopback, Path.Combine(folder, "film.m3u8"));
            var entry = relay.Start();

            var (head, body) = await GetAsync(entry);
            Assert.StartsWith("HTTP/1.1 200", head);
            Assert.Contains("Content-Type: application/vnd.apple.mpegurl", head);
            Assert.Contains("seg0.ts", Encoding.ASCII.GetString(body));

            (head, body) = await GetAsync(new Uri(entry, "seg0.ts"), "bytes=100-199");
            Assert.StartsWith("HTTP/1.1 206", head);
            Assert.Contains("Content-Range: bytes 100-199/1000", head);
            Assert.Equal(Video[100..200], body);

            // An existing file the playlist does not list is refused.
            Assert.Empty((await GetAsync(new Uri(entry, "notes.ts"))).Head);
            // A path outside the relay's route prefix is refused.
            Assert.Empty((await GetAsync(new Uri(entry, "/0000/seg0.ts"))).Head);
            (head, body) = await GetAsync(new Uri(entry, "seg0.ts"), "bytes=900-1000");
            // An end past the file is clamped to its last byte, 999.
            Assert.Contains("Content-Range: bytes 900-999/1000", head);
            Assert.Equal(Video[900..], body);
            // A range starting at the file's length gets no reply.
            Assert.Empty((await GetAsync(new Uri(entry, "seg0.ts"), "bytes=1000-1000")).Head);
            // A request from any address but the receiver is refused.
            Assert.Empty((await GetAsync(entry, from: IPAddress.Parse("127.0.0.2"))).Head);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task LocalVideoRelayProxiesTheUpstreamWithRangesToTheReceiverOnly()
    {
        using var upstream = new LoopbackServer(ServeVideo);
        // Arguments: local address, receiver address, upstream URL, MIME type, extension.
        await using var relay = new LocalVideoRelay(IPAddress.Loopback, IPAddress.Loopback,
            new Uri($"http://127.0.0.1:{upstream.Port}/film.mkv"), "video/x-matroska", ".mkv");
        var route = relay.Start();
        Assert.EndsWith("/video.mkv", route.AbsolutePath);

        // Both refused attempts come before the wait starts, and neither completes it.
        Assert.Empty((await GetAsync(route, from: IPAddress.Parse("127.0.0.2"))).Head);
        Assert.Empty((await GetAsync(new Uri(route, "/0000/video.mkv"))).Head);
        var waiting = relay.WaitForVideoRequestAsync(CancellationToken.None);
        Assert.False(waiting.IsCompleted);

        // The range is forwarded upstream, and the reply carries the relay's MIME type instead of
        // the upstream's application/octet-stream.
        var (head, body) = await GetAsync(route, "bytes=10-19");
        Assert.StartsWith("HTTP/1.1 206", head);
        Assert.Contains("Content-Type: video/x-matroska", head);
        Assert.Contains("Content-Range: bytes 10-19/1000", head);
        Assert.Equal(Video[10..20], body);
        // The first served video request completes the wait.
        await waiting.WaitAsync(TimeSpan.FromSeconds(5));

        (head, body) = await GetAsync(route);
        Assert.StartsWith("HTTP/1.1 200", head);
        Assert.Equal(Video, body);
    }

    [Fact]
    public async Task LanCastServiceFindsAndDrivesALoopbackRenderer()
    {
        const string service = "urn:schemas-upnp-org:service:AVTransport:1";
        // Locked because the handler runs on the listener's thread.
        List<(string Action, XElement Args)> calls = [];
        // While true, SetAVTransportURI fails, so the first start must fail cleanly.
        var refuse = true;
        byte[]? fetched = null;
        using var media = new LoopbackServer(ServeVideo);
        using var renderer = new LoopbackServer(async context =>
        {
            var response = context.Response;
            // RenderingControl is listed first, so the AVTransport match has to skip it.
            if (context.Request.Url!.AbsolutePath == "/description.xml")
            {
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"""
                    <root xmlns="urn:schemas-upnp-org:device-1-0"><device><friendlyName>Living Room TV</friendlyName>
                    <serviceList><service><serviceType>urn:schemas-upnp-org:service:RenderingControl:1</serviceType><controlURL>/rc</controlURL></service>
                    <service><serviceType>{service}</serviceType><controlURL>/upnp/av</controlURL></service></serviceList></device></root>
                    """));
                return;
            }
            Assert.Equal("/upnp/av", context.Request.Url.AbsolutePath);
            // The action name follows '#' in the quoted "service#action" header.
            var action = context.Request.Headers["SOAPAction"]!.Trim('"').Split('#')[1];
            var args = XDocument.Load(context.Request.InputStream).Descendants(XName.Get(action, service)).Single();
            lock (calls) calls.Add((action, args));
            string reply = "";
            if (action == "SetAVTransportURI" && refuse)
            {
                response.StatusCode = 500;
                reply = "<s:Fault><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>714</errorCode><errorDescription>Illegal MIME-type</errorDescription></UPnPError></detail></s:Fault>";
            }
            else
            {
                // Only the first Play fetches, requesting bytes 500 to 503 of the URI it was
                // given.
                if (action == "Play" && fetched is null)
                {
                    // As a TV does: fetch the URI it was given.
                    var uri = calls.Last(c => c.Action == "SetAVTransportURI").Args.Element("CurrentURI")!.Value;
                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    request.Headers.Range = new(500, 503);
                    using var tv = new HttpClient();
                    fetched = await (await tv.SendAsync(request)).Content.ReadAsByteArrayAsync();
                }
                // RelTime 1:01:02 is the position the test reads back.
                var values = action == "GetPositionInfo" ? "<Track>1</Track><RelTime>1:01:02</RelTime>" : "";
                reply = $"<u:{action}Response xmlns:u=\"{service}\">{values}</u:{action}Response>";
            }
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                $"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{reply}</s:Body></s:Envelope>"));
        });
        // The TV's SSDP side: answers a search sent to it directly.
        using var ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1900));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Answers only MediaRenderer searches, so each search draws a single reply.
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var search = await ssdp.ReceiveAsync(stop.Token);
                var text = Encoding.ASCII.GetString(search.Buffer);
                if (text.StartsWith("M-SEARCH * HTTP/1.1") && text.Contains("ST: urn:schemas-upnp-org:device:MediaRenderer:1"))
                    await ssdp.SendAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: http://127.0.0.1:{renderer.Port}/description.xml\r\n" +
                        "ST: urn:schemas-upnp-org:device:MediaRenderer:1\r\nUSN: uuid:tv::urn:schemas-upnp-org:device:MediaRenderer:1\r\n\r\n"),
                        search.RemoteEndPoint, stop.Token);
            }
        });

        await using var cast = new LanCastService();
        // A loopback TV makes SelectLocalAddress pick the loopback interface and the direct search
        // go to port 1900 there.
        var device = new LanCastDevice("Living Room TV", IPAddress.Loopback);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            cast.StartAsync(device, $"http://localhost:{media.Port}/film.mkv", "Film & Co", ".mkv", stop.Token));
        // The UPnP errorDescription reaches the exception, and the failed start leaves nothing
        // casting.
        Assert.Contains("Illegal MIME-type", refused.Message);
        Assert.False(cast.IsCasting);

        refuse = false;
        // The first attempt already cached the renderer, so this start sends no new search.
        await cast.StartAsync(device, $"http://localhost:{media.Port}/film.mkv", "Film & Co", ".mkv", stop.Token);
        Assert.True(cast.IsCasting);
        Assert.Equal("Living Room TV", cast.ActiveDeviceName);
        var set = calls.Last(c => c.Action == "SetAVTransportURI").Args;
        // The localhost URL is not this PC's address as an IP, so it is relayed on 127.0.0.1.
        var relayed = new Uri(set.Element("CurrentURI")!.Value);
        Assert.Equal("127.0.0.1", relayed.Host);
        Assert.EndsWith("/video.mkv", relayed.AbsolutePath);
        var item = XElement.Parse(set.Element("CurrentURIMetaData")!.Value).Elements().Single();
        Assert.Equal("Film & Co", item.Element(XName.Get("title", "http://purl.org/dc/elements/1.1/"))!.Value);
        Assert.Equal("http-get:*:video/x-matroska:*", (string?)item.Elements().Single(e => e.Name.LocalName == "res").Attribute("protocolInfo"));
        // The TV's range request went through the relay to the upstream.
        Assert.Equal(Video[500..504], fetched);

        // 1:01:02 is 3,662,000 ms.
        Assert.Equal(3_662_000, await cast.GetPositionMsAsync(stop.Token));
        await cast.SeekAsync(3_723_400, stop.Token);
        // 3,723,400 ms is sent as "1:02:03", the 400 ms dropped.
        Assert.Equal(("REL_TIME", "1:02:03"), ((string)calls[^1].Args.Element("Unit")!, (string)calls[^1].Args.Element("Target")!));
        await cast.TogglePauseAsync(stop.Token);
        await cast.TogglePauseAsync(stop.Token);
        Assert.Equal(["Pause", "Play"], calls.TakeLast(2).Select(c => c.Action));
        await cast.StopAsync();
        Assert.Equal("Stop", calls[^1].Action);
        Assert.False(cast.IsCasting);
        Assert.Null(await cast.GetPositionMsAsync(stop.Token));
        // The refused start sent SetAVTransportURI only; Play followed just the accepted one.
        Assert.Equal(["SetAVTransportURI", "SetAVTransportURI", "Play", "GetPositionInfo", "Seek", "Pause", "Play", "Stop"],
            calls.Select(c => c.Action));
        Assert.All(calls, c => Assert.Equal("0", (string?)c.Args.Element("InstanceID")));
        // Ends the SSDP answering loop.
        stop.Cancel();
    }

    [Fact]
    public void CastMediaInfoTypeRules()
    {
        // The query string is ignored, as only the path's extension counts.
        var live = new Uri("http://tv.test/live/12/index.m3u8?token=a");
        var film = new Uri("http://tv.test/films/Film.MKV");
        Assert.True(CastMediaInfo.IsPlaylist(live));
        Assert.True(CastMediaInfo.IsPlaylist(new Uri("http://tv.test/a/manifest.mpd")));
        Assert.False(CastMediaInfo.IsPlaylist(film));
        Assert.Equal("application/vnd.apple.mpegurl", CastMediaInfo.MimeType(live, null));
        // An empty extension falls back to the URL's, matched without regard to case.
        Assert.Equal("video/x-matroska", CastMediaInfo.MimeType(film, ""));
        // The caller's extension (a torrent file's, a live stream's) wins over the URL's.
        Assert.Equal("video/mp2t", CastMediaInfo.MimeType(new Uri("http://tv.test/live/12"), ".ts"));
        Assert.Equal("video/webm", CastMediaInfo.MimeType(film, ".webm"));
        // No extension anywhere gives the video/mp4 default.
        Assert.Equal("video/mp4", CastMediaInfo.MimeType(new Uri("http://tv.test/play?id=3"), null));

        Assert.True(CastMediaInfo.GoogleCastUnsupported(film, null));
        // A caller's extension decides even when the URL has none.
        Assert.True(CastMediaInfo.GoogleCastUnsupported(new Uri("http://127.0.0.1:9/stream"), ".avi"));
        Assert.False(CastMediaInfo.GoogleCastUnsupported(film, ".mp4"));
        // HLS playlists are not in the unsupported set.
        Assert.False(CastMediaInfo.GoogleCastUnsupported(live, null));

        Assert.Equal(".mkv", CastMediaInfo.SafeExtension(".MKV"));
        Assert.Equal("", CastMediaInfo.SafeExtension(".exe"));
        // Unknown extensions and path-like text both give "", and known ones are lowercased.
        Assert.Equal("", CastMediaInfo.SafeExtension("/../x.mp4"));
        Assert.Equal("", CastMediaInfo.SafeExtension(null));
    }
}

using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BrilaVan.Windows.Models;
using System.Text.Json.Nodes;
using MonoTorrent;
using MonoTorrent.Client;
using ReusableTasks;

namespace BrilaVan.Windows.Services;

public sealed record BotRelease(
    string Name,
    string Hash,
    string Magnet,
    long EstimatedBytes,
    int Seeders,
    string Language,
    string Quality)
{
    public string SizeLabel => EstimatedBytes > 0
        ? $"{BotStreamService.FormatSize(EstimatedBytes)} · release estimate"
        : "Unverified size";

    public string DisplayLabel => $"{Name}  •  {SizeLabel}  •  {Language}  •  {Quality}  •  {Seeders} peers";
}

/// <summary>
/// Index is the file's position in the torrent's full file list.
/// </summary>
public sealed record BotVideo(int Index, string Path, long SizeBytes, string Language)
{
    public string DisplayLabel => $"{Path}  •  {BotStreamService.FormatSize(SizeBytes)}  •  {Language}";
}

/// <summary>Streaming Bot / Deep Search: finds releases of a title among the torrent entries (<c>infoHash</c>) that the
/// account's own add-on providers give for its IMDb id (the same provider list as Deep Link, read by
/// <see cref="BrilaVanApi.GetDeepLinkStreams"/>), opens the chosen release's magnet in the BitTorrent engine and serves
/// its video file to the player from a loopback HTTP address.</summary>
public sealed class BotStreamService : IAsyncDisposable
{
    private static readonly HashSet<string> VideoExtensions = [".mkv", ".mp4", ".m4v", ".avi", ".mov", ".webm", ".ts", ".m2ts", ".wmv", ".mpg", ".mpeg"];
    /// <summary>
    /// Order matters: the first group with a matching word wins, so a CAM tag outranks a resolution
    /// in the same name. "ts" counts as CAM.
    /// </summary>
    private static readonly (string Quality, string[] Tags)[] QualityTags =
    [
        ("CAM", ["cam", "hdcam", "camrip", "ts", "hdts", "telesync", "tc", "hdtc", "telecine"]),
        ("2160p", ["2160p", "4k", "uhd"]),
        ("1080p", ["1080p", "1080i"]),
        ("720p", ["720p"]),
        ("480p", ["480p", "576p", "dvdrip", "sdtv"])
    ];
    /// <summary>
    /// The ranking order: 1080p and 720p come before 2160p.
    /// </summary>
    private static readonly string[] QualityOrder = ["1080p", "720p", "2160p", "480p", "Unknown", "CAM"];
    /// <summary>
    /// Keys are whole lower-case words as produced by Words.
    /// </summary>
    private static readonly Dictionary<string, string> LanguageTags = new()
    {
        ["english"] = "English", ["eng"] = "English", ["french"] = "French", ["truefrench"] = "French", ["vff"] = "French",
        ["vostfr"] = "French", ["italian"] = "Italian", ["ita"] = "Italian", ["spanish"] = "Spanish", ["esp"] = "Spanish",
        ["castellano"] = "Spanish", ["latino"] = "Spanish", ["german"] = "German", ["russian"] = "Russian", ["rus"] = "Russian",
        ["hindi"] = "Hindi", ["tamil"] = "Tamil", ["telugu"] = "Telugu", ["korean"] = "Korean", ["japanese"] = "Japanese",
        ["portuguese"] = "Portuguese", ["dublado"] = "Portuguese", ["polish"] = "Polish", ["turkish"] = "Turkish",
        ["dutch"] = "Dutch", ["multi"] = "Multi", ["dual"] = "Multi"
    };
    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}]+");
    // The peers an add-on's entry text names: "👤 123" (or "🌱 123", "Seeders: 123").
    private static readonly Regex Seeds = new(@"(?:👤|🌱|seeders?:?)\s*(\d{1,9})\b", RegexOptions.IgnoreCase);
    // Where a release name leaves its title: the year, the episode or the resolution.
    private static readonly Regex AfterTitle = new(@"\b(?:(?:19|20)\d\d|s\d{1,2}e\d{1,3}|\d{3,4}[pi])\b");
    /// <summary>
    /// Matches S01E02, S01E01-E03, S01E01-03 and 1x02. The optional "last" group is the end of an
    /// episode range.
    /// </summary>
    private static readonly Regex EpisodeMarker = new(@"\bs(?<s>\d{1,2})[ ._]?e(?<e>\d{1,3})(?:(?:-?e|-)(?<last>\d{1,3}))?(?!\d)|\b(?<s>\d{1,2})x(?<e>\d{2,3})\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// A season without an episode: "S01" not followed by an episode number, or "Season 1".
    /// </summary>
    private static readonly Regex SeasonMarker = new(@"\bs(?<s>\d{1,2})\b(?![ ._-]?e\d)|\bseason[ ._-]?(?<s>\d{1,2})\b", RegexOptions.IgnoreCase);
    private static readonly Regex InfoHash = new("^[0-9a-fA-F]{40}$");
    private static readonly Regex Sample = new(@"(?:^|[/\\. _-])(?:sample|trailer)(?:[/\\. _-]|$)", RegexOptions.IgnoreCase);
    /// <summary>
    /// One range only. At most 18 digits, so each value fits a long.
    /// </summary>
    private static readonly Regex RangeHeader = new(@"^bytes=(\d{0,18})-(\d{0,18})$", RegexOptions.IgnoreCase);
    // The player's stream is on this machine: loopback requests never go through Tor.
    private static readonly HttpClient LoopbackHttp = TorConnection.CreateHttpClient(Timeout.InfiniteTimeSpan, direct: true);

    private readonly BrilaVanApi _api = new(new LocalState());
    private readonly string _cacheFolder;
    /// <summary>
    /// Serializes changes to the torrent, listener and media fields.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ClientEngine? _engine;
    private TorrentManager? _torrent;
    private string _torrentHash = "";
    private CancellationTokenSource? _torrentCancel;
    private TcpListener? _listener;
    private Stream? _media;
    private CancellationTokenSource? _serving;

    public BotStreamService(bool isolateTorClient)
    {
        // The download service keeps a torrent cache of its own, apart from the player's (each service asks the
        // providers through its own API client).
        _cacheFolder = Path.Combine(Path.GetTempPath(), "BrilaVan-StreamingBot", isolateTorClient ? "download" : "stream");
    }

    /// <summary>
    /// Binary units. Example: 1,572,864 bytes gives "1.5 MB".
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:0.00} GB",
        >= 1_048_576 => $"{bytes / 1_048_576.0:0.0} MB",
        >= 1024 => $"{bytes / 1024.0:0.0} KB",
        > 0 => $"{bytes} B",
        _ => "Size unknown"
    };

    /// <summary>Asks the account's add-on providers for the title's streams by its IMDb id (an episode as
    /// id:season:episode) and ranks their torrent entries with <see cref="RankReleases"/> (Deep Search keeps
    /// English-labeled releases only). Without an IMDb id (no TMDB key, no TMDB id or no answer) there are no releases.
    /// The providers answer together, so there is no earlier partial answer to report through <paramref name="progress"/>.</summary>
    public async Task<IReadOnlyList<BotRelease>> SearchAsync(string title, string year, int season, int episode, Task<string> imdb, bool deep, CancellationToken token, IProgress<IReadOnlyList<BotRelease>>? progress = null)
    {
        if (await imdb is not { Length: > 0 } id) return [];
        var streams = await _api.GetDeepLinkStreams(episode > 0, id, 0, season, episode, token);
        return RankReleases(streams.Select(s => s.Stream), season, episode, deep);
    }

    /// <summary>Reads the add-ons' stream entries that carry an <c>infoHash</c> into releases and ranks them: English
    /// first, then releases with at least five seeders, the wanted episode before season packs, a size that fits the
    /// quality before an odd one, 1080p, 720p, 2160p, SD, unknown, CAM, more seeders, then the smaller release. The name
    /// is the first line of the entry's title (or description, else its file name); the magnet carries the entry's own
    /// trackers. Entries whose text shows no peers, of another episode (or, for a movie, of an episode) are left out.</summary>
    internal static IReadOnlyList<BotRelease> RankReleases(IEnumerable<JsonObject> streams, int season, int episode, bool deep)
    {
        var releases = new Dictionary<string, BotRelease>(StringComparer.OrdinalIgnoreCase);
        foreach (var stream in streams)
        {
            var hash = JsonRead.Str(stream, "infoHash");
            // Entries without a 40-hex-digit hash are skipped. For a hash seen before, the first
            // entry wins, in either letter case.
            if (!InfoHash.IsMatch(hash) || releases.ContainsKey(hash)) continue;
            var file = stream["behaviorHints"] is JsonObject hints ? JsonRead.Str(hints, "filename") : "";
            var text = $"{JsonRead.Str(stream, "title")}\n{JsonRead.Str(stream, "description")}";
            var name = text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0)
                ?? (file.Length > 0 ? file : JsonRead.Str(stream, "name"));
            var peers = Seeds.Match(text);
            // An entry that states no peer count is kept with 0 seeders. One that states 0 is
            // dropped.
            int seeders = peers.Success ? int.Parse(peers.Groups[1].Value) : 0;
            if (peers.Success && seeders == 0) continue;
            // For an episode, the text or file name must name it or a pack of its season. For a
            // movie, a name with an episode marker is dropped.
            if (episode > 0 ? !CoversEpisode($"{text}\n{file}", season, episode) : EpisodeMarker.IsMatch(name)) continue;
            var language = Language(name);
            if (deep && language != "English") continue;
            var trackers = JsonRead.Strings(stream, "sources").Where(s => s.StartsWith("tracker:", StringComparison.OrdinalIgnoreCase)).Select(s => s["tracker:".Length..]);
            releases[hash] = new BotRelease(name, hash.ToUpperInvariant(), Magnet(hash, name, trackers),
                BrilaVanApi.DeepLinkStreamSize(stream, text), seeders, language, Quality(name));
        }
        return releases.Values
            .OrderBy(r => r.Language == "English" ? 0 : 1)
            .ThenBy(r => r.Seeders >= 5 ? 0 : 1)
            .ThenBy(r => episode > 0 && NamesEpisode(r.Name, season, episode) != true ? 1 : 0)
            .ThenBy(r => PlausibleSize(r, episode > 0) ? 0 : 1)
            .ThenBy(r => Array.IndexOf(QualityOrder, r.Quality))
            .ThenByDescending(r => r.Seeders)
            .ThenBy(r => r.EstimatedBytes)
            .ToList();
    }

    // A release far smaller than its quality needs is usually fake or broken; a far larger one streams slowly.
    private static bool PlausibleSize(BotRelease release, bool episode)
    {
        // Example: a 1080p movie needs 600 MB and an episode 150 MB. Caps are 30 GB for a movie
        // and 8 GB for an episode. An unknown size (0) never passes.
        long mb = release.EstimatedBytes / 1_048_576;
        long least = release.Quality switch { "2160p" => 1500, "1080p" => 600, "720p" => 300, _ => 150 } / (episode ? 4 : 1);
        return mb >= least && mb <= (episode ? 8_192 : 30_720);
    }

    private static string Magnet(string hash, string name, IEnumerable<string> trackers) =>
        $"magnet:?xt=urn:btih:{hash.ToUpperInvariant()}&dn={Uri.EscapeDataString(name)}" + string.Concat(trackers.Select(t => "&tr=" + Uri.EscapeDataString(t)));

    /// <summary>Lower-case words without accents or punctuation; "&amp;" reads as "and".</summary>
    private static string Words(string text)
    {
        // FormD splits accented letters into base letter and mark, then the marks are dropped:
        // "Amélie" becomes "amelie". Apostrophes are removed so "Don't" stays one word.
        var plain = new string(text.Replace("&", " and ").Replace("'", "").Replace("’", "").Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        return string.Join(' ', NonWord.Split(plain.ToLowerInvariant()).Where(w => w.Length > 0));
    }

    /// <summary>True or false when the text names episodes (S01E02, S01E01-E03, 1x02), null when it names none.</summary>
    private static bool? NamesEpisode(string text, int season, int episode)
    {
        var markers = EpisodeMarker.Matches(text);
        if (markers.Count == 0) return null;
        // Example: S01E01-E03 covers episodes 1 to 3 of season 1.
        return markers.Any(m => int.Parse(m.Groups["s"].Value) == season && episode >= int.Parse(m.Groups["e"].Value) &&
            episode <= int.Parse(m.Groups["last"].Success ? m.Groups["last"].Value : m.Groups["e"].Value));
    }

    // The episode itself, or a pack of its season (S01, Season 1).
    private static bool CoversEpisode(string name, int season, int episode) =>
        NamesEpisode(name, season, episode) ?? SeasonMarker.Matches(name).Any(m => int.Parse(m.Groups["s"].Value) == season);

    private static string Quality(string name)
    {
        var words = Words(name).Split(' ');
        foreach (var (quality, tags) in QualityTags)
            if (words.Any(tags.Contains)) return quality;
        return "Unknown";
    }

    /// <summary>The language tags after the title (the year, episode or resolution onwards); none is English.</summary>
    private static string Language(string name)
    {
        var words = Words(name);
        var start = AfterTitle.Match(words);
        // Words before the year, episode or resolution are the title, so a title word like "Dutch"
        // is not read as a language. Two or more languages read as Multi.
        var found = words[(start.Success ? start.Index : 0)..].Split(' ')
            .Select(w => LanguageTags.GetValueOrDefault(w)).OfType<string>().Distinct().ToList();
        return found.Count switch { 0 => "English", 1 => found[0], _ => "Multi" };
    }

    /// <summary>Opens the release's magnet and waits for its metadata (a source without it in time has timed out),
    /// then lists its video files with <see cref="SelectVideos"/>.</summary>
    public async Task<IReadOnlyList<BotVideo>> InspectAsync(BotRelease release, int season, int episode, bool deep, CancellationToken token)
    {
        // The previous torrent is stopped and its data deleted first.
        await StopCurrentAsync();
        TorrentManager torrent;
        CancellationToken metadata;
        await _gate.WaitAsync(token);
        try
        {
            _engine ??= new ClientEngine();
            torrent = await _engine.AddStreamingAsync(MagnetLink.Parse(release.Magnet), Path.Combine(_cacheFolder, release.Hash));
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Metadata gets 60 s, or 120 s for Deep Search.
            cancel.CancelAfter(deep ? TimeSpan.FromSeconds(120) : TimeSpan.FromSeconds(60));
            (_torrent, _torrentHash, _torrentCancel, metadata) = (torrent, release.Hash, cancel, cancel.Token);
            await torrent.StartAsync();
        }
        finally { _gate.Release(); }
        // Waited outside the gate so StopCurrentAsync can run meanwhile. Only the timeout becomes
        // a TimeoutException; caller cancellation propagates as it is.
        try { await torrent.WaitForMetadataAsync(metadata); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("The source sent no file list in time."); }
        return SelectVideos(torrent.Files.Select(f => (f.Path, f.Length)).ToList(), release.Name, season, episode);
    }

    /// <summary>The playable video files, samples and trailers left out; for an episode only its file (or the one
    /// video of a single-episode release). English first, then the largest.</summary>
    internal static IReadOnlyList<BotVideo> SelectVideos(IReadOnlyList<(string Path, long Length)> files, string releaseName, int season, int episode)
    {
        // Index is taken before filtering, so it stays valid for torrent.Files.
        var videos = files.Select((f, i) => new BotVideo(i, f.Path, f.Length, Language(FileName(f.Path))))
            .Where(v => VideoExtensions.Contains(Path.GetExtension(v.Path).ToLowerInvariant()) && !Sample.IsMatch(v.Path))
            .ToList();
        if (episode > 0)
        {
            // If the release name names the episode and holds one video, that file is kept even
            // when its own name does not.
            var single = videos.Count == 1 && NamesEpisode(releaseName, season, episode) == true;
            videos = videos.Where(v => single || NamesEpisode(FileName(v.Path), season, episode) == true).ToList();
        }
        return videos.OrderBy(v => v.Language == "English" ? 0 : 1).ThenByDescending(v => v.SizeBytes).ToList();
    }

    private static string FileName(string path) => path[(path.LastIndexOfAny(['/', '\\']) + 1)..];

    /// <summary>Downloads only the chosen file and serves it from the engine's stream at a loopback address.</summary>
    public async Task<string> PrepareAsync(BotRelease release, BotVideo video, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            // Only the torrent of the latest InspectAsync can be prepared.
            if (_torrent is not { } torrent || !_torrentHash.Equals(release.Hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("This release was not inspected.");
            var file = torrent.Files[video.Index];
            foreach (var other in torrent.Files)
                await torrent.SetFilePriorityAsync(other, ReferenceEquals(other, file) ? Priority.Normal : Priority.DoNotDownload);
            return Serve(await torrent.StreamProvider.CreateStreamAsync(file, false, token), video.Path);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Serves <paramref name="media"/> at a new unguessable http://127.0.0.1 address with byte ranges,
    /// until <see cref="StopCurrentAsync"/>.</summary>
    internal string Serve(Stream media, string path)
    {
        // Port 0 lets the system pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(16);
        var serving = new CancellationTokenSource();
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Any other path gets 404. The extension is appended only when it is a known video
        // extension.
        var route = $"/{Convert.ToHexString(RandomNumberGenerator.GetBytes(16))}/video{(VideoExtensions.Contains(extension) ? extension : "")}";
        (_listener, _media, _serving) = (listener, media, serving);
        // Not awaited. The loop runs until serving is cancelled or the listener stops.
        _ = AcceptAsync(listener, media, route, serving.Token);
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{route}";
    }

    private static async Task AcceptAsync(TcpListener listener, Stream media, string route, CancellationToken token)
    {
        // One engine stream, several player connections (the player reads the start and seeks to the index).
        var reads = new SemaphoreSlim(1, 1);
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            // Stopping the listener or cancelling ends the loop here.
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (Exception) { return; }
            // Connections are answered concurrently.
            _ = AnswerAsync(client, media, reads, route, token);
        }
    }

    private static async Task AnswerAsync(TcpClient client, Stream media, SemaphoreSlim reads, string route, CancellationToken token)
    {
        using (client)
        {
            try
            {
                var network = client.GetStream();
                using var reader = new StreamReader(network, Encoding.ASCII, false, 4096, leaveOpen: true);
                // Only the request line and the Range header are used. Any request body is never
                // read.
                var request = (await reader.ReadLineAsync(token))?.Split(' ') ?? [];
                string? range = null;
                for (var line = await reader.ReadLineAsync(token); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync(token))
                    if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line[6..].Trim();
                if (request.Length < 2 || request[0] is not ("GET" or "HEAD") || request[1] != route)
                {
                    await network.WriteAsync("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), token);
                    return;
                }
                long length = media.Length;
                var (status, start, end) = ByteRange(range, length);
                var head = new StringBuilder($"HTTP/1.1 {status} {status switch { 206 => "Partial Content", 416 => "Range Not Satisfiable", _ => "OK" }}\r\n")
                    .Append("Accept-Ranges: bytes\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n")
                    .Append(status == 416 ? $"Content-Range: bytes */{length}\r\nContent-Length: 0\r\n" : $"Content-Length: {end - start + 1}\r\n");
                if (status == 206) head.Append($"Content-Range: bytes {start}-{end}/{length}\r\n");
                await network.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()), token);
                if (status == 416 || request[0] == "HEAD") return;
                var buffer = new byte[64 * 1024];
                for (long at = start; at <= end;)
                {
                    int read;
                    // Connections share one stream, so setting the position and reading must
                    // happen together under reads.
                    await reads.WaitAsync(token);
                    try
                    {
                        media.Position = at;
                        read = await media.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, end - at + 1)), token);
                    }
                    finally { reads.Release(); }
                    // A stream that ends early closes the connection short of its Content-Length.
                    if (read == 0) return;
                    await network.WriteAsync(buffer.AsMemory(0, read), token);
                    at += read;
                }
            }
            catch (Exception) { } // the player closed the connection, or the stream was stopped
        }
    }

    // bytes=a-b, bytes=a- and bytes=-n; anything else is answered with the whole file.
    private static (int Status, long Start, long End) ByteRange(string? header, long length)
    {
        var match = header is null ? Match.Empty : RangeHeader.Match(header);
        // A missing or unparsable header gets 200 for the whole file. With length 0, end is -1 and
        // the body is empty.
        if (!match.Success || match.Groups[1].Length + match.Groups[2].Length == 0) return (200, 0, length - 1);
        long start, end = length - 1;
        if (match.Groups[1].Length == 0)
        {
            var suffix = long.Parse(match.Groups[2].Value);
            // "bytes=-0" asks for nothing, so it gets 416.
            if (suffix == 0) return (416, 0, 0);
            // Example: length 1000 and "bytes=-300" give 700-999. A suffix larger than the file
            // gives the whole file as 206.
            start = Math.Max(0, length - suffix);
        }
        else
        {
            start = long.Parse(match.Groups[1].Value);
            // The end is clamped to the last byte: "bytes=500-5000" of 1000 bytes gives 500-999.
            if (match.Groups[2].Length > 0) end = Math.Min(end, long.Parse(match.Groups[2].Value));
        }
        // A start at or past the end of the file, or after the end value, gets 416.
        return start >= length || start > end ? (416, 0, 0) : (206, start, end);
    }

    /// <summary>Reads the head of the served file through its loopback address, reporting the percentage, so the
    /// player starts on bytes that have arrived. Deep Search hands over a smaller head (its player caches less).</summary>
    public async Task BufferSelectedAsync(BotVideo video, string url, IProgress<int> progress, bool deep, CancellationToken token)
    {
        // 2 MiB (2 << 20) for Deep Search and 8 MiB otherwise, or the whole file when smaller. An
        // unknown size sets no cap.
        long wanted = Math.Min(deep ? 2 << 20 : 8 << 20, video.SizeBytes > 0 ? video.SizeBytes : long.MaxValue);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(deep ? TimeSpan.FromSeconds(150) : TimeSpan.FromSeconds(90));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The range end is inclusive, hence wanted - 1.
        request.Headers.Range = new RangeHeaderValue(0, wanted - 1);
        using var response = await LoopbackHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
        var buffer = new byte[64 * 1024];
        long got = 0;
        int reported = -1;
        while (got < wanted)
        {
            int read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, wanted - got)), timeout.Token);
            if (read == 0) throw new IOException("The source stopped before the first video bytes arrived.");
            got += read;
            // Reports 0 to 100, only when the value changes.
            var percent = (int)(got * 100 / wanted);
            if (percent != reported) progress.Report(reported = percent);
        }
    }

    /// <summary>Stops serving and drops the current torrent with its downloaded data; the service stays usable.</summary>
    public async Task StopCurrentAsync()
    {
        // Waits for an InspectAsync or PrepareAsync holding the gate. Cancelling serving ends the
        // accept loop and open connections.
        await _gate.WaitAsync();
        try
        {
            _serving?.Cancel();
            _listener?.Stop();
            if (_media is not null) await _media.DisposeAsync();
            _torrentCancel?.Cancel();
            if (_torrent is { } torrent && _engine is not null)
            {
                await torrent.StopAsync();
                // Also deletes the downloaded data from the cache folder.
                await _engine.RemoveAsync(torrent, RemoveMode.CacheDataAndDownloadedData);
            }
            _serving?.Dispose();
            _torrentCancel?.Dispose();
            (_serving, _listener, _media, _torrent, _torrentCancel, _torrentHash) = (null, null, null, null, null, "");
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await StopCurrentAsync();
        _engine?.Dispose();
        _api.Dispose();
    }
}

/*
 * Serves files from one downloaded video's folder over plain HTTP, answering only connections from
 * one receiver address. The constructor fixes the entry file and, for an .m3u8 playlist, reads the
 * bare segment names it lists into an allow-list. Start binds a listener and returns a URL holding
 * a random key and the entry file name. AcceptAsync passes each connection to ServeAsync, which
 * answers one GET or HEAD request per connection, with optional byte ranges, only when the peer,
 * key and name all match. DisposeAsync cancels the shared token, stops the listener and waits
 * briefly for the accept loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BrilaVan.Windows.Services;

/// <summary>
/// A temporary, receiver-only file server used solely to load explicit downloaded files from the current item's folder.
/// </summary>
public sealed class OfflineCastRelay : IAsyncDisposable
{
    /// <summary>
    /// _local is the address bound and written into the returned URL; _receiver is the only remote
    /// address that is served.
    /// </summary>
    private readonly IPAddress _local, _receiver;
    private readonly string _entryFile, _folder;
    private TcpListener? _listener;
    private Task? _accept;
    /// <summary>
    /// Compared case-insensitively, as Windows file names are.
    /// </summary>
    private readonly HashSet<string> _allowedNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 24 random bytes give 48 uppercase hex characters. Every request's first path segment must
    /// equal this exactly.
    /// </summary>
    private readonly string _key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    private readonly CancellationTokenSource _cancel = new();

    public OfflineCastRelay(IPAddress bind, IPAddress receiver, string file)
    {
        _local = bind;
        _receiver = receiver;
        _entryFile = Path.GetFullPath(file);
        // GetDirectoryName yields null only for a root path, which is rejected here.
        _folder = Path.GetDirectoryName(_entryFile) ?? throw new IOException("Invalid saved video path.");
        if (!File.Exists(_entryFile)) throw new FileNotFoundException("Downloaded video is missing.", file);
        _allowedNames.Add(Path.GetFileName(_entryFile));
        if (_entryFile.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var raw in File.ReadLines(_entryFile))
            {
                // For an #EXT-X-MAP line, the value is its URI attribute, so
                // `#EXT-X-MAP:URI="init.mp4"` yields init.mp4. If the attribute is absent, the
                // group value is empty and the line is skipped. Other lines are taken whole,
                // trimmed.
                var value = raw.StartsWith("#EXT-X-MAP:", StringComparison.OrdinalIgnoreCase)
                    ? System.Text.RegularExpressions.Regex.Match(raw, "URI=\"([^\"]+)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value
                    : raw.Trim();
                // Keeps only bare names. Comment lines, anything with a path separator, and
                // anything Path.GetFileName would shorten are skipped, so "sub/seg1.ts" or a full
                // URL never enters the list.
                if (string.IsNullOrWhiteSpace(value) || value.StartsWith('#') || value.Contains('/') || value.Contains('\\') || Path.GetFileName(value) != value) continue;
                var ext = Path.GetExtension(value).ToLowerInvariant();
                // Only these five extensions are added; other listed names stay unreachable.
                if (ext is ".m4s" or ".ts" or ".mp4" or ".aac" or ".vtt") _allowedNames.Add(value);
            }
        }
    }

    public Uri Start()
    {
        // Port 0 lets the OS choose a free port. The backlog is eight pending connections.
        _listener = new TcpListener(_local, 0);
        _listener.Start(8);
        // The accept loop starts before the URL is returned. Its task is kept so DisposeAsync can
        // wait on it.
        _accept = AcceptAsync(_cancel.Token);
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        return new Uri($"http://{_local}:{port}/{_key}/{Uri.EscapeDataString(Path.GetFileName(_entryFile))}");
    }

    private async Task AcceptAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _listener is not null)
        {
            // Listener errors raised while the token is not cancelled are not caught. They end the
            // loop with a faulted task, which DisposeAsync's catch absorbs.
            try
            {
                var socket = await _listener.AcceptTcpClientAsync(token);
                // Each connection is served without being awaited, so a long transfer does not
                // hold up the next accept. ServeAsync swallows its own exceptions.
                _ = ServeAsync(socket, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) when (token.IsCancellationRequested) { break; }
            catch (SocketException) when (token.IsCancellationRequested) { break; }
        }
    }

    private async Task ServeAsync(TcpClient socket, CancellationToken token)
    {
        using (socket)
        {
            try
            {
                // The peer address is checked before any bytes are read; other hosts are closed
                // silently.
                if (socket.Client.RemoteEndPoint is not IPEndPoint remote || !remote.Address.Equals(_receiver)) return;
                using var network = socket.GetStream();
                // leaveOpen keeps the network stream usable for writing after the reader is
                // disposed.
                using var reader = new StreamReader(network, Encoding.ASCII, false, 1024, leaveOpen: true);
                var requestLine = await reader.ReadLineAsync(token);
                if (requestLine is null || requestLine.Length > 4096) return;
                var request = requestLine.Split(' ');
                if (request.Length < 2 || request[0] is not ("GET" or "HEAD")) return;
                // The dummy host lets Uri parse the path; the query is ignored because only
                // AbsolutePath is used. For example, "/KEY/my%20clip.mp4?x=1" gives the parts KEY
                // and my%20clip.mp4.
                if (!Uri.TryCreate("http://local" + request[1], UriKind.Absolute, out var uri)) return;
                var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2 || parts[0] != _key) return;
                string name = Uri.UnescapeDataString(parts[1]);
                // The unescaped name must still be a bare file name and must be on the allow-list.
                if (Path.GetFileName(name) != name || !_allowedNames.Contains(name)) return;
                string target = Path.GetFullPath(Path.Combine(_folder, name));
                // The resolved path must lie inside the folder or be the entry file itself.
                if (!target.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !string.Equals(target, _entryFile, StringComparison.OrdinalIgnoreCase)) return;
                string? range = null;
                // Reads at most 40 header lines; if no blank line comes within them, the request
                // goes ahead with what was read.
                for (int i = 0; i < 40; i++)
                {
                    var header = await reader.ReadLineAsync(token);
                    if (header is null || header.Length > 4096) return;
                    if (header.Length == 0) break;
                    // The value after "Range:" is kept; a later Range line overwrites an earlier
                    // one.
                    if (header.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = header[6..].Trim();
                }
                if (!File.Exists(target)) return;
                using var media = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
                long length = media.Length;
                // With no Range header, the whole file is sent. An empty file gives end -1 and
                // size 0, answered as 200 with Content-Length 0.
                long start = 0, end = length - 1;
                bool partial = false;
                if (range is not null)
                {
                    // Accepts only one open or closed range. A suffix range such as "bytes=-500"
                    // or a multi-range fails the match, and the connection closes with no
                    // response.
                    var match = System.Text.RegularExpressions.Regex.Match(range, @"^bytes=(\d+)-(\d*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (!match.Success) return;
                    start = long.Parse(match.Groups[1].Value);
                    // For a 1000-byte file, "bytes=200-" gives 200–999, 800 bytes.
                    // "bytes=200-5000" clamps the end to 999.
                    if (match.Groups[2].Success && match.Groups[2].Value.Length > 0) end = Math.Min(long.Parse(match.Groups[2].Value), length - 1);
                    // A start past the end of the file, or a reversed range, closes without a
                    // response.
                    if (start >= length || start > end) return;
                    partial = true;
                }
                long size = end - start + 1;
                string extension = Path.GetExtension(target).ToLowerInvariant();
                string contentType = extension switch
                {
                    ".mp4" => "video/mp4",
                    ".m4s" => "video/iso.segment",
                    ".ts" => "video/mp2t",
                    ".m3u8" => "application/vnd.apple.mpegurl",
                    ".webm" => "video/webm",
                    ".mkv" => "video/x-matroska",
                    ".vtt" => "text/vtt",
                    ".aac" => "audio/aac",
                    _ => "application/octet-stream"
                };
                // Connection: close matches the one-request-per-connection handling.
                string headers = $"HTTP/1.1 {(partial ? "206 Partial Content" : "200 OK")}\r\n" +
                                 $"Content-Type: {contentType}\r\nContent-Length: {size}\r\nAccept-Ranges: bytes\r\n" +
                                 (partial ? $"Content-Range: bytes {start}-{end}/{length}\r\n" : "") +
                                 "Access-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n";
                await network.WriteAsync(Encoding.ASCII.GetBytes(headers), token);
                // HEAD gets the same headers but no body.
                if (request[0] == "HEAD") return;
                media.Position = start;
                var buffer = new byte[64 * 1024];
                while (size > 0)
                {
                    // Reads no more than the bytes still owed. A zero-byte read means the file
                    // shrank, and the transfer stops short.
                    int got = await media.ReadAsync(buffer.AsMemory(0, (int)Math.Min(size, buffer.Length)), token);
                    if (got == 0) break;
                    await network.WriteAsync(buffer.AsMemory(0, got), token);
                    size -= got;
                }
            }
            catch (Exception) { return; }
        }
    }

    /// <summary>
    /// Cancels first, then stops the listener so a pending accept ends, then waits up to two
    /// seconds. Connections already being served are not awaited.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cancel.Cancel();
        _listener?.Stop();
        if (_accept is not null)
        {
            try { await _accept.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch { }
        }
        _cancel.Dispose();
    }
}

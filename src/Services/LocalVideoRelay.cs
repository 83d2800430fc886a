/*
 * Serves one video over a minimal HTTP/1.1 listener on a chosen local address, answering only one
 * receiver IP on a random secret path, and streams the bytes from an upstream source. Start must
 * run first: it binds a free port, launches the accept loop and returns the URL to give the
 * receiver. Each connection is handled on its own: it forwards any Range header upstream, writes a
 * rebuilt response head and copies the body. The first successful GET completes a shared signal
 * awaited by WaitForVideoRequestAsync, while a bad upstream status faults it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrilaVan.Windows.Services;

/// <summary>LAN relay for Cast: BrilaVan proxies the video from its upstream source and serves it
/// locally to this specific TV only when it fetches an unguessable URL.</summary>
internal sealed class LocalVideoRelay : IAsyncDisposable
{
    private readonly IPAddress _bind, _receiver;
    private readonly Uri _source;
    private readonly string _mimeType, _route;
    /// <summary>
    /// 24 random bytes give 48 hex characters, used as the secret path segment.
    /// </summary>
    private readonly string _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    /// <summary>
    /// Completed by the first GET answered 200 or 206 upstream, or faulted by an upstream error;
    /// later Try calls do nothing. Asynchronous continuations keep the waiter off the connection
    /// handler's thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _receiverRequestedVideo =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly HttpClient _upstream;
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;
    private Task? _acceptLoop;

    public LocalVideoRelay(IPAddress bind, IPAddress receiver, Uri source, string mimeType, string? fileExtension = null)
    {
        _bind = bind; _receiver = receiver; _source = source; _mimeType = mimeType;
        // A loopback source (the streaming bot's) is on this machine: Tor refuses it, so it is fetched directly.
        _upstream = TorConnection.CreateHttpClient(Timeout.InfiniteTimeSpan, true, source.IsLoopback);
        var ext = CastMediaInfo.SafeExtension(fileExtension);
        // With ".mp4" the route is "/" + 48 hex characters + "/video.mp4"; the request path must
        // equal it exactly, so any query string is rejected.
        _route = "/" + _secret + "/video" + ext;
    }

    /// <summary>Wait for the selected TV itself to request the video. The route is
    /// unguessable, source IP is checked per connection, and only a GET of the video
    /// counts as playback start.</summary>
    public async Task WaitForVideoRequestAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Only this 18-second timeout, not the caller's own cancellation, is turned into the
        // firewall message below.
        timeout.CancelAfter(TimeSpan.FromSeconds(18));
        // If a handler faulted the signal, that exception surfaces here unchanged.
        try { await _receiverRequestedVideo.Task.WaitAsync(timeout.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                "The TV did not request the video from BrilaVan. Allow BrilaVan through Windows Firewall on Private networks and check that the devices are on the same LAN.");
        }
    }

    public Uri Start()
    {
        // Port 0 lets the OS choose a free port, read back below to build the URL; the backlog is
        // 6 pending connections.
        _listener = new TcpListener(_bind, 0);
        _listener.Start(6);
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Not awaited here; the task is kept so DisposeAsync can wait for it.
        _acceptLoop = AcceptLoopAsync(_cts.Token);
        return new Uri($"http://{_bind}:{port}{_route}");
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(ct);
                // Not awaited, so several connections, such as a HEAD probe and a ranged GET, can
                // be served at once.
                _ = HandleClientAsync(client, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (SocketException) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) when (ct.IsCancellationRequested) { break; }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using var socket = client;
        try
        {
            // Connections from any other address are closed without a response.
            if (client.Client.RemoteEndPoint is not IPEndPoint remote || !remote.Address.Equals(_receiver)) return;
            await using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            string? line = await reader.ReadLineAsync(ct);
            // Only the request line is checked: "GET /secret/video.mp4 HTTP/1.1" splits into
            // method, path and version.
            if (line is null || line.Length > 4096) return;
            var parts = line.Split(' ');
            if (parts.Length < 2 || parts[1] != _route || parts[0] is not ("GET" or "HEAD")) return;

            string? range = null;
            // At most 32 header lines are read; if no blank line arrives by then, the request
            // still proceeds.
            for (int i = 0; i < 32; i++)
            {
                var h = await reader.ReadLineAsync(ct);
                if (h is null || h.Length > 4096) return;
                if (h.Length == 0) break;
                // "Range: bytes=0-" yields "bytes=0-" once the six-character name is removed.
                if (h.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                    range = h.Substring(6).Trim();
            }

            // Upstream is always fetched with GET, even for a HEAD request, so its status and
            // headers can be echoed back.
            using var request = new HttpRequestMessage(HttpMethod.Get, _source);
            request.Headers.TryAddWithoutValidation("getcontentFeatures.dlna.org", "1");
            if (range is not null) request.Headers.TryAddWithoutValidation("Range", range);
            using var response = await _upstream.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent
                    or HttpStatusCode.RequestedRangeNotSatisfiable))
            {
                _receiverRequestedVideo.TrySetException(new HttpRequestException($"The video source answered {(int)response.StatusCode} {response.ReasonPhrase}."));
                return;
            }
            int statusCode = (int)response.StatusCode;
            if ((statusCode is 200 or 206) && parts[0] == "GET")
                _receiverRequestedVideo.TrySetResult(true);
            var head = new StringBuilder($"HTTP/1.1 {statusCode} {response.ReasonPhrase}\r\n");
            var upstreamType = response.Content.Headers.ContentType?.MediaType;
            // The upstream type is replaced when it is missing, generic, or "video/mp4" while the
            // caller gave a different type.
            if (string.IsNullOrWhiteSpace(upstreamType) || upstreamType == "application/octet-stream" ||
                (_mimeType != "video/mp4" && upstreamType == "video/mp4")) upstreamType = _mimeType;
            head.Append("Content-Type: ").Append(upstreamType).Append("\r\n");
            if (response.Content.Headers.ContentLength is { } len)
                head.Append("Content-Length: ").Append(len).Append("\r\n");
            if (response.Content.Headers.ContentRange is not null)
                head.Append("Content-Range: ").Append(response.Content.Headers.ContentRange).Append("\r\n");
            // Connection: close matches the handler serving a single request per connection.
            head.Append("Accept-Ranges: bytes\r\nAccess-Control-Allow-Origin: *\r\ntransferMode.dlna.org: Streaming\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), ct);
            if ((statusCode is 200 or 206) && parts[0] == "GET")
                _receiverRequestedVideo.TrySetResult(true);
            // HEAD requests and 416 answers get the head only, with no body.
            if (parts[0] == "HEAD" || statusCode == 416) return;
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            // Copies in 64 KiB chunks until upstream ends, the receiver disconnects or
            // cancellation.
            await input.CopyToAsync(stream, 64 * 1024, ct);
        }
        catch (HttpRequestException error) { _receiverRequestedVideo.TrySetException(error); }
        catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel(); _listener?.Stop();
        // Waits at most two seconds; a timeout or fault there is swallowed so disposal still
        // finishes.
        if (_acceptLoop is not null) { try { await _acceptLoop.WaitAsync(TimeSpan.FromSeconds(2)); } catch { } }
        _upstream.Dispose(); _cts.Dispose();
    }
}

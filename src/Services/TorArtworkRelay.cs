/*
 * Routes WinUI image bindings through Tor by turning each http or https image URL into a loopback
 * URL that a small in-process HTTP listener serves. The converter calls Rewrite, which starts the
 * listener on first use and encodes the original URL as unpadded base64url behind a per-process
 * token. Each accepted connection reads one request line, checks the token, decodes the target,
 * fetches it with the Tor-routed HttpClient and writes the image bytes back in a single response.
 * The listener, port and token are static state shared by all callers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;

namespace BrilaVan.Windows.Services;

/// <summary>Preserves native image identity while binding can be loaded through Tor.</summary>
public sealed class TorImageSourceConverter : IValueConverter
{
    /// <summary>
    /// Non-string values pass through unchanged. When rewriting gives no absolute URI, such as the
    /// empty string Rewrite returns on failure, null is returned while Tor is enabled so the image
    /// never loads directly.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, string language)
    {
        if (value is not string text) return value;
        if (Uri.TryCreate(TorArtworkRelay.Rewrite(text), UriKind.Absolute, out var uri)) return new BitmapImage(uri);
        return TorConnection.Enabled ? null! : value;
    }
    public object ConvertBack(object value, Type targetType, object? parameter, string language) => value;
}

/// <summary>Localhost relay that lets WinUI image sources be fetched through Tor.</summary>
public static class TorArtworkRelay
{
    private static readonly object Sync = new();
    /// <summary>
    /// This segment is generated once per process and must appear in every relay path; requests
    /// without it are dropped.
    /// </summary>
    private static string _token = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Redirects are allowed and routing is not forced direct, so each fetch follows
    /// TorConnection's state at request time.
    /// </summary>
    private static readonly HttpClient Http = TorConnection.CreateHttpClient(TimeSpan.FromSeconds(30), true, false);
    private static TcpListener? _server;
    private static int _port;

    /// <summary>
    /// The input is returned unchanged when Tor is off or the text is not an absolute http or https
    /// URI.
    /// </summary>
    public static string Rewrite(string? text)
    {
        if (!TorConnection.Enabled || !Uri.TryCreate(text, UriKind.Absolute, out var original) ||
            original.Scheme is not ("https" or "http")) return text!;
        try
        {
            EnsureStarted();
            var bytes = Encoding.UTF8.GetBytes(original.AbsoluteUri);
            // Over 3000 UTF-8 bytes gives an empty string, which the converter treats as not
            // loadable.
            if (bytes.Length > 3000) return ""; // Never dereference unvalidated huge URIs.
            // Padding is trimmed and '+' and '/' are swapped so the result fits in one path
            // segment. For example, 5 bytes encode to 8 characters ending in one '=', leaving 7.
            var encoded = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return $"http://127.0.0.1:{_port}/i/{_token}/{encoded}";
        }
        catch { return ""; }
    }

    private static void EnsureStarted()
    {
        lock (Sync)
        {
            // The lock makes sure only one listener is ever started; later callers return here.
            if (_server is not null) return;
            // Port 0 lets the OS pick a free loopback port, which is then read back.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            _port = ((IPEndPoint)server.LocalEndpoint).Port;
            _server = server;
            _ = Task.Run(() => AcceptAsync(server));
        }
    }

    private static async Task AcceptAsync(TcpListener server)
    {
        while (true)
        {
            TcpClient client;
            try { client = await server.AcceptTcpClientAsync(); }
            catch { break; }
            // Each client runs on its own task, so a slow Tor fetch does not hold up accepting.
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private static async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            // Any failure closes the connection without sending a response.
            try
            {
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true))
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35)))
                {
                    // One 35-second token covers reading the request, the upstream fetch and the
                    // write.
                    var request = await reader.ReadLineAsync(timeout.Token);
                    if (request is null || request.Length > 8192) return;
                    string? header;
                    // Headers are read and discarded up to the blank line or end of stream.
                    do header = await reader.ReadLineAsync(timeout.Token); while (header is { Length: > 0 });
                    var parts = request.Split(' ', 3);
                    if (parts.Length < 2 || parts[0] != "GET") return;
                    var route = parts[1].Split('/');
                    // A valid path "/i/{token}/{data}" splits into exactly four parts, the first
                    // of them empty.
                    if (route.Length != 4 || route[1] != "i" || route[2] != _token) return;
                    var encoded = route[3].Replace('-', '+').Replace('_', '/');
                    // Padding is restored to a multiple of four: 7 characters give (7+3)/4*4 = 8,
                    // so one '=' is added.
                    encoded = encoded.PadRight((encoded.Length + 3) / 4 * 4, '=');
                    var target = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                    if (!TorConnection.Enabled || !Uri.TryCreate(target, UriKind.Absolute, out var uri) ||
                        uri.Scheme is not ("https" or "http")) return;
                    using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                    // With no Content-Length header, the comparison is false, so the size is
                    // checked after reading instead.
                    if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 5_000_000) return;
                    var data = await response.Content.ReadAsByteArrayAsync(timeout.Token);
                    if (data.Length > 5_000_000) return;
                    // A missing media type defaults to image/jpeg. Non-image types end the request
                    // with no reply.
                    var contentType = response.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
                    if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return;
                    var head = $"HTTP/1.1 200 OK\r\nContent-Type: {contentType}\r\nContent-Length: {data.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head), timeout.Token);
                    await stream.WriteAsync(data, timeout.Token);
                }
            }
            catch { }
        }
    }
}

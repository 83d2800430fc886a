/*
 * Casts a video URL to a Google Cast receiver and tracks playback of that one session. StartAsync
 * validates the URL and stops any current session. For non-playlist media it serves the video
 * through a LocalVideoRelay unless the URL is already on the local address facing the receiver. It
 * then loads the media and publishes the client and device name only once loading (and any relay
 * request) succeeds. Position and pause state come from media status events. StopAsync, also used
 * by DisposeAsync, tears down the client and relay.
 */
using System.Net;
using System.Net.Sockets;
using Sharpcaster;
using Sharpcaster.Channels;
using Sharpcaster.Models;
using Sharpcaster.Models.Media;

namespace BrilaVan.Windows.Services;

internal sealed class GoogleCastService : IAsyncDisposable
{
    private ChromecastClient? _client;
    private LocalVideoRelay? _relay;
    private string _name = "";
    private bool _paused;
    private long _positionMs;

    public bool IsCasting => _client != null;
    public bool IsPaused => _paused;
    public string ActiveDeviceName => _name;

    /// <summary>
    /// Searches for receivers for up to 10 seconds and drops entries that are null or have blank
    /// names. The token ends only the wait, not the underlying search.
    /// </summary>
    public async Task<IReadOnlyList<ChromecastReceiver>> DiscoverAsync(CancellationToken token) =>
        (await new ChromecastLocator(null).FindReceiversAsync(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(2)).WaitAsync(token))
        .Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Name)).ToArray();

    public async Task StartAsync(
        ChromecastReceiver receiver, string url, string title,
        string? fileExtension, CancellationToken token)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var contentUri)
            || contentUri.Scheme is not "http" and not "https")
            throw new InvalidOperationException("Casting requires a playable HTTP stream.");
        if (CastMediaInfo.GoogleCastUnsupported(contentUri, fileExtension))
            throw new InvalidOperationException(
                "Chromecast's default player doesn't support this video's container without transcoding. " +
                "Choose a compatible MP4/WebM/HLS video source, or cast it to a DLNA TV that supports the format.");

        // Playlists are never relayed, so a playlist on loopback would point the receiver at an
        // address it cannot reach.
        if (IPAddress.TryParse(contentUri.Host, out var contentIp)
            && IPAddress.IsLoopback(contentIp)
            && CastMediaInfo.IsPlaylist(contentUri))
            throw new InvalidOperationException(
                "A local HLS/DASH playlist cannot be cast without its segment files.");

        // Clears any previous client and relay first, so a failed start cannot leave the old
        // session in place.
        await StopAsync();
        // On failure this client is disposed completely, so the next attempt
        // starts from a fresh session.
        var client = new ChromecastClient();
        try
        {
            if (!CastMediaInfo.IsPlaylist(contentUri))
            {
                // Uses the first resolved receiver address for which SelectLocalAddress returns a
                // local address, and fails otherwise.
                var tvAddr = (await Dns.GetHostAddressesAsync(receiver.DeviceUri.Host, token))
                    .FirstOrDefault(x => LanCastService.SelectLocalAddress(x) != null)
                    ?? throw new InvalidOperationException("Google Cast receiver is not reachable on this computer's local network.");
                var localAddr = LanCastService.SelectLocalAddress(tvAddr);
                if (!(IPAddress.TryParse(contentUri.Host, out var host)
                      && host.Equals(localAddr)))
                {
                    _relay = new LocalVideoRelay(
                        localAddr!, tvAddr, contentUri,
                        CastMediaInfo.MimeType(contentUri, fileExtension), fileExtension);
                    contentUri = _relay.Start();
                }
            }

            await client.ConnectChromecast(receiver).WaitAsync(token);
            await client.LaunchApplicationAsync("CC1AD845", true).WaitAsync(token);
            // Status times arrive in seconds and are stored as milliseconds, so 12.5 becomes
            // 12500. Non-finite or negative times are ignored, and any conversion error is
            // swallowed so that one bad status does not escape the event.
            client.MediaChannel.StatusChanged += (_, status) =>
            {
                try
                {
                    var pos = Convert.ToDouble(
                        status.CurrentTime,
                        System.Globalization.CultureInfo.InvariantCulture);
                    if (double.IsFinite(pos) && pos >= 0)
                        Interlocked.Exchange(ref _positionMs, (long)(pos * 1000));
                    var state = Convert.ToString(
                        status.PlayerState,
                        System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    _paused = string.Equals(state, "PAUSED", StringComparison.OrdinalIgnoreCase);
                }
                catch { }
            };
            var media = new Media
            {
                ContentUrl = contentUri.AbsoluteUri,
                ContentType = CastMediaInfo.MimeType(contentUri, fileExtension),
                Metadata = new MediaMetadata { Title = title }
            };
            await client.MediaChannel.LoadAsync(media, true, null).WaitAsync(token);
            // For a relayed URL, only publish the session once the Cast device
            // has requested the media from the relay.
            if (_relay != null)
                await _relay.WaitForVideoRequestAsync(token);

            // Until this point IsCasting stays false, even though the relay and status handler
            // already exist.
            _client = client;
            _name = receiver.Name;
            _paused = false;
            _positionMs = 0;
        }
        catch
        {
            // Best-effort stop, capped at 2 seconds, whose errors are ignored so that cleanup and
            // the rethrow still happen.
            try
            {
                await client.MediaChannel.StopAsync().WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch { }
            if (client is IAsyncDisposable asyncDisposableClient)
                await asyncDisposableClient.DisposeAsync();
            else if (client is IDisposable disposableClient)
                disposableClient.Dispose();
            // A failed attempt leaves no local HTTP relay behind.
            if (_relay != null)
            {
                await _relay.DisposeAsync();
                _relay = null;
            }
            throw;
        }
    }

    /// <summary>
    /// Returns the cached position from status events without contacting the device, or null when
    /// not casting.
    /// </summary>
    public Task<long?> GetPositionMsAsync(CancellationToken token) =>
        Task.FromResult(IsCasting ? Interlocked.Read(ref _positionMs) : (long?)null);

    public async Task TogglePauseAsync(CancellationToken token)
    {
        var client = _client ?? throw new InvalidOperationException("Not casting.");
        if (_paused)
            await client.MediaChannel.PlayAsync().WaitAsync(token);
        else
            await client.MediaChannel.PauseAsync().WaitAsync(token);
        // The flag flips only after the command succeeds, and later status events may overwrite
        // it.
        _paused = !_paused;
    }

    /// <summary>
    /// Negative values clamp to 0. For example, 90500 ms seeks to 90.5 seconds, and -500 seeks to
    /// 0.
    /// </summary>
    public async Task SeekAsync(long ms, CancellationToken token)
    {
        await (_client ?? throw new InvalidOperationException("Not casting."))
            .MediaChannel.SeekAsync(Math.Max(0, ms) / 1000.0).WaitAsync(token);
        Interlocked.Exchange(ref _positionMs, Math.Max(0, ms));
    }

    public async Task StopAsync()
    {
        // Fields are cleared before any await, so IsCasting reads false at once. The device stop
        // is capped at 3 seconds and its errors are ignored.
        var old = _client;
        _client = null;
        _name = "";
        if (old != null)
        {
            try
            {
                await old.MediaChannel.StopAsync().WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch { }
            if (old is IAsyncDisposable asyncDisposableOld)
                await asyncDisposableOld.DisposeAsync();
            else if (old is IDisposable disposableOld)
                disposableOld.Dispose();
        }
        if (_relay != null)
        {
            await _relay.DisposeAsync();
            _relay = null;
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());
}

/*
 * Sends the current Live TV channel, movie or episode to a Google Cast or DLNA receiver, or hands
 * off to Windows wireless display for Roku and Miracast screens, and drives the hover trailer
 * previews in the VOD catalog. OpenCastPicker checks permissions, runs both discoveries at once,
 * shows the picker dialog, and for offline items serves the local file through an OfflineCastRelay
 * before calling the chosen service's StartAsync. Later pause, seek, position and Watch Party sync
 * calls use the Google service when its IsCasting is set and the DLNA service otherwise. Trailer
 * previews follow hover, a 900 ms delay, URL lookup and messages from a WebView2 page; a per-item
 * CancellationTokenSource and IsCurrentCatalogTrailer discard stale work.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using LibVLCSharp.Shared;
using WinRT.Interop;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Button handler for CAST. Because it is async void and shows dialogs, _castDialogOpen blocks
    /// a second picker while one is open; the outer finally always clears it.
    /// </summary>
    private async void OpenCastPicker(object sender, RoutedEventArgs e)
    {
        if (_castDialogOpen)
            return;

        // Live means a channel is loaded with no VOD item. Live needs the channel to pass
        // KidsBlocked, and VOD needs CanPlayVod and a current VOD item; otherwise only a status
        // message is shown.
        var isLive = _currentChannel is not null && _currentVod is null;
        if (_session is null
            || !ViewingProfileReady()
            || (isLive
                ? KidsBlocked(_currentChannel!)
                : !_session.CanPlayVod || _currentVod is null))
        {
            PlayerStatus.Text = "Play a permitted Live TV channel, movie, or episode before casting.";
            return;
        }

        // The flag is set before the first await, and the outer try/finally resets it on every
        // path, including early returns.
        _castDialogOpen = true;
        RevealPlayerControls(null, null);
        try
        {
        // The inner try sends OperationCanceledException from the timeouts to the timeout message
        // and other exceptions to "Cast failed", disposing any relay made for this attempt.
        try
        {
        // While a cast is active the picker becomes a stop dialog. Both STOP and MIRROR stop every
        // receiver and unpause the local player; MIRROR also opens the Windows picker. KEEP
        // CASTING leaves everything unchanged.
        if (IsCasting)
        {
            var activeName = _googleCast.IsCasting ? _googleCast.ActiveDeviceName : _lanCast.ActiveDeviceName;
            ContentDialog stop = new()
            {
                XamlRoot = ((FrameworkElement)Content).XamlRoot,
                Title = $"Casting to {activeName}",
                Content = "Stop this receiver or switch to a Roku / wireless display using Windows screen mirroring?",
                PrimaryButtonText = "STOP CASTING",
                SecondaryButtonText = "MIRROR TO ROKU / TV",
                CloseButtonText = "KEEP CASTING",
                DefaultButton = ContentDialogButton.Close
            };

            var stopChoice = await ShowBrilaVanDialogAsync(stop);
            if (stopChoice is ContentDialogResult.Primary or ContentDialogResult.Secondary)
            {
                await StopCastingAsync();
                if (_player?.CanPause == true)
                    _player.SetPause(false);

                PlayerStatus.Text = "Casting stopped · playing on this PC.";
                if (stopChoice == ContentDialogResult.Secondary)
                {
                    OpenWindowsWirelessDisplayPicker();
                    PlayerStatus.Text = "Windows Cast opened · choose your Roku / Miracast display and approve it on the TV.";
                }
            }
            return;
        }

        PlayerStatus.Text = "Looking for Google Cast and DLNA TVs on your network...";
        // Both discoveries start before either is awaited, so they run at the same time under one
        // 13 second token. A failure or timeout in one leaves only that list empty.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(13));
        var dlnaDiscovery = _lanCast.DiscoverAsync(timeout.Token);
        var googleDiscovery = _googleCast.DiscoverAsync(timeout.Token);
        IReadOnlyList<LanCastDevice> dlna = [];
        IReadOnlyList<Sharpcaster.Models.ChromecastReceiver> google = [];
        try { dlna = await dlnaDiscovery; }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        try { google = await googleDiscovery; }
        catch (OperationCanceledException) { }
        catch (Exception) { }

        // Each CastTarget built here holds exactly one of a Google receiver or a DLNA device,
        // which lets the start step below branch on which one is set.
        List<CastTarget> targets = [];
        targets.AddRange(google.Select(d => new CastTarget(d.Name, "Google Cast", null, d)));
        targets.AddRange(dlna.Select(d => new CastTarget(d.Name, "DLNA / UPnP", d, null)));
        if (targets.Count == 0)
            PlayerStatus.Text = "No direct Cast/DLNA receivers found. Roku and Miracast TVs use Windows wireless display.";

        // The picker sorts names case-insensitively. With no targets SelectedIndex is -1, so only
        // a typed IP can produce a target.
        ComboBox picker = new()
        {
            ItemsSource = targets.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = targets.Count > 0 ? 0 : -1
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "Direct playback: choose a Google Cast or DLNA receiver. For Roku and Miracast TVs use the ROKU / WIRELESS DISPLAY button; Windows will mirror this PC's player and audio.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(picker);
        panel.Children.Add(new TextBlock
        {
            Text = "If your Chromecast or Google TV is missing, enter its local IP address:",
            TextWrapping = TextWrapping.Wrap
        });
        var directIp = new TextBox
        {
            PlaceholderText = "192.168.1.100 (optional)"
        };
        panel.Children.Add(directIp);
        // PLAY ON DEVICE is enabled only when there is a media URL or an offline item; otherwise
        // the wireless display button becomes the default.
        var canCast = !string.IsNullOrWhiteSpace(ActiveCastMediaUrl()) || _offlineNowPlaying is not null;
        ContentDialog dialog = new()
        {
            XamlRoot = ((FrameworkElement)Content).XamlRoot,
            Title = isLive ? "CAST LIVE TV" : "CAST VIDEO",
            Content = panel,
            PrimaryButtonText = "PLAY ON DEVICE",
            IsPrimaryButtonEnabled = canCast,
            SecondaryButtonText = "ROKU / WIRELESS DISPLAY",
            CloseButtonText = Ui("CANCEL"),
            DefaultButton = canCast ? ContentDialogButton.Primary : ContentDialogButton.Secondary
        };
        var dialogResult = await ShowBrilaVanDialogAsync(dialog);
        // The wireless display choice never touches the cast services. Any result other than
        // Primary, such as Cancel, ends here.
        if (dialogResult == ContentDialogResult.Secondary)
        {
            OpenWindowsWirelessDisplayPicker();
            PlayerStatus.Text = "Windows Cast opened · choose your Roku / Miracast display and approve it on the TV.";
            return;
        }
        if (dialogResult != ContentDialogResult.Primary)
            return;
        var target = picker.SelectedItem as CastTarget;
        if (!string.IsNullOrWhiteSpace(directIp.Text))
        {
            if (!IPAddress.TryParse(directIp.Text.Trim(), out var receiverAddress)
                || LanCastService.SelectLocalAddress(receiverAddress) is null)
            {
                PlayerStatus.Text = "Enter a Chromecast / Google TV IP address on the same LAN as your PC.";
                return;
            }
            target = new CastTarget(
                $"Chromecast / Google TV ({receiverAddress})",
                "Google Cast",
                null,
                new Sharpcaster.Models.ChromecastReceiver
                {
                    Name = "Chromecast / Google TV",
                    DeviceUri = new Uri($"http://{receiverAddress}"),
                    Port = 8009
                });
        }
        if (target is null)
            return;
        // Permissions and the URL are checked again after the dialog closes, because the channel,
        // profile or session can change while it is open.
        var url = ActiveCastMediaUrl();
        if (string.IsNullOrWhiteSpace(url)
            || _session is null
            || !ViewingProfileReady()
            || (isLive
                ? _currentChannel is null || KidsBlocked(_currentChannel)
                : !_session.CanPlayVod))
            return;
        // An offline file is served through a relay bound to the local address that reaches the
        // receiver. The peer is the DLNA address, or the Google host as an IP, or the first IPv4
        // address from DNS. If no peer or bind address is found, it throws into the handler below.
        // Any earlier relay is disposed first, and the cast URL becomes the relay's URI.
        if (_offlineNowPlaying is not null)
        {
            var peer = target.Dlna?.Address;
            if (peer is null && target.Google?.DeviceUri is Uri googleUri
                && !IPAddress.TryParse(googleUri.Host, out peer))
            {
                var addresses = await Dns.GetHostAddressesAsync(googleUri.Host);
                peer = addresses.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            }
            var bind = peer is null ? null : LanCastService.SelectLocalAddress(peer);
            if (bind is null || peer is null)
                throw new InvalidOperationException("The receiver must be on the same private Wi-Fi network as this PC.");
            if (_offlineCastRelay is not null) await _offlineCastRelay.DisposeAsync();
            _offlineCastRelay = new OfflineCastRelay(bind, peer, _offlineNowPlaying.LocalPath);
            url = _offlineCastRelay.Start().AbsoluteUri;
        }
        // This builds the extension hint passed to the services. Live uses LiveCastExtension. When
        // the bot stream is playing and a BotVideo is selected, the extension comes from that
        // video's file path. Otherwise it comes from the URL path, which requires an absolute URL.
        var mediaExtension = isLive
            ? LiveCastExtension(url)
            : _botStreamUrl == url && BotVideoList.SelectedItem is BotVideo activeBotVideo
                ? Path.GetExtension(activeBotVideo.Path)
                : Path.GetExtension(new Uri(url).AbsolutePath);
        PlayerStatus.Text = $"Sending video to {target.Name}...";
        // Starting a receiver gets its own 45 second timeout, separate from the discovery timeout
        // that has already been used.
        using var startTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        if (target.Google is not null)
        {
            await _googleCast.StartAsync(target.Google, url, NowPlaying.Text, mediaExtension, startTimeout.Token);
        }
        else if (target.Dlna is not null)
        {
            await _lanCast.StartAsync(target.Dlna, url, NowPlaying.Text, mediaExtension, startTimeout.Token);
        }
        else
        {
            return;
        }
        // The local player is paused once the receiver accepts the media. Stopping through the
        // stop dialog unpauses it.
        if (_player?.CanPause == true) _player.SetPause(true);
        PlayerStatus.Text = $"Casting to {target.Name} · CAST to stop";
        }
        catch (OperationCanceledException) { PlayerStatus.Text = "Cast connection timed out. Check the receiver and Windows Firewall."; }
        catch (Exception ex)
        {
            PlayerStatus.Text = $"Cast failed: {SafeError(ex)}";
            // The relay is removed from the field before disposal, so StopCastingAsync never
            // disposes it a second time.
            if (_offlineCastRelay is not null) { var relay = _offlineCastRelay; _offlineCastRelay = null; await relay.DisposeAsync(); }
        }
        }
        finally
        {
            _castDialogOpen = false;
        }
    }

    /// <summary>
    /// When the web player is showing in bot mode, the URL captured from the provider page is cast;
    /// otherwise the URL of the local player is cast.
    /// </summary>
    private string ActiveCastMediaUrl() => WebPlayer.Visibility == Visibility.Visible && _vodMyBotActive
        ? _providerCapturedMediaUrl : _playingMediaUrl;

    private static string LiveCastExtension(string streamUrl)
    {
        var extension = Path.GetExtension(new Uri(streamUrl).AbsolutePath).ToLowerInvariant();
        return extension is ".m3u8" or ".mpd" or ".ts" or ".m2ts" or ".mp4" or ".webm" ? extension : ".ts";
    }

    /// <summary>
    /// Gives the receiver's position in milliseconds for Watch Party. It returns null when not
    /// casting, on any error, or after 3 seconds.
    /// </summary>
    private async Task<long?> GetPartyCastPositionAsync()
    {
        if (!IsCasting)
            return null;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(3));
            return _googleCast.IsCasting
                ? await _googleCast.GetPositionMsAsync(timeout.Token)
                : await _lanCast.GetPositionMsAsync(timeout.Token);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Brings the receiver in line with a Watch Party state. It seeks only when a position is
    /// given. Pause can only be toggled, so the toggle is sent only when the receiver's IsPaused
    /// differs from the requested state. Errors go to PartyState rather than PlayerStatus.
    /// </summary>
    private async Task ApplyPartyCastSyncAsync(long? positionMs, bool paused)
    {
        if (!IsCasting)
            return;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
            if (positionMs is long target)
            {
                if (_googleCast.IsCasting)
                    await _googleCast.SeekAsync(target, timeout.Token);
                else
                    await _lanCast.SeekAsync(target, timeout.Token);
            }
            // For example, if paused is true and the receiver reports IsPaused false, one toggle
            // pauses it; if both are true, nothing is sent.
            if (paused != (_googleCast.IsCasting ? _googleCast.IsPaused : _lanCast.IsPaused))
            {
                if (_googleCast.IsCasting)
                    await _googleCast.TogglePauseAsync(timeout.Token);
                else
                    await _lanCast.TogglePauseAsync(timeout.Token);
            }
        }
        catch (Exception ex)
        {
            PartyState.Text = $"Watch Party cast sync: {SafeError(ex)}";
        }
    }

    /// <summary>
    /// This flips whichever receiver is active, preferring Google Cast when both report casting;
    /// any failure is shown in PlayerStatus.
    /// </summary>
    private async Task ToggleCastPauseAsync()
    {
        try {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (_googleCast.IsCasting) await _googleCast.TogglePauseAsync(timeout.Token);
            else await _lanCast.TogglePauseAsync(timeout.Token);
            PlayerStatus.Text = "Casting · playback updated";
        } catch (Exception ex) {
            PlayerStatus.Text = $"Cast pause failed: {SafeError(ex)}";
        }
    }

    /// <summary>
    /// Absolute seek in milliseconds with a 5 second timeout; the slider is not moved here.
    /// </summary>
    private async Task SeekCastAsync(long requestedMs)
    {
        try {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (_googleCast.IsCasting) await _googleCast.SeekAsync(requestedMs, timeout.Token);
            else await _lanCast.SeekAsync(requestedMs, timeout.Token);
            PlayerStatus.Text = $"Cast seek: {PlayerTime(requestedMs)}";
        } catch (Exception ex) {
            PlayerStatus.Text = $"Cast seek failed: {SafeError(ex)}";
        }
    }

    /// <summary>
    /// Relative seek reads the receiver position, adds delta and clamps the result to between 0 and
    /// the playback duration. For example, a position of 30000 with a delta of -45000 gives 0. If
    /// the position is unknown, nothing happens.
    /// </summary>
    private async Task SeekCastRelativeAsync(long delta)
    {
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
            var current = _googleCast.IsCasting
                ? await _googleCast.GetPositionMsAsync(timeout.Token)
                : await _lanCast.GetPositionMsAsync(timeout.Token);
            if (current is null)
                return;
            var target = Math.Max(0, Math.Min(current.Value + delta, await GetPlaybackDurationMsAsync()));
            if (_googleCast.IsCasting) await _googleCast.SeekAsync(target, timeout.Token);
            else await _lanCast.SeekAsync(target, timeout.Token);
            // The flag marks the slider change as programmatic while the receiver position is
            // copied onto it.
            _updatingSeekSlider = true;
            PlaybackSeek.Value = Math.Clamp(target / 1000d, 0, PlaybackSeek.Maximum);
            _updatingSeekSlider = false;
            PlaybackElapsed.Text = PlayerTime(target);
            PlayerStatus.Text = $"Cast seek: {PlayerTime(target)}";
        }
        catch (Exception ex)
        {
            PlayerStatus.Text = $"Cast seek failed: {SafeError(ex)}";
        }
    }

    /// <summary>
    /// Polls the receiver position onto the seek bar. _pollingCastPosition stops overlapping polls
    /// when the refresh fires faster than the 3 second request.
    /// </summary>
    private async Task RefreshCastPositionAsync()
    {
        if (_pollingCastPosition || !IsCasting)
            return;
        _pollingCastPosition = true;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(3));
            var ms = _googleCast.IsCasting
                ? await _googleCast.GetPositionMsAsync(timeout.Token)
                : await _lanCast.GetPositionMsAsync(timeout.Token);
            // The update is skipped if casting stopped during the await or the user is dragging
            // the seek bar. A null _player passes this test, because a null Length compared with
            // <= 0 is false.
            if (ms is null || !IsCasting || _seeking || _player?.Length <= 0)
                return;
            _updatingSeekSlider = true;
            try
            {
                // The slider works in seconds, so 65000 ms becomes 65, capped at the slider's
                // Maximum.
                PlaybackSeek.Value = Math.Clamp(ms.Value / 1000.0, 0, PlaybackSeek.Maximum);
            }
            finally
            {
                _updatingSeekSlider = false;
            }
            PlaybackElapsed.Text = PlayerTime(ms.Value);
        }
        catch
        {
            // Cast receivers are poll-able over local network — silent on failure.
        }
        finally
        {
            _pollingCastPosition = false;
        }
    }

    /// <summary>
    /// Both services are stopped whatever their state. A failure in one is reported in Footer and
    /// does not prevent the other or the relay cleanup. The relay is detached first, and errors
    /// while disposing it are ignored.
    /// </summary>
    private async Task StopCastingAsync()
    {
        try { await _googleCast.StopAsync(); } catch (Exception ex) { Footer.Text = $"Google Cast cleanup: {SafeError(ex)}"; }
        try { await _lanCast.StopAsync(); } catch (Exception ex) { Footer.Text = $"DLNA cleanup: {SafeError(ex)}"; }
        var relay = _offlineCastRelay;
        _offlineCastRelay = null;
        if (relay is not null) try { await relay.DisposeAsync(); } catch { }
    }

    /// <summary>
    /// Hovering a poster previews the VodItem bound as its DataContext.
    /// </summary>
    private void CatalogPosterPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: VodItem item })
            ShowCatalogPosterPreview(item);
    }

    private void CatalogShelfSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keyboard navigation along a shelf selects items without necessarily firing
        // PointerEntered, so the backdrop would otherwise lag behind the selection.
        if (sender is ListView { SelectedItem: VodItem item })
            ShowCatalogPosterPreview(item);
    }

    /// <summary>
    /// Previews run only on the visible catalog with no detail overlay or player. Hovering the same
    /// item again is ignored by reference. The hero always updates, while a trailer also needs the
    /// TrailerPreviews setting.
    /// </summary>
    private void ShowCatalogPosterPreview(VodItem item)
    {
        if (VodPane.Visibility != Visibility.Visible || VodDetailOverlay.Visibility == Visibility.Visible || PlayerPanel.Visibility == Visibility.Visible)
            return;
        if (ReferenceEquals(item, _catalogPreviewItem))
            return;
        UpdateCatalogHero(item);
        // StopCatalogTrailerPreview clears _catalogPreviewItem, so the new item must be assigned
        // after this call, not before.
        StopCatalogTrailerPreview();
        _catalogPreviewItem = item;
        if (!_playbackSettings.TrailerPreviews)
            return;
        // Each previewed item gets a new lifetime. The next hover cancels it through
        // StopCatalogTrailerPreview, which ends this item's pending delay and lookup.
        _catalogPreviewLifetime = new CancellationTokenSource();
        _ = LoadCatalogTrailerAfterHover(item, _catalogPreviewLifetime);
    }

    /// <summary>
    /// Trailer work is current only while its own lifetime is uncancelled and still stored, its
    /// item is still previewed, and the catalog is showing without player or detail overlay.
    /// </summary>
    private bool IsCurrentCatalogTrailer(VodItem item, CancellationTokenSource lifetime)
        => !lifetime.IsCancellationRequested
        && ReferenceEquals(_catalogPreviewItem, item)
        && ReferenceEquals(_catalogPreviewLifetime, lifetime)
        && VodPane.Visibility == Visibility.Visible
        && PlayerPanel.Visibility != Visibility.Visible
        && VodDetailOverlay.Visibility != Visibility.Visible;

    /// <summary>
    /// The 900 ms delay means a trailer loads only if the pointer stays on one item. Currency is
    /// checked again after every await, because another hover can take over during any of them.
    /// </summary>
    private async Task LoadCatalogTrailerAfterHover(VodItem item, CancellationTokenSource lifetime)
    {
        try
        {
            await Task.Delay(900, lifetime.Token);
            if (!IsCurrentCatalogTrailer(item, lifetime))
                return;
            var urls = await _api.GetHomeTrailerUrls(item, lifetime.Token);
            if (!IsCurrentCatalogTrailer(item, lifetime))
                return;
            // Non-YouTube URLs give null and are dropped. Duplicates are removed and at most two
            // ids are kept; the second is tried if the first fails.
            var keys = urls.Select(TrailerYouTubeId).OfType<string>().Distinct().Take(2).ToArray();
            if (keys.Length == 0)
                return;
            _catalogPreviewKeys = keys;
            _catalogPreviewIndex = 0;
            // The view is made visible but transparent, and only a "playing" message raises its
            // opacity.
            CatalogTrailerView.Opacity = 0;
            CatalogTrailerView.Visibility = Visibility.Visible;
            await EnsureBrilaVanBrowserAsync(CatalogTrailerView);
            if (!IsCurrentCatalogTrailer(item, lifetime))
                return;
            var core = CatalogTrailerView.CoreWebView2;
            if (core is null)
                return;
            // Host mapping, the message handler, mute and navigation happen once for this window,
            // because the page stays loaded between previews. Mute follows TrailerSound only at
            // that first setup.
            if (!_catalogPreviewEventsAttached)
            {
                core.SetVirtualHostNameToFolderMapping(
                    "brilavan-preview.local",
                    Path.Combine(AppContext.BaseDirectory, "Assets"),
                    CoreWebView2HostResourceAccessKind.DenyCors);
                core.WebMessageReceived += CatalogTrailerWebMessage;
                core.IsMuted = !_playbackSettings.TrailerSound;
                core.Navigate("https://brilavan-preview.local/home-trailer-preview.html");
                _catalogPreviewEventsAttached = true;
            }
            // If the page has not yet sent "ready", this just records the video id, and the ready
            // message starts playback later.
            StartCatalogTrailer(item, lifetime);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch
        {
            if (IsCurrentCatalogTrailer(item, lifetime))
            {
                CatalogTrailerView.Opacity = 0;
                CatalogTrailerView.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Plays the key at _catalogPreviewIndex and hides the view once the keys run out. It posts
    /// JSON such as {"command":"play","videoId":"...","sound":false} and starts a 12 second start
    /// watchdog. If posting throws, it moves to the next key; with at most two keys, the recursion
    /// stays short.
    /// </summary>
    private void StartCatalogTrailer(VodItem item, CancellationTokenSource lifetime)
    {
        if (!IsCurrentCatalogTrailer(item, lifetime))
            return;
        if (_catalogPreviewIndex >= _catalogPreviewKeys.Count)
        {
            CatalogTrailerView.Opacity = 0;
            CatalogTrailerView.Visibility = Visibility.Collapsed;
            return;
        }
        _catalogPreviewVideoId = _catalogPreviewKeys[_catalogPreviewIndex];
        _catalogPreviewPlaying = false;
        CatalogTrailerView.Opacity = 0;
        if (!_catalogPreviewReady)
            return;
        try
        {
            var command = JsonSerializer.Serialize(new { command = "play", videoId = _catalogPreviewVideoId, sound = _playbackSettings.TrailerSound });
            CatalogTrailerView.CoreWebView2?.PostWebMessageAsJson(command);
            _ = MonitorCatalogTrailerStart(_catalogPreviewVideoId, item, lifetime);
        }
        catch
        {
            _catalogPreviewIndex++;
            StartCatalogTrailer(item, lifetime);
        }
    }

    /// <summary>
    /// If no "playing" message arrives within 12 seconds for this id, it moves to the next key.
    /// Comparing the id stops an old watchdog from skipping a trailer that started later.
    /// </summary>
    private async Task MonitorCatalogTrailerStart(string id, VodItem item, CancellationTokenSource lifetime)
    {
        try { await Task.Delay(12000, lifetime.Token); }
        catch (OperationCanceledException) { return; }
        if (!IsCurrentCatalogTrailer(item, lifetime) || _catalogPreviewVideoId != id || _catalogPreviewPlaying)
            return;
        _catalogPreviewIndex++;
        StartCatalogTrailer(item, lifetime);
    }

    /// <summary>
    /// Messages must come from HomePreviewOrigin. The page sends "ready" or "event:videoId", and
    /// Split(':', 2) keeps everything after the first colon as the id, so "playing:abc" gives
    /// ["playing", "abc"].
    /// </summary>
    private void CatalogTrailerWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!args.Source.StartsWith(HomePreviewOrigin, StringComparison.OrdinalIgnoreCase))
            return;
        string message;
        try { message = args.TryGetWebMessageAsString(); }
        catch { return; }
        if (message == "ready")
        {
            _catalogPreviewReady = true;
            if (_catalogPreviewItem is { } item && _catalogPreviewLifetime is { } lifetime)
                StartCatalogTrailer(item, lifetime);
            return;
        }
        var result = message.Split(':', 2);
        // Messages for any other video id, or arriving after the preview went stale, are ignored.
        if (result.Length != 2 || result[1] != _catalogPreviewVideoId || _catalogPreviewItem is not { } readyItem || _catalogPreviewLifetime is not { } activeLifetime || !IsCurrentCatalogTrailer(readyItem, activeLifetime))
            return;
        switch (result[0])
        {
            case "playing":
                _catalogPreviewPlaying = true;
                // The trailer shows at 0.48 opacity over the hero backdrop rather than fully
                // opaque.
                CatalogTrailerView.Opacity = 0.48;
                break;
            // An ended trailer only fades out and does not move to the next key.
            case "ended":
                CatalogTrailerView.Opacity = 0;
                break;
            // A reported failure tries the next key, or hides the view if none are left.
            case "failed":
                _catalogPreviewIndex++;
                StartCatalogTrailer(readyItem, activeLifetime);
                break;
        }
    }

    /// <summary>
    /// Cancels and disposes the lifetime, then resets per-item state. _catalogPreviewReady and
    /// _catalogPreviewEventsAttached are kept because the page stays loaded. Errors from the stop
    /// message are ignored.
    /// </summary>
    private void StopCatalogTrailerPreview()
    {
        _catalogPreviewLifetime?.Cancel();
        _catalogPreviewLifetime?.Dispose();
        _catalogPreviewLifetime = null;
        _catalogPreviewItem = null;
        _catalogPreviewKeys = [];
        _catalogPreviewVideoId = "";
        _catalogPreviewPlaying = false;
        CatalogTrailerView.Opacity = 0;
        CatalogTrailerView.Visibility = Visibility.Collapsed;
        try { CatalogTrailerView.CoreWebView2?.PostWebMessageAsJson("{\"command\":\"stop\"}"); }
        catch { }
    }

    /// <summary>
    /// All dialogs here are shown in Popup placement and awaited as Tasks.
    /// </summary>
    private static Task<ContentDialogResult> ShowBrilaVanDialogAsync(ContentDialog dialog)
        => dialog.ShowAsync(ContentDialogPlacement.Popup).AsTask();


    /// <summary>
    /// Returns an empty string with no session. Otherwise it hashes mode|account key|license
    /// id|device id as UTF-8 with SHA-256 into 64 uppercase hex characters, which change whenever
    /// any field changes.
    /// </summary>
    private string DownloadAccount()
    {
        if (_session is null)
            return "";
        var material = $"{_session.Mode}|{_session.AccountKey}|{_session.LicenseId}|{_session.DeviceId}";
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Downloads are tagged with the verified profile id as stored, with no hashing.
    /// </summary>
    private string DownloadProfile() => _verifiedProfileId;
}

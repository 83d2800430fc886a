using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrilaVan.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using XamlBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using WebRequest = Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    private async Task StartWebPlayerEnvironment(WebView2 view)
    {
        if (view.CoreWebView2 is not null)
            return;
        if (view == WebPlayer)
        {
            _directVodBrowserEnvironment ??= CreateDirectVodBrowserEnvironmentAsync();
            var directEnvironment = await _directVodBrowserEnvironment;
            await view.EnsureCoreWebView2Async(directEnvironment);
            return;
        }
        await TorConnection.WaitUntilReadyAsync();
        _browserCreatedForTor = TorConnection.Enabled;
        _browserEnvironmentTask ??= GetBrowserEnvironmentAsync();
        var environment = await _browserEnvironmentTask;
        await view.EnsureCoreWebView2Async(environment);
    }

    private async Task EnsurePrivateBrowserAsync()
    {
        if (_privateBrowserStarted || !CanOpenPrivateBrowser)
            return;
        _privateBrowserStarted = true;
        int generation = ++_privateBrowserGeneration;
        _privateBrowserProxyPort = TorConnection.Port;

        try
        {
            SetPrivateBrowserStatus("Starting private browser over verified VPN...");
            SetPrivateBrowserLoading(true);
            PrivateBrowserErrorPanel.Visibility = Visibility.Collapsed;
            RefreshPrivateBrowserDownloads();
            RefreshPrivateBrowserHistory();
            CleanOrphanedPrivateBrowserSessions();
            // Each browser process uses its own temporary data folder. This keeps
            // private cookies, cache, storage, passwords, and local tabbed/download
            // history away from BrilaVan's shared WebView data.
            _privateBrowserSessionDirectory = Path.Combine(_local.DataPath, "PrivateBrowserSessions", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_privateBrowserSessionDirectory);
            _ = CoreWebView2Environment.GetAvailableBrowserVersionString();
            var additionalBrowserArguments = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
            if (additionalBrowserArguments.Contains("--no-proxy-server", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Windows has WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS set to --no-proxy-server. Remove that override before using the VPN-only browser");
            var options = new CoreWebView2EnvironmentOptions
            {
                // Every request uses the local SOCKS5 proxy, including
                // subresources, redirects, media, fonts, service calls, and sites
                // manually entered by the user. WebRTC is forced back through the
                // proxy; no physical-network UDP is allowed.
                //
                // A machine-level --no-proxy-server override would replace the
                // SOCKS5 route and leak the browser directly, so it is treated as
                // an error above rather than a fallback.
                AdditionalBrowserArguments =
                    $"--proxy-server=socks5://127.0.0.1:{_privateBrowserProxyPort} " +
                    "--proxy-bypass-list=<-loopback> " +
                    // Additional fail-closed DNS rule: hostnames are not resolved
                    // locally, except for the loopback address.
                    "--host-resolver-rules=\"MAP * ~NOTFOUND , EXCLUDE 127.0.0.1\" " +
                    "--disable-quic " +
                    "--force-webrtc-ip-handling-policy=disable_non_proxied_udp"
            };
            // The profile lives in the temporary session folder.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, Path.Combine(_privateBrowserSessionDirectory, "Profile"), options);
            if (!_privateBrowserStarted || generation != _privateBrowserGeneration || !PrivateBrowserAllowed)
                return;
            _privateBrowserEnvironment = environment;
            await AddPrivateBrowserTabAsync(null);
            if (_privateBrowserStarted && PrivateBrowserAllowed && PrivateBrowserTabs.TabItems.Count > 0)
                SetPrivateBrowserStatus("Ready · VPN active · session data is temporary");
        }
        catch (Exception ex)
        {
            if (generation != _privateBrowserGeneration)
                return;
            ClosePrivateBrowserNow(false);
            SetPrivateBrowserError("Browser could not start", $"{ex.Message}. Confirm that Microsoft Edge WebView2 Runtime is installed and VPN is connected, then select Retry.");
        }
        finally
        {
            if (generation == _privateBrowserGeneration && !_privateBrowserStarted)
                SetPrivateBrowserLoading(false);
        }
    }

    private async Task EnsureVodMyBotAsync()
    {
        if (_vodMyBotInstalled)
            return;

        await EnsureBrilaVanBrowserAsync(WebPlayer);

        // The provider script ships as an asset and is injected into each
        // provider document when it is created.
        var providerScript = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Assets", "vod-mybot-provider.js"));
        _providerAdCloseScriptId = await WebPlayer.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            $"window.__gcSmartVodAdCloseEnabled = {(_playbackSettings.SmartVodAdClose ? "true" : "false")};\n" + providerScript);

        // While the provider is active, pop-up windows are suppressed.
        WebPlayer.CoreWebView2.NewWindowRequested += (_, args) =>
        {
            if (_vodMyBotActive)
                args.Handled = true;
        };
        WebPlayer.CoreWebView2.NavigationStarting += (_, args) =>
        {
            if (!_vodMyBotActive || string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase))
                return;
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var destination) || destination.Scheme is not ("https" or "http") ||
                IsVodAdvertisingDestination(destination))
            {
                args.Cancel = true;
                return;
            }
            // Once the provider has landed on a page, keep navigation on that
            // site, except for direct media URLs.
            if (_vodProviderLandingComplete && _vodProviderLandingUri is not null &&
                !IsSameVodSite(destination.Host, _vodProviderLandingUri.Host) &&
                !LooksLikeVodMedia(destination, ""))
                args.Cancel = true;
        };
        WebPlayer.CoreWebView2.NavigationCompleted += (core, args) =>
        {
            // CoreWebView2.Source is the settled page after any redirects.
            if (_vodMyBotActive && !_vodProviderLandingComplete && args.IsSuccess && Uri.TryCreate(core.Source, UriKind.Absolute, out var source) &&
                source.Scheme is "https" or "http" && !IsVodAdvertisingDestination(source))
            {
                _vodProviderLandingUri = source;
                _vodProviderLandingComplete = true;
            }
        };
        WebPlayer.CoreWebView2.PermissionRequested += (_, args) =>
        {
            if (_vodMyBotActive && args.PermissionKind == CoreWebView2PermissionKind.Notifications)
                args.State = CoreWebView2PermissionState.Deny;
        };
        WebPlayer.CoreWebView2.WebMessageReceived += (_, args) =>
        {
            if (!_vodMyBotActive)
                return;
            try
            {
                var payload = args.TryGetWebMessageAsString();
                if (payload == "GC_VOD_AUDIO_OR_VIDEO_PROGRESS")
                {
                    RecordVodMediaProgress();
                    return;
                }
                if (payload.StartsWith("GC_VOD_MEDIA_STATUS:", StringComparison.Ordinal) &&
                    JsonNode.Parse(payload["GC_VOD_MEDIA_STATUS:".Length..]) is JsonObject status)
                {
                    long positionMs = status["positionMs"]?.GetValue<long>() ?? 0;
                    long durationMs = status["durationMs"]?.GetValue<long>() ?? 0;
                    bool status_paused = status["paused"]?.GetValue<bool>() ?? true;
                    bool advancing = status["advancing"]?.GetValue<bool>() ?? false;
                    // Paused peers may legitimately scrub backwards, but automatic
                    // playback reports must be monotonic. This rejects stale timer
                    // callbacks or ad/video document transitions that momentarily
                    // locate a player at its beginning while the party is playing.
                    if (_partyWebPositionKnown && positionMs < _partyWebPositionMs - 2000 && !status_paused && !advancing)
                        return;

                    _partyWebPositionMs = Math.Max(0, positionMs);
                    _partyWebDurationMs = Math.Max(0, durationMs);
                    _partyWebPaused = status_paused;
                    _partyWebPositionKnown = true;
                    _partyWebLastStatus = DateTimeOffset.UtcNow;
                    if (advancing)
                    {
                        _partyWebLastAdvancing = _partyWebLastStatus;
                        // Media time has advanced since the last report; record it.
                        RecordVodMediaProgress();
                    }
                }
            }
            catch
            {
                // Ignore malformed messages; they are not authoritative playback input.
            }
        };
        WebPlayer.CoreWebView2.WebResourceResponseReceived += (_, args) =>
        {
            if (!_vodMyBotActive || _session is null)
                return;
            var url = args.Request.Uri;
            string contentType = "";
            try { contentType = args.Response.Headers.GetHeader("Content-Type") ?? ""; } catch { }
            // Only plain HTTPS responses that look like media are captured.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var media)
                || media.Scheme != "https" || media.UserInfo.Length != 0
                || !LooksLikeVodMedia(media, contentType))
                return;
            // Each media URL is tried once per session.
            var generation = _vodMyBotGeneration;
            if (_triedNativeVodStreams.Contains(url))
                return;
            _triedNativeVodStreams.Add(url);
            _providerCapturedMediaUrl = media.AbsoluteUri;
            DispatcherQueue.TryEnqueue(() => QueueVodNativeCandidate(media, generation));
        };
        _vodMyBotInstalled = true;
    }
}

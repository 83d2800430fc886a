/*
 * Runs a WebView2 provider page in MYBOT mode and feeds media it finds to the native player.
 * Navigation handlers cancel non-web schemes and advertising hosts. After the first successful
 * landing, they also cancel top-level moves to other sites unless the target looks like media.
 * Response handlers pick out media URLs by content type or extension, try each URL once, and queue
 * it through the dispatcher, where one hand-off runs at a time and a failure moves on to the next
 * queued URL. A generation counter, bumped by StopVodProviderMyBot, lets late events from an old
 * page be discarded, while page status messages update the cached web position, duration and pause
 * state.
 */
using BrilaVan.Windows.Services;
using BrilaVan.Windows.Models;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Sharpcaster;
using Sharpcaster.Models;
using Windows.ApplicationModel;
using System.IO.Compression;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Marking the request handled without supplying a window means pop-ups opened by the page get
    /// no window while MYBOT is active.
    /// </summary>
    private void OnVodBotNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args) { if (_vodMyBotActive) args.Handled = true; }

    private void OnVodBotNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // about:blank returns here so the scheme check below does not cancel it.
        if (!_vodMyBotActive || string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase)) return;
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http") ||
            IsVodAdvertisingDestination(uri))
        { args.Cancel = true; return; }
        // Once a landing is recorded, other registrable domains are cancelled; the empty content
        // type means only the path extension can pass them, e.g. cdn.b.com/v.mp4 is allowed while
        // b.com/watch is cancelled.
        if (_vodProviderLandingComplete && _vodProviderLandingUri is { } landing &&
            !IsSameVodSite(uri.Host, landing.Host) && !LooksLikeVodMedia(uri, string.Empty))
            args.Cancel = true;
    }

    private void OnVodBotNavigationCompleted(CoreWebView2 core, CoreWebView2NavigationCompletedEventArgs args)
    {
        // Only the first successful, non-advertising http(s) page is recorded as the landing;
        // later completions return because _vodProviderLandingComplete is already set.
        if (!_vodMyBotActive || _vodProviderLandingComplete || !args.IsSuccess ||
            !Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http") ||
            IsVodAdvertisingDestination(uri)) return;
        _vodProviderLandingUri = uri;
        _vodProviderLandingComplete = true;
    }

    private void OnVodBotPermissionRequested(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs args)
    { if (_vodMyBotActive && args.PermissionKind == CoreWebView2PermissionKind.Notifications) args.State = CoreWebView2PermissionState.Deny; }

    private void OnVodBotWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!_vodMyBotActive) return;
        try
        {
            var text = args.TryGetWebMessageAsString();
            // A bare progress message counts as media progress without changing the cached
            // position.
            if (text == "GC_VOD_AUDIO_OR_VIDEO_PROGRESS") RecordVodMediaProgress(false);
            else if (text.StartsWith("GC_VOD_MEDIA_STATUS:", StringComparison.Ordinal))
            {
                // The text after the prefix is parsed as JSON; missing fields default to 0, paused
                // true and advancing false, and malformed JSON or mistyped fields throw into the
                // empty catch.
                var obj = System.Text.Json.Nodes.JsonNode.Parse(text["GC_VOD_MEDIA_STATUS:".Length..]);
                if (obj is null) return;
                var pos = obj["positionMs"]?.GetValue<long>() ?? 0;
                var dur = obj["durationMs"]?.GetValue<long>() ?? 0;
                var paused = obj["paused"]?.GetValue<bool>() ?? true;
                var advancing = obj["advancing"]?.GetValue<bool>() ?? false;
                // A report more than 2000 ms behind the known position while playing and not
                // advancing is dropped, e.g. known 60000: 57000 is ignored, 58500 is accepted.
                if (_partyWebPositionKnown && pos < _partyWebPositionMs - 2000 && !paused&& !advancing) return;
                // Negative values are clamped to 0 before being stored.
                _partyWebPositionMs = Math.Max(0, pos);
                _partyWebDurationMs = Math.Max(0, dur);
                _partyWebPaused = paused;
                _partyWebPositionKnown = true;
                _partyWebLastStatus = DateTimeOffset.UtcNow;
                if (advancing)
                {
                    _partyWebLastAdvancing = _partyWebLastStatus;
                    RecordVodMediaProgress(false);
                }
            }
        }
        catch
        {
        }
    }

    private void OnVodBotWebResourceResponseReceived(CoreWebView2 sender, CoreWebView2WebResourceResponseReceivedEventArgs args)
    {
        if (!_vodMyBotActive || _session is null) return;
        var uriText = args.Request.Uri;
        var contentType = "";
        // A failed header lookup leaves the type empty, so only the path extension can qualify the
        // URL.
        try { contentType = args.Response.Headers.GetHeader("Content-Type") ?? ""; } catch { }
        // Only https URLs without user info are captured; http media seen here is ignored.
        if (!Uri.TryCreate(uriText, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 ||
            !LooksLikeVodMedia(uri, contentType)) return;
        // The generation is read now so the queued callback can tell whether the session was
        // stopped or restarted in between.
        var generation = _vodMyBotGeneration;
        // The set rejects a URL already seen this session, so each raw URL string is tried once
        // until StopVodProviderMyBot clears it.
        if (!_triedNativeVodStreams.Add(uriText)) return;
        _providerCapturedMediaUrl = uri.AbsoluteUri;
        DispatcherQueue.TryEnqueue(() => QueueVodNativeCandidate(uri, generation));
    }

    /// <summary>Opens an authorised provider page in the web player with MYBOT, which hands its media over to the native player.</summary>
    private async Task OpenVodProviderWithMyBotAsync(Uri page, string title, string status)
    {
        await EnsureVodMyBotAsync();
        // Stopping first bumps the generation and clears the old queue and captures; it also
        // clears the active flag, so the flag is set again after it.
        StopVodProviderMyBot();
        _pendingEmbeddedStream = null;
        _player?.Stop();
        _vodMyBotActive = true;
        await ApplyVodMyBotProviderBehaviourAsync();
        WebPlayer.CoreWebView2.IsMuted = false;
        VideoSurface.Visibility = Visibility.Visible;
        WebPlayer.Visibility = Visibility.Visible;
        WebPlayer.CoreWebView2.Navigate(page.AbsoluteUri);
        NowPlaying.Text = title;
        PlayerStatus.Text = status;
        EnterPlaybackMode();
    }

    /// <summary>Ends the provider session: later captures and hand-offs of the old page are ignored.</summary>
    private void StopVodProviderMyBot()
    {
        // Every queued or deferred hand-off carrying the old number now fails its generation
        // check.
        _vodMyBotGeneration++;
        _vodMyBotActive = false;
        _vodProviderLandingUri = null;
        _vodProviderLandingComplete = false;
        // Any in-flight hand-off is cancelled through its delegate before the reference is
        // dropped.
        _cancelNativeVodHandoff?.Invoke();
        _cancelNativeVodHandoff = null;
        _nativeVodPending = false;
        _pendingVodCandidates.Clear();
        _triedNativeVodStreams.Clear();
        _deferredNativeVodMedia = null;
        _providerCapturedMediaUrl = null;
    }

    /// <summary>Queues a media URL captured from the provider page; one hand-off to the native player runs at a time.</summary>
    private void QueueVodNativeCandidate(Uri media, int generation)
    {
        // Candidates from a stale or inactive session are dropped.
        if (generation != _vodMyBotGeneration || !_vodMyBotActive) return;
        _pendingVodCandidates.Enqueue(media);
        // While a hand-off is running the URL only waits in the queue; FailVodNativeCandidate
        // dequeues it later.
        if (_nativeVodPending) return;
        _nativeVodPending = true;
        HandOffVodToNativePlayer(_pendingVodCandidates.Dequeue(), generation);
    }

    /// <summary>The native player could not play the candidate: try the next one, or stay on the provider page.</summary>
    private void FailVodNativeCandidate(int generation)
    {
        // A failure from an older generation is ignored completely and leaves the current pending
        // flag alone.
        if (generation != _vodMyBotGeneration) return;
        _nativeVodPending = false;
        try { _player?.Stop(); } catch { }
        if (!_vodMyBotActive) return;
        if (_pendingVodCandidates.Count == 0)
        {
            PlayerStatus.Text = "MYBOT · provider page playback";
            return;
        }
        _nativeVodPending = true;
        HandOffVodToNativePlayer(_pendingVodCandidates.Dequeue(), generation);
    }

    /// <summary>Runs the hand-off that waited for the video surface's player.</summary>
    private void StartDeferredVodHandoff()
    {
        // The deferred media is cleared before the hand-off so a repeated call cannot start it
        // twice.
        if (_deferredNativeVodMedia is not { } media) return;
        _deferredNativeVodMedia = null;
        HandOffVodToNativePlayer(media, _deferredNativeVodGeneration);
    }

    /// <summary>A player started for the other network route (Tor or direct) is released and started again for the current one.</summary>
    private void EnsureVodPlayerMatchesNetwork()
    {
        // Nothing is released when no player has started or its Tor setting matches the current
        // one.
        if (_vlcStartedWithTor is not { } startedWithTor || startedWithTor == TorConnection.Enabled) return;
        try { _player?.Stop(); } catch { }
        // The surface is detached before media, player and library are disposed, in that order.
        VideoSurface.MediaPlayer = null;
        _currentMedia?.Dispose();
        _currentMedia = null;
        _player?.Dispose();
        _player = null;
        _vlc?.Dispose();
        _vlc = null;
        _vlcStartedWithTor = null;
        // The player is rebuilt only if swap chain options were recorded; otherwise it stays null.
        if (_lastVlcSwapChainOptions != null) InitializeVlc(_lastVlcSwapChainOptions);
    }

    /// <summary>
    /// Matched case-insensitively against the end of the path, so a query does not interfere, e.g.
    /// /v.mp4?t=1 matches.
    /// </summary>
    private static readonly string[] VodMediaExtensions = { ".m3u8", ".mpd", ".mp4", ".m4v", ".mkv", ".webm", ".mov" };
    private static readonly string[] VodMediaTypes =
    {
        "application/vnd.apple.mpegurl", "application/x-mpegurl", "audio/mpegurl", "audio/x-mpegurl",
        "application/dash+xml", "video/mp4", "video/webm", "video/x-matroska", "video/quicktime",
    };
    /// <summary>
    /// A host matches when it equals an entry or ends with "." plus it, so ads.mgid.com matches
    /// while notmgid.com does not.
    /// </summary>
    private static readonly string[] VodAdvertisingHosts =
    {
        "doubleclick.net", "googlesyndication.com", "googleadservices.com", "adservice.google.com", "popads.net",
        "popcash.net", "propellerads.com", "adsterra.com", "exoclick.com", "juicyads.com", "onclickads.net",
        "trafficjunky.net", "adcash.com", "hilltopads.net", "clickadu.com", "mgid.com", "taboola.com", "outbrain.com",
    };

    /// <summary>Whether a URL (and its response type) is a whole video or a stream manifest, not a segment, page or advert.</summary>
    internal static bool LooksLikeVodMedia(Uri uri, string contentType)
    {
        // .m4s paths are rejected even when the content type is a media type.
        if (IsVodAdvertisingDestination(uri) || uri.AbsolutePath.EndsWith(".m4s", StringComparison.OrdinalIgnoreCase)) return false;
        // Parameters after ';' are dropped, e.g. "video/mp4; codecs=avc1" becomes "video/mp4";
        // either the type or the extension is enough.
        var type = contentType.Split(';')[0].Trim();
        return VodMediaTypes.Contains(type, StringComparer.OrdinalIgnoreCase)
            || VodMediaExtensions.Any(extension => uri.AbsolutePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether the host belongs to an advertising network (or is a subdomain of one).</summary>
    internal static bool IsVodAdvertisingDestination(Uri uri) =>
        VodAdvertisingHosts.Any(host => uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether two hosts belong to the same site (registrable domain, e.g. www.a.com and cdn.a.com; a.co.uk).</summary>
    internal static bool IsSameVodSite(string host, string otherHost)
    {
        static string Site(string name)
        {
            var labels = name.ToLowerInvariant().TrimEnd('.').Split('.');
            var count = labels.Length >= 3 && labels[^1].Length == 2 && labels[^2].Length <= 3 ? 3 : 2;
            return string.Join('.', labels.TakeLast(count));
        }
        return Site(host) == Site(otherHost);
    }

    private sealed record CastTarget(string Name, string Type, LanCastDevice? Dlna, ChromecastReceiver? Google)
    {
        /// <summary>
        /// The display text joins name and type, e.g. "Lounge  ·  DLNA".
        /// </summary>
        public override string ToString() => Name + "  ·  " + Type;
    }

    public sealed record PlayerGuideCategory(string Id, string Title);
    /// <summary>
    /// Carries the channel with its number, name, logo and current-programme text already as
    /// strings.
    /// </summary>
    public sealed record PlayerGuideChannel(
        Channel Channel, string Number, string Name, string Logo, string Now);
    public sealed record PlayerGuideProgram(EpgEntry Program, string Title, string Time);
    private sealed partial record RemoteAssistSession(
        ClientSession License, string Id, string Secret, string Code, bool Direct);
}

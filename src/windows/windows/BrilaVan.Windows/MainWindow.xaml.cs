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
    private void OnVodBotNewWindowRequested(CoreWebView2 a, CoreWebView2NewWindowRequestedEventArgs args) { if (_vodMyBotActive) args.Handled = true; }

    private void OnVodBotNavigationStarting(CoreWebView2 a, CoreWebView2NavigationStartingEventArgs args)
    {
        if (!_vodMyBotActive || string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase)) return;
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http") ||
            IsVodAdvertisingDestination(uri))
        { args.Cancel = true; return; }
        if (_vodProviderLandingComplete && _vodProviderLandingUri is { } landing &&
            !IsSameVodSite(uri.Host, landing.Host) && !LooksLikeVodMedia(uri, string.Empty))
            args.Cancel = true;
    }

    private void OnVodBotNavigationCompleted(CoreWebView2 core, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (!_vodMyBotActive || _vodProviderLandingComplete || !args.IsSuccess ||
            !Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http") ||
            IsVodAdvertisingDestination(uri)) return;
        _vodProviderLandingUri = uri;
        _vodProviderLandingComplete = true;
    }

    private void OnVodBotPermissionRequested(CoreWebView2 a, CoreWebView2PermissionRequestedEventArgs args)
    { if (_vodMyBotActive && args.PermissionKind == CoreWebView2PermissionKind.Notifications) args.State = CoreWebView2PermissionState.Deny; }

    private void OnVodBotWebMessageReceived(CoreWebView2 a, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!_vodMyBotActive) return;
        try
        {
            var text = args.TryGetWebMessageAsString();
            if (text == "GC_VOD_AUDIO_OR_VIDEO_PROGRESS") RecordVodMediaProgress(false);
            else if (text.StartsWith("GC_VOD_MEDIA_STATUS:", StringComparison.Ordinal))
            {
                var obj = System.Text.Json.Nodes.JsonNode.Parse(text["GC_VOD_MEDIA_STATUS:".Length..]);
                if (obj is null) return;
                var pos = obj["positionMs"]?.GetValue<long>() ?? 0;
                var dur = obj["durationMs"]?.GetValue<long>() ?? 0;
                var paused = obj["paused"]?.GetValue<bool>() ?? true;
                var advancing = obj["advancing"]?.GetValue<bool>() ?? false;
                if (_partyWebPositionKnown && pos < _partyWebPositionMs - 2000 && !paused&& !advancing) return;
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

    private void OnVodBotWebResourceResponseReceived(CoreWebView2 a, CoreWebView2WebResourceResponseReceivedEventArgs args)
    {
        if (!_vodMyBotActive || _session is null) return;
        var uriText = args.Request.Uri;
        var contentType = "";
        try { contentType = args.Response.Headers.GetHeader("Content-Type") ?? ""; } catch { }
        if (!Uri.TryCreate(uriText, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 ||
            !LooksLikeVodMedia(uri, contentType)) return;
        var generation = _vodMyBotGeneration;
        if (!_triedNativeVodStreams.Add(uriText)) return;
        _providerCapturedMediaUrl = uri.AbsoluteUri;
        DispatcherQueue.TryEnqueue(() => QueueVodNativeCandidate(uri, generation));
    }

    private sealed record CastTarget(string Name, string Type, LanCastDevice? Dlna, ChromecastReceiver? Google)
    {
        public override string ToString() => Name + "  ·  " + Type;
    }

    public sealed record PlayerGuideCategory(string Id, string Title);
    public sealed record PlayerGuideChannel(
        Channel Channel, string Number, string Name, string Logo, string Now);
    public sealed record PlayerGuideProgram(EpgEntry Program, string Title, string Time);
    private sealed partial record RemoteAssistSession(
        ClientSession License, string Id, string Secret, string Code, bool Direct);
}

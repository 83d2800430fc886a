/*
 * Sets the page title and subtitle for a section, loads the VOD catalog, offers a "watch next"
 * button near the end of a series episode, stores the last chosen episode per series, prepares
 * WebView2 browsers and places the media views in their hosts. Catalog loads and next-episode
 * lookups are both async and compare request counters or keys after each await, so that late
 * results from older calls are dropped. CheckWatchNext starts LoadWatchNextEpisode without
 * awaiting it, and that method fills _nextEpisode. The button appears on a later CheckWatchNext
 * call once _nextEpisode is set. Series cursors are written and read back as "season:episode"
 * strings.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using LibVLCSharp.Platforms.Windows;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The target is upper-cased with invariant culture, so "vod" and "VOD" give the same title.
    /// Unknown targets fall back to the default title.
    /// </summary>
    private void RefreshSectionLabels(string target)
    {
        PageTitle.Text = Ui(target.ToUpperInvariant() switch
        {
            "LIVE" => "LIVE TELEVISION",
            "SPORTS" => "SPORTS",
            "SPORTS-GUIDE" => "SPORTS TV GUIDE",
            "VOD" => "MOVIES",
            "SERIES" => "SERIES",
            "SEARCH" => "SEARCH",
            "BOT" => "STREAMING BOT",
            "PARTY" => "WATCH PARTY",
            "SAVED" => "MY LIST",
            "PROFILES" => "WHO'S WATCHING?",
            "NOTICES" => "NOTIFICATIONS",
            "SUPPORT" => "REMOTE SUPPORT",
            "SETTINGS" => "SETTINGS",
            "PRIVATE-BROWSER" => "PRIVATE BROWSER",
            _ => "BRILAVAN OTT"
        });
        // With no session the subtitle is a fixed tagline. Otherwise it is the app name plus a
        // trial or authorized-device label.
        PageSubtitle.Text = _session is null ? "YOUR ENTERTAINMENT • ONE EXPERIENCE" : _session.AppName + " • " + Ui(_session.IsTrial ? "3-DAY TRIAL" : "Authorized device");
    }
    /// <summary>
    /// Returns true only when this call's result was stored. Each call increments
    /// _vodCatalogRequest and captures the catalog key before awaiting. Example: call A gets
    /// request 5, then call B gets 6. When A finishes, 5 != 6, so A returns false and cannot
    /// overwrite B's newer catalog.
    /// </summary>
    private async Task<bool> LoadVodCatalog(ClientSession session)
    {
        var request = ++_vodCatalogRequest;
        var key = session.VodPreferences.CatalogKey;
        try
        {
            var result = await _api.GetVod(session);
            if (request != _vodCatalogRequest || !string.Equals(session.VodPreferences.CatalogKey, key, StringComparison.Ordinal)) return false;
            _vod = result.items;
            _vodServers = result.servers;
            return true;
        }
        catch when (request != _vodCatalogRequest || !string.Equals(session.VodPreferences.CatalogKey, key, StringComparison.Ordinal))
        {
            return false;
        }
    }
    private void HideWatchNext() => WatchNextButton.Visibility = Visibility.Collapsed;
    /// <summary>
    /// The button is shown only for a seekable series episode with at least 300000 ms played and at
    /// most 60000 ms left. There must be no live channel, bot stream or party, the profile must be
    /// ready and the session must allow VOD. Example: Length 2700000 and Time 2650000 leave 50000,
    /// which passes.
    /// </summary>
    private void CheckWatchNext()
    {
        if (_currentVod is not { } item || _player is not { } player || !IsSeries(item) || _activeEpisode <= 0 || _currentChannel is not null || _botStreamUrl is not null || _party is not null || !player.IsSeekable || player.Length <= 0 || player.Time < 300000 || player.Length - player.Time > 60000 || player.Length <= player.Time || !ViewingProfileReady() || _session is not { CanPlayVod: true })
        {
            HideWatchNext();
            return;
        }
        // A new key means the episode changed, so the old next episode is cleared and a new lookup
        // starts without awaiting. Until that lookup sets _nextEpisode, the button stays hidden.
        var key = EpisodeProgressKey(item, _activeSeason, _activeEpisode);
        if (_watchNextForKey != key) { _watchNextForKey = key; _nextEpisode = null; HideWatchNext(); _ = LoadWatchNextEpisode(item, _activeSeason, _activeEpisode, key); }
        if (_nextEpisode is not null) { WatchNextButton.Content = $"WATCH NEXT · S{_nextEpisode.Season:00}E{_nextEpisode.Number:00}"; WatchNextButton.Visibility = Visibility.Visible; }
    }
    /// <summary>
    /// First picks the lowest-numbered episode after the current one in the same season. If there
    /// is none, it picks the lowest season above the current one that has a nonzero EpisodeCount,
    /// then takes that season's lowest episode numbered above 0. The result is null when no such
    /// episode exists.
    /// </summary>
    private async Task LoadWatchNextEpisode(VodItem item, int season, int episode, string key)
    {
        try
        {
            var language = VodMetadataLanguage;
            var episodes = await _api.GetSeriesEpisodes(item, season, language);
            var next = episodes.OrderBy(x => x.Number).FirstOrDefault(x => x.Number > episode);
            if (next is null) { var nextSeason = (await _api.GetSeriesSeasons(item, language)).Where(x => x.Number > season && x.EpisodeCount > 0).OrderBy(x => x.Number).FirstOrDefault(); if (nextSeason is not null) next = (await _api.GetSeriesEpisodes(item, nextSeason.Number, language)).Where(x => x.Number > 0).OrderBy(x => x.Number).FirstOrDefault(); }
            // The result is kept only if the same item, season, episode and key are still active
            // and no bot stream is playing. This prevents a slow lookup from showing the wrong
            // next episode. Any error leaves _nextEpisode null, so the button stays hidden.
            if (_watchNextForKey == key && _currentVod == item && _activeSeason == season && _activeEpisode == episode && _botStreamUrl is null) { _nextEpisode = next; }
        }
        catch { }
    }
    private void WatchNextClick(object sender, RoutedEventArgs e) => PlayNextEpisode(sender, e);
    /// <summary>
    /// Entries are skipped if they are not exactly two numeric parts, have a negative season or
    /// have an episode below 1. For example, "2:5" becomes (2, 5), while "1:0" and "a:3" are
    /// ignored.
    /// </summary>
    private void LoadSeriesCursors()
    {
        foreach (var pair in _local.LoadSeriesCursors())
        {
            var parts = pair.Value.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[0], out var season) && int.TryParse(parts[1], out var episode) && season >= 0 && episode > 0) _lastSelectedEpisode[pair.Key] = (season, episode);
        }
    }
    /// <summary>
    /// Writes the same "season:episode" format that LoadSeriesCursors parses.
    /// </summary>
    private void SaveSeriesCursors() => _local.SaveSeriesCursors(_lastSelectedEpisode.ToDictionary(pair => pair.Key, pair => $"{pair.Value.Season}:{pair.Value.Episode}"));
    /// <summary>
    /// The shared browser environment disables QUIC and HTTP/3. The direct VOD environment uses the
    /// default arguments.
    /// </summary>
    private Task<CoreWebView2Environment> GetBrowserEnvironmentAsync() => CreateBrowserEnvironmentAsync(new[] { "--disable-quic", "--disable-http3" });
    private Task<CoreWebView2Environment> CreateDirectVodBrowserEnvironmentAsync() => CreateBrowserEnvironmentAsync();

    /// <summary>
    /// Creates the CoreWebView2 only when missing, but the scripts run on every call so that page
    /// state is reapplied.
    /// </summary>
    private async Task EnsureBrilaVanBrowserAsync(WebView2 view)
    {
        if (view.CoreWebView2 is null)
        {
            await view.EnsureCoreWebView2Async(await GetBrowserEnvironmentAsync());
        }
        // ExecuteScriptAsync returns JSON, so the result is compared with the quoted "1". The play
        // gate is installed at most once per page, guarded by __gcOutputGateInstalled. It makes
        // play() resolve without playing while __gcOutputEnabled is false.
        if (await view.CoreWebView2.ExecuteScriptAsync("window.__gcOutputEnabled ? '1' : '0'") == "\"1\"")
        {
            await view.CoreWebView2.ExecuteScriptAsync(@"
(function () {
  if (window.__gcOutputGateInstalled) return;
  window.__gcOutputGateInstalled = true;
  window.__gcOutputEnabled = window.__gcOutputEnabled !== false;
  var originalPlay = HTMLMediaElement.prototype.play;
  if (typeof originalPlay === 'function') {
    HTMLMediaElement.prototype.play = function () {
      if (window.__gcOutputEnabled === false) return Promise.resolve();
      return originalPlay.apply(this, arguments);
    };
  }
})();");
        }
        // If neither __gcWebControls nor __gcWebControlsMutation is true, this only turns off
        // gcPlayer's controls. Otherwise state.hide stores the last mode, so a repeat call with
        // the same mode does nothing. Switching the mode off removes the style and restores the
        // controls. Switching it on adds a style that hides native video controls and pointer
        // input on media. It also adds capture-phase listeners that cancel events on controls,
        // except the listed volume and channel controls. A MutationObserver keeps hiding matching
        // controls as the page changes. state.guard keeps the listeners and observer from being
        // added more than once per page.
        await view.CoreWebView2.ExecuteScriptAsync(@"
(function () {
  var wantsControls = window.__gcWebControls === true;
  var controlsMutation = window.__gcWebControlsMutation === true;
  if (!wantsControls && !controlsMutation) {
    var player = document.getElementById('gcPlayer');
    if (player) player.controls = false;
    return;
  }
  var state = window.__gcExternalWebState || (window.__gcExternalWebState = { hide: null });
  if (state.hide === wantsControls) return;
  state.hide = wantsControls;
  var styleId = 'gcNoPageControlsStyle';
  if (!wantsControls) {
    var oldStyle = document.getElementById(styleId);
    if (oldStyle) oldStyle.remove();
    var oldPlayer = document.getElementById('gcPlayer');
    if (oldPlayer) oldPlayer.controls = true;
    return;
  }
  var style = document.createElement('style');
  style.id = styleId;
  style.textContent = 'html, body { background:#000!important; overflow:hidden!important; } video, iframe, object, embed { pointer-events:none!important; } ' +
    'video::-webkit-media-controls, video::-webkit-media-controls-panel, video::-webkit-media-controls-play-button, video::-webkit-media-controls-start-playback-button, video::-webkit-media-controls-timeline, video::-webkit-media-controls-current-time-display, video::-webkit-media-controls-time-remaining-display, video::-webkit-media-controls-mute-button, video::-webkit-media-controls-volume-slider, video::-webkit-media-controls-fullscreen-button, video::-webkit-media-controls-overflow-button { opacity:0!important; pointer-events:none!important; }';
  (document.documentElement || document.head || document.body).appendChild(style);

  var isPageVolumeControl = function (element) {
    return !!element.closest('#volume-slider-wrapper, #volume-slider, #mute-toggle-wrapper, #mute-toggle, input.range[aria-label*=""Volume""]');
  };
  var isPageChannelControl = function (element) {
    return !!element.closest('#channel-controls-left, #channel-tools > :not(#rating), #channel-logo-wrapper, #channel-logo');
  };
  var blockedByState = function (element) {
    if (element.closest('.center-controls[data-hide=""true""], .player-controls[data-controls=""hide""], #chat-and-controls[data-controls=""hide""], #trailer-controls[data-controls=""hide""], #logo-and-guide-controls[data-hide=""true""]')) return true;
    var top = element.closest('.top-controls');
    return top && top.getAttribute('data-chat') === 'full';
  };
  var blockedNativeControl = function (element) {
    var control = element.closest('button, a, input, select, textarea, label, [role=""button""], [role=""link""]');
    return !!control && !isPageVolumeControl(control) && !isPageChannelControl(control) && !blockedByState(control);
  };
  var blockedClickable = function (element) {
    var placement = element.closest('.top-controls, .bottom-controls');
    if (!placement) return false;
    if (!isPageVolumeControl(element) && !isPageChannelControl(element) && blockedByState(element)) return true;
    return !element.closest('#player-controls, #channel-controls, #guide-controls');
  };
  var blockEvent = function (event) {
    var path = event.composedPath ? event.composedPath() : [];
    for (var i = 0; i < path.length; i += 1) {
      var element = path[i];
      if (!element || element.nodeType !== 1) continue;
      if (blockedNativeControl(element) || blockedClickable(element)) {
        event.preventDefault();
        event.stopPropagation();
        event.stopImmediatePropagation && event.stopImmediatePropagation();
        return;
      }
    }
  };
  var hasBlockedAncestor = function (node) {
    for (var element = node && node.nodeType === 1 ? node : node && node.parentElement; element; element = element.parentElement) {
      if (blockedNativeControl(element) || blockedClickable(element)) return true;
    }
    return false;
  };
  var hidePlayerControls = function () {
    var player = document.getElementById('gcPlayer');
    if (player) player.controls = false;
    document.querySelectorAll('#channel-controls, #guide-controls, #player-controls button').forEach(function (control) {
      if (hasBlockedAncestor(control)) { control.style.display = 'none'; control.style.pointerEvents = 'none'; }
    });
  };
  if (!state.guard) {
    state.guard = true;
    ['pointerdown', 'pointerup', 'mousedown', 'mouseup', 'click', 'wheel', 'touchstart', 'touchmove'].forEach(function (name) {
      document.addEventListener(name, blockEvent, { capture: true, passive: false });
    });
    new MutationObserver(hidePlayerControls).observe(document.documentElement, { subtree: true, childList: true, attributes: true });
  }
  hidePlayerControls();
})();");
    }

    /// <summary>
    /// Subscribes the VideoSurface and WebPlayer events before the views are inserted. VideoSurface
    /// goes in at index 0 and WebPlayer at index 1, so both come before any children already in
    /// PlayerViewport, with WebPlayer placed after VideoSurface.
    /// </summary>
    private void InitializeMediaViews()
    {
        VideoSurface.Initialized += VideoSurfaceInitialized;
        VideoSurface.Loaded += VideoSurfaceLoaded;
        VideoSurface.SizeChanged += VideoSurfaceSizeChanged;
        VideoSurface.PointerMoved += PlayerPointerMoved;
        WebPlayer.PointerMoved += PlayerPointerMoved;
        PlayerViewport.Children.Insert(0, VideoSurface);
        PlayerViewport.Children.Insert(1, WebPlayer);
        HomeTrailerHost.Children.Insert(0, HomeTrailerView);
        CatalogTrailerHost.Children.Insert(0, CatalogTrailerView);
    }
}

/*
 * Runs the remote support feature and two helpers for playback and the private browser. A session
 * starts through the API and waits for the customer to approve it. While it is open, polling reads
 * status and numbered commands, runs the new commands against the window, and uploads a screenshot
 * at most once a second once the session is active. `_remoteAssist`, `_remoteSupportState`,
 * `_remoteCommandRevision`, `_remoteSupportBusy` and `_remoteSupportCancel` are shared by every
 * step. After each await the code checks that `_remoteAssist` is still the same object, so a reply
 * for a session that has since stopped is dropped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;
using WinRT;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using JsonSerializer = System.Text.Json.JsonSerializer;
using MonoTorrent;
using MonoTorrent.Client;
using MonoTorrent.PiecePicking;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.Control;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Acts only while a session is open and ACTIVE, the activation overlay is hidden and a viewing
    /// profile is ready; any other command is dropped silently. The quality names are matched
    /// case-sensitively here. A lower-case "quality_hd" falls through to the switch below, finds no
    /// case there and does nothing.
    /// </summary>
    private async Task HandleRemoteCommandAsync(string command)
    {
        if (_remoteAssist == null || _remoteSupportState != "ACTIVE" ||
            ActivationOverlay.Visibility == Visibility.Visible || !ViewingProfileReady())
            return;

        if (command is "QUALITY_STANDARD" or "QUALITY_HD" or "QUALITY_FULL_HD")
        {
            // Sets the long edge of captured frames. `QUALITY_HD` takes the default arm, 1280.
            _remoteCaptureLongEdge = command switch
            {
                "QUALITY_STANDARD" => 960,
                "QUALITY_FULL_HD" => 1920,
                _ => 1280
            };
            return;
        }

        // A tap is given as fractions of the root size. For example, `TAP:0.5:0.25` on a 1600×900
        // root hits the point (800, 225). Anything other than exactly two numbers, or numbers
        // below 0 or above 1, is ignored.
        if (command.StartsWith("TAP:", StringComparison.OrdinalIgnoreCase))
        {
            var parts = command.Substring(4).Split(':');
            if (parts.Length != 2 ||
                !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
                x < 0 || x > 1 || y < 0 || y > 1)
                return;

            var point = new global::Windows.Foundation.Point(Root.ActualWidth * x, Root.ActualHeight * y);
            // Only the first element that qualifies, in hit-test order, is acted on. Elements that
            // are not FrameworkElements or are not visible are passed over.
            foreach (var element in VisualTreeHelper.FindElementsInHostCoordinates(point, Root))
            {
                if (element is not FrameworkElement frameworkElement || frameworkElement.Visibility != Visibility.Visible)
                    continue;

                // Buttons named with the "Support" prefix are skipped, so a remote tap can never
                // press the support panel's own controls. Buttons are pressed through their
                // automation Invoke pattern, as a real click would.
                if (element is Button button && button.IsEnabled &&
                    !button.Name.StartsWith("Support", StringComparison.Ordinal))
                {
                    (FrameworkElementAutomationPeer.CreatePeerForElement(button)?.GetPattern(PatternInterface.Invoke) as IInvokeProvider)?.Invoke();
                    return;
                }

                if (element is SelectorItem item && item.IsEnabled)
                {
                    // List content that `ActivateRemoteItemAsync` knows (titles, episodes,
                    // channels) is opened directly. Any other item is only selected.
                    if (!await ActivateRemoteItemAsync(item.Content))
                        (FrameworkElementAutomationPeer.CreatePeerForElement(item)?.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider)?.Select();
                    return;
                }
            }
            return;
        }

        // Named commands are matched case-insensitively. Unknown names fall through and do
        // nothing.
        switch (command.ToUpperInvariant())
        {
            case "HOME":
                NavigateTo("home");
                break;
            case "LIVE":
                NavigateTo("live");
                break;
            case "MOVIES":
            case "VOD":
                NavigateTo("vod");
                break;
            case "SERIES":
                NavigateTo("series");
                break;
            case "SEARCH":
                NavigateTo("search");
                break;
            case "MY_STUFF":
                NavigateTo("saved");
                break;
            case "SETTINGS":
                NavigateTo("settings");
                break;
            case "BACK":
                // Back closes the innermost layer first: the player, then the VOD detail overlay,
                // and only then returns home.
                if (PlayerPanel.Visibility == Visibility.Visible)
                    StopPlayback(null, null);
                else if (VodDetailOverlay.Visibility == Visibility.Visible)
                    HideVodDetails();
                else
                    NavigateTo("home");
                break;
            case "UP":
                FocusManager.TryMoveFocus(FocusNavigationDirection.Up);
                break;
            case "DOWN":
                FocusManager.TryMoveFocus(FocusNavigationDirection.Down);
                break;
            case "LEFT":
                FocusManager.TryMoveFocus(FocusNavigationDirection.Left);
                break;
            case "RIGHT":
                FocusManager.TryMoveFocus(FocusNavigationDirection.Right);
                break;
            case "SELECT":
            {
                // Does nothing when focus is not on a FrameworkElement. Otherwise it tries, in
                // order: the item's content, the Invoke pattern, then the SelectionItem pattern.
                if (FocusManager.GetFocusedElement(Root.XamlRoot) is not FrameworkElement focused)
                    break;
                var handled = focused is SelectorItem selectorItem && await ActivateRemoteItemAsync(selectorItem.Content);
                if (handled)
                    break;
                var peer = FrameworkElementAutomationPeer.CreatePeerForElement(focused);
                if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoker)
                {
                    invoker.Invoke();
                    break;
                }
                (peer?.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider)?.Select();
                break;
            }
            case "REFRESH_LIVE":
                await RefreshEverything();
                break;
            case "DIAGNOSTICS":
                // Reports the channel and EPG counts to the support panel's feedback line.
                SupportFeedback.Text = "Windows BrilaVan: " + _channels.Count + " channels, " + _epg.Count + " EPG entries.";
                break;
        }
    }

    /// <summary>
    /// Returns true when the content was handled, so the caller skips its selection fallback. An
    /// episode opens only while a series is shown in `_detailsItem`. A channel is mapped to its
    /// guide row by `ChannelId`, and if no row matches, false is returned.
    /// </summary>
    private async Task<bool> ActivateRemoteItemAsync(object? content)
    {
        if (content is VodItem title) { ShowVodDetails(title); return true; }
        if (content is SeriesEpisode episode && _detailsItem is { } series) { await PlayDetailEpisode(series, episode); return true; }
        var row = content as LiveGuideRow
            ?? (content is Channel channel ? _liveGuideRows.FirstOrDefault(r => ChannelId(r.Channel) == ChannelId(channel)) : null);
        if (row is null) return false;
        // A blocked channel or an unready profile still returns true. The tap counts as handled,
        // nothing plays, and the caller does not select the row either.
        if (!ViewingProfileReady() || KidsBlocked(row.Channel)) return true;
        if (LivePane.Visibility != Visibility.Visible) NavigateTo("live");
        ChannelList.SelectedItem = row;
        // Clears the selected programme so the now/next panel shows the channel's current airing,
        // then starts watching as if the Watch button were clicked.
        _guideSelectedChannel = row.Channel; _guideSelectedProgram = null;
        UpdateGuideNowNext();
        WatchCurrentChannelClick(this, new RoutedEventArgs());
        return true;
    }

    /// <summary>
    /// Returns the value of the first key with non-empty text, or "" when none has any. This lets
    /// the reply use either of several field names.
    /// </summary>
    private static string FirstJsonText(System.Text.Json.Nodes.JsonNode data, params string[] keys) =>
        keys.Select(key => JsonRead.Str(data, key)).FirstOrDefault(value => value.Length > 0) ?? "";

    private async void SupportStartClick(object sender, RoutedEventArgs e)
    {
        // Refuses to start without a session and a ready profile, or when the subscription lacks
        // the `remoteAssist` feature. A second start is ignored while a session exists or another
        // request is running.
        if (_session is not { } s || !ViewingProfileReady()) { SupportFeedback.Text = "Activate BrilaVan and choose your viewing profile first."; return; }
        if (!s.Allows("remoteAssist")) { SupportFeedback.Text = "Remote support isn't available for this subscription."; return; }
        if (_remoteAssist != null || _remoteSupportBusy) return;
        _remoteSupportBusy = true;
        RefreshRemoteSupportPanel();
        try
        {
            // Each ReferenceEquals check drops the result if the session was replaced during the
            // await, so a new login never inherits an old support session.
            if (!await _api.Validate(s) || !ReferenceEquals(s, _session)) { SupportFeedback.Text = "Unable to verify your current BrilaVan subscription."; return; }
            var data = await _api.StartSupport(s);
            if (!ReferenceEquals(s, _session)) return;
            var id = FirstJsonText(data, "supportSessionId", "sessionId");
            var secret = FirstJsonText(data, "customerSecret", "customerToken");
            // A session is only usable with both an id and a secret. Without them the general
            // catch shows the error.
            if (id.Length == 0 || secret.Length == 0) throw new InvalidOperationException("Support did not return a session.");
            _remoteAssist = new RemoteAssistSession(s, id, secret, FirstJsonText(data, "code", "supportCode"), s.Mode == AccountMode.DirectBrilaVan);
            _remoteSupportState = "WAITING";
            // Command revision 0 means every command from the server is new. Setting the last
            // frame to MinValue makes the first frame go out on the first active poll.
            _remoteCommandRevision = 0;
            _remoteLastFrame = DateTimeOffset.MinValue;
            SupportFeedback.Text = "Give this code to BrilaVan support. Nothing is shared until you approve.";
            // The timer runs from here until `StopRemoteSupport` stops it.
            _remoteSupportTimer.Start();
        }
        catch (BrilaVanSessionRevokedException ex) { if (ReferenceEquals(s, _session)) BlockRevoked(ex.UserMessage); }
        catch (Exception ex) { SupportFeedback.Text = "Support could not start: " + SafeError(ex); }
        finally { _remoteSupportBusy = false; RefreshRemoteSupportPanel(); }
    }

    /// <summary>
    /// The buttons share one handler that differs only in the action sent.
    /// </summary>
    private async void SupportApproveClick(object sender, RoutedEventArgs e) => await AnswerRemoteSupportAsync("APPROVE");
    private async void SupportDenyClick(object sender, RoutedEventArgs e) => await AnswerRemoteSupportAsync("DENY");
    private async void SupportEndClick(object sender, RoutedEventArgs e) => await AnswerRemoteSupportAsync("END");
    private void SupportCloseClick(object sender, RoutedEventArgs e) => NavigateTo("settings");

    /// <summary>
    /// Approve sets ACTIVE locally as soon as the server accepts it, without waiting for the next
    /// poll. A revoked-session error blocks the app only if that license is still the current
    /// session.
    /// </summary>
    private async Task AnswerRemoteSupportAsync(string action)
    {
        if (_remoteAssist is not { } assist) return;
        try
        {
            await _api.RemoteSupportAction(assist.License, action, assist.Id, assist.Secret);
            if (!ReferenceEquals(assist, _remoteAssist)) return;
            if (action == "APPROVE")
            {
                _remoteSupportState = "ACTIVE";
                SupportFeedback.Text = "Support approved. Support sees the BrilaVan window only.";
            }
        }
        catch (BrilaVanSessionRevokedException ex) { if (ReferenceEquals(assist.License, _session)) BlockRevoked(ex.UserMessage); }
        catch (Exception ex) { SupportFeedback.Text = "Remote support: " + SafeError(ex); }
        // Denying or ending always stops sharing here, whatever the server answered.
        if (action != "APPROVE" && ReferenceEquals(assist, _remoteAssist))
            StopRemoteSupport(false, action == "DENY" ? "Support request denied." : "Support session ended.");
        // Runs on every path, including errors, so the buttons match the final state.
        RefreshRemoteSupportPanel();
    }

    /// <summary>Stops sharing with support: no more frames or commands. The server is told unless the session ended there.</summary>
    private void StopRemoteSupport(bool tellServer, string message)
    {
        // The END notice is fired without awaiting it, and its failure is not observed.
        if (_remoteAssist is { } assist && tellServer)
            _ = _api.RemoteSupportAction(assist.License, "END", assist.Id, assist.Secret);
        _remoteSupportTimer.Stop();
        // Cancelling aborts any poll or frame upload in flight. A fresh source is needed because a
        // cancelled token stays cancelled for every later poll.
        _remoteSupportCancel.Cancel();
        _remoteSupportCancel = new CancellationTokenSource();
        _remoteAssist = null;
        _remoteSupportState = "OFF";
        _remoteCommandRevision = 0;
        // Quality and revision return to their defaults, so the next session starts at a 1280 long
        // edge and replays no old commands.
        _remoteCaptureLongEdge = 1280;
        SupportFeedback.Text = message;
        RefreshRemoteSupportPanel();
    }

    private async Task PollRemoteSupportAsync()
    {
        // The busy flag is shared with start. It keeps polls from overlapping each other or a
        // start request. Taking the token now ties this poll to the session that exists at this
        // moment.
        if (_remoteAssist is not { } assist || _remoteSupportBusy) return;
        _remoteSupportBusy = true;
        var cancel = _remoteSupportCancel.Token;
        try
        {
            var data = await _api.RemoteSupportAction(assist.License, "POLL", assist.Id, assist.Secret, _remoteCommandRevision, ct: cancel);
            if (!ReferenceEquals(assist, _remoteAssist)) return;
            // A terminal status closes the session without sending END back. Any other non-empty
            // status replaces the local state, so the server can also move the session to ACTIVE.
            var state = FirstJsonText(data, "status", "state").ToUpperInvariant();
            if (state is "ENDED" or "DENIED" or "EXPIRED" or "CLOSED")
            {
                StopRemoteSupport(false, "Support session ended.");
                return;
            }
            if (state.Length > 0) _remoteSupportState = state;
            foreach (var command in JsonRead.Items(data, "commands"))
            {
                var revision = JsonRead.Long(command, "revision");
                // Only revisions newer than the last seen run, in the order given. For example,
                // with 5 already seen and commands 4, 5, 6 and 7 returned, only 6 and 7 run and
                // the revision ends at 7.
                if (revision <= _remoteCommandRevision) continue;
                _remoteCommandRevision = revision;
                await HandleRemoteCommandAsync(JsonRead.Str(command, "command"));
                // Awaiting a command lets other handlers run, and the session may have been
                // stopped meanwhile. Later commands are then dropped.
                if (!ReferenceEquals(assist, _remoteAssist)) return;
            }
            // Frames go only to an approved session; the relay takes JPEGs up to 480 KB.
            if (_remoteSupportState == "ACTIVE" && DateTimeOffset.UtcNow - _remoteLastFrame >= TimeSpan.FromSeconds(1)
                && await CaptureAppScreenshotBase64Async(480_000) is { } frame && ReferenceEquals(assist, _remoteAssist))
            {
                // The current section name is sent with each frame.
                await _api.RemoteSupportAction(assist.License, "FRAME", assist.Id, assist.Secret, _remoteCommandRevision, frame, _activeSection, cancel);
                // The timestamp moves only after the upload succeeds, so a failed upload is
                // retried on the next poll. A capture that returns null also sends nothing.
                _remoteLastFrame = DateTimeOffset.UtcNow;
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (BrilaVanSessionRevokedException ex) { if (ReferenceEquals(assist.License, _session)) BlockRevoked(ex.UserMessage); }
        catch (Exception ex) { if (ReferenceEquals(assist, _remoteAssist)) SupportFeedback.Text = "Remote support: " + SafeError(ex); }
        finally { _remoteSupportBusy = false; RefreshRemoteSupportPanel(); }
    }

    /// <summary>
    /// Derives every control of the support panel from the current session, state and busy flag.
    /// </summary>
    private void RefreshRemoteSupportPanel()
    {
        var allowed = _session?.Allows("remoteAssist") == true;
        var assist = _remoteAssist;
        var active = assist != null && _remoteSupportState == "ACTIVE";
        SupportStatus.Text = !allowed ? "Remote support isn't available for this subscription."
            : assist == null ? "Start a session, then share its code with BrilaVan support."
            : active ? "Support can see the BrilaVan window and use its controls." : "Waiting for support to connect.";
        SupportCode.Text = assist?.Code ?? "";
        SupportSessionState.Text = assist == null ? "OFF" : _remoteSupportState;
        // The ring spins while a session waits for approval, or while a start request is in flight
        // with no session yet.
        SupportBusyRing.IsActive = assist != null ? !active : _remoteSupportBusy;
        SupportStartButton.IsEnabled = allowed && assist == null && !_remoteSupportBusy;
        // Approve and Deny stay enabled until the state becomes ACTIVE.
        SupportApproveButton.IsEnabled = SupportDenyButton.IsEnabled = assist != null && !active;
        SupportEndButton.IsEnabled = assist != null;
    }

    /// <summary>
    /// Waits for the Tor connection to settle before reading its settings. Each mode and port gets
    /// its own WebView2 data folder, so direct and proxied browsing never share cookies or cache.
    /// </summary>
    private async Task<CoreWebView2Environment> CreateBrowserEnvironmentAsync(params string[] arguments)
    {
        await TorConnection.WaitUntilReadyAsync();
        return await CoreWebView2Environment.CreateWithOptionsAsync(
            null,
            Path.Combine(
                _local.DataPath,
                "WebView2",
                TorConnection.Enabled ? $"Tor-{TorConnection.EffectivePort}" : "Direct"),
            new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = string.Join(" ", arguments.Prepend(TorConnection.Enabled
                    ? $"--proxy-server=socks5://127.0.0.1:{TorConnection.EffectivePort}"
                    : ""))
            });
    }

    private async Task PlayCurrentVodAsync()
    {
        // Needs a session allowed to play VOD, a current title and a ready profile before anything
        // is validated.
        if (_session == null || !_session.CanPlayVod || _currentVod == null)
        {
            Footer.Text = "Master-authorized VOD playback requires a paid account.";
            return;
        }
        if (!ViewingProfileReady())
        {
            Footer.Text = "Choose a viewing profile before playback.";
            return;
        }
        var sessionToken = _session;
        var generation = _viewerGeneration;
        // The session and viewer generation are captured before validation. Afterwards playback is
        // abandoned if either changed, or if the title or profile went away.
        try { if (!await _api.Validate(sessionToken)) { if (sessionToken == _session) BlockRevoked("VOD authorization revoked."); return; } }
        catch (BrilaVanSessionRevokedException error) { if (sessionToken == _session) BlockRevoked(error.UserMessage); return; }
        catch (Exception error) { Footer.Text = "Cannot verify VOD access: " + SafeError(error); return; }
        if (sessionToken != _session || !sessionToken.CanPlayVod || generation != _viewerGeneration || !ViewingProfileReady() || _currentVod == null)
            return;
        // The chosen provider is looked up again in the current server list by template, ignoring
        // case. If it has been removed, playback stops rather than silently using another
        // provider.
        var chosenProvider = _activeChosenVodProvider == null
            ? null
            : _vodServers.FirstOrDefault(server => string.Equals(server.Template, _activeChosenVodProvider.Template, StringComparison.OrdinalIgnoreCase));
        if (_activeChosenVodProvider != null && chosenProvider == null)
        {
            Footer.Text = "Selected player is no longer available. Choose another provider.";
            return;
        }

        // With a chosen provider, the title's own playback URL is cleared, so the stream can only
        // resolve through that provider.
        var item = chosenProvider != null ? _currentVod with { PlaybackUrl = "" } : _currentVod;
        var providers = chosenProvider == null ? _vodServers : [chosenProvider];
        var url = BrilaVanApi.ResolveVodStream(item, providers);
        // The resume position is loaded before the empty-URL check. On failure, `_pendingResumeMs`
        // still holds this title's value.
        _pendingResumeMs = _watchPositions.TryGetValue(ProgressKey(_currentVod), out var resume) ? resume : 0;
        if (url.Length == 0)
        {
            Footer.Text = chosenProvider != null
                ? "Selected player cannot play this title: " + chosenProvider.Name
                : "No authorized Windows-playable source for " + _currentVod.Title;
            return;
        }
        // Clears the live channel and episode numbers so progress is tracked for the film alone.
        _currentChannel = null; _activeSeason = 0; _activeEpisode = 0;
        // An absolute URL whose path does not end in a listed media extension opens as a web page.
        // For example, `/watch/123` goes to the web path, while `/v/x.m3u8` plays directly.
        // Relative URLs always play directly. The extension check is case-sensitive, so `.MP4`
        // takes the web path.
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
            !new[] { ".mp4", ".m3u8", ".ts", ".mkv", ".mpd", ".webm" }.Any(parsed.AbsolutePath.EndsWith))
            await OpenVodProviderWithMyBotAsync(parsed, _currentVod.Title, "Authorized web playback");
        else PlayUrl(url, _currentVod.Title);
    }

    private async Task ClearPrivateBrowserDataAsync()
    {
        if (!PrivateBrowserAllowed)
            return;
        var generation = _privateBrowserGeneration;
        try
        {
            // Only the first view with an initialized `CoreWebView2` is cleared, through its
            // profile. Views that are not initialized yet are skipped.
            foreach (var view in _privateBrowserViews.Values)
            {
                if (view.CoreWebView2 == null)
                    continue;
                await view.CoreWebView2.Profile.ClearBrowsingDataAsync();
                break;
            }
        }
        catch (Exception error)
        {
            // The error is shown only if the same browser session is still running, so a stale
            // failure cannot overwrite the status of a newer one.
            if (_privateBrowserStarted && generation == _privateBrowserGeneration)
                SetPrivateBrowserStatus("Could not clear browser storage: " + error.Message);
            return;
        }

        // Reset and relaunch are skipped if the browser stopped, restarted or lost permission
        // during the clear.
        if (!_privateBrowserStarted || generation != _privateBrowserGeneration || !PrivateBrowserAllowed)
            return;

        _privateBrowserHistory.Clear();
        RefreshPrivateBrowserHistory();
        PrivateBrowserHistoryPanel.Visibility = Visibility.Collapsed;
        PrivateBrowserDownloadsPanel.Visibility = Visibility.Collapsed;
        // While downloads are running, tabs and errors are kept so the downloads are not cut off.
        // Otherwise every tab is replaced by one new blank tab.
        if (_privateBrowserActiveDownloads.Count == 0)
        {
            RemoveAllPrivateBrowserTabs();
            _privateBrowserErrors.Clear();
            await AddPrivateBrowserTabAsync(null);
        }
        SetPrivateBrowserStatus("History, cache and cookies cleared. Downloads in Windows Downloads were preserved.");
    }
}

/*
 * Handles the home screen's list events, drives the embedded LibVLC video player, and runs the
 * activation and trial sign-in flow. Home list selections refresh the featured item. Home clicks
 * either open VOD details or switch to live TV and start the chosen channel. The video surface's
 * initialized, loaded and size-changed events are all queued onto the UI dispatcher and end in
 * TryStartEmbeddedVideo, which plays a pending stream only once the player exists, the panels are
 * visible and the surface has a real size. InitializeVlc builds the player at most once and routes
 * VLC's native events back onto the UI thread, where they switch buffering overlays and move on to
 * the next Deep Search source after failures. RestoreSession, ActivateClick and StartTrialClick
 * validate or obtain a session, save it locally and pass it to EnterSession, and the `_loading`
 * flag stops the activate and trial requests from overlapping.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using LibVLCSharp.Platforms.Windows;
using LibVLCSharp.Shared.Structures;
using LibVLCSharp.Shared;
using MonoTorrent;
using MonoTorrent.Client;
using MonoTorrent.PiecePicking;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A poster selection re-features the item only when it differs from the current featured VOD,
    /// so repeated events for the same item skip UpdateFeatured.
    /// </summary>
    void HomePosterSelectionChanged(object sender, SelectionChangedEventArgs e)
         {
            if (sender is ListView list && list.SelectedItem is VodItem item && _featuredVod != item)
                UpdateFeatured(item);
         }
         /// <summary>
         /// Same rule as the poster handler, but it reads ContinueList directly instead of using
         /// the sender.
         /// </summary>
         void HomeContinueFocusChanged(object sender, SelectionChangedEventArgs e)
         {
            if (ContinueList.SelectedItem is VodItem item && _featuredVod != item)
                UpdateFeatured(item);
         }
         /// <summary>
         /// Channel selection on the home screen does nothing; only invoking a channel, in
         /// HomeChannelInvoked, acts on it.
         /// </summary>
         void HomeChannelFocusChanged(object sender, SelectionChangedEventArgs e) { }
         void HomeVodInvoked(object sender, ItemClickEventArgs e)
         {
            // All three VOD click handlers take the same path: they ignore non-VOD items and open
            // details with the clicked list passed as the source control.
            if (e.ClickedItem is not VodItem vod) return;
            ShowVodDetails(vod, false, sender as ListViewBase);
         }
         void HomeRecommendedInvoked(object sender, ItemClickEventArgs e)
         {
            if (e.ClickedItem is not VodItem vod) return;
            ShowVodDetails(vod, false, sender as ListViewBase);
         }
         void HomeContinueInvoked(object sender, ItemClickEventArgs e)
         {
            if (e.ClickedItem is not VodItem vod) return;
            ShowVodDetails(vod, false, sender as ListViewBase);
         }
         void HomeChannelInvoked(object sender, ItemClickEventArgs e)
         {
            // Returns silently for non-channel items, when no viewing profile is ready, or when
            // KidsBlocked rejects the channel.
            if (e.ClickedItem is not Channel channel || !ViewingProfileReady() || KidsBlocked(channel)) return;
            NavigateTo("live");
            // Rows are matched by ChannelId rather than by reference, so a home Channel object
            // still finds its guide row when the two are different instances.
            var row = _liveGuideRows.FirstOrDefault(r => ChannelId(r.Channel) == ChannelId(channel));
            // At this point the page has already switched to live, so a missing channel leaves the
            // user on the guide with a footer message and no playback.
            if (row == null) { Footer.Text = "Channel unavailable in the current authorized guide."; return; }
            // The row, the guide channel and the now/next display are set before
            // WatchCurrentChannelClick, so playback starts from this channel's guide state.
            ChannelList.SelectedItem = row;
            _guideSelectedChannel = row.Channel;
            UpdateGuideNowNext();
            WatchCurrentChannelClick(sender, new RoutedEventArgs());
         }
         void HomeRecommendedSelected(object sender, SelectionChangedEventArgs e)
         {
            if (HomeRecommendedList.SelectedItem is not VodItem vod) return;
            // Clearing the selection at once means choosing the same item again raises
            // SelectionChanged again; no source list is passed to ShowVodDetails here.
            HomeRecommendedList.SelectedItem = null;
            ShowVodDetails(vod, false, null);
         }
         void VideoSurfaceInitialized(object sender, InitializedEventArgs e)
        {
            var options = e.SwapChainOptions;
            // The swap-chain options are captured before queuing. The queued steps run in order,
            // so VLC exists before the deferred VOD handoff or the embedded start tries to play.
            DispatcherQueue.TryEnqueue(() => { InitializeVlc(options); StartDeferredVodHandoff(); TryStartEmbeddedVideo(); });
        }

        void VideoSurfaceLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded and SizeChanged retry the start because TryStartEmbeddedVideo returns early
            // while the surface is hidden or has zero size.
            DispatcherQueue.TryEnqueue(TryStartEmbeddedVideo);
        }

        void VideoSurfaceSizeChanged(object sender, SizeChangedEventArgs e)
        {
            DispatcherQueue.TryEnqueue(TryStartEmbeddedVideo);
        }

        void ShowBuffering(string message)
        {
            // Buffering UI is shown only while the player panel is visible.
            if (PlayerPanel.Visibility != Visibility.Visible) return;
            // Native live TV (no Deep Search stream, web player hidden) uses its own live overlay
            // and spinner and turns off the generic ring instead.
            if (IsLivePlayerActive() && _botStreamUrl == null && WebPlayer.Visibility != Visibility.Visible)
            {
                PlayerBufferingRing.IsActive = false;
                PlayerBufferingOverlay.Visibility = Visibility.Collapsed;
                LiveBufferingOverlay.Visibility = Visibility.Visible;
                StartLiveBufferingSpinner();
                return;
            }
            // For every other kind of playback the live spinner is stopped first, so the two
            // overlays never show together.
            StopLiveBufferingSpinner();
            LiveBufferingOverlay.Visibility = Visibility.Collapsed;
            PlayerBufferingLabel.Text = message;
            PlayerBufferingRing.IsActive = true;
            PlayerBufferingOverlay.Visibility = Visibility.Visible;
        }
        void HideBuffering()
        {
            StopLiveBufferingSpinner();
            LiveBufferingOverlay.Visibility = Visibility.Collapsed;
            PlayerBufferingRing.IsActive = false;
            PlayerBufferingOverlay.Visibility = Visibility.Collapsed;
        }
        void InitializeVlc(string[] swapChainOptions)
        {
            // The options are stored even on the early returns below, so TryStartEmbeddedVideo can
            // call InitializeVlc again with them later.
            _lastVlcSwapChainOptions = swapChainOptions;
            // At most one LibVLC and MediaPlayer pair is created; later calls only update the
            // stored options.
            if (_vlc != null || _player != null) return;
            // With Tor enabled but not ready, no VLC instance is built at all; the options are
            // parked in _pendingTorSwapChainOptions.
            if (TorConnection.Enabled && !TorConnection.Ready)
            {
                _pendingTorSwapChainOptions = swapChainOptions;
                PlayerStatus.Text = "Waiting for verified Tor SOCKS5 connection...";
                return;
            }
            try
            {
                Core.Initialize();
                var args = new[]{
                    "--no-video-title-show", "--network-caching=1250", "--file-caching=600"
                }.Concat(TorConnection.Enabled ? new[]{ $"--socks=127.0.0.1:{TorConnection.EffectivePort}", "--rtsp-tcp" } : Array.Empty<string>())
                 .Concat(swapChainOptions).ToArray();
                _vlc = new LibVLC(false, args);
                // Records the Tor setting at creation. TryStartEmbeddedVideo compares it with the
                // current setting to detect a change of network route.
                _vlcStartedWithTor = TorConnection.Enabled;
                _player = new MediaPlayer(_vlc) { Volume = 85 };
                VideoSurface.MediaPlayer = _player;
                // VLC reports this on its native thread.  Marshal it before
                // starting the Windows UI-thread watchdog/deadline timer.
                _player.Vout += (_, args) => { var outputCount = args.Count; DispatcherQueue.TryEnqueue(() => { if (PlayerPanel.Visibility != Visibility.Visible) return; _videoOutputCount = outputCount; if (outputCount > 0 && (_player?.IsPlaying ?? false)) { _waitingForBotVideo = false; _botVideoStartTimeout.Stop(); PlayerStatus.Text = Ui("Playing • video ready"); HideBuffering(); } }); };
                // Errors are handled in priority order: an active smart scan advances unless
                // playback was seen recently; a Deep Search stream tries the next release and
                // shows a failure only when none is left; live TV attempts channel recovery;
                // anything else gets a generic error.
                _player.EncounteredError += (_, _) => DispatcherQueue.TryEnqueue(async () =>
                {
                    if (PlayerPanel.Visibility != Visibility.Visible) return;
                    _botVideoStartTimeout.Stop();
                    _waitingForBotVideo = false;
                    if (_smartScanActive)
                    {
                        if (!HasRecentSmartScanPlayback()) _ = NextSmartScanPlayerAsync(_smartScanGeneration);
                        return;
                    }
                    if (_botStreamUrl != null)
                    {
                        PlayerStatus.Text = "Deep Search player error · trying next Streaming Bot source...";
                        ShowBuffering("PLAYER ERROR · TRYING NEXT SOURCE");
                        if (!await TryNextBotReleaseAsync("Local video could not be decoded."))
                        {
                            PlayerStatus.Text = "Deep Search playback failed. Choose another source.";
                            HideBuffering();
                        }
                        return;
                    }
                    if (IsLivePlayerActive() && TryRecoverLiveChannel("VLC reported a Live TV decoder/network error")) return;
                    PlayerStatus.Text = "Playback error. Try another source.";
                    HideBuffering();
                });
                // A buffering event while already playing with at least one video output is
                // treated as the end of buffering, so short VLC buffering reports do not bring the
                // overlay back.
                _player.Buffering += (_, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    if (PlayerPanel.Visibility != Visibility.Visible) return;
                    if ((_player?.IsPlaying ?? false) && _videoOutputCount > 0)
                    {
                        _waitingForBotVideo = false;
                        _botVideoStartTimeout.Stop();
                        HideBuffering();
                        return;
                    }
                    PlayerStatus.Text = _waitingForBotVideo ? "Deep Search · waiting for source video bytes..." : "Buffering...";
                    ShowBuffering(_waitingForBotVideo ? "DEEP SEARCH · BUFFERING..." : "BUFFERING VIDEO...");
                });
                _player.Playing += (_, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    if (PlayerPanel.Visibility != Visibility.Visible) return;
                    // Playing counts as a real start if no Deep Search video is awaited, a video
                    // output exists, or audio advanced within the last 12 seconds. For example,
                    // audio progress 5 seconds ago is accepted with zero outputs, while 20 seconds
                    // ago keeps waiting for the first frame.
                    if (!_waitingForBotVideo || _videoOutputCount > 0 || DateTimeOffset.UtcNow - _botLastAudioProgress < TimeSpan.FromSeconds(12))
                    {
                        _waitingForBotVideo = false;
                        _botVideoStartTimeout.Stop();
                        PlayerStatus.Text = _videoOutputCount > 0 ? "Playing • native video ready" : "VLC started • checking native video output";
                        if (_videoOutputCount > 0) HideBuffering();
                    }
                    else
                    {
                        PlayerStatus.Text = "Deep Search · waiting for the first video frame...";
                        ShowBuffering("DEEP SEARCH · BUFFERING VIDEO...");
                    }
                    OnLiveVideoPlaybackStarted();
                    RefreshAvailableTracks(); RevealPlayerControls(null, null);
                    // A saved position is applied only by a watch-party host or with no party (a
                    // null party counts as host), only when it is at least ResumeMinimumMs, and
                    // only on seekable media. It is then cleared so later Playing events do not
                    // seek again.
                    if ((_party?.IsHost ?? true) && _pendingResumeMs >= ResumeMinimumMs && _player != null && _player.IsSeekable)
                    {
                        _player.Time = _pendingResumeMs;
                        _pendingResumeMs = 0;
                    }
                });
            }
            catch (Exception ex) { PlayerStatus.Text = "Embedded VLC initialization unavailable: " + ex.GetType().Name; }
        }
        void TryStartEmbeddedVideo()
        {
            // Trial sessions do not start embedded VOD playback: for a VOD with no channel, the
            // pending stream is dropped.
            if (_session?.IsTrial == true && _currentVod != null && _currentChannel == null)
            {
                _pendingEmbeddedStream = null;
                return;
            }
            // Tor is mandatory for network playback.  Direct URLs must never
            // silently become a fallback when the user enabled fail-closed
            // mode, whereas an opened local file may proceed without Tor.
            if (TorConnection.Enabled && !TorConnection.Ready)
            {
                // When Tor is enabled but not ready, only a pending local file may continue;
                // anything else, including no pending stream, stops here.
                if (_pendingEmbeddedStream?.IsFile != true)
                {
                    PlayerStatus.Text = "Tor not connected. Playback cannot use the direct network.";
                    return;
                }
            }
            // With Tor on, only http, https, rtsp, rtsps and file schemes may play; other schemes
            // are refused rather than opened directly.
            if (TorConnection.Enabled && _pendingEmbeddedStream is { } networkUri &&
                networkUri.Scheme is not ("http" or "https" or "rtsp" or "rtsps" or "file"))
            { PlayerStatus.Text = "This stream uses a protocol Tor cannot carry. Direct fallback is disabled."; return; }
            EnsureVodPlayerMatchesNetwork();
            // If the existing VLC instance was built under the other Tor setting, the start is
            // postponed and the pending stream is kept.
            if (_vlcStartedWithTor.HasValue && _vlcStartedWithTor.Value != TorConnection.Enabled)
            { PlayerStatus.Text = "Reconnecting playback with the selected network route..."; return; }
            // The pending stream stays queued when any precondition fails, so a later surface
            // event can retry.
            if (_pendingEmbeddedStream == null || !_fullscreenPlayer || PlayerPanel.Visibility != Visibility.Visible || VideoSurface.Visibility != Visibility.Visible) return;
            // If no player exists yet, for example because an earlier call waited for Tor, it is
            // built here from the remembered options.
            if ((_player == null || _vlc == null) && _lastVlcSwapChainOptions != null) InitializeVlc(_lastVlcSwapChainOptions);
            if (_player == null || _vlc == null) { PlayerStatus.Text = "Preparing embedded video surface..."; return; }
            if (VideoSurface.ActualWidth <= 0 || VideoSurface.ActualHeight <= 0) { PlayerStatus.Text = "Preparing embedded video layout..."; return; }
            // The pending stream is taken and cleared before playing, so another queued retry
            // cannot start the same source twice.
            var source = _pendingEmbeddedStream; _pendingEmbeddedStream = null;
            try
            {
                // Counters are reset so the Vout and Playing handlers judge only the new media.
                _videoOutputCount = 0; _botLastPlaybackTime = -1; _botLastAudioProgress = DateTimeOffset.MinValue;
                // The player is stopped before the previous Media is disposed and replaced.
                _player.Stop(); _currentMedia?.Dispose(); _currentMedia = new Media(_vlc, source);
                if (IsLivePlayerActive() && _botStreamUrl == null)
                {
                    // Native live streams get 6000 ms of network and live caching and HTTP
                    // reconnect.
                    _currentMedia.AddOption(":network-caching=6000");
                    _currentMedia.AddOption(":live-caching=6000");
                    _currentMedia.AddOption(":http-reconnect");
                }
                if (_botStreamUrl != null && source.AbsoluteUri == _botStreamUrl)
                {
                    // A Deep Search stream uses 1200 ms caching in deep mode and 8000 ms
                    // otherwise, applied to network, file and live caching.
                    var cacheMs = _botDeepMode ? 1200 : 8000;
                    _currentMedia.AddOption($":network-caching={cacheMs}");
                    _currentMedia.AddOption($":file-caching={cacheMs}");
                    _currentMedia.AddOption($":live-caching={cacheMs}");
                    _currentMedia.AddOption(":http-reconnect");
                }
                // If Play returns false, a Deep Search stream moves to the next release with the
                // overlay left up; other sources hide buffering.
                if (!_player.Play(_currentMedia))
                {
                    _waitingForBotVideo = false; _botVideoStartTimeout.Stop();
                    PlayerStatus.Text = "Embedded playback could not start. Trying the next result...";
                    PlayerBufferingRing.IsActive = true; PlayerBufferingLabel.Text = "PLAYER START FAILED · TRYING NEXT RESULT"; PlayerBufferingOverlay.Visibility = Visibility.Visible;
                    if (_botStreamUrl != null && source.AbsoluteUri == _botStreamUrl) _ = TryNextBotReleaseAsync("Embedded playback could not start.");
                    else HideBuffering();
                }
                else if (_botStreamUrl != null && source.AbsoluteUri == _botStreamUrl)
                {
                    // If video is already out, the source is marked ready at once. Otherwise the
                    // start timeout is restarted (Stop then Start), and the Vout or Playing
                    // handlers stop it when frames arrive.
                    if (_videoOutputCount > 0 && _player.IsPlaying)
                    {
                        _waitingForBotVideo = false; _botVideoStartTimeout.Stop(); PlayerStatus.Text = Ui("Playing • video ready"); HideBuffering();
                    }
                    else
                    {
                        _waitingForBotVideo = true; _botVideoStartTimeout.Stop(); _botVideoStartTimeout.Start();
                        PlayerStatus.Text = "Deep Search · starting selected video in BrilaVan...";
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions follow the same split: Deep Search sources move to the next release,
                // and others show the error.
                if (_botStreamUrl != null && source.AbsoluteUri == _botStreamUrl) { PlayerStatus.Text = "Embedded playback error. Trying the next result..."; PlayerBufferingRing.IsActive = true; PlayerBufferingLabel.Text = "PLAYER ERROR · TRYING NEXT RESULT"; PlayerBufferingOverlay.Visibility = Visibility.Visible; _ = TryNextBotReleaseAsync("Embedded playback error."); }
                else { HideBuffering(); PlayerStatus.Text = "Embedded playback error: " + SafeError(ex); }
            }
        }
        async Task RestoreSession()
        {
            try
            {
                // A saved session is kept only on the device it belongs to. Trials are checked
                // against the stored trial device, other sessions against the current device id,
                // and a mismatch clears it.
                var saved = _local.Load();
                if (saved == null) return;
                if (saved.IsTrial
                    ? !_local.MatchesStoredTrialDevice(saved.DeviceId)
                    : saved.DeviceId != _local.GetDeviceId())
                { _local.ClearSession(); return; }
                ActivationError.Text = "Checking your existing activation...";
                // A definite rejection from Validate clears the saved session; only a successful
                // check enters it.
                if (await _api.Validate(saved, CancellationToken.None)) await EnterSession(saved);
                else { ActivationError.Text = saved.IsTrial ? "Your trial has expired or is no longer authorized." : "Activation expired or suspended. Please sign in again."; _local.ClearSession(); }
            }
            catch (BrilaVanSessionRevokedException) { _local.ClearSession(); ActivationError.Text = "License suspended, expired, or revoked. Enter an active code to continue."; }
            // Network/verifier transport failures are NOT proof that the
            // saved token is bad.  Keep it for the next attempt instead of
            // permanently signing someone out because of a restart race.
            catch (Exception ex) { ActivationError.Text = "Activation could not be verified: " + SafeError(ex); }
        }
        /// <summary>
        /// Route 0 is the service operator form with a service code box. Route 1 is direct: the
        /// pane widens from 760 to 920, and a 244-wide payment column, plans and the trial button
        /// appear.
        /// </summary>
        void ShowActivationRoute(int route)
        {
            AccountSelector.SelectedIndex = route;
            ActivationChoosePane.Visibility = Visibility.Collapsed;
            ActivationCodesPane.Visibility = Visibility.Visible;
            ServiceCodeBox.Visibility = route == 0 ? Visibility.Visible : Visibility.Collapsed;
            bool direct = route == 1;
            ActivationCodesPane.Width = direct ? 920 : 760;
            ActivationFormGrid.ColumnSpacing = direct ? 28 : 0;
            ActivationDirectPaymentColumn.Width = new GridLength(direct ? 244 : 0);
            ActivationDirectHeading.Visibility = direct ? Visibility.Visible : Visibility.Collapsed;
            ActivationDirectPaymentPanel.Visibility = direct ? Visibility.Visible : Visibility.Collapsed;
            ActivationDirectPlans.Visibility = direct ? Visibility.Visible : Visibility.Collapsed;
            ActivationDirectFooter.Visibility = direct ? Visibility.Visible : Visibility.Collapsed;
            ActivationTrialButton.Visibility = direct ? Visibility.Visible : Visibility.Collapsed;
            ActivationTrialNote.Visibility = direct ? Visibility.Visible : Visibility.Collapsed;
            var retained = _local.Load();
            // The trial button says RESUME when the locally saved session is a trial.
            ActivationTrialButton.Content = Ui(retained?.IsTrial == true ? "RESUME 3-DAY TRIAL" : "START 3-DAY TRIAL");
            ActivationRouteTitle.Text = route == 0 ? "SERVICE OPERATOR" : "BRILAVAN DIRECT";
            ActivationRouteSubtitle.Text = route == 0 ? "Enter the Service Code and User Code supplied by your provider." : "Activate your BrilaVan Direct customer license.";
            UserCodeBox.Header = route == 0 ? "User Code" : "BrilaVan License Code";
            ActivationError.Text = "";
        }
        void ActivationServiceChoiceGotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            // Focused choice buttons get a filled background and thicker border; LostFocus
            // restores the dimmer look.
            b.Background = new SolidColorBrush(Color.FromArgb(255, 148, 39, 245));
            b.BorderBrush = new SolidColorBrush(Color.FromArgb(233, 204, 173, 255));
            b.BorderThickness = new Thickness(1.4);
        }
        void ActivationServiceChoiceLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            b.Background = new SolidColorBrush(Color.FromArgb(217, 23, 22, 23));
            b.BorderBrush = new SolidColorBrush(Color.FromArgb(68, 94, 94, 210));
            b.BorderThickness = new Thickness(0.7);
        }
        void ActivationChooseLoaded(object sender, RoutedEventArgs e)
        {
            // Focus moves to the direct choice only when both the choose pane and the activation
            // overlay are visible.
            if (ActivationChoosePane.Visibility == Visibility.Visible && ActivationOverlay.Visibility == Visibility.Visible)
                ActivationDirectChoiceButton.Focus(FocusState.Programmatic);
        }
        void ChooseDirectClick(object sender, RoutedEventArgs e) => ShowActivationRoute(1);
        void ChooseOperatorClick(object sender, RoutedEventArgs e) => ShowActivationRoute(0);
        void ActivationBackClick(object sender, RoutedEventArgs e) => ShowActivationChoose();
        void ShowActivationChoose()
        {
            ActivationChoosePane.Visibility = Visibility.Visible;
            ActivationCodesPane.Visibility = Visibility.Collapsed;
            ActivationError.Text = "";
            ActivationDirectChoiceButton.Focus(FocusState.Programmatic);
        }
        void AccountModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check lets this run before ServiceCodeBox has been assigned.
            if (ServiceCodeBox is not null) ServiceCodeBox.Visibility = AccountSelector.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        async void ActivateClick(object sender, RoutedEventArgs e)
        {
            // The `_loading` flag and the disabled button stop a second activation from starting
            // while one is in flight.
            if (_loading) return; _loading = true; ActivateButton.IsEnabled = false; ActivationError.Text = "Verifying codes with master...";
            try
            {
                var deviceId = _local.GetDeviceId();
                var userCode = UserCodeBox.Password;
                // Selector index 0 activates with service and user codes; any other index treats
                // the user code as a direct license code.
                var session = AccountSelector.SelectedIndex == 0
                    ? await _api.ActivateManaged(ServiceCodeBox.Text, userCode, deviceId)
                    : await _api.ActivateDirect(userCode, deviceId);
                // The session is saved and the password box cleared before EnterSession, so the
                // saved copy exists even if entering the session fails.
                _local.Save(session);
                UserCodeBox.Password = "";
                await EnterSession(session);
            }
            catch (Exception ex) { ActivationError.Text = SafeError(ex); }
            finally { _loading = false; ActivateButton.IsEnabled = true; }
        }
        async void StartTrialClick(object sender, RoutedEventArgs e)
        {
            // Trials are available only on the direct route (index 1).
            if (_loading || AccountSelector.SelectedIndex != 1) return;
            _loading = true; ActivationTrialButton.IsEnabled = false; ActivateButton.IsEnabled = false;
            ActivationError.Text = "Checking three-day trial eligibility with BrilaVan...";
            try
            {
                var existing = _local.Load();
                ClientSession session;
                // An existing trial is reused when it belongs to this trial device and still
                // validates; otherwise the server is asked to start or resume a trial for the
                // trial device id.
                if (existing?.IsTrial == true &&
                    _local.MatchesStoredTrialDevice(existing.DeviceId) &&
                    await _api.Validate(existing))
                { session = existing; }
                else
                {
                    session = await _api.StartOrResumeTrial(_local.GetTrialDeviceId());
                }
                // A copy made by CloneWithoutUrls is stored locally, while the full session is
                // passed to EnterSession.
                _local.Save(CloneWithoutUrls(session));
                await EnterSession(session);
            }
            catch (Exception ex) { ActivationError.Text = SafeError(ex); }
            finally { _loading = false; ActivationTrialButton.IsEnabled = true; ActivateButton.IsEnabled = true; }
        }
}

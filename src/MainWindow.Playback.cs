/*
 * Drives the main window's playback: launching external sports replay links, tearing down every
 * kind of playback, moving a provider VOD stream from the embedded web player to the native VLC
 * player, rebuilding the sports source list, and advancing to the next episode. Each async path
 * snapshots shared fields such as the session, current VOD and generation counters before
 * awaiting, and rechecks them afterwards so that stale work is dropped. StopPlayback clears the
 * fields that the handoff, Watch Next and bot flows share.
 */
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using LibVLCSharp.Shared;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Only absolute https links are launched; any other link returns without changing the status
    /// text, and only an exception from the launcher is reported.
    /// </summary>
    private async void OpenSportsReplay(SportsReplayEntry entry)
    {
        if (!Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri)
            || uri.Scheme != "https")
        {
            return;
        }
        try
        {
            await global::Windows.System.Launcher.LaunchUriAsync(uri);
        }
        catch
        {
            SportsReplayStatus.Text = "This official provider could not be opened on this PC.";
        }
    }

    private async void StopPlayback(object? sender, RoutedEventArgs? e)
    {
        // The live channel is captured before teardown clears state, and only for a user-triggered
        // stop (non-null event args) while the live pane is showing an active live player; a
        // programmatic stop never restores the guide channel.
        var liveChannel = e != null && LivePane.Visibility == Visibility.Visible && IsLivePlayerActive()
            ? _currentChannel
            : null;
        // The position is saved before the player is stopped and its media disposed.
        SavePlaybackPosition(true);
        _pendingEmbeddedStream = null;
        _playingMediaUrl = null;
        _offlineNowPlaying = null;
        _seekDebounce.Stop();
        _seeking = false;
        StopCastingAsync();
        HideBuffering();
        _nextEpisode = null;
        _watchNextForKey = "";
        HideWatchNext();
        CancelBotDiscovery();
        StopSmartScan();
        StopVodProviderMyBot();
        _waitingForBotVideo = false;
        _videoOutputCount = 0;
        _botVideoStartTimeout.Stop();
        StopLiveRecoveryBot();
        ResetLivePlayerEnhancements();
        _botStreamUrl = null;
        // Stop and Dispose swallow their own failures so the rest of the teardown always runs.
        try { _player?.Stop(); } catch { }
        try { _currentMedia?.Dispose(); } catch { }
        _currentMedia = null;
        StopProviderWebPlayback();
        _sportsWebActive = false;
        SportsWebHint.Visibility = Visibility.Collapsed;
        SportsPointerFocusTarget.Visibility = Visibility.Collapsed;
        if (_fullscreenPlayer)
        {
            ExitPlaybackMode();
        }
        _hidePlayerTimer.Stop();
        PlayerTransportBar.Visibility = Visibility.Visible;
        RevealControlsButton.Visibility = Visibility.Collapsed;
        VodTimeline.Visibility = Visibility.Collapsed;
        ResetPlayerTracks();
        PlayerPanel.Visibility = Visibility.Collapsed;
        if (liveChannel != null)
        {
            RestoreLiveGuideChannel(liveChannel);
        }
        NowPlaying.Text = Ui("Playback stopped");
        if (_party != null)
        {
            LeaveParty(null, null);
        }
        UpdatePartyPlaybackControls();
        // The bot stop is awaited last, and its errors go to the footer so none escape this async
        // void handler.
        try { await _streamingBot.StopCurrentAsync(); }
        catch (Exception ex) { Footer.Text = $"Stream cleanup: {SafeError(ex)}"; }
    }

    private async void HandOffVodToNativePlayer(Uri media, int generation)
    {
        // A handoff belongs to a bot generation; a mismatch, an inactive bot, no session, or
        // neither a VOD nor sports web playback means a newer or finished attempt, so only the
        // pending flag is cleared.
        if (!_vodMyBotActive || generation != _vodMyBotGeneration
            || (_currentVod == null && !_sportsWebActive) || _session == null)
        {
            _nativeVodPending = false;
            return;
        }
        EnsureVodPlayerMatchesNetwork();
        // With no player yet, the media and its generation are parked in the deferred fields
        // instead of being dropped.
        if (_player is null || _vlc == null)
        {
            _deferredNativeVodMedia = media;
            _deferredNativeVodGeneration = generation;
            return;
        }
        // The player is captured locally so the handlers and CancelHandoff always act on the
        // instance they were attached to.
        var player = _player;
        var beganAt = DateTimeOffset.UtcNow;
        var lastTime = -1L;
        var lastAudioProgress = DateTimeOffset.MinValue;
        var startupTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        EventHandler<EventArgs>? failed = null;

        void CancelHandoff()
        {
            startupTimer.Stop();
            player.EncounteredError -= failed;
        }

        // Any earlier handoff is cancelled before this one registers its own cancel action, so at
        // most one startup timer and error handler stay attached through this field.
        _cancelNativeVodHandoff?.Invoke();
        _cancelNativeVodHandoff = CancelHandoff;
        // The VLC error event is marshalled onto the UI dispatcher before UI state is touched.
        failed = (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            CancelHandoff();
            FailVodNativeCandidate(generation);
        });
        startupTimer.Tick += (_, _) =>
        {
            if (generation != _vodMyBotGeneration || !_vodMyBotActive)
            {
                CancelHandoff();
                return;
            }
            var now = DateTimeOffset.UtcNow;
            var time = player.Time;
            // lastAudioProgress only moves when player time advances, so it records the last
            // moment playback actually progressed.
            if (time > lastTime)
            {
                lastTime = time;
                lastAudioProgress = now;
            }
            // Success needs both a video output and playback time above zero; only then is the web
            // provider stopped and the native URL recorded.
            if (_videoOutputCount > 0 && lastTime > 0)
            {
                CancelHandoff();
                _nativeVodPending = false;
                _playingMediaUrl = media.AbsoluteUri;
                StopProviderWebPlayback();
                return;
            }
            // Failure needs both rules: for example, started at 0 s with the last time advance at
            // 12 s, the tick near 15.2 s fails (3.2 s stalled), while progress that keeps
            // advancing without video keeps the handoff waiting.
            if (now - beganAt > TimeSpan.FromSeconds(15) && now - lastAudioProgress > TimeSpan.FromSeconds(3))
            {
                CancelHandoff();
                FailVodNativeCandidate(generation);
            }
        };

        try
        {
            player.EncounteredError += failed;
            // The previous media is released before a new one is built for the same player.
            _currentMedia?.Dispose(); _currentMedia = null;
            string? cookies = null;
            try
            {
                var cookieManager = WebPlayer.CoreWebView2?.CookieManager;
                if (cookieManager != null)
                {
                    var found = await cookieManager.GetCookiesAsync(media.AbsoluteUri);
                    // The cookie lookup awaited, so the generation is checked again before
                    // continuing.
                    if (generation != _vodMyBotGeneration || !_vodMyBotActive)
                    {
                        CancelHandoff();
                        return;
                    }
                    // Blank names and any CR or LF are dropped because the pairs are joined into
                    // one option line, for example "a=1; b=2".
                    cookies = string.Join("; ", found
                        .Where(c => !string.IsNullOrWhiteSpace(c.Name)
                            && !c.Name.Contains('\r') && !c.Name.Contains('\n')
                            && !c.Value.Contains('\r') && !c.Value.Contains('\n'))
                        .Select(c => c.Name + "=" + c.Value));
                }
            }
            catch { }
            if (TorConnection.Enabled && !TorConnection.Ready)
            {
                CancelHandoff();
                PlayerStatus.Text = "Tor connection unavailable. Native provider playback is blocked.";
                return;
            }
            // A VLC instance created under the other Tor setting is not used; the handoff stops
            // and reports a reconnect.
            if (_vlcStartedWithTor.HasValue && _vlcStartedWithTor.Value != TorConnection.Enabled)
            {
                CancelHandoff();
                PlayerStatus.Text = "Network mode is changing; reconnecting the video player.";
                return;
            }
            _currentMedia = new Media(_vlc, media);
            if (!string.IsNullOrEmpty(cookies))
            {
                _currentMedia.AddOption(":http-cookie=" + cookies);
            }
            var referrer = WebPlayer.Source?.GetLeftPart(UriPartial.Path);
            if (!string.IsNullOrWhiteSpace(referrer))
            {
                _currentMedia.AddOption(":http-referrer=" + referrer);
            }
            if (!player.Play(_currentMedia))
            {
                CancelHandoff();
                FailVodNativeCandidate(generation);
                PlayerStatus.Text = "MYBOT · checking next stream or provider fallback";
            }
            else
            {
                startupTimer.Start();
                PlayerStatus.Text = "MYBOT · verifying native video while provider remains available...";
            }
            // The joined cookie string is cleared once it has been copied into the media option.
            cookies = null;
        }
        catch (Exception ex)
        {
            CancelHandoff();
            FailVodNativeCandidate(generation);
            PlayerStatus.Text = $"MYBOT native playback unavailable: {SafeError(ex)}";
        }
    }

    private async Task UpdateSportsSourceOptionsAsync()
    {
        // A new search cancels the previous one, so only the latest call can publish results.
        _sportsSearchCancel?.Cancel();
        CancellationTokenSource cancellation;
        _sportsSearchCancel = cancellation = new CancellationTokenSource();
        var cancellationToken = cancellation.Token;
        // The selected game is used only while it belongs to the current league.
        var game = _sportsSelectedGame?.League == _sportsLeague ? _sportsSelectedGame : null;
        var sources = _sportsSources;
        // Profile channels are only searched when backups are shown.
        var channels = _sportsShowBackups ? ProfileChannels().ToArray() : Array.Empty<Channel>();
        var generation = _viewerGeneration;
        var league = _sportsLeague;
        var term = SportsBotSearch.Text.Trim();
        try
        {
            if (term.Length > 0)
            {
                // The 130 ms delay debounces typing and is skipped for an empty term, so clearing
                // the box refreshes at once.
                await Task.Delay(130, cancellationToken);
            }
            var options = await Task.Run(
                () => BuildSportsSourceOptions(league, game, sources, channels, term), cancellationToken);
            // The token only stops Task.Run before it starts, so a build that finishes after
            // cancellation, or after a section, viewer or profile change, is dropped here.
            if (cancellationToken.IsCancellationRequested || _activeSection != "sports"
                || generation != _viewerGeneration || !ViewingProfileReady())
            {
                return;
            }
            _sportsOptions = options;
            SportsBotSourceList.ItemsSource = options;
            if (term.Length > 0 && options.Count == 0 && !_sportsShowBackups)
                SportsBotStatus.Text = "No Master sources matched. Check the poster, or include your authorized M3U backups.";
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Static and fed only snapshots, so it can run on the thread pool without touching window
    /// state.
    /// </summary>
    private static List<SportsSourceOption> BuildSportsSourceOptions(string league, SportsHubGame? game,
        IReadOnlyList<SportsHubSource> sources, Channel[] channels, string term) =>
        new SportsHubOptionQuery { League = league, Game = game, Sources = sources, Channels = channels, Term = term }.Build();

    private async void PlayNextEpisode(object sender, RoutedEventArgs e)
    {
        // _openingNextEpisode blocks re-entry while a previous click is still awaiting; finally
        // always resets it.
        if (_openingNextEpisode || _nextEpisode == null)
        {
            return;
        }
        var vod = _currentVod;
        if (vod is null)
        {
            return;
        }
        var session = _session;
        if (session == null || !session.CanPlayVod || _botStreamUrl != null || _party != null)
        {
            return;
        }
        _openingNextEpisode = true;
        try
        {
            var episode = _nextEpisode;
            if (episode == null)
            {
                return;
            }
            // Validate awaited, so the session, VOD and verified profile must still be the ones
            // captured, or the episode is refused.
            if (!await _api.Validate(session, default)
                || !ReferenceEquals(session, _session) || !session.CanPlayVod
                || _currentVod != vod || session.ProfileId != _verifiedProfileId)
            {
                PlayerStatus.Text = "Watch Next requires a currently authorized profile.";
                return;
            }
            var preferred = _activeChosenVodProvider;
            // A previously chosen provider must still be in the authorized server list; otherwise
            // the episode is refused rather than falling back to another provider.
            var server = preferred == null ? null : _vodServers.FirstOrDefault(candidate => candidate == preferred);
            if (preferred != null && server == null)
            {
                PlayerStatus.Text = "The previously chosen provider is no longer authorized.";
                return;
            }
            // With a chosen server, the VOD's own PlaybackUrl is blanked so that only that server
            // can supply the episode stream.
            var source = server == null ? vod : vod with { PlaybackUrl = "" };
            IEnumerable<BrilaVanApi.VodServer> servers = server == null
                ? _vodServers
                : new[] { server };
            var url = BrilaVanApi.ResolveVodEpisodeStream(source, servers, episode.Season, episode.Number);
            if (string.IsNullOrWhiteSpace(url))
            {
                PlayerStatus.Text = "No authorized stream is available for the next episode.";
                return;
            }
            // The current episode's position is saved before the series cursor moves to the next
            // one.
            SavePlaybackPosition(false);
            _currentChannel = null;
            _currentVod = vod;
            _activeSeason = episode.Season;
            _activeEpisode = episode.Number;
            _lastSelectedEpisode[ProgressKey(vod)] = (episode.Season, episode.Number);
            SaveSeriesCursors();
            // Resume uses the per-episode key and starts at 0 ms when none is stored.
            _pendingResumeMs = _watchPositions.GetValueOrDefault(
                EpisodeProgressKey(vod, episode.Season, episode.Number), 0L);
            _nextEpisode = null;
            _watchNextForKey = "";
            HideWatchNext();
            // Two-digit formatting gives, for example, "Show · S01E05 · Title".
            var title = $"{vod.Title} · S{episode.Season:00}E{episode.Number:00} · {episode.DisplayTitle}";
            // Unparseable URLs and paths ending in a direct media extension go to PlayUrl; for
            // example ".../ep5.m3u8" plays directly while ".../watch/5" opens as a provider page.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                || new[] { ".mp4", ".m3u8", ".ts", ".mkv", ".mpd", ".webm" }
                    .Any(extension => parsed.AbsolutePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
            {
                PlayUrl(url, title);
            }
            else
            {
                await OpenVodProviderWithMyBotAsync(parsed, title, "Authorized next episode provider");
            }
        }
        catch (Exception ex)
        {
            PlayerStatus.Text = $"Watch Next unavailable: {SafeError(ex)}";
        }
        finally
        {
            _openingNextEpisode = false;
        }
    }

    /// <summary>
    /// Structs lay out fields sequentially by default, so X precedes Y in memory.
    /// </summary>
    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Sequential layout keeps the four edges in declared order: Left, Top, Right, Bottom.
    /// </summary>
    private struct ScreenRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

/*
 * Runs the account session and the live TV guide. EnterSession installs a session, resets profile
 * state and calls RefreshEverything, which reloads profiles, the VOD catalog, playlists, guide
 * data and notices. After each await it checks by reference that _session is still the same
 * object. ValidateInBackground re-checks the license and either saves a copy of the session
 * without its URLs or calls BlockRevoked, which stops all playback, clears every list and shows
 * activation again; SignOut reuses it. The guide side filters _channels into _visibleChannels by
 * scope and search text, rebuilds rows at the measured header or pane width, and places a two-hour
 * time header.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using System.Net;
using System.Text.Json;
using WinRT.Interop;
using BrilaVan.Windows.Services;
using BrilaVan.Windows.Models;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The VPN grant, the private browser and any running guide load are torn down before _session
    /// is replaced, so work started for the previous account does not carry over into the new one.
    /// </summary>
    private async Task EnterSession(ClientSession s)
    {
        RevokeVpnAccess();
        ClosePrivateBrowserNow(hidePane: true);
        _gracenoteGuideCancellation?.Cancel();
        _session = s;
        ApplyVodPreferences(s);
        RefreshRemoteSupportPanel();
        ActivationOverlay.Visibility = Visibility.Collapsed;
        OperatorName.Text = s.AppName;
        OperatorLogo.Visibility = Visibility.Collapsed;
        // The logo is shown only for an absolute https URL that the artwork relay rewrites to a
        // non-blank address; any other value leaves it collapsed, as set just above.
        if (Uri.TryCreate(s.LogoUrl, UriKind.Absolute, out var logoUri) && logoUri.Scheme == Uri.UriSchemeHttps)
        {
            var safeArtwork = TorArtworkRelay.Rewrite(logoUri.AbsoluteUri);
            if (!string.IsNullOrWhiteSpace(safeArtwork))
            {
                OperatorLogo.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(safeArtwork));
                OperatorLogo.Visibility = Visibility.Visible;
            }
        }
        UpdateAccountLabels();
        UpdateHomeServiceBanner();
        UpdateAllowedNavigation();
        PageSubtitle.Text = $"{s.AppName} • {Ui(s.IsTrial ? "3-DAY TRIAL" : "Authorized device")}";
        // The previous profile is kept in _lastViewerId, then both the session's ProfileId and the
        // verified profile are blanked. The viewer generation is bumped and all profile lists are
        // cleared before the profiles page opens, so a viewer has to be picked again for this
        // session.
        _health.Start(); _viewerGeneration++; _lastViewerId = s.ProfileId; s.ProfileId = _verifiedProfileId = ""; _managedProfiles = null; _profiles.Clear(); _cloudProfiles.Clear(); ClearProfileShelves(); SetProfileManagementMode(false); NavigateTo("profiles");
        // The full reload runs only after the UI is reset, and RefreshEverything reads _session
        // itself, so it must follow the assignment above.
        await RefreshEverything();
    }

    /// <summary>
    /// Guard so that a second call while a validation is awaiting returns at once instead of
    /// overlapping; the finally block always clears it.
    /// </summary>
    private bool _validationInProgress;
    private async Task ValidateInBackground()
    {
        // The session is captured once. Every later step compares it with _session, so a result
        // that arrives after a sign-out or a new activation is dropped.
        var session = _session;
        if (session == null || _validationInProgress) return;
        _validationInProgress = true;
        try
        {
            if (!await _api.Validate(session))
            {
                // A rejected license blocks the app only if the rejected session is still the
                // current one.
                if (ReferenceEquals(session, _session)) BlockRevoked("Your license is no longer active.");
                return;
            }
            if (!ReferenceEquals(session, _session)) return;
            // The saved copy leaves out the playlist and guide URLs; see CloneWithoutUrls.
            _local.Save(CloneWithoutUrls(session));
            var changed = ApplyVodPreferences(session);
            UpdateAccountLabels();
            UpdateHomeServiceBanner();
            // The VOD catalog is reloaded only when the catalog policy key differs from the one
            // last applied, for example from null to a value.
            if (changed) ReloadVod(preferencesChanged: true);
        }
        catch (BrilaVanSessionRevokedException ex)
        {
            if (ReferenceEquals(session, _session)) BlockRevoked(ex.UserMessage);
        }
        catch (Exception ex)
        {
            // A trial session that cannot be verified is blocked. BlockRevoked calls
            // _local.ClearSession, so the session is cloned first and saved again afterwards; the
            // trial stays stored and can be resumed once verification works. A paid session
            // instead keeps running and only reports the failure.
            if (session.IsTrial && ReferenceEquals(session, _session))
            {
                var persisted = CloneWithoutUrls(session);
                BlockRevoked("Trial verification unavailable. Connect to BrilaVan and resume your trial.");
                _local.Save(persisted);
                return;
            }
            if (!ReferenceEquals(session, _session)) return;
            Footer.Text = "Validation unavailable: " + SafeError(ex);
            // The player status is overwritten only when nothing is playing, so a running stream's
            // status text is kept.
            if (_currentChannel == null && _currentVod == null) PlayerStatus.Text = "Authorization could not be refreshed.";
        }
        finally { _validationInProgress = false; }
    }

    /// <summary>
    /// Copies every listed field into a new session. M3uUrls and EpgUrls are not assigned, so the
    /// copy keeps whatever ClientSession gives them by default. Features goes into a new
    /// dictionary, so later changes to the live session's flags do not alter the saved copy.
    /// VodPreferences and the other members are assigned as they are.
    /// </summary>
    private static ClientSession CloneWithoutUrls(ClientSession s)
    {
        return new ClientSession
        {
            Mode = s.Mode,
            ServiceCode = s.ServiceCode,
            AccountKey = s.AccountKey,
            IsTrial = s.IsTrial,
            TrialId = s.TrialId,
            TrialStartedAtMs = s.TrialStartedAtMs,
            LicenseId = s.LicenseId,
            SessionToken = s.SessionToken,
            DeviceId = s.DeviceId,
            AppName = s.AppName,
            LogoUrl = s.LogoUrl,
            AccentColor = s.AccentColor,
            BannerUrl = s.BannerUrl,
            VodPreferences = s.VodPreferences,
            Plan = s.Plan,
            ProfileId = s.ProfileId,
            Features = new Dictionary<string, bool>(s.Features),
            VodAllowed = s.VodAllowed,
            CustomerName = s.CustomerName,
            CustomerPaidUntil = s.CustomerPaidUntil,
            OperatorPaidUntil = s.OperatorPaidUntil,
            ExpiresAtMs = s.ExpiresAtMs,
            DevicesUsed = s.DevicesUsed,
            MaxDevices = s.MaxDevices
        };
    }

    /// <summary>
    /// Stops every playback path, timer and background search, saves the playback position, clears
    /// all channel, guide, catalog and profile collections, drops _session and the stored session,
    /// and shows the activation screen with the given message. ValidateInBackground and SignOut
    /// both end up here.
    /// </summary>
    private void BlockRevoked(string message)
    {
        RevokeVpnAccess();
        StopRemoteSupportForAccountChange();
        StopCastingAsync();
        // The position is saved here, while _currentVod is still set; it is cleared further down.
        SavePlaybackPosition(false);
        StopSmartScan();
        StopCatalogTrailerPreview();
        CancelBotDiscovery();
        _botStreamUrl = null;
        _streamingBot.StopCurrentAsync();
        BotSearchOverlay.Visibility = Visibility.Collapsed;
        StopVodProviderMyBot();
        _pendingEmbeddedStream = null;
        _health.Stop(); _partyPoll.Stop(); _hidePlayerTimer.Stop(); _botVideoStartTimeout.Stop(); _waitingForBotVideo = false; _party = null;
        _player?.Stop(); StopProviderWebPlayback(); _sportsWebActive = false; _sportsScoreRefreshTimer.Stop();
        SportsWebHint.Visibility = Visibility.Collapsed; SportsPointerFocusTarget.Visibility = Visibility.Collapsed;
        ResetLivePlayerEnhancements();
        _currentVod = null; _currentChannel = null; _activeChosenVodProvider = null; _session = null; _activeSeason = 0; _activeEpisode = 0;
        RefreshRemoteSupportPanel();
        PlayerPanel.Visibility = Visibility.Collapsed;
        // With a null session the catalog policy key becomes null, so the next session's key is
        // compared against null.
        ApplyVodPreferences(null);
        _channels.Clear(); _epg.Clear(); _epgByChannel.Clear(); _playlistEpgUrls.Clear(); _vod.Clear(); _vodServers.Clear(); _visibleChannels.Clear(); _visibleVod.Clear(); _visibleGuide.Clear(); _savedVod.Clear(); _homeVod.Clear(); _recommended.Clear(); _homeChannels.Clear(); _searchVod.Clear(); _searchChannels.Clear(); _continueWatching.Clear(); _savedChannels.Clear(); _lastSelectedEpisode.Clear();
        HomeContinueShelf.Visibility = Visibility.Collapsed;
        // Bumping the viewer generation and blanking both profile ids matches what EnterSession
        // does for a new account.
        _viewerGeneration++; _lastViewerId = _verifiedProfileId = ""; _cloudProfiles.Clear(); _cloudProgressSent.Clear(); _managedProfiles = null; ClearProfileShelves(); SetProfileManagementMode(false); _profiles.Clear(); ProfileStatus.Text = ""; AccountSummary.Text = "";
        if (_fullscreenPlayer) ExitPlaybackMode();
        // _local.ClearSession removes the stored session. A caller that wants to keep it, such as
        // the trial path in ValidateInBackground, has to save again after this call.
        UpdateFeatured(null); HideVodDetails(); ClosePrivateBrowserNow(hidePane: true); _local.ClearSession();
        ActivationOverlay.Visibility = Visibility.Visible; ShowActivationChoose(); ActivationError.Text = message;
        VodTimeline.Visibility = Visibility.Collapsed; PlayerTransportBar.Visibility = Visibility.Visible; RevealControlsButton.Visibility = Visibility.Collapsed;
        HomeServiceBanner.Source = null; HomeServiceBanner.Visibility = Visibility.Collapsed; OperatorName.Text = Ui("Not activated"); OperatorLogo.Source = null; OperatorLogo.Visibility = Visibility.Collapsed; NowPlaying.Text = "Playback stopped — authorization required"; UpdatePartyPlaybackControls(); UpdateAllowedNavigation(); ApplyViewerGate();
    }

    // Settings › Sign out: the same stop-and-clear as a revocation, by the user's choice.
    private async void SignOut(object sender, RoutedEventArgs e)
    {
        // Only a signed-in window offers sign-out; the session is captured so the check after the
        // dialog can compare against it.
        if (_session is not { } session) return;
        var confirm = new ContentDialog { XamlRoot = SettingsPane.XamlRoot, Title = Ui("Sign out?"),
            Content = Ui("This device will need to be activated again."), PrimaryButtonText = Ui("SIGN OUT"),
            CloseButtonText = Ui("CANCEL"), DefaultButton = ContentDialogButton.Close };
        // The dialog is awaited, so the session may have changed or been revoked meanwhile.
        // Signing out happens only on the primary button and only if the same session is still
        // current.
        if (await ShowBrilaVanDialogAsync(confirm) != ContentDialogResult.Primary || !ReferenceEquals(session, _session)) return;
        BlockRevoked(Ui("Signed out."));
    }

    // A support session belongs to the account and profile that approved it: end it and stop its poller.
    private void StopRemoteSupportForAccountChange() { if (_remoteAssist != null) StopRemoteSupport(tellServer: true, "Support session ended: account changed."); }

    // The service's https banner on Home, through the Tor artwork relay like the operator logo.
    private void UpdateHomeServiceBanner()
    {
        // Uses the same https-only rule and relay rewrite as the operator logo. No session, a
        // non-https URL or a blank relay result yields an empty string, which hides the banner.
        var banner = _session is { } s && Uri.TryCreate(s.BannerUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? TorArtworkRelay.Rewrite(uri.AbsoluteUri) : "";
        if (string.IsNullOrWhiteSpace(banner)) { HomeServiceBanner.Source = null; HomeServiceBanner.Visibility = Visibility.Collapsed; return; }
        var source = new Uri(banner);
        // A new BitmapImage is created only when the relayed URI differs from the one already
        // shown, so repeated updates do not reload the same image.
        if ((HomeServiceBanner.Source as Microsoft.UI.Xaml.Media.Imaging.BitmapImage)?.UriSource != source)
            HomeServiceBanner.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(source);
        HomeServiceBanner.Visibility = Visibility.Visible;
    }

    // Records the catalog policy of the session's VOD preferences; true when it differs from the one applied.
    private bool ApplyVodPreferences(ClientSession? session)
    {
        // With no session the key is null. For example, null applied before and "kids" now gives
        // true, and applying "kids" again gives false.
        var key = session?.VodPreferences.CatalogKey;
        var changed = key != _catalogPolicyKey;
        _catalogPolicyKey = key;
        return changed;
    }

    private bool _publicEpgRefreshRunning;
    /// <summary>
    /// Starts an automatic guide reload only with a session, a verified profile, loaded channels, a
    /// finished first guide load, no reload in progress, and the due time passed.
    /// </summary>
    private void RefreshPublicEpgWhenDue()
    {
        if (_session == null || string.IsNullOrWhiteSpace(_verifiedProfileId) || _channels.Count == 0 ||
            !_epgLoadCompleted || _publicEpgRefreshRunning || DateTimeOffset.UtcNow < _nextPublicEpgRefreshUtc) return;
        // The next due time is set six hours ahead before the load starts, so calls in between
        // return early even if this load fails. The running flag is reset by RefreshEverything.
        _nextPublicEpgRefreshUtc = DateTimeOffset.UtcNow.AddHours(6);
        _publicEpgRefreshRunning = true;
        // Uses the current guide cancellation token, so a later RefreshEverything or EnterSession
        // cancels this reload as well.
        StartAutoEpgLoad(_session, _channels, _playlistEpgUrls, _gracenoteGuideCancellation?.Token ?? CancellationToken.None, true);
    }

    /// <summary>
    /// Reloads all content for the current session in a fixed order: profiles, VOD catalog, live
    /// sources and playlists, guide, status texts, notices, then the saved session. Problems are
    /// gathered in issues instead of stopping the run.
    /// </summary>
    private async Task RefreshEverything()
    {
        var s = _session; if (s == null) return;
        // The previous token source is cancelled and disposed, and a new one is made, so guide
        // loads from an earlier refresh stop. The six-hour clock for RefreshPublicEpgWhenDue
        // restarts here.
        _gracenoteGuideCancellation?.Cancel();
        _gracenoteGuideCancellation?.Dispose();
        _gracenoteGuideCancellation = new CancellationTokenSource();
        _nextPublicEpgRefreshUtc = DateTimeOffset.UtcNow.AddHours(6);
        _publicEpgRefreshRunning = false;
        var guideCancellation = _gracenoteGuideCancellation.Token;
        Footer.Text = Ui("Refreshing authenticated sources...");
        var issues = new List<string>();
        await LoadProfiles(false);
        // Profile loading awaits, so a session change in the meantime ends this refresh before it
        // touches the catalog.
        if (!ReferenceEquals(s, _session)) return;
        try
        {
            var vodLoaded = await LoadVodCatalog(s);
            if (!ReferenceEquals(s, _session)) return;
            // A catalog that loaded but holds no titles gets one explanation, picked in order. For
            // example, a trial with a metadata key present reports that TMDB returned no titles. A
            // direct account with no authorized servers reports that before checking the key.
            if (vodLoaded && _vod.Count == 0)
            {
                if (s.IsTrial && string.IsNullOrWhiteSpace(_local.TmdbKey)) issues.Add("Trial VOD: metadata key unavailable in this Windows installation.");
                else if (s.IsTrial) issues.Add("Trial VOD: no metadata titles returned by TMDB.");
                else if (s.Mode == AccountMode.DirectBrilaVan && _vodServers.Count == 0) issues.Add("Direct VOD: no active VOD servers authorized by master.");
                else if (s.Mode == AccountMode.DirectBrilaVan && string.IsNullOrWhiteSpace(_local.TmdbKey)) issues.Add("Direct VOD: metadata key unavailable in the Windows installation.");
                else if (s.Mode == AccountMode.ManagedOperator && !s.VodAllowed) issues.Add("Operator VOD is not enabled for this subscription.");
                else issues.Add("VOD request returned no catalog titles.");
            }
        }
        catch (Exception ex) { _vod = []; _vodServers = []; issues.Add("VOD: " + SafeError(ex)); }
        // The catalog is shown before the live sources are loaded, so VOD appears without waiting
        // on playlists.
        FillVod(_vod); RefreshHomeCatalog();
        try { await _api.RefreshSources(s); } catch (Exception ex) { issues.Add("Live TV sources: " + SafeError(ex)); }
        var all = new List<Channel>(); var epgUrls = new List<string>();
        // At most the first five playlist URLs are fetched. One that fails to download or parse
        // adds an issue and the loop goes on with the next.
        foreach (var url in s.M3uUrls.Take(5))
        {
            try
            {
                var raw = await _api.DownloadText(url);
                epgUrls.AddRange(BrilaVan.Windows.Services.PlaylistAndGuide.ExtractXmlTvUrls(raw));
                var parsed = BrilaVan.Windows.Services.PlaylistAndGuide.ParseM3u(raw);
                if (parsed.Count == 0) issues.Add("Playlist contained no supported M3U channels.");
                all.AddRange(parsed);
            }
            catch (Exception ex) { issues.Add("Playlist: " + SafeError(ex)); }
        }
        // Guide URLs given by the session itself are appended after those found inside the
        // playlists.
        epgUrls.AddRange(s.EpgUrls);
        // Channels are deduplicated by name and stream URL together, keeping the first seen, then
        // capped at 30000. The same name with two different streams stays as two channels.
        _channels = all.GroupBy(c => c.Name + "|" + c.StreamUrl).Select(g => g.First()).Take(30000).ToList();
        RebindDirectCloudChannels();
        // Guide URLs are passed through SafeUrls and limited to the first 24.
        _playlistEpgUrls = BrilaVan.Windows.Services.BrilaVanApi.SafeUrls(epgUrls).Take(24).ToList();
        SetEpgEntries([]); // Prevent stale Guide/Home guide data from an authorized playlist switch.
        // Marks the guide as not yet loaded; it is set back to true here only when there are no
        // channels to load a guide for.
        _epgLoadCompleted = false;
        ApplyChannelFilter(); RefreshHomeChannels();
        if (_channels.Count == 0 && s.M3uUrls.Count == 0 && s.Allows("liveTv")) issues.Add("No Live TV playlist URL returned for this account.");
        var liveChannels = _channels;
        // The channel list is captured in a local variable, so the guide load works on this list
        // even if _channels is later replaced.
        if (liveChannels.Count > 0) StartAutoEpgLoad(s, liveChannels, _playlistEpgUrls, guideCancellation, false);
        else _epgLoadCompleted = true;
        LiveGuideStatusText.Text = _visibleChannels.Count == 0 ? "No channels match the selected source." : !_epgLoadCompleted ? "Updating program information..." : _epg.Count == 0 ? "Auto EPG could not match any programmes for this playlist." : "";
        if (_epg.Count > 0 && LivePane.Visibility == Visibility.Visible && PlayerPanel.Visibility != Visibility.Visible)
        {
            // The rows are copied to an array and the loop breaks when the session changes, the
            // pane is hidden or the player opens. Every 32 rows (after indexes 31, 63 and so on)
            // it yields, so the UI stays responsive.
            var rows = _liveGuideRows.ToArray();
            for (var i = 0; i < rows.Length; i++)
            {
                if (!ReferenceEquals(_session, s) || LivePane.Visibility != Visibility.Visible || PlayerPanel.Visibility == Visibility.Visible) break;
                RenderGuideTimeline(rows[i], rows[i].Timeline.Width);
                if (i % 32 == 31) await Task.Yield();
            }
        }
        // For example, 120 channels with no guide data gives "120 channels loaded · EPG
        // unavailable". With no channels, the first live-source or playlist issue is shown
        // instead.
        _liveSourceStatus = _channels.Count > 0
            ? $"{_channels.Count} channels loaded{(_epg.Count > 0 ? $" · {_epg.Count} EPG programs" : " · EPG unavailable")}"
            : issues.FirstOrDefault(x => x.StartsWith("Live TV sources:") || x.StartsWith("Playlist:") || x.StartsWith("No Live TV") || x.StartsWith("Playlist contained")) ?? "No authorized channels returned by the active source.";
        UpdateGuideNowNext();
        FillVod(_vod); RefreshHomeCatalog(); RefreshContinueWatching(); UpdateSavedTitles();
        UpdateSearchLists(_vod, "");
        // Shows the first VOD-related issue, or the title count when there is none.
        VodStatus.Text = issues.FirstOrDefault(i => i.StartsWith("VOD:") || i.StartsWith("Trial VOD:") || i.StartsWith("Direct VOD:") || i.StartsWith("Operator VOD") || i.StartsWith("VOD request")) ?? Ui("{0} catalog titles available", _vod.Count);
        try { await LoadNotices(); }
        catch (Exception ex) { issues.Add("Notifications: " + SafeError(ex)); }
        var status = $"{_channels.Count} channels • {_vod.Count} on-demand titles • {_epg.Count} guide entries";
        // The footer lists at most the first three issues after the counts.
        Footer.Text = issues.Count == 0 ? status : status + " | " + string.Join(" | ", issues.Take(3));
        // A URL-less copy is saved last. If saving fails, that is appended to the footer and
        // nothing is thrown.
        try { _local.Save(CloneWithoutUrls(s)); }
        catch (Exception ex) { Footer.Text += " | Session save: " + SafeError(ex); }
    }
    /// <summary>
    /// Fills the guide's header panel for the selected channel. An already chosen program is kept.
    /// Otherwise the latest entry airing now is used, or else the first upcoming one, and the
    /// choice is stored back.
    /// </summary>
    private void UpdateGuideNowNext()
    {
        var channel = _guideSelectedChannel;
        GuideSelectedLogo.Source = Artwork(channel?.Logo);
        GuideSelectedChannel.Text = channel?.Name ?? Ui("Choose a channel"); GuideNowProgress.Value = 0;
        GuideFavoriteButton.Content = Ui(channel != null && _channelFavorites.Contains(ChannelId(channel)) ? "★  Favorited" : "☆  Favorite Channel");
        if (channel == null) { GuideNowTitle.Text = Ui("Live TV"); GuideNextTitle.Text = Ui("Select a guide row to choose a program."); UpdateLiveReminderButton(); return; }
        var entries = GetChannelGuideEntries(channel); var now = DateTimeOffset.Now;
        var current = _guideSelectedProgram ?? entries.LastOrDefault(e => e.Start <= now && e.End > now) ?? entries.FirstOrDefault(e => e.Start > now);
        _guideSelectedProgram = current;
        if (current == null) { GuideNowTitle.Text = channel.Name; GuideNextTitle.Text = Ui("Press OK to open actions. No program schedule for reminders."); }
        else
        {
            GuideNowTitle.Text = current.Title;
            GuideNextTitle.Text = $"{current.Start.ToLocalTime():h:mm tt} – {current.End.ToLocalTime():h:mm tt}   •   {channel.Name}";
            var duration = (current.End - current.Start).TotalSeconds;
            // Progress is a percentage of the program's running time, only while it airs. For
            // 8:00–9:00 at 8:15, 900 of 3600 seconds gives 25.
            if (duration > 0 && now >= current.Start && now < current.End) GuideNowProgress.Value = Math.Clamp((now - current.Start).TotalSeconds / duration * 100, 0, 100);
        }
        UpdateLiveReminderButton();
    }
    private void UpdatePartyPlaybackControls()
    {
        // The party badge shows only while a VOD title (not a channel) plays in a visible player,
        // a party exists and the session allows watchParty.
        var visible = _party != null && _currentVod != null && _currentChannel == null && _session?.Allows("watchParty") == true && PlayerPanel.Visibility == Visibility.Visible;
        ActivePartyBadge.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible)
        {
            ActivePartyCode.Text = Ui("WATCH PARTY ") + _party!.InviteCode;
            PositionWatchPartyBadge();
        }
    }
    /// <summary>
    /// The badge sits 180 above the bottom while the player chrome is visible, otherwise 20.
    /// </summary>
    private void PositionWatchPartyBadge() => ActivePartyBadge.Margin = new Thickness(24, 0, 0, PlayerChrome.Visibility == Visibility.Visible ? 180 : 20);

    /// <summary>
    /// Matching lowercases the name and group and looks for any marker as a substring. For example,
    /// "Nickelodeon" contains "nick" and counts as kids. An unknown scope has no markers and
    /// matches every channel.
    /// </summary>
    private static bool MatchesGuideCategory(Channel c, string scope)
    {
        if (scope == "all") return true;
        var text = (c.Name + " " + c.Group).ToLowerInvariant();
        var markers = scope switch {
            "sports" => new[] { "sport","espn","nfl","nba","mlb","nhl","football","soccer","racing" },
            "news" => new[] { "news","weather","cnn","bbc","local" },
            "kids" => new[] { "kid","child","cartoon","disney","nick","family" },
            "movies" => new[] { "movie","cinema","film","hbo","showtime","starz" },
            _ => Array.Empty<string>() };
        return markers.Length == 0 || markers.Any(text.Contains);
    }
    /// <summary>
    /// Rounds down to the whole hour in the device's time zone, keeping that zone's offset; 14:47
    /// becomes 14:00, the start of the two-hour window.
    /// </summary>
    private static DateTimeOffset GuideWindowStart(DateTimeOffset time)
    {
        var local = TimeZoneInfo.ConvertTime(time, Services.WindowsDeviceEnvironment.TimeZone);
        return new DateTimeOffset(local.Year, local.Month, local.Day, local.Hour, 0, 0, local.Offset);
    }
    /// <summary>
    /// Rebuilds every guide row from _visibleChannels, keeps the selected or focused channel when
    /// it is still visible, and restores focus. The flag stops nested calls, for example from a
    /// resize that fires during the rebuild.
    /// </summary>
    private void UpdateLiveGuideRows()
    {
        if (_guideRowsUpdating) return;
        _guideRowsUpdating = true;
        try
        {
            var focused = CanFocusLiveGuide() ? GuideItemAt(FocusManager.GetFocusedElement(Root.XamlRoot) as DependencyObject) : default;
            var preferred = focused.Row?.Channel ?? _guideSelectedChannel;
            var guideTimelineWidth = GuideTicksCanvas?.ActualWidth ?? 0;
            // The header's width is used once it exceeds 100. Before that it is 64% of the channel
            // list (or of the pane minus 20) minus 5, at least 240. A 1000-wide list gives 635.
            var width = guideTimelineWidth > 100 ? guideTimelineWidth : Math.Max(240, ((ChannelList.ActualWidth > 100 ? ChannelList.ActualWidth : LivePane.ActualWidth - 20) * 0.64) - 5);
            _liveGuideRows.Clear();
            var rowNumber = 1;
            foreach (var channel in _visibleChannels)
            {
                var row = new LiveGuideRow { Channel = channel, Number = (rowNumber++).ToString("000"), ChannelName = channel.Name, Logo = channel.Logo, FavoriteGlyph = _channelFavorites.Contains(ChannelId(channel)) ? "★" : "☆",
                    Timeline = new Canvas { Width = width, Height = 54 } };
                RenderGuideTimeline(row, width);
                _liveGuideRows.Add(row);
            }
            // If the preferred channel is filtered out, the first row is chosen and the selected
            // program is cleared, so the header panel falls back to what is airing now.
            var selected = preferred != null ? FindGuideRow(preferred) : null; var activeRow = selected ?? _liveGuideRows.FirstOrDefault(); _guideSelectedChannel = activeRow?.Channel;
            if (selected == null) _guideSelectedProgram = null;
            ChannelList.SelectedItem = activeRow;
            if (activeRow != null) UpdateGuideHighlight(activeRow, true);
            if (focused.Row != null) QueueGuideFocus(selected != null && focused.Card != null, focused.Card?.Tag as EpgEntry);
            LiveGuideStatusText.Text = _visibleChannels.Count == 0 ? "No channels match the selected source." : !_epgLoadCompleted ? "Loading operator EPG..." : _epg.Count == 0 ? "Auto EPG could not match any programmes for this playlist." : "";
            UpdateGuideNowNext();
        }
        finally { _guideRowsUpdating = false; }
    }
    /// <summary>
    /// A button's Tag names the scope, and unknown tags show as All Channels. The filter and the
    /// rows are then rebuilt.
    /// </summary>
    private void GuideFilterChanged(object sender, RoutedEventArgs e) { if (sender is Button b && b.Tag is string s) { _guideScope = s; GuideScopeTitle.Text = s switch { "sports" => "Sports", "news" => "News", "kids" => "Kids", "movies" => "Movies", "favorites" => "Favorites", _ => "All Channels" }; ApplyChannelFilter(); } }

    // The guide's categories: the fixed ones, then the playlist's groups.
    private List<PlayerGuideCategory> GuideCategories()
    {
        // The six fixed categories come first. The playlist's group names follow, compared without
        // case (the first spelling is kept). Groups that appear only on kids-blocked channels are
        // left out, and each group's id carries the "group:" prefix that MatchesGuideFilter looks
        // for.
        var categories = new List<PlayerGuideCategory> { new("all", "All Channels"), new("favorites", "Favorites"), new("sports", "Sports"), new("news", "News"), new("kids", "Kids"), new("movies", "Movies") };
        categories.AddRange(_channels.Where(c => !KidsBlocked(c) && !string.IsNullOrWhiteSpace(c.Group)).Select(c => c.Group)
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(group => new PlayerGuideCategory("group:" + group, group)));
        return categories;
    }

    // A channel that the kids profile allows, in the guide category, whose name or group holds the search text.
    private bool MatchesGuideFilter(Channel c, string scope, string query) =>
        !KidsBlocked(c) && (scope == "favorites" ? _channelFavorites.Contains(ChannelId(c))
            : scope.StartsWith("group:", StringComparison.Ordinal) ? c.Group.Equals(scope[6..], StringComparison.OrdinalIgnoreCase)
            : (scope == "all" ? MatchesGuideCategory(c, _filter == "sports" ? "sports" : scope) : MatchesGuideCategory(c, scope)))
        && (query.Length == 0 || c.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || c.Group.Contains(query, StringComparison.OrdinalIgnoreCase));

    // The category picker: a dialog of the guide's categories, walked with the arrows (GuideCategoryPicker, GuideCategoryButton).
    private async void GuideCategoriesClick(object sender, RoutedEventArgs e)
    {
        // Each category gets a button that knows its index and the shared picker, so arrow keys
        // and clicks go through GuideCategoryButton.
        var list = new StackPanel { Spacing = 4, MinWidth = 260 };
        var picker = new GuideCategoryPicker { Owner = this, Buttons = new(), Categories = GuideCategories().Select(c => (c.Id, c.Title)).ToList() };
        picker.Dialog = new ContentDialog { XamlRoot = Root.XamlRoot, Title = Ui("CATEGORIES"), CloseButtonText = Ui("CLOSE"),
            Content = new ScrollViewer { Content = list, MaxHeight = 480 } };
        foreach (var (category, index) in picker.Categories.Select((c, i) => (c, i)))
        {
            var button = new Button { Content = category.Title, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            var choice = new GuideCategoryButton { Button = button, Category = category, ItemIndex = index, Picker = picker };
            choice.SetFocused(false);
            button.GotFocus += choice.OnGotFocus; button.LostFocus += choice.OnLostFocus; button.Click += choice.OnClick; button.KeyDown += choice.OnKeyDown;
            picker.Buttons.Add(button); list.Children.Add(button);
        }
        picker.Dialog.Opened += picker.OnOpened;
        await ShowBrilaVanDialogAsync(picker.Dialog);
        // Focus returns to the scope button only when a category was picked and the guide can take
        // focus.
        if (picker.CategoryChosen && CanFocusLiveGuide()) GuideScopeButton.Focus(FocusState.Programmatic);
    }

    // The time header over the guide rows: the half-hour labels and the line at the present moment.
    private void PositionGuideTicks()
    {
        // Lays out five labels at 0, 30, 60, 90 and 120 minutes of the two-hour window, each kept
        // inside the header. At width 800 the lefts are 0, 200, 400, 600, and 800 minus the
        // label's width.
        var width = GuideTicksCanvas?.ActualWidth ?? 0;
        if (width <= 0) return;
        TextBlock?[] slots = { GuideSlot0, GuideSlot1, GuideSlot2, GuideSlot3, GuideSlot4 };
        for (var i = 0; i < slots.Length; i++)
            if (slots[i] is { } slot)
                Canvas.SetLeft(slot, Math.Clamp(width * i * 30 / 120.0, 0, Math.Max(0, width - slot.ActualWidth)));
        var now = WindowsDeviceEnvironment.Now;
        // The present moment is placed by minutes since the window's start hour over 120. At 14:30
        // and width 800 that is 200. The badge is centred on the line and kept inside the header.
        var x = width * Math.Clamp((now - GuideWindowStart(now)).TotalMinutes / 120.0, 0d, 1.0);
        if (GuideNowLine is not null) Canvas.SetLeft(GuideNowLine, x);
        if (GuideNowBadge is not null) Canvas.SetLeft(GuideNowBadge, Math.Clamp(x - GuideNowBadge.ActualWidth / 2, 0, Math.Max(0, width - GuideNowBadge.ActualWidth)));
    }

    /// <summary>
    /// The header is repositioned on every size change. Rows are rebuilt only when the width
    /// changes by at least one pixel and exceeds 100, the same limit UpdateLiveGuideRows uses.
    /// </summary>
    private void GuideTicksResized(object sender, SizeChangedEventArgs e)
    {
        PositionGuideTicks();
        if (Math.Abs(e.NewSize.Width - _lastMeasuredGuideTickWidth) < 1) return;
        _lastMeasuredGuideTickWidth = e.NewSize.Width;
        // The rows take the header's width once it is measured.
        if (e.NewSize.Width > 100) UpdateLiveGuideRows();
    }

    /// <summary>
    /// Pane changes of less than a pixel are ignored. Once the header is measured, its own resize
    /// handler rebuilds the rows instead.
    /// </summary>
    private void LiveGuidePaneResized(object sender, SizeChangedEventArgs e)
    {
        if (Math.Abs(e.NewSize.Width - _lastGuidePaneWidth) < 1) return;
        _lastGuidePaneWidth = e.NewSize.Width;
        // Until the time header is measured the rows take their width from the pane.
        if ((GuideTicksCanvas?.ActualWidth ?? 0) <= 100) UpdateLiveGuideRows();
    }

    /// <summary>
    /// The search text is trimmed. _visibleChannels is refilled in place rather than replaced, and
    /// the rows are rebuilt from it.
    /// </summary>
    private void ApplyChannelFilter()
    {
        var q = ChannelSearch.Text.Trim();
        var matches = _channels.Where(c => MatchesGuideFilter(c, _guideScope, q));
        _visibleChannels.Clear(); foreach (var c in matches) _visibleChannels.Add(c);
        UpdateLiveGuideRows();
    }

    /// <summary>
    /// "tv", "series" and "show" count as series, compared without case.
    /// </summary>
    private static bool IsSeries(VodItem item) => item.MediaType.Equals("tv", StringComparison.OrdinalIgnoreCase) || item.MediaType.Equals("series", StringComparison.OrdinalIgnoreCase) || item.MediaType.Equals("show", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A positive numeric ExternalId gives a key like "movie:tmdb:603". Otherwise the title is
    /// trimmed, uppercased and its whitespace collapsed, so a series titled " the  Office " from
    /// 2005 gives "tv:title:THE OFFICE:2005". An empty title falls back to the item's Id.
    /// </summary>
    private static string VodPosterKey(VodItem title)
    {
        var kind = IsSeries(title) ? "tv" : "movie";
        if (long.TryParse(title.ExternalId, out var tmdb) && tmdb > 0) return kind + ":tmdb:" + tmdb;
        var normalized = string.Join(" ", title.Title.Trim().ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length > 0 ? kind + ":title:" + normalized + ":" + title.Year : kind + ":id:" + title.Id;
    }
}

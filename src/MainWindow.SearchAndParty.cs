/*
 * Lays out the window, switches between browsing and fullscreen playback, runs unified and
 * VOD-pane searches, and drives Watch Party. Each search awaits _api.GetVod and applies its
 * results only if the session, the catalog key and the search text are unchanged afterwards, so an
 * older response cannot overwrite a newer one. A host sends its position through CONTROL calls,
 * both when queued and as a heartbeat from PollParty. A guest polls STATE and seeks or pauses
 * whichever output is in use: the VLC player, a cast device or the web player. _party, _session
 * and the guest "prior" fields are shared state. _partyRequestGate serializes host publishes, and
 * _partyBusy stops guest polls from overlapping.
 */
using LibVLCSharp.Shared;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.System;
using Sharpcaster;
namespace BrilaVan.Windows;
public sealed partial class MainWindow
{
    /// <summary>
    /// Picks the sidebar width from the window width: 1280 gives 198 and 1100 gives 184. It then
    /// sizes the home hero and the backdrop from the content height.
    /// </summary>
    private void RootSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Logical pixels are already DPI-aware; compact only narrow windows.
        _sidebarWidth = e.NewSize.Width >= 1200 ? 198 : 184;
        // While fullscreen the column is left alone, because ExitPlaybackMode restores it. When a
        // session exists but no viewing profile is ready, the sidebar column is set to zero width.
        if (!_fullscreenPlayer) Root.ColumnDefinitions[0].Width = new(_session is not null && !ViewingProfileReady() ? 0 : _sidebarWidth);
        // Before the first layout pass these elements can be null or have zero height, so the
        // sizing is skipped.
        if (MainContent is null || HomeHero is null || MainContent.ActualHeight <= 0) return;
        // The hero takes 55% of the content height, clamped to 258..460. A height of 600 gives
        // 330, 400 gives 220 raised to 258, and 1000 gives 550 cut to 460.
        HomeHero.Height = Math.Clamp(MainContent.ActualHeight * .55, 258, 460);
        // The backdrop spans the hero, the utility bar and the larger of 420 or 47% of the content
        // height. With a content height of 600, a 330 hero and a 48 bar, that is 330 + 48 + 420 =
        // 798.
        HomeBackdropArtworkLayer.Height = HomeHero.Height + UtilityBar.ActualHeight + Math.Max(420, MainContent.ActualHeight * .47);
    }

    /// <summary>
    /// Hides the browse chrome and shows the player with all its controls. Without a ready viewing
    /// profile it goes to the profile picker instead.
    /// </summary>
    private void EnterPlaybackMode()
    {
        if (!ViewingProfileReady())
        {
            NavigateTo("profiles");
            return;
        }
        // Stops the trailer preview and cancels any pending seek debounce, so neither acts on the
        // player after the switch.
        StopHomeTrailerPreview();
        _seekDebounce.Stop();
        _seeking = false;
        _fullscreenPlayer = true;
        SidebarRail.Visibility = Visibility.Collapsed;
        UtilityBar.Visibility = Visibility.Collapsed;
        AppBrandOverlay.Visibility = Visibility.Collapsed;
        MainContent.Visibility = Visibility.Collapsed;
        PlayerPanel.Visibility = Visibility.Visible;
        PlayerTopChrome.Visibility = Visibility.Visible;
        PlayerChrome.Visibility = Visibility.Visible;
        PlayerTransportBar.Visibility = Visibility.Visible;
        RevealControlsButton.Visibility = Visibility.Collapsed;
        // Clears the stored pointer position so the next pointer event has no earlier point to
        // compare against.
        _lastPointerX = _lastPointerY = null;
        _lastPlayerInteraction = DateTimeOffset.UtcNow;
        // Mouse motion only reveals controls; user interaction starts auto-hide.
        _hidePlayerTimer.Stop();
        // Stopping before starting restarts the countdown from now, even if the timer was already
        // running.
        _hidePlayerTimer.Start();
        // Enqueued so that focus moves after this handler returns and the visibility changes are
        // in place.
        DispatcherQueue.TryEnqueue(UpdateVodPlayerFocus);
    }
    /// <summary>
    /// Reverses the fullscreen layout but leaves PlayerPanel as it is. All player chrome is set
    /// visible, so the next playback starts with its controls showing.
    /// </summary>
    private void ExitPlaybackMode()
    {
        _fullscreenPlayer = false;
        _hidePlayerTimer.Stop();
        // Restore it explicitly for compact and regular window bands.
        Root.ColumnDefinitions[0].Width = new(_sidebarWidth);
        SidebarRail.Visibility = Visibility.Visible;
        UtilityBar.Visibility = Visibility.Visible;
        AppBrandOverlay.Visibility = Visibility.Visible;
        MainContent.Visibility = Visibility.Visible;
        PlayerTopChrome.Visibility = Visibility.Visible;
        PlayerChrome.Visibility = Visibility.Visible;
        PlayerTransportBar.Visibility = Visibility.Visible;
        RevealControlsButton.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Does nothing unless the player is shown, and then it stops playback rather than changing the
    /// window state.
    /// </summary>
    private void ToggleFullscreen(object sender, RoutedEventArgs e) { if (PlayerPanel.Visibility == Visibility.Visible) StopPlayback(sender, e); }

    private async void UnifiedSearchClick(object sender, RoutedEventArgs e)
    { await RunUnifiedSearch(); }
    private async void UnifiedSearchKey(object sender, KeyRoutedEventArgs e)
    { if (e.Key == VirtualKey.Enter) await RunUnifiedSearch(); }
    /// <summary>
    /// A scope button re-filters the locally loaded _vod catalog with the current box text, not the
    /// last server result.
    /// </summary>
    private void UnifiedScopeClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string scope)
        { _searchScope = scope; UpdateSearchLists(_vod, UnifiedSearchBox.Text.Trim()); }
    }
    /// <summary>
    /// Rebuilds both result collections. A term shorter than two characters empties them and
    /// restores the prompt text. When matchedByServer is true the local title check is skipped,
    /// because the server already matched the titles.
    /// </summary>
    private void UpdateSearchLists(IEnumerable<VodItem> titles, string term, bool matchedByServer = false)
    {
        _searchVod.Clear();
        if (term.Length < 2) { _searchChannels.Clear(); SearchResultsLabel.Text = Ui("SEARCH RESULTS"); SearchFeedbackText.Text = "Find titles and channels from your authorized service."; return; }
        // Any scope other than all, series or live keeps only non-series titles. DistinctBy keeps
        // only the first title for each poster key.
        if (_searchScope != "live")
            foreach (VodItem item in titles.Where(x => (_searchScope == "all" || (_searchScope == "series" ? IsSeries(x) : !IsSeries(x))))
                                           .Where(x => matchedByServer || term.Length == 0 || x.Title.Contains(term, StringComparison.OrdinalIgnoreCase)).DistinctBy(VodPosterKey))
                _searchVod.Add(item);
        _searchChannels.Clear();
        // Channels come only from ProfileChannels and match on name or group, ignoring case, so
        // "news" finds a channel whose group contains "News".
        if (_searchScope is "all" or "live")
            foreach (Channel channel in ProfileChannels().Where(x => term.Length == 0 || x.Name.Contains(term, StringComparison.OrdinalIgnoreCase) || x.Group.Contains(term, StringComparison.OrdinalIgnoreCase))) _searchChannels.Add(channel);
        // Live scope labels the results as channels; every other scope labels them as titles.
        SearchResultsLabel.Text = Ui(_searchScope == "live" ? "LIVE CHANNELS" : "MOVIES & SERIES");
        // The counts are taken after the scope filter and the poster-key dedupe.
        SearchFeedbackText.Text = Ui("{0} titles · {1} channels", _searchVod.Count, _searchChannels.Count);
    }
    /// <summary>
    /// Live scope never calls the server: channels are filtered locally and the title list is
    /// empty. Title searches go to _api.GetVod with the typed query.
    /// </summary>
    private async Task RunUnifiedSearch()
    {
        string query = UnifiedSearchBox.Text.Trim();
        if (_session is not { } session) return;
        // Captured before the await so a change of catalog preferences during the request can be
        // detected.
        string policy = session.VodPreferences.CatalogKey;
        if (query.Length < 2) { UpdateSearchLists([], query); return; }
        if (_searchScope == "live") { UpdateSearchLists([], query); return; }
        // Server search is authoritative for VOD; unified search does not request
        // the complete catalog the way the legacy VOD pane does.
        try
        {
            // The second tuple value is discarded, and only the returned items are shown.
            var (items, _) = await _api.GetVod(session, query);
            // Results are dropped if the session object, its catalog key or the box text changed
            // while awaiting. Typing "star" then "starg" quickly keeps only the "starg" results.
            if (ReferenceEquals(session, _session) && session.VodPreferences.CatalogKey == policy && UnifiedSearchBox.Text.Trim() == query)
                UpdateSearchLists(items, query, true);
        }
        catch (Exception ex) { Footer.Text = "Search unavailable: " + SafeError(ex); }
    }
    private void UnifiedVodSelected(object sender, SelectionChangedEventArgs e) { }
    /// <summary>
    /// Opens the details panel for the clicked title and passes the list it came from.
    /// </summary>
    private void SearchTitleClick(object sender, ItemClickEventArgs e) { if (e.ClickedItem is VodItem item) ShowVodDetails(item, false, sender as ListViewBase); }
    /// <summary>
    /// Ignores the click when no profile is ready or the channel is kids-blocked. Otherwise it
    /// switches to live and selects the guide row with the same stream URL. With no such row,
    /// SelectedItem becomes null.
    /// </summary>
    private void SearchChannelClick(object sender, ItemClickEventArgs e)
    {
        object clicked = e.ClickedItem;
        if (clicked is not Channel channel || !ViewingProfileReady() || KidsBlocked(channel)) return;
        NavigateTo("live"); ChannelList.SelectedItem = _liveGuideRows.FirstOrDefault(v => v.Channel.StreamUrl == channel.StreamUrl);
    }
    /// <summary>
    /// A short term clears the results at once. A longer one only changes the hint, because
    /// searching waits for Enter or the button.
    /// </summary>
    private void UnifiedSearchChanged(object sender, TextChangedEventArgs e)
    { string term = UnifiedSearchBox.Text.Trim(); if (term.Length < 2) UpdateSearchLists([], ""); SearchFeedbackText.Text = term.Length < 2 ? "Enter at least two characters to search." : "Press Enter or SEARCH to search authorized titles."; }
    private void UnifiedChannelSelected(object sender, SelectionChangedEventArgs e) { }
    private async void VodSearchClick(object sender, RoutedEventArgs e) => await SearchVod();
    private async void VodSearchKey(object sender, KeyRoutedEventArgs e) { if (e.Key == VirtualKey.Enter) await SearchVod(); }
    /// <summary>
    /// Search for the VOD pane. Fewer than two characters restores the full loaded catalog.
    /// Otherwise it asks the server and applies the same staleness check as the unified search.
    /// </summary>
    private async Task SearchVod()
    {
        if (_session is not { } s) return;
        string term = VodSearchBox.Text.Trim();
        if (term.Length < 2) { FillVod(_vod); return; }
        try
        {
            string policy = s.VodPreferences.CatalogKey;
            var (items, _) = await _api.GetVod(s, term);
            // Drops the reply if the session, the catalog key or the pane's search text changed
            // during the request.
            if (!ReferenceEquals(s, _session) || s.VodPreferences.CatalogKey != policy || VodSearchBox.Text.Trim() != term) return;
            FillVod(items); VodStatus.Text = $@"{items.Count} matches for {term}";
        }
        catch (Exception ex) { VodStatus.Text = "Search failed: " + SafeError(ex); }
    }
    private async void VodReload(object sender, RoutedEventArgs e) => await ReloadVod();
    /// <summary>
    /// Reloads the catalog and refreshes the VOD list, home and saved titles. When preferences
    /// changed and details are open, the panel is reopened on the reloaded copy of the same title.
    /// </summary>
    private async Task ReloadVod(bool preferencesChanged = false)
    {
        if (_session is not { } session) return;
        try
        {
            if (!await LoadVodCatalog(session)) return;   // a newer session’s result wins
            FillVod(_vod);
            RefreshHomeCatalog();
            UpdateSavedTitles();
            if (preferencesChanged && _detailsItem is { } details && VodDetailOverlay.Visibility == Visibility.Visible)
            {
                // Matched by poster key because the reload replaces the item objects. If the title
                // is no longer in the catalog, the old item is shown again.
                VodItem? refreshed = _vod.FirstOrDefault(item => VodPosterKey(item) == VodPosterKey(details));
                // The tab is saved first and restored after ShowVodDetails, so the reopened panel
                // shows the same tab.
                int selectedTab = _detailsSelectedTab;
                ShowVodDetails(refreshed ?? details, _detailsMetadataOnly);
                SetDetailsTab(selectedTab);
            }
            // In the search section the search runs again against the new catalog, and the direct
            // catalog refresh is skipped.
            if (_activeSection == "search") { await RunUnifiedSearch(); return; }
            if (VodPane.Visibility == Visibility.Visible) await RefreshSelectedDirectCatalogAsync();
        }
        catch (BrilaVan.Windows.Services.BrilaVanSessionRevokedException ex)
        { if (ReferenceEquals(session, _session)) BlockRevoked(ex.UserMessage); }
        catch (Exception ex)
        {
            // Errors belonging to a session that has since been replaced are ignored.
            if (!ReferenceEquals(session, _session)) return;
            if (preferencesChanged) _catalogPolicyKey = null;
            VodStatus.Text = Ui("VOD catalog unavailable.") + " " + SafeError(ex);
        }
    }
    /// <summary>
    /// FillVod runs even when no title is current, redrawing the list either way.
    /// </summary>
    private async void FavoriteSelectedVod(object sender, RoutedEventArgs e)
    { if (_currentVod is not null) await ToggleVodFavorite(_currentVod); FillVod(_vod); }
    /// <summary>
    /// Accepts exactly nine digits: "123456789" passes, while "12345678" and "1234567890" fail.
    /// </summary>
    private static bool ValidPartyInvite(string invite) => Regex.IsMatch(invite, "^[0-9]{9}$");

    private static bool PartyIsSeries(VodItem item) => IsSeries(item);
    /// <summary>
    /// Prefers a positive numeric ExternalId, otherwise the local Id. An ExternalId of "603" gives
    /// 603; "" or "0" falls back to item.Id.
    /// </summary>
    private static long PartyMediaId(VodItem item)
        => long.TryParse(item.ExternalId, out long externalId) && externalId > 0 ? externalId : item.Id;
    private static string PartyMediaKind(VodItem item)
        => PartyIsSeries(item) ? "tv" : "movie";
    /// <summary>
    /// A value of -1 marks that no host sample exists, so the next guest poll cannot count as a
    /// jump. A zero seek tick makes the time since the last seek very large.
    /// </summary>
    private void ResetPartyGuestSync()
    {
        _guestPriorHostPosition = _guestPriorSampleTime = _guestPriorRevision = -1;
        _guestPriorPaused = null; _guestLastSeekAtTick = 0;
    }
    /// <summary>
    /// Uses the fallback invite when the reply has none. It throws if the room id is missing or the
    /// invite is not nine digits, and that check comes before the active check. A reply whose
    /// active field is "false" throws with its reason, or a generic message if there is none.
    /// </summary>
    private static PartyInfo ReadPartyInfo(JsonNode? data, string fallbackInvite, bool host)
    {
        string roomId = JsonRead.Str(data, "roomId");
        string inviteCode = JsonRead.Str(data, "inviteCode");
        if (string.IsNullOrWhiteSpace(inviteCode)) inviteCode = fallbackInvite;
        if (string.IsNullOrWhiteSpace(roomId) || !ValidPartyInvite(inviteCode))
            throw new InvalidOperationException("Watch Party did not return a valid room and nine-digit invite.");
        if (JsonRead.Str(data, "active").Equals("false", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(JsonRead.Str(data, "reason").Length > 0 ? JsonRead.Str(data, "reason") : "Watch Party request rejected.");
        return new PartyInfo(roomId, inviteCode, host, JsonRead.Str(data, "phase"));
    }
    /// <summary>
    /// A null result means creation succeeded. If a party now exists, a smart scan loads the
    /// current title at the active season and episode.
    /// </summary>
    private async void CreateParty(object sender, RoutedEventArgs e)
    {
        string? result = await CreatePartyForItemAsync(_currentVod ?? _detailsItem);
        if (result is not null) PartyState.Text = result;
        else if (_party is not null && (_currentVod ?? _detailsItem) is { } item)
            await StartSmartScanForItemAsync(item, _activeSeason, _activeEpisode, null, null, null);
    }
    /// <summary>
    /// Returns null on success and a user-facing message otherwise. The guards run in order:
    /// session, title, VOD rights and profile, then party access, then no existing party.
    /// </summary>
    private async Task<string?> CreatePartyForItemAsync(VodItem? item)
    {
        if (_session is not { } s || item is null || !s.VodAllowed || !ViewingProfileReady())
            return "Choose an authorized movie or series and unlock a viewing profile first.";
        if (!CanNavigate("party")) return "Watch Party is not available for this subscription.";
        if (_party is not null) return "Leave the current Watch Party before creating another.";
        // An episode selected in the details list wins, then one in the bottom picker. Otherwise
        // the active episode is used only when this same title is the current one and the episode
        // is above zero.
        if (IsSeries(item))
        {
            // Preserve the current episode; choosing a series card alone identifies the show.
            // A selected detail-panel or bottom episode always defines the loaded file.
            if ((DetailsEpisodeList.SelectedItem as SeriesEpisode ?? BotEpisodePicker.SelectedItem as SeriesEpisode) is SeriesEpisode selectedEpisode)
            { _activeSeason = selectedEpisode.Season; _activeEpisode = selectedEpisode.Number; }
            else if (_currentVod?.Id != item.Id || _activeEpisode <= 0)
                return "Select a series episode before creating Watch Party.";
        }
        // A non-positive id means neither ExternalId nor Id gives a usable catalog reference.
        long mediaId = PartyMediaId(item);
        if (mediaId <= 0) return "The selected title has no recognized catalog ID.";

        try
        {
            // The subscription is checked again, and the session must still be current before
            // anything is sent.
            if (!await _api.Validate(s) || !ReferenceEquals(s, _session))
                return "Unable to verify your current BrilaVan subscription.";
            // Direct mode sends a full playback snapshot; with no player that is position 0,
            // duration 0 and paused true. Other modes send only the local item id.
            Dictionary<string, object> parameters = s.Mode == AccountMode.DirectBrilaVan
                ? new()
                {
                    ["p_media_type"] = PartyMediaKind(item), ["p_media_id"] = mediaId,
                    ["p_season_no"] = _activeSeason, ["p_episode_no"] = _activeEpisode,
                    ["p_position_ms"] = _player?.Time ?? 0, ["p_duration_ms"] = _player?.Length ?? 0,
                    ["p_paused"] = _player?.IsPlaying != true
                }
                : new() { ["vodItemId"] = item.Id };
            // The action and its parameters go to _api.Party, and ReadPartyInfo validates the
            // reply.
            var data = await _api.Party(s, "CREATE", parameters);
            if (!ReferenceEquals(s, _session)) return "Your session changed during Watch Party creation.";
            // The empty fallback makes a CREATE reply without an invite fail validation.
            _party = ReadPartyInfo(data, "", true);
            // MinValue makes the next host heartbeat in PollParty publish at once, because more
            // than 8 seconds count as elapsed.
            _lastPartyControl = DateTimeOffset.MinValue;
            ResetPartyGuestSync();
            // Clearing the channel lets QueuePartyHostControl publish, since it skips while a
            // channel is current.
            _currentVod = item; _currentChannel = null;
            PartyState.Text = $"Hosting Watch Party · Invite: {_party.InviteCode}";
            _partyPoll.Start(); UpdatePartyPlaybackControls();
            return null;
        }
        catch (Exception ex) { return "Create failed: " + SafeError(ex); }
    }
    private async void JoinParty(object sender, RoutedEventArgs e)
    {
        string code = InviteEntry.Text.Trim();
        string? result = await JoinPartyByInviteAsync(code);
        if (result is not null) PartyState.Text = result;
    }
    /// <summary>
    /// Looks up the invite, finds its title in the local catalog, joins, loads the file and then
    /// syncs. It returns null on success and a message otherwise.
    /// </summary>
    private async Task<string?> JoinPartyByInviteAsync(string code)
    {
        if (_session is not { } s || !ViewingProfileReady() || !s.VodAllowed)
            return "Activate and unlock your profile to join Watch Party.";
        if (!CanNavigate("party")) return "Watch Party isn't available for this subscription.";
        if (!ValidPartyInvite(code)) return "Enter a nine-digit invitation code.";
        if (_party is not null) return "Leave your active Watch Party before joining another.";
        try
        {
            // Resolve the invitation's movie/series identity before reading the
            // local VOD catalog.
            Dictionary<string, object> lookup = s.Mode == AccountMode.DirectBrilaVan
                ? new() { ["p_invite_code"] = code } : new() { ["inviteCode"] = code };
            var data = await _api.Party(s, "LOOKUP", lookup);
            if (!ReferenceEquals(s, _session)) return "Your account changed during Watch Party lookup.";
            string kind = JsonRead.Str(data, "mediaType");
            long lookupMediaId = JsonRead.Long(data, "mediaId");
            long itemId = JsonRead.Long(data, "vodItemId");
            bool typeIsSeries = kind.Equals("tv", StringComparison.OrdinalIgnoreCase) || kind.Equals("series", StringComparison.OrdinalIgnoreCase);
            // Matches on the local vodItemId first, then on media id together with movie or series
            // kind. That way a movie and a show sharing a numeric id are not confused.
            VodItem? matching = _vod.FirstOrDefault(v => itemId > 0 && v.Id == itemId)
                ?? _vod.FirstOrDefault(v => lookupMediaId > 0 && PartyMediaId(v) == lookupMediaId && PartyIsSeries(v) == typeIsSeries);
            if (matching is null) return "This invitation's title isn't in your authorized VOD catalog.";
            // A guest who is playing a different title must stop it first. The same title, or a
            // hidden player, is allowed.
            if (_currentVod is not null && _currentVod.Id != matching.Id && PlayerPanel.Visibility == Visibility.Visible)
                return "Stop the other movie before joining this Watch Party.";
            long season = JsonRead.Long(data, "season"), episode = JsonRead.Long(data, "episode");
            Dictionary<string, object> parameters = s.Mode == AccountMode.DirectBrilaVan
                ? new() { ["p_invite_code"] = code, ["p_media_type"] = typeIsSeries ? "tv" : "movie",
                          ["p_media_id"] = lookupMediaId, ["p_season_no"] = season, ["p_episode_no"] = episode }
                : new() { ["inviteCode"] = code };
            // Outside direct mode the local item id is sent when known. Otherwise the external id
            // and the raw media type from the lookup are sent.
            if (s.Mode != AccountMode.DirectBrilaVan)
            {
                if (itemId > 0) parameters["vodItemId"] = itemId;
                else { parameters["externalMediaId"] = JsonRead.Long(data, "externalMediaId"); parameters["mediaType"] = kind; }
            }
            var joined = await _api.Party(s, "JOIN", parameters);
            if (!ReferenceEquals(s, _session)) return "Your account changed during Watch Party joining.";
            // The typed code is the fallback in case the JOIN reply has no invite.
            _party = ReadPartyInfo(joined, code, false);
            ResetPartyGuestSync();
            _currentVod = matching; _currentChannel = null;
            _activeSeason = (int)season; _activeEpisode = (int)episode;
            PartyState.Text = $"Joined Watch Party · {code}";
            _partyPoll.Start(); UpdatePartyPlaybackControls();
            // Load the host's file before the first guest sync publishes a state seek.
            await StartSmartScanForItemAsync(matching, (int)season, (int)episode, null, null, null);
            // If the scan is still running, this first poll is skipped, because PollParty waits
            // for verified playback and the poll timer carries on.
            if (!_smartScanActive) await PollParty();
            return null;
        }
        catch (Exception ex) { return "Join failed: " + SafeError(ex); }
    }

    /// <summary>
    /// Fire-and-forget publish, only for a host playing VOD with a player present.
    /// </summary>
    private void QueuePartyHostControl()
    {
        if (_party?.IsHost != true || _currentChannel is not null || _player is null) return;
        _ = PublishPartyHostControl();
    }
    /// <summary>
    /// Sends nothing until playback is confirmed. The position comes from the web player's reports,
    /// the cast device or VLC time, matching what is on screen.
    /// </summary>
    private async Task PublishPartyHostControl()
    {
        if (_session is not { } s || _party is not { IsHost: true } p || _player is not { } player
            || PlayerPanel.Visibility != Visibility.Visible
            || (_smartScanActive && !_smartScanVerifiedPlayback && !HasPartyWebPlayback())) return;
        bool web = WebPlayer.Visibility == Visibility.Visible;
        if (web && !HasPartyWebPlayback()) return;
        if (!web && _vodMyBotActive && !_smartScanNativeVideoConfirmed) return;
        // While casting, the device's position is used, and if it cannot be read nothing is sent
        // rather than VLC's local time.
        long? castPosition = !web && IsCasting ? await GetPartyCastPositionAsync() : null;
        if (!web && IsCasting && castPosition is null) return;
        long position = web ? GetPartyWebPositionMs() : Math.Max(0, castPosition ?? player.Time);
        long duration = web ? _partyWebDurationMs : Math.Max(0, player.Length);
        bool paused = web ? _partyWebPaused : !IsCasting && !player.IsPlaying;
        // The gate lets only one CONTROL call run at a time. The session and room are checked
        // again inside, since either may have changed while waiting.
        await _partyRequestGate.WaitAsync();
        try
        {
            if (!ReferenceEquals(s, _session) || _party?.RoomId != p.RoomId) return;
            // The non-direct request has no duration.
            Dictionary<string, object> parameters = s.Mode == AccountMode.DirectBrilaVan
                ? new() { ["p_room_id"] = p.RoomId, ["p_position_ms"] = position,
                          ["p_duration_ms"] = duration, ["p_paused"] = paused }
                : new() { ["roomId"] = p.RoomId, ["positionMs"] = position, ["paused"] = paused };
            await _api.Party(s, "CONTROL", parameters);
            // Records the send time so PollParty's heartbeat waits another 8 seconds.
            _lastPartyControl = DateTimeOffset.UtcNow;
        }
        catch (Exception ex) { PartyState.Text = "Watch Party sync: " + SafeError(ex); }
        finally { _partyRequestGate.Release(); }
    }

    /// <summary>
    /// A host publishes its state now. A guest clears its sync history and polls at once.
    /// </summary>
    private async void SyncParty(object sender, RoutedEventArgs e)
    {
        if (_party is null) { PartyState.Text = "Create or join a Watch Party first."; return; }
        if (_party.IsHost) { await PublishPartyHostControl(); return; }
        // A guest's manual sync follows the host at once, whatever the last seek was.
        ResetPartyGuestSync();
        await PollParty();
    }
    /// <summary>
    /// Local state is cleared before LEAVE is sent, so the app leaves even if the request fails.
    /// The captured party still supplies the room id.
    /// </summary>
    private async void LeaveParty(object? sender, RoutedEventArgs? e)
    {
        if (_party is not { } p) return;
        _party = null;
        _partyPoll.Stop();
        ResetPartyGuestSync();
        UpdatePartyPlaybackControls();
        PartyState.Text = "You left the Watch Party.";
        if (_session is not { } s) return;
        try
        {
            await _api.Party(s, "LEAVE", s.Mode == AccountMode.DirectBrilaVan
                ? new() { ["p_room_id"] = p.RoomId } : new() { ["roomId"] = p.RoomId });
        }
        catch (Exception ex) { PartyState.Text = "You left the Watch Party · " + SafeError(ex); }
    }
    /// <summary>
    /// Refreshes the party controls and opens the party page only when no playback is showing.
    /// </summary>
    private void ViewParty(PartyInfo? party)
    {
        if (party is null) return;
        UpdatePartyPlaybackControls();
        if (PlayerPanel.Visibility != Visibility.Visible) NavigateTo("party");
    }
    // The page script reports its video element; web playback is there while the reports keep coming.
    private bool HasPartyWebPlayback() => WebPlayer.Visibility == Visibility.Visible && _vodMyBotActive && _partyWebPositionKnown
        && DateTimeOffset.UtcNow - _partyWebLastStatus < TimeSpan.FromSeconds(10);
    /// <summary>
    /// Projects forward from the last report while playing. A report of 60000 ms made 2.5 s ago
    /// gives 62500, capped at the duration when it is known.
    /// </summary>
    private long GetPartyWebPositionMs()
    {
        long position = _partyWebPaused ? _partyWebPositionMs
            : _partyWebPositionMs + (long)Math.Max(0, (DateTimeOffset.UtcNow - _partyWebLastStatus).TotalMilliseconds);
        return _partyWebDurationMs > 0 ? Math.Min(position, _partyWebDurationMs) : position;
    }
    /// <summary>
    /// A host only sends heartbeats. A guest reads STATE and moves its own output toward the host's
    /// projected position.
    /// </summary>
    private async Task PollParty()
    {
        // _partyBusy stops a timer tick and a manual sync from polling at the same time.
        if (_session is not { } s || _party is not { } p || _partyBusy) return;
        if (p.IsHost)
        {
            // The host's heartbeat: guests keep following between the host's own actions.
            if (DateTimeOffset.UtcNow - _lastPartyControl >= TimeSpan.FromSeconds(8)) await PublishPartyHostControl();
            return;
        }
        _partyBusy = true;
        try
        {
            var data = await _api.Party(s, "STATE", s.Mode == AccountMode.DirectBrilaVan
                ? new() { ["p_room_id"] = p.RoomId } : new() { ["roomId"] = p.RoomId });
            // A reply for a changed session or room is discarded.
            if (!ReferenceEquals(s, _session) || _party?.RoomId != p.RoomId) return;
            // An ENDED phase clears the party locally and leaves playback as it is.
            if (JsonRead.Str(data, "phase").Equals("ENDED", StringComparison.OrdinalIgnoreCase))
            {
                _party = null; _partyPoll.Stop(); ResetPartyGuestSync(); UpdatePartyPlaybackControls();
                PartyState.Text = "The host ended the Watch Party.";
                return;
            }
            bool web = WebPlayer.Visibility == Visibility.Visible;
            // Skips syncing while the player is hidden, the web reports are stale, no native
            // player exists or a smart scan is unverified.
            if (PlayerPanel.Visibility != Visibility.Visible || (web ? !HasPartyWebPlayback() : _player is null)
                || (_smartScanActive && !_smartScanVerifiedPlayback)) return;
            long position = JsonRead.Long(data, "positionMs"), revision = JsonRead.Long(data, "revision");
            bool paused = JsonRead.Bool(data, "paused");
            long now = Environment.TickCount64;
            // A new revision means a new host sample. The same revision projects again from the
            // stored one.
            bool newSample = revision != _guestPriorRevision;
            // A jump can only be detected when an earlier sample exists; the -1 set by
            // ResetPartyGuestSync rules it out.
            bool jumped = newSample && _guestPriorRevision >= 0
                && PartySync.HostJumped(_guestPriorHostPosition, _guestPriorPaused == true, now - _guestPriorSampleTime, position);
            if (newSample) { _guestPriorHostPosition = position; _guestPriorSampleTime = now; _guestPriorRevision = revision; }
            // The host's position now is projected from the stored sample and the time since that
            // sample was taken.
            long hostNow = PartySync.HostNow(_guestPriorHostPosition, paused, now - _guestPriorSampleTime);
            // The guest position is read from the same kind of source the host uses: web, cast or
            // VLC.
            long? guest = web ? GetPartyWebPositionMs() : IsCasting ? await GetPartyCastPositionAsync() : _player?.Time;
            // A null target means no seek. PartySync decides it from both positions, the jump flag
            // and the time since the last guest seek.
            long? target = guest is { } g ? PartySync.GuestSeekTarget(g, hostNow, jumped, now - _guestLastSeekAtTick) : null;
            // Right after a reset the prior pause state is null, so the first poll always applies
            // the pause state.
            bool pauseChanged = _guestPriorPaused != paused;
            _guestPriorPaused = paused;
            if (target is null && !pauseChanged) return;
            // Only actual seeks update the seek tick that is passed to later decisions.
            if (target is not null) _guestLastSeekAtTick = now;
            if (web) await SendPartyWebSyncAsync(target, paused);
            else if (IsCasting) await ApplyPartyCastSyncAsync(target, paused);
            else if (_player is { } player)
            {
                // Native playback seeks directly. Pause changes are applied only when the media
                // can pause.
                if (target is { } t) player.Time = t;
                if (pauseChanged && player.CanPause) player.SetPause(paused);
            }
        }
        catch (Exception ex) { PartyState.Text = "Watch Party sync: " + SafeError(ex); }
        finally { _partyBusy = false; }
    }
}

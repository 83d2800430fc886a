/*
 * Handles the viewer-profile layer of the main window: it fills the profile picker, unlocks and
 * switches the active viewing profile, and keeps each profile's favorites, continue-watching and
 * channel shelves. Operator and trial sessions keep profiles on the device. Direct accounts load a
 * snapshot of cloud profiles and write favorites back through the API, with a shared semaphore
 * that keeps those calls from overlapping. Two session fields, one for loads and one for actions,
 * mark the picker busy. The async paths capture the session first and compare it with the live one
 * after each await, so results for a replaced session are dropped. Activating a profile sets the
 * verified id and rebuilds the home, channel and search views, and locking clears them again.
 */
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Operator-managed sessions and trials keep profiles locally; any other session goes through
    /// the cloud profile calls.
    /// </summary>
    private static bool UsesLocalProfiles(ClientSession session) => session.Mode == AccountMode.ManagedOperator || session.IsTrial;
    /// <summary>
    /// ReferenceEquals against the live session means a busy mark left by an older session does not
    /// lock the controls of a new one.
    /// </summary>
    private bool ProfileControlsBusy => _session is not null && (ReferenceEquals(_profileLoadSession, _session) || ReferenceEquals(_profileActionSession, _session));

    private void ToggleProfileManagementClick(object sender, RoutedEventArgs e)
    {
        // Ignored while a load or action runs, so the mode cannot flip in the middle of a request.
        if (_session is null || ProfileControlsBusy) return;
        SetProfileManagementMode(!_profileManagementMode);
        ProfileStatus.Text = _profileManagementMode ? Ui("Choose a profile to edit") : Ui("Select a profile");
        FocusProfilePicker();
    }

    private void SetProfileManagementMode(bool enabled)
    {
        _profileManagementMode = enabled;
        ManageProfilesButton.Content = Ui(enabled ? "DONE" : "Manage Profiles");
        ProfileManageActions.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        ProfileManageHint.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the selection means a card picked in manage mode does not stay targeted once
        // the mode changes.
        ProfileList.SelectedItem = null;
    }

    private void UpdateProfileControls()
    {
        var available = _session is not null && !ProfileControlsBusy;
        ProfileList.IsEnabled = available;
        AddRoundProfileButton.IsEnabled = available;
        // The add tile hides once MaxProfiles is reached; the busy state only disables it and does
        // not hide it.
        AddRoundProfileButton.Visibility = _profiles.Count < MaxProfiles ? Visibility.Visible : Visibility.Collapsed;
        ManageProfilesButton.IsEnabled = available;
        ProfileGearButton.IsEnabled = available;
        EditProfileButton.IsEnabled = available && _profiles.Count > 0;
        // Delete stays disabled while only one profile is left.
        DeleteProfileButton.IsEnabled = available && _profiles.Count > 1;
        RefreshProfilesButton.IsEnabled = available;
    }

    private void FocusProfilePicker(string? profileId = null)
    {
        var session = _session;
        if (session is null) return;
        // Deferred through the dispatcher queue with the captured session, so a queued call that
        // runs after a session change does nothing.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            // Focus moves only when the profiles section is the visible, front-most screen with no
            // overlay or busy request.
            if (!ReferenceEquals(session, _session) || ProfileControlsBusy || ProfilePane.Visibility != Visibility.Visible ||
                ActivationOverlay.Visibility == Visibility.Visible || _activeSection != "profiles" ||
                WindowsUpdateOverlay.Visibility == Visibility.Visible) return;
            // Target order is the requested id, then the last viewer, then the first card; with a
            // null id and last viewer "p2" present, "p2" gets focus.
            var target = _profiles.FirstOrDefault(p => p.Id == (profileId ?? _lastViewerId)) ?? _profiles.FirstOrDefault();
            if (target is null)
            {
                // No profiles to focus; the add tile is the only real action, so land on it.
                if (AddRoundProfileButton.Visibility == Visibility.Visible) AddRoundProfileButton.Focus(FocusState.Programmatic);
                return;
            }
            // Scrolling and a layout pass realize the card's container, because ContainerFromItem
            // returns null for a virtualized item that is not realized.
            ProfileList.ScrollIntoView(target);
            ProfileList.UpdateLayout();
            if (ProfileList.ContainerFromItem(target) is GridViewItem item &&
                item.Focus(FocusState.Programmatic)) return;
            // Fallback for when no container exists or the card refuses focus.
            ProfileList.Focus(FocusState.Programmatic);
        });
    }

    // Locks profile-card actions, blocks D-pad refocus, and guards the await.
    private async Task RunProfileActionAsync(Func<ClientSession, Task> action, string? profileId = null)
    {
        var session = _session;
        // Refuses to start while any load or action owns the picker for this session, or while the
        // pane is hidden.
        if (session is null || ProfileControlsBusy || ProfilePane.Visibility != Visibility.Visible) return;
        // Marked busy before the await, so controls disable and a second click stops at the busy
        // check.
        _profileActionSession = session;
        UpdateProfileControls();
        try { await action(session); }
        catch (BrilaVanSessionRevokedException error)
        {
            // Errors for a session that is no longer current are dropped rather than shown against
            // the new one.
            if (ReferenceEquals(session, _session)) BlockRevoked(error.UserMessage);
        }
        catch (Exception error)
        {
            if (ReferenceEquals(session, _session)) ProfileStatus.Text = Ui("Profile request failed: {0}", SafeError(error));
        }
        finally
        {
            // Only the owner clears the mark; if a newer session set its own action meanwhile,
            // that mark stays in place.
            if (ReferenceEquals(_profileActionSession, session))
            {
                _profileActionSession = null;
                UpdateProfileControls();
                if (ReferenceEquals(session, _session)) FocusProfilePicker(profileId);
            }
        }
    }

    // One cloud profile call per direct account at a time.
    private async Task<T> RequestCloudProfileAsync<T>(Func<Task<T>> request)
    {
        // Same gate the favorite toggles take directly, so cloud reads and writes are serialized;
        // the finally releases it even when the request throws.
        await _cloudProfileRequests.WaitAsync();
        try { return await request(); }
        finally { _cloudProfileRequests.Release(); }
    }

    /// <summary>
    /// An empty verified id means locked; the session must also still point at that same profile.
    /// </summary>
    private bool ViewingProfileReady() => _session is not null && _verifiedProfileId.Length > 0 && _session.ProfileId == _verifiedProfileId;

    /// <summary>
    /// Used after awaits: true only while the same session is still viewing exactly the given
    /// profile.
    /// </summary>
    private bool IsViewingProfile(ClientSession session, string profileId) => ReferenceEquals(session, _session) && ViewingProfileReady() && _verifiedProfileId == profileId;
    private bool KidsModeEnabled() => ViewingProfileReady() && _profiles.Any(profile => profile.Id == _verifiedProfileId && profile.KidsMode);
    /// <summary>
    /// Case-insensitive substring match against each blocked term; with Kids Mode off, nothing is
    /// blocked.
    /// </summary>
    private bool KidsBlockedLabel(string label) => KidsModeEnabled() && KidsBlockedLabels.Any(term => label.Contains(term, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Group and name are joined with a space, so a term found in either field blocks the channel.
    /// </summary>
    private bool KidsBlocked(Channel channel) => KidsBlockedLabel(channel.Group + " " + channel.Name);
    private IEnumerable<Channel> ProfileChannels() => _channels.Where(channel => !KidsBlocked(channel));
    private void RefreshHomeChannels()
    {
        _homeChannels.Clear();
        if (!ViewingProfileReady()) return;
        // The lookup is built from Kids-filtered channels only, so recent or favorite ids that are
        // blocked or no longer listed are skipped.
        var channels = ProfileChannels().ToLookup(ChannelId);
        // Recents come before favorites, and Distinct drops ids found in both; recents [a,b] and
        // favorites [b,c] give a, b, c.
        foreach (var id in _recentChannelIds.Concat(_channelFavorites).Distinct())
        {
            var channel = channels[id].FirstOrDefault();
            if (channel is not null) _homeChannels.Add(channel);
            // The home row holds at most 15 channels.
            if (_homeChannels.Count >= 15) break;
        }
    }

    private void RefreshProfileChannelViews()
    {
        // Kids Mode can change after a live stream has already started.
        if (IsLivePlayerActive() && _currentChannel is not null && KidsBlocked(_currentChannel)) StopPlayback(null, null);
        // The rebuilds run after any stop, so every list is recomputed under the current Kids
        // rules and shelves.
        RefreshHomeChannels();
        ApplyChannelFilter();
        UpdateSavedTitles();
        // Re-runs the search with the box's current text so results pick up favorite and Kids
        // changes.
        UpdateSearchLists(_vod, UnifiedSearchBox.Text.Trim(), false);
    }

    private void UpdateAccountLabels()
    {
        if (_session is not { } session) return;
        // Trial is checked first, then operator mode, and direct accounts fall to the last branch;
        // the plan is upper-cased in the label.
        PlanText.Text = session.IsTrial ? "DIRECT / TRIAL" : session.Mode == AccountMode.ManagedOperator ? "OPERATOR / " + session.Plan.ToUpperInvariant() : "DIRECT / " + session.Plan.ToUpperInvariant();
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(session.CustomerName)) details.Add(session.CustomerName);
        details.Add(session.IsTrial ? "BrilaVan 3-day trial" : session.Mode == AccountMode.ManagedOperator ? "Service operator account" : "BrilaVan direct customer");
        if (!string.IsNullOrWhiteSpace(session.Plan)) details.Add("Plan: " + session.Plan);
        if (session.IsTrial && session.ExpiresAtMs > 0)
        {
            // Remaining seconds are clamped at zero; 90,000,000 ms ahead gives 90,000 s, shown as
            // "1d 1h".
            var seconds = Math.Max(0, (session.ExpiresAtMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000);
            details.Add($"Trial remaining: {seconds / 86400}d {seconds % 86400 / 3600}h");
        }
        if (session.Mode == AccountMode.ManagedOperator)
        {
            if (!string.IsNullOrWhiteSpace(session.CustomerPaidUntil)) details.Add("Customer through: " + session.CustomerPaidUntil);
            if (!string.IsNullOrWhiteSpace(session.OperatorPaidUntil)) details.Add("Service through: " + session.OperatorPaidUntil);
        }
        else
        {
            if (session.ExpiresAtMs > 0)
            {
                // FromUnixTimeMilliseconds throws for values outside the DateTimeOffset range;
                // such an expiry is left out of the summary.
                try { details.Add("Expires: " + DateTimeOffset.FromUnixTimeMilliseconds(session.ExpiresAtMs).ToLocalTime().ToString("g")); }
                catch (ArgumentOutOfRangeException) { }
            }
            else if (session.Plan.Equals("UNLIMITED", StringComparison.OrdinalIgnoreCase)) details.Add("Unlimited subscription");
            // The device count appears only when the account has a device limit.
            if (session.MaxDevices > 0) details.Add($"Devices: {session.DevicesUsed} / {session.MaxDevices}");
        }
        AccountSummary.Text = string.Join("   •   ", details);
    }

    /// <summary>
    /// A cloud write needs a direct session, a ready profile, and that profile present in the
    /// loaded cloud snapshot.
    /// </summary>
    private bool CanWriteCloudProfile() => _session is not null &&
                                           !UsesLocalProfiles(_session) && ViewingProfileReady() && _cloudProfiles.Any(profile => profile.Identity.Id == _verifiedProfileId);
    private bool IsFavoriteVod(VodItem item)
    {
        // Favorites may hold either the poster key or the plain numeric id, so both forms count.
        if (_favorites.Contains(VodPosterKey(item))) return true;
        return _favorites.Contains(item.Id.ToString());
    }

    private static void UpdateProfileTitle(List<VodItem> list, VodItem item, bool keep)
    {
        var key = VodPosterKey(item);
        // Existing copies are matched by poster key and removed, then a kept item goes to the
        // front with its PlaybackUrl blanked.
        list.RemoveAll(saved => VodPosterKey(saved) == key);
        if (keep) list.Insert(0, item with { PlaybackUrl = "" });
    }

    /// <summary>
    /// The trailing separator stops profile "p1" from matching keys for "p10" when the prefix is
    /// used with StartsWith.
    /// </summary>
    private static string ProfileProgressPrefix(ClientSession? session, string profileId) => $"{session?.Mode}|{session?.ServiceCode}|{session?.LicenseId}|{profileId}|";

    private void RemoveProfilePositions(ClientSession session, string profileId)
    {
        var prefix = ProfileProgressPrefix(session, profileId);
        // ToArray snapshots the matching keys, because removing from a dictionary while
        // enumerating its keys throws.
        foreach (var key in _watchPositions.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            _watchPositions.Remove(key);
    }

    private void ClearProfileShelves()
    {
        _favorites.Clear();
        _channelFavorites.Clear();
        _recentChannelIds.Clear();
        _profileFavoriteVod.Clear();
        _profileContinueVod.Clear();
        _continueWatching.Clear();
        _homeChannels.Clear();
    }

    private void LockViewingProfile()
    {
        if (_session is not { } session) return;
        ClosePrivateBrowserNow(true);
        StopRemoteSupportForAccountChange();
        // With the player open, StopPlayback runs; otherwise the scan, bot and discovery work is
        // stopped directly.
        if (PlayerPanel.Visibility == Visibility.Visible) StopPlayback(null, null);
        else
        {
            StopSmartScan();
            StopVodProviderMyBot();
            CancelBotDiscovery();
        }
        StopCatalogTrailerPreview();
        RevokeVpnAccess();
        // The generation counter goes up on each lock, and in ActivateViewingProfile only when the
        // profile actually changes.
        _viewerGeneration++;
        _verifiedProfileId = "";
        // Clearing both ids makes ViewingProfileReady false, which gates the favorites, cloud
        // writes and home rows.
        session.ProfileId = "";
        _currentChannel = null;
        _currentVod = null;
        _activeChosenVodProvider = null;
        _activeSeason = _activeEpisode = 0;
        _pendingResumeMs = 0;
        _pendingEmbeddedStream = null;
        _playingMediaUrl = null;
        _offlineNowPlaying = null;
        _botStreamUrl = null;
        _guideSelectedChannel = null;
        _guideSelectedProgram = null;
        BotSearchOverlay.Visibility = Visibility.Collapsed;
        HideVodDetails();
        // Shelves are emptied before the refreshes, so the continue, home and channel views
        // rebuild empty.
        ClearProfileShelves();
        RefreshContinueWatching();
        RefreshProfileChannelViews();
        // Leaving manage mode also clears any card selected for Edit or Delete.
        SetProfileManagementMode(false);
    }

    private void ActivateViewingProfile(ClientSession session, Profile profile)
    {
        // Re-activating the profile that is already verified keeps the same generation.
        if (_verifiedProfileId != profile.Id) _viewerGeneration++;
        session.ProfileId = profile.Id;
        // The last viewer is remembered so the picker focuses this card next time.
        _verifiedProfileId = _lastViewerId = profile.Id;
        ViewingProfileUnlockedForTor();
        RefreshHeaderProfileAvatar();
        ProfileStatus.Text = Ui("Active profile") + " • " + profile.Name;
        RefreshContinueWatching();
        RefreshProfileChannelViews();
        // Saves the session without URLs; a failed save does not undo the activation and is only
        // appended to the status text.
        try { _local.Save(CloneWithoutUrls(session)); }
        catch (Exception error) { ProfileStatus.Text += " • " + SafeError(error); }
    }

    private static VodItem? AndroidMovie(JsonNode? node)
    {
        // Accepts camelCase or snake_case keys; it returns null unless the id is positive and a
        // title (or the name fallback) is present.
        if (node is null) return null;
        var id = JsonRead.Long(node, "id");
        var title = JsonRead.Str(node, "title");
        if (title.Length == 0) title = JsonRead.Str(node, "name");
        if (id <= 0 || title.Length == 0) return null;
        var rawType = JsonRead.Str(node, "mediaType");
        if (rawType.Length == 0) rawType = JsonRead.Str(node, "media_type");
        var poster = JsonRead.Str(node, "posterUrl");
        if (poster.Length == 0) poster = JsonRead.Str(node, "poster_url");
        // Only an absolute https poster is kept; anything else becomes empty.
        if (!Uri.TryCreate(poster, UriKind.Absolute, out var posterUri) || posterUri.Scheme != "https") poster = "";
        var year = JsonRead.Str(node, "year");
        // "series" and "tv" in any case mean series, and every other type becomes a movie; the id
        // string is also passed as the last value.
        var series = rawType.Equals("series", StringComparison.OrdinalIgnoreCase) || rawType.Equals("tv", StringComparison.OrdinalIgnoreCase);
        return new VodItem(id, title, JsonRead.Str(node, "overview"), poster,
            "", series ? "series" : "movie", year, id.ToString());
    }

    private static Dictionary<string, object?> AndroidMoviePayload(VodItem item)
    {
        // Mirrors the shape AndroidMovie reads: a non-https poster is sent empty, and series are
        // written as "tv", which parses back as series.
        var poster = item.PosterUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? item.PosterUrl : "";
        return new()
        {
            ["id"] = item.Id,
            ["title"] = item.Title,
            ["overview"] = item.Description,
            ["posterUrl"] = poster,
            ["year"] = item.Year,
            ["mediaType"] = IsSeries(item) ? "tv" : "movie"
        };
    }

    /// <summary>
    /// The stream URL is always sent empty and the logo only when https; EpgId goes out as
    /// streamId, the first field SameAndroidChannel compares.
    /// </summary>
    private static Dictionary<string, object?> AndroidChannelPayload(Channel channel) => new()
    {
        ["name"] = channel.Name,
        ["logoUrl"] = channel.Logo.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? channel.Logo : "",
        ["streamUrl"] = "",
        ["groupTitle"] = channel.Group,
        ["streamId"] = channel.EpgId
    };

    // Matches a saved cloud channel even if Kids Mode removed it from the normal channel list.
    private static bool SameAndroidChannel(Channel current, JsonNode? saved)
    {
        if (saved is null) return false;
        // Accepts either a wrapper holding a "channel" object or the bare channel object.
        var node = saved["channel"] ?? saved;
        var id = JsonRead.Str(node, "streamId");
        // When both sides have an EPG id, a case-insensitive id match is enough.
        if (id.Length > 0 && current.EpgId.Length > 0 && id.Equals(current.EpgId, StringComparison.OrdinalIgnoreCase)) return true;
        var name = JsonRead.Str(node, "name");
        var group = JsonRead.Str(node, "groupTitle");
        // Otherwise the name must match, and the group must too unless the saved group is empty;
        // saved "News" with no group matches a channel named News in any group.
        return name.Equals(current.Name, StringComparison.OrdinalIgnoreCase) &&
               (group.Length == 0 || group.Equals(current.Group, StringComparison.OrdinalIgnoreCase));
    }

    private void RebindDirectCloudChannels()
    {
        // Applies only to a direct account whose session still points at the verified, non-empty
        // profile.
        if (_session?.Mode != AccountMode.DirectBrilaVan || _session.ProfileId != _verifiedProfileId ||
            string.IsNullOrWhiteSpace(_verifiedProfileId)) return;
        var cloud = _cloudProfiles.FirstOrDefault(c => c.Identity.Id == _verifiedProfileId);
        if (cloud is not null) ApplyCloudChannelHistory(cloud);
    }

    private void ApplyCloudChannelHistory(CloudProfile cloud)
    {
        _channelFavorites.Clear();
        foreach (var saved in cloud.FavoriteChannels)
            foreach (var channel in _channels.Where(c => SameAndroidChannel(c, saved)))
                _channelFavorites.Add(ChannelId(channel));
        _recentChannelIds.Clear();
        foreach (var saved in cloud.RecentChannels)
            if (_channels.FirstOrDefault(c => SameAndroidChannel(c, saved)) is { } channel && !_recentChannelIds.Contains(ChannelId(channel)))
                _recentChannelIds.Add(ChannelId(channel));
    }

    private void ApplyCloudProfile(CloudProfile cloud)
    {
        // Only cloud profiles are applied here; local sessions go through the managed path.
        if (_session is null || UsesLocalProfiles(_session)) return;
        ClearProfileShelves();
        // This profile's old positions are removed first, so entries gone from the cloud do not
        // linger.
        RemoveProfilePositions(_session, cloud.Identity.Id);
        foreach (var node in cloud.FavoriteMovies)
            if (AndroidMovie(node) is { } item)
            {
                _favorites.Add(VodPosterKey(item));
                _profileFavoriteVod.Add(item);
            }
        // Newest updatedAt first; entries without a parsable movie or below ResumeMinimumMs are
        // skipped.
        foreach (var entry in cloud.ContinueWatching.OrderByDescending(entry => JsonRead.Long(entry, "updatedAt")))
            if (AndroidMovie(entry["movie"]) is { } item && JsonRead.Long(entry, "positionMs") >= ResumeMinimumMs)
            {
                _profileContinueVod.Add(item);
                if (IsSeries(item))
                {
                    var episode = JsonRead.Long(entry, "episodeNumber");
                    // Episodes 1 to 500 get per-episode keys with the season clamped to 0–99
                    // (season 120 becomes 99); other values fall through to a title-level
                    // position.
                    if (episode >= 1 && episode <= 500)
                    {
                        var season = (int)Math.Clamp(JsonRead.Long(entry, "seasonNumber"), 0L, 99L);
                        var number = (int)episode;
                        _lastSelectedEpisode[ProgressKey(item, _session, cloud.Identity.Id)] = (season, number);
                        _watchPositions[ProgressKey(item, _session, cloud.Identity.Id) + $"|S{season}|E{number}"] = JsonRead.Long(entry, "positionMs");
                        // Skips the title-level write for entries stored per episode.
                        continue;
                    }
                }
                _watchPositions[ProgressKey(item, _session, cloud.Identity.Id)] = JsonRead.Long(entry, "positionMs");
            }
        ApplyCloudChannelHistory(cloud);
        // Activation runs last, so the views it refreshes see the shelves loaded above.
        ActivateViewingProfile(_session, cloud.Identity);
    }

    private async Task ToggleVodFavorite(VodItem item)
    {
        var session = _session;
        if (session is null || !ViewingProfileReady()) return;
        // The profile id is captured so a switch during any await can be detected.
        var profileId = _verifiedProfileId;
        var key = VodPosterKey(item);
        try
        {
            if (!UsesLocalProfiles(session))
            {
                if (!CanWriteCloudProfile()) return;
                await _cloudProfileRequests.WaitAsync();
                try
                {
                    // The profile may have changed while waiting for the gate, so it is checked
                    // again before deciding anything.
                    if (!IsViewingProfile(session, profileId)) return;
                    // The toggle direction is decided inside the gate, so it reflects the state
                    // left by any earlier write.
                    var now = !IsFavoriteVod(item);
                    var payload = AndroidMoviePayload(item);
                    await _api.SetDirectFavorite(session, profileId, "MOVIE", payload, now);
                    // If the profile changed during the API call, local state is left alone.
                    if (!IsViewingProfile(session, profileId)) return;
                    var cloud = _cloudProfiles.FirstOrDefault(profile => profile.Identity.Id == profileId);
                    if (cloud is not null)
                    {
                        // The cached snapshot is edited to match the server, so a later rebind or
                        // re-apply shows the new state without a reload.
                        cloud.FavoriteMovies.RemoveAll(saved => AndroidMovie(saved) is { } current && VodPosterKey(current) == key);
                        if (now && JsonSerializer.SerializeToNode(payload) is { } node) cloud.FavoriteMovies.Add(node);
                    }
                    ApplyVodFavorite(item, key, now);
                }
                finally { _cloudProfileRequests.Release(); }
            }
            else
            {
                // Local profiles toggle in memory and then persist the shelves.
                ApplyVodFavorite(item, key, !IsFavoriteVod(item));
                SaveManagedShelves();
            }
            UpdateSavedTitles();
        }
        catch (Exception error)
        {
            if (IsViewingProfile(session, profileId)) ProfileStatus.Text = Ui("Unable to save favorite: {0}", SafeError(error));
        }
    }

    private void ApplyVodFavorite(VodItem item, string key, bool add)
    {
        if (add) _favorites.Add(key);
        else
        {
            // Both the poster key and the numeric id form are removed, so neither can keep the
            // title marked.
            _favorites.Remove(key); _favorites.Remove(item.Id.ToString());
        }
        UpdateProfileTitle(_profileFavoriteVod, item, add);
    }

    private async Task SetChannelFavoriteAsync(Channel channel)
    {
        var session = _session;
        // Kids-blocked channels cannot be favorited while Kids Mode is on.
        if (session is null || !ViewingProfileReady() || KidsBlocked(channel)) return;
        var profileId = _verifiedProfileId;
        var key = ChannelId(channel);
        try
        {
            if (!UsesLocalProfiles(session))
            {
                if (!CanWriteCloudProfile()) return;
                await _cloudProfileRequests.WaitAsync();
                try
                {
                    if (!IsViewingProfile(session, profileId)) return;
                    var now = !_channelFavorites.Contains(key);
                    var payload = AndroidChannelPayload(channel);
                    await _api.SetDirectFavorite(session, profileId, "CHANNEL", payload, now);
                    if (!IsViewingProfile(session, profileId)) return;
                    var cloud = _cloudProfiles.FirstOrDefault(profile => profile.Identity.Id == profileId);
                    if (cloud is not null)
                    {
                        cloud.FavoriteChannels.RemoveAll(saved => SameAndroidChannel(channel, saved));
                        if (now && JsonSerializer.SerializeToNode(payload) is { } node) cloud.FavoriteChannels.Add(node);
                    }
                    if (now) _channelFavorites.Add(key);
                    else _channelFavorites.Remove(key);
                }
                finally { _cloudProfileRequests.Release(); }
            }
            else
            {
                // Add returns false when the key is already present, which turns the call into a
                // removal.
                if (!_channelFavorites.Add(key)) _channelFavorites.Remove(key);
                SaveManagedShelves();
            }
            // Runs for both paths, so the home row and filters show the change.
            RefreshProfileChannelViews();
        }
        catch (Exception error)
        {
            if (IsViewingProfile(session, profileId)) ProfileStatus.Text = Ui("Unable to save favorite: {0}", SafeError(error));
        }
    }

    // Fills the picker: local profiles for operator and trial sessions, the master's snapshot for direct accounts.
    private async Task LoadProfiles(bool force)
    {
        var session = _session;
        // A second load for the same session returns while the first is still running.
        if (session is null || ReferenceEquals(_profileLoadSession, session)) return;
        var local = UsesLocalProfiles(session);
        // Without force, existing data is reused: managed profiles once loaded, or a non-empty
        // cloud list.
        if (!force && (local ? _managedProfiles is not null : _cloudProfiles.Count > 0)) return;
        _profileLoadSession = session;
        UpdateProfileControls();
        try
        {
            // The local path runs synchronously, but the busy mark is still cleared in the
            // finally.
            if (local) LoadManagedAccountProfiles(session);
            else
            {
                var cloud = await RequestCloudProfileAsync(() => _api.GetDirectProfiles(session));
                // A result that arrives after the session changed is dropped.
                if (!ReferenceEquals(session, _session)) return;
                _cloudProfiles = cloud;
                _profiles.Clear();
                // Only the first MaxProfiles cloud profiles become picker cards.
                foreach (var profile in cloud.Take(MaxProfiles)) _profiles.Add(profile.Identity);
                // If the active profile is gone from the new snapshot, it is locked and the user
                // is sent back to the picker.
                if (ViewingProfileReady() && !_profiles.Any(profile => profile.Id == _verifiedProfileId)) { _verifiedProfileId = ""; LockViewingProfile(); NavigateTo("profiles"); }
                if (!ViewingProfileReady()) ProfileStatus.Text = Ui("Select a profile");
                else RefreshProfileChannelViews();
            }
        }
        catch (BrilaVanSessionRevokedException error)
        {
            if (ReferenceEquals(session, _session)) BlockRevoked(error.UserMessage);
        }
        catch (Exception error)
        {
            if (ReferenceEquals(session, _session)) ProfileStatus.Text = Ui("Profiles could not load: {0}", SafeError(error));
        }
        finally
        {
            // As in the action path, only the owning load clears the busy mark and refocuses the
            // picker.
            if (ReferenceEquals(_profileLoadSession, session))
            {
                _profileLoadSession = null;
                UpdateProfileControls();
                if (ReferenceEquals(session, _session)) FocusProfilePicker();
            }
        }
    }

    // Manage mode picks the profile for the Edit/Delete actions; otherwise the profile is unlocked (PIN) and opened.
    private async void ProfileItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not Profile profile) return;
        // Manage mode only selects the card, which sets the target for Edit and Delete.
        if (_profileManagementMode) { ProfileList.SelectedItem = profile; return; }
        await RunProfileActionAsync(async session =>
        {
            // A wrong or cancelled PIN leaves the current profile unchanged.
            if (!await VerifyProfilePinAsync(session, profile)) return;
            // The previous profile is locked first, so its playback and shelves are cleared before
            // the new ones load.
            if (ViewingProfileReady() && _verifiedProfileId != profile.Id) LockViewingProfile();
            if (UsesLocalProfiles(session)) ApplyManagedProfile(session, profile);
            else if (_cloudProfiles.FirstOrDefault(cloud => cloud.Identity.Id == profile.Id) is { } cloud) ApplyCloudProfile(cloud);
            // Goes home only if activation took effect for this session and profile.
            if (IsViewingProfile(session, profile.Id)) NavigateTo("home");
        }, profile.Id);
    }

    private void SettingsSwitchProfile(object sender, RoutedEventArgs e) => SwitchViewerClick(sender, e);

    // The PIN dialog's check: the local PBKDF2 lock, or the master's for a cloud profile (off the UI thread's context).
    private bool CheckProfilePin(ClientSession session, string profileId, string pin)
    {
        if (!UsesLocalProfiles(session))
            return Task.Run(() => _api.VerifyDirectProfilePin(session, profileId, pin)).GetAwaiter().GetResult();
        var record = _managedProfiles?.Profiles.FirstOrDefault(profile => profile.Id == profileId);
        // An unknown profile id or missing local data fails the check.
        return record is not null && VerifyLocalPin(record, pin);
    }

    // Tor routing waits for an unlocked viewing profile (TorConnection.Enabled needs it); NavigateTo refreshes the Tor controls.
    // The VPN is for an unlocked profile on a paid account.
    private void ViewingProfileUnlockedForTor()
    {
        // The ready flag depends only on the session being non-trial, not on which profile is
        // active.
        TorConnection.SetProfileReady(_session is { IsTrial: false });
        RefreshTorControls(null);
    }
}

/*
 * Keeps per-profile resume positions, the continue-watching list and the Saved view in step with
 * playback. It also routes selections from the home, guide and saved lists into channel playback
 * or the VOD details page. Resume positions live in _watchPositions under keys built by
 * ProgressKey and EpisodeProgressKey. SavePlaybackPosition writes or removes those keys, trims the
 * profile continue list, persists locally or syncs to the cloud, then rebuilds _continueWatching
 * and, when the Saved pane is visible, the saved shelves. UpdateSavedTitles derives every saved
 * list from the catalog, profile favorites and _continueWatching, filtered by the _savedScope that
 * the tab buttons set.
 */
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using System.Net.Http;
using System.Text.Json;
using VodServer = BrilaVan.Windows.Services.BrilaVanApi.VodServer;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Passes the current session, which may be null, and its profile id, or an empty string when
    /// there is no session. ProfileProgressPrefix decides what prefix that yields.
    /// </summary>
    private string ProgressKey(VodItem item) => ProgressKey(item, _session, _session?.ProfileId ?? "");

    /// <summary>
    /// The key is the profile prefix followed by media type, id and external id joined by "|", for
    /// example prefix + "movie|42|tt1". Because all three parts are included, two items that share
    /// an Id but differ in type or external id keep separate positions.
    /// </summary>
    private static string ProgressKey(VodItem item, ClientSession session, string profileId) =>
        $"{ProfileProgressPrefix(session, profileId)}{item.MediaType}|{item.Id}|{item.ExternalId}";

    /// <summary>
    /// Episode keys extend the title key with "|S{season}|E{episode}", for example titleKey|S2|E5.
    /// HasContinueProgress relies on this shared prefix to find episode progress for a series.
    /// </summary>
    private string EpisodeProgressKey(VodItem item, int season, int episode) =>
        $"{ProgressKey(item)}|S{season}|E{episode}";

    /// <summary>
    /// A title counts as in progress once a stored position reaches ResumeMinimumMs.
    /// </summary>
    private bool HasContinueProgress(VodItem item)
    {
        if (!IsSeries(item))
            return _watchPositions.TryGetValue(ProgressKey(item), out var pos) && pos >= ResumeMinimumMs;
        // For series, any key that starts with the title key plus "|S" and holds at least the
        // minimum qualifies. Ordinal comparison keeps the prefix match exact and
        // culture-independent.
        return _watchPositions.Any(pair => pair.Key.StartsWith(ProgressKey(item) + "|S", StringComparison.Ordinal) && pair.Value >= ResumeMinimumMs);
    }

    /// <summary>
    /// The playback tracker calls this every 15 seconds, and callers pass forceSync true before a
    /// channel switch and on window close. Only native VOD playback is recorded: the player must be
    /// visible, the web player hidden and a viewing profile ready. Live channels have _currentVod
    /// set to null, so they are skipped.
    /// </summary>
    private void SavePlaybackPosition(bool forceSync = false)
    {
        if (_session is null || !ViewingProfileReady() || _currentVod is not { } item || _player is null || _currentMedia is null
            || PlayerPanel.Visibility != Visibility.Visible || WebPlayer.Visibility == Visibility.Visible) return;

        var position = _player.Time;
        // Positions below the resume threshold are neither stored nor removed, so a brief restart
        // never wipes an earlier resume point.
        if (position < ResumeMinimumMs) return;
        var duration = _player.Length;
        // A series with an active episode gets an episode key. A series with _activeEpisode 0
        // falls back to the title key.
        var key = IsSeries(item) && _activeEpisode > 0 ? EpisodeProgressKey(item, _activeSeason, _activeEpisode) : ProgressKey(item);
        // Playback at or past 95% of a known length counts as finished. With a length of 2,000,000
        // ms, any position of 1,900,000 ms or more removes the key. A length of 0 or less never
        // completes.
        var completed = duration > 0 && position >= duration * 0.95;
        if (completed) _watchPositions.Remove(key);
        else _watchPositions[key] = position;
        // The third argument is true while the title is unfinished and false once it is completed.
        UpdateProfileTitle(_profileContinueVod, item, !completed);
        // Caps the profile continue list at 30 entries by dropping everything from index 30 on,
        // matching the 30-item cap in RefreshContinueWatching.
        if (_profileContinueVod.Count > 30)
            _profileContinueVod.RemoveRange(30, _profileContinueVod.Count - 30);

        // Local profiles persist through the managed shelves. Writable cloud profiles sync this
        // position and also save the whole position map locally. Otherwise the in-memory map is
        // updated but not persisted here.
        if (UsesLocalProfiles(_session))
        {
            SaveManagedShelves();
        }
        else if (CanWriteCloudProfile())
        {
            SyncCloudProgress(_session, _verifiedProfileId, item, _activeSeason, _activeEpisode, position, duration, completed, key, forceSync);
            // A failed local save is reported on the profile status line and does not stop the
            // refresh below.
            try { _local.SaveWatchProgress(_watchPositions); } catch (Exception ex) { ProfileStatus.Text = Ui("Could not save viewing progress: {0}", SafeError(ex)); }
        }
        // Rebuilt after every save so the home shelf reflects a new or removed position at once.
        RefreshContinueWatching();
        if (SavedPane.Visibility == Visibility.Visible)
            UpdateSavedTitles();
    }

    /// <summary>
    /// Profile continue entries come first, then catalog titles with qualifying progress.
    /// DistinctBy keeps the first occurrence, so profile entries win over catalog duplicates, and
    /// at most 30 items appear. Without a ready viewing profile the list stays empty and the home
    /// shelf collapses.
    /// </summary>
    private void RefreshContinueWatching()
    {
        _continueWatching.Clear();
        if (ViewingProfileReady())
            foreach (var item in _profileContinueVod.Concat(_vod.Where(HasContinueProgress)).DistinctBy(VodPosterKey).Take(30))
                _continueWatching.Add(item);
        HomeContinueShelf.Visibility = _continueWatching.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ContinueSelected(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection lets the same tile be chosen again, since SelectionChanged does
        // not fire for an item that is already selected.
        if (ContinueList.SelectedItem is not VodItem item) return;
        ContinueList.SelectedItem = null;
        ShowVodDetails(item, false, ContinueList);
    }

    private async void FavoriteCurrentChannel(object sender, RoutedEventArgs e)
    {
        if (_guideSelectedChannel is not { } channel) return;
        await SetChannelFavoriteAsync(channel);
    }

    /// <summary>
    /// Rebuilds the whole Saved view. Favorites are catalog items marked favorite plus profile
    /// favorites, de-duplicated by poster key and split into movies and series. The counts always
    /// cover all data, while _savedScope decides which list fills the grid and which shelves show.
    /// For example, scope "movies" fills the grid with movies only and hides the continue and
    /// series shelves.
    /// </summary>
    private void UpdateSavedTitles()
    {
        RefreshDownloads();
        _savedVod.Clear();
        _savedChannels.Clear();
        var combined = _vod.Where(IsFavoriteVod).Concat(_profileFavoriteVod).DistinctBy(VodPosterKey).ToList();
        var movies = combined.Where(x => !IsSeries(x)).ToList();
        var series = combined.Where(IsSeries).ToList();
        // This is a snapshot of _continueWatching, so RefreshContinueWatching must run first for
        // it to be current; SavePlaybackPosition does this.
        var continuing = _continueWatching.ToList();
        _savedContinueShelf.Clear(); foreach (var item in continuing) _savedContinueShelf.Add(item);
        _savedMovieShelf.Clear(); foreach (var item in movies) _savedMovieShelf.Add(item);
        _savedSeriesShelf.Clear(); foreach (var item in series) _savedSeriesShelf.Add(item);
        SavedMovieCount.Text = movies.Count.ToString();
        SavedSeriesCount.Text = series.Count.ToString();
        // Favorite channels come from ProfileChannels. Recent channels are resolved by id from the
        // full _channels list, with unmatched ids dropped by OfType and kids-blocked channels
        // filtered out.
        var favoriteChannels = ProfileChannels().Where(channel => _channelFavorites.Contains(ChannelId(channel))).ToList();
        var recentChannels = _recentChannelIds.Select(id => _channels.FirstOrDefault(c => ChannelId(c) == id)).OfType<Channel>().Where(c => !KidsBlocked(c)).ToList();
        // Favorites and recents are merged so that a channel in both lists counts once.
        SavedLiveCount.Text = favoriteChannels.Concat(recentChannels).DistinctBy(ChannelId).Count().ToString();
        SavedContinueCount.Text = continuing.Count.ToString();
        // Channel-only and download scopes leave the grid empty. Any other scope, including "all",
        // shows favorites followed by continue items not already listed.
        var items = _savedScope switch
        {
            "movies" => movies,
            "series" => series,
            "continue" => continuing,
            "live" or "recent" or "downloads" => new List<VodItem>(),
            _ => combined.Concat(continuing).DistinctBy(VodPosterKey).ToList()
        };
        foreach (var item in items) _savedVod.Add(item);
        // For "all", recents come before favorites, and the distinct pass keeps the first, so a
        // channel in both lists sits at its recent position. Scope "live" uses the default,
        // favorites only.
        IEnumerable<Channel> channels = _savedScope switch { "recent" => recentChannels, "all" => recentChannels.Concat(favoriteChannels), _ => favoriteChannels };
        if (_savedScope is "all" or "live" or "recent")
            foreach (var channel in channels.DistinctBy(ChannelId)) _savedChannels.Add(channel);
        SavedDownloadSection.Visibility = (_savedScope is "all" or "downloads") && _downloadItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SavedFeatureSection.Visibility = _savedVod.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SavedContinueShelf.Visibility = (_savedScope is "all" or "continue") && _savedContinueShelf.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SavedMovieShelf.Visibility = (_savedScope is "all" or "movies") && _savedMovieShelf.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SavedSeriesShelf.Visibility = (_savedScope is "all" or "series") && _savedSeriesShelf.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SavedLiveSection.Visibility = _savedChannels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SavedChannelHeading.Text = _savedScope == "recent" ? "RECENT LIVE CHANNELS" : _savedScope == "all" ? "RECENT & FAVORITE LIVE CHANNELS" : "FAVORITE LIVE CHANNELS";
        // The empty-state text appears only when downloads, grid, channels and all three shelves
        // are empty.
        SavedStatus.Text = _downloadItems.Count == 0 && _savedVod.Count == 0 && _savedChannels.Count == 0 && SavedContinueShelf.Visibility == Visibility.Collapsed && SavedMovieShelf.Visibility == Visibility.Collapsed && SavedSeriesShelf.Visibility == Visibility.Collapsed ? "Nothing saved here yet." : "Your active viewing profile • Saved titles and authorized live channels";
    }
    private void SavedShelfItemClick(object sender, ItemClickEventArgs e)
    {
        // Shared by the shelves and the grid. The clicked list is passed to ShowVodDetails as the
        // sender.
        if (e.ClickedItem is VodItem item) ShowVodDetails(item, false, sender as ListViewBase);
    }
    private void SavedTitleClick(object sender, ItemClickEventArgs e) => SavedShelfItemClick(sender, e);
    private void SavedLiveClick(object sender, ItemClickEventArgs e)
    {
        HomeChannelInvoked(sender, e);
    }
    private void SavedChannelSelected(object sender, SelectionChangedEventArgs e)
    {
    }
    private void SavedTabClick(object sender, RoutedEventArgs e)
    {
        // Tab buttons carry their scope in Tag. Buttons without a string Tag are ignored.
        if (sender is not Button { Tag: string scope }) return;
        _savedScope = scope;
        UpdateSavedTitles();
    }

    private void ChannelSearchChanged(object sender, TextChangedEventArgs e) => ApplyChannelFilter();

    /// <summary>
    /// Switches to the live section and picks the guide row by stream URL and name rather than
    /// ChannelId. If no row matches, FirstOrDefault returns null and the guide selection is
    /// cleared.
    /// </summary>
    private void HomeChannelSelected(object sender, SelectionChangedEventArgs e)
    {
        if (HomeChannelList.SelectedItem is not Channel channel) return;
        NavigateTo("live");
        ChannelList.SelectedItem = _liveGuideRows.FirstOrDefault(c => c.Channel.StreamUrl == channel.StreamUrl && c.Channel.Name == channel.Name);
        HomeChannelList.SelectedItem = null;
    }

    private void HomeVodSelected(object sender, SelectionChangedEventArgs e)
    {
        if (HomeVodList.SelectedItem is not VodItem item) return;
        HomeVodList.SelectedItem = null;
        ShowVodDetails(item, false, null);
    }

    private void ChannelSelected(object sender, SelectionChangedEventArgs e)
    {
        // _guideRowsUpdating suppresses handling while rows are rebuilt. A kids-blocked channel
        // leaves the previous guide channel in place.
        if (_guideRowsUpdating || ChannelList.SelectedItem is not LiveGuideRow row) return;
        if (KidsBlocked(row.Channel))
        {
            Footer.Text = "This channel is hidden by the selected Kids Mode profile.";
            return;
        }
        var previousChannel = _guideSelectedChannel;
        _guideSelectedChannel = row.Channel;
        // The selected programme resets only when the channel actually changes, so reselecting the
        // same row keeps a chosen programme.
        if (previousChannel is null || ChannelId(previousChannel) != ChannelId(row.Channel)) _guideSelectedProgram = null;
        foreach (var removed in e.RemovedItems.OfType<LiveGuideRow>()) UpdateGuideHighlight(removed, false);
        UpdateGuideHighlight(row, true);
        UpdateGuideNowNext();
    }

    private void GuideChannelInvoked(object sender, ItemClickEventArgs e)
    {
        // Clicking a row tunes it directly, except while the player is shown or the upcoming-guide
        // dialog is open.
        if (PlayerPanel.Visibility == Visibility.Visible || _upcomingGuideDialogVisible) return;
        if (e.ClickedItem is not LiveGuideRow row || KidsBlocked(row.Channel)) return;
        _guideSelectedChannel = row.Channel; _guideSelectedProgram = null; ChannelList.SelectedItem = row; UpdateGuideNowNext();
        WatchCurrentChannelClick(sender, new RoutedEventArgs());
    }

    private void WatchCurrentChannelClick(object sender, RoutedEventArgs e)
    {
        if (_guideSelectedChannel is not { } channel) { Footer.Text = "Select a channel first."; return; }
        if (!ViewingProfileReady() || KidsBlocked(channel)) return;
        // Saves any VOD resume point before _currentVod is cleared below; SavePlaybackPosition
        // returns early once it is null.
        SavePlaybackPosition(true);
        // Remembers the last different channel, so retuning the same channel does not overwrite
        // it.
        if (_currentChannel is not null && ChannelId(_currentChannel) != ChannelId(channel)) _previousLiveChannel = _currentChannel;
        _currentChannel = channel; _currentVod = null; _activeChosenVodProvider = null; _activeSeason = _activeEpisode = 0;
        // Live playback leaves any watch party and stops party polling before the new stream
        // starts.
        if (_party is not null) LeaveParty(null, null);
        _partyPoll.Stop();
        PlayUrl(channel.StreamUrl, channel.Name);
        OnLiveChannelTuned(channel);

        UpdatePartyPlaybackControls();
    }

    private void VodSelected(object sender, SelectionChangedEventArgs e)
    {
        if (VodList.SelectedItem is VodItem item) ShowCatalogPosterPreview(item);
    }
    private void SavedSelected(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// These strings key _preferredVodProviders and are compared with server MediaType values.
    /// </summary>
    private static string VodPreferenceType(VodItem item) => IsSeries(item) ? "tv" : "movie";

    private List<VodServer> DetailsProviders(VodItem item)
    {
        // A server is eligible when its MediaType is "all", matches the item's "tv" or "movie", or
        // is "series" for a series. Unnamed servers are dropped, and names are de-duplicated
        // case-insensitively, keeping the first in _vodServers order.
        return _vodServers.Where(server => server.MediaType.Equals("all", StringComparison.OrdinalIgnoreCase) ||
            server.MediaType.Equals(VodPreferenceType(item), StringComparison.OrdinalIgnoreCase) ||
            (IsSeries(item) && server.MediaType.Equals("series", StringComparison.OrdinalIgnoreCase)))
            .Where(server => !string.IsNullOrWhiteSpace(server.Name)).DistinctBy(server => server.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void UpdateDetailsPlayerChoices(VodItem item)
    {
        var providers = DetailsProviders(item);
        var preference = _preferredVodProviders.GetValueOrDefault(VodPreferenceType(item), "");
        // Preselects the server whose name matches the saved preference for this media type. With
        // no preference or no match, nothing is selected and the status asks for a choice.
        _detailsSelectedProvider = providers.FirstOrDefault(s => s.Name.Equals(preference, StringComparison.OrdinalIgnoreCase));
        DetailsPlayerChoices.Children.Clear();
        for (var index = 0; index < providers.Count; index++)
        {
            var provider = providers[index];
            // Reference comparison works because _detailsSelectedProvider was taken from this same
            // providers list.
            var selected = ReferenceEquals(provider, _detailsSelectedProvider);
            var pill = new Button { Content = provider.Name, MinWidth = 53, Height = 52, Padding = new Thickness(12, 8, 12, 8), FontSize = 18, Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 255, 255, 255)), CornerRadius = new CornerRadius(10) };
            HighlightDetailsPlayer(pill, selected);
            AutomationProperties.SetName(pill, "VOD server " + (index + 1) + ": " + provider.Name);
            pill.Click += (_, _) => {
                // The closure captures item, so a button left over from a previous title does
                // nothing once the details page shows another title.
                if (_detailsItem != item) return;
                _detailsSelectedProvider = provider;
                foreach (var button in DetailsPlayerChoices.Children.OfType<Button>()) HighlightDetailsPlayer(button, button == pill);
                DetailsPlayerStatus.Text = "Selected player: " + provider.Name;
                // The preference is stored per media type, so picking a player for one movie makes
                // it the default for every movie. If saving fails, the choice stays in memory for
                // this session.
                _preferredVodProviders[VodPreferenceType(item)] = provider.Name;
                try { _local.SaveVodProviders(_preferredVodProviders); }
                catch { DetailsPlayerStatus.Text = "Player selection could not be saved; it remains active for this session."; }
            };
            DetailsPlayerChoices.Children.Add(pill);
        }
        DetailsPlayerStatus.Text = providers.Count == 0 ? "No master-authorized VOD servers were returned." :
            _detailsSelectedProvider == null ? $"{providers.Count} master-authorized player(s) • Choose a player, Deep Link, or Deep Search" : "Selected player: " + _detailsSelectedProvider.Name;
    }

    /// <summary>
    /// Selected pills get a different fill, a different border colour and a 2-pixel border. Other
    /// pills keep a 1-pixel border.
    /// </summary>
    private static void HighlightDetailsPlayer(Button button, bool selected)
    {
        button.Background = new SolidColorBrush(selected ? global::Windows.UI.Color.FromArgb(255, 112, 32, 225) : global::Windows.UI.Color.FromArgb(235, 32, 39, 78));
        button.BorderBrush = new SolidColorBrush(selected ? global::Windows.UI.Color.FromArgb(255, 223, 177, 255) : global::Windows.UI.Color.FromArgb(255, 132, 147, 207));
        button.BorderThickness = new Thickness(selected ? 2 : 1);
    }
}

/*
 * Runs the window's sports and streaming-bot screens. It covers keyboard control of the sports web
 * pointer, the live, upcoming and final score tabs, and starting a live game by matching it to a
 * profile channel through guide data. It also builds the replay list from fetched videos plus a
 * static provider directory, and handles the bot catalog and its season/episode search entry
 * points. Async work is guarded by generation counters: each start increments one, and results are
 * dropped if the counter has moved or the user left the sports section. Bot auto-start runs one at
 * a time through _botAutoStartScheduled, and CancelBotDiscovery bumps _botGeneration and cancels
 * tokens to abandon pending work.
 */
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Flags passed to SportsMouseEvent; Enter or Space sends the down flag and then the up flag to
    /// produce one left click.
    /// </summary>
    const uint SportsLeftDown = 0x0002, SportsLeftUp = 0x0004;
    /// <summary>
    /// Does nothing unless the sports web view is active. Each arrow key moves the pointer by 0.025
    /// along one axis. Arrows, Enter and Space fall through to the Handled line at the end, Escape
    /// marks itself handled, and the remaining keys return unhandled.
    /// </summary>
    void SportsPointerKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!_sportsWebActive) return;
        const double step = 0.025;
        switch (e.Key)
        {
            case VirtualKey.Left: MoveSportsWebPointer(-step, 0); break;
            case VirtualKey.Right: MoveSportsWebPointer(step, 0); break;
            case VirtualKey.Up: MoveSportsWebPointer(0, -step); break;
            case VirtualKey.Down: MoveSportsWebPointer(0, step); break;
            case VirtualKey.Enter or VirtualKey.Space:
                MoveSportsWebPointer(0, 0);
                // Press and release go out back to back, then focus restoration is started without
                // being awaited.
                SportsMouseEvent(SportsLeftDown, 0, 0, 0, UIntPtr.Zero);SportsMouseEvent(SportsLeftUp, 0, 0, 0, UIntPtr.Zero);RestoreSportsPointerFocusAsync();
                break;
            case VirtualKey.Escape: StopPlayback(null, null); e.Handled = true; return;
            // Tab moves focus into the web player but leaves the event unhandled.
            case VirtualKey.Tab: WebPlayer.Focus(FocusState.Programmatic); return;
            // These keys return exactly like the default case, leaving the event for other
            // handlers.
            case VirtualKey.PageUp or VirtualKey.PageDown or VirtualKey.Home or VirtualKey.End: return;
            default: return;
        }
        e.Handled = true;
    }
    /// <summary>
    /// Created on first access and reused for the rest of the window's life.
    /// </summary>
    OfficialSportsReplayService OfficialReplayClient => _officialSportsReplayClient ??= new OfficialSportsReplayService();

    /// <summary>Team logos load only from absolute HTTPS addresses.</summary>
    private static BitmapImage? SportsTeamImage(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? new BitmapImage(uri)
            : null;

    /// <summary>
    /// Only the three college codes are relabelled; any other code, such as "NBA", is shown
    /// unchanged.
    /// </summary>
    static string SportsLeagueLabel(string code) => code switch
    { "NCAAM" => "NCAA M", "NCAAW" => "NCAA W", "NCAAF" => "NCAA FB", _ => code };

    void SportsLiveClick(object sender, RoutedEventArgs e) => SetSportsScoreState("in");
    void SportsUpcomingClick(object sender, RoutedEventArgs e) => SetSportsScoreState("pre");
    void SportsFinalClick(object sender, RoutedEventArgs e) => SetSportsScoreState("post");

    /// <summary>
    /// Switching tabs clears the selected game before redrawing, then returns keyboard focus to the
    /// games list.
    /// </summary>
    void SetSportsScoreState(string state)
    {
        _sportsScoreState = state;
        _sportsSelectedGame = null;
        DisplaySportsGames();
        SportsGamesList.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Rows carry their game in the button's DataContext. Final games ("post") open replays, and
    /// every other state goes through the watch path.
    /// </summary>
    async void SportsRowWatchClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: SportsHubGame game }) return;
        SelectSportsGame(game, true);
        if (game.State == "post") ShowSportsReplays(game);
        else await WatchSportsGameAsync(game);
    }

    async Task WatchSportsGameAsync(SportsHubGame game)
    {
        if (!game.InProgress)
        {
            // A final/upcoming game never checks the user's external M3U file; replays and sources appear here.
            if (game.State == "post") ShowSportsReplays(game);
            else
            {
                _sportsSelectedGame = game;
                ShowSportsSources();
            }
            return;
        }
        // These snapshots let the checks after the await detect a newer watch request or a viewer
        // change.
        var generation = ++_sportsWatchGeneration;
        SportsHubStatus.Text = $"Searching authorized streams for {game.Matchup}…";
        var viewer = _viewerGeneration;
        // Copying to arrays means the background search reads a fixed snapshot rather than
        // collections the UI thread may change.
        var channels = ProfileChannels().ToArray();
        var epg = _epg.ToArray();
        var channel = await Task.Run(() => FindSportsChannel(game, channels, epg));
        // The result is discarded if another watch started, the user left sports, the viewer
        // changed, or the profile is not ready.
        if (generation != _sportsWatchGeneration || _activeSection != "sports" ||
            viewer != _viewerGeneration || !ViewingProfileReady()) return;
        // A kids-blocked match is treated the same as no match and falls back to the sources view.
        if (channel is not null && !KidsBlocked(channel))
        {
            // The VOD item is cleared so the tuned channel becomes the current item.
            _currentVod = null; _currentChannel = channel; PlayUrl(channel.StreamUrl!, channel.Name);
            OnLiveChannelTuned(channel);
        }
        else
        {
            _sportsSelectedGame = game;
            ShowSportsSources();   // a live program is airing, but its exact external source is absent
            SportsBotStatus.Text = $"No exact live channel match. Choose a {game.League} source or search all M3U backups.";
        }
    }

    /// <summary>Finds a user-registered M3U channel for an in-progress game using the current guide data.</summary>
    static Channel? FindSportsChannel(SportsHubGame game, IReadOnlyList<Channel> channels,
        IReadOnlyList<EpgEntry> epg)
    {
        if (!game.InProgress) return null;
        // GuideNow keys are normalized channel ids whose guide entry is live now. GroupBy
        // collapses duplicate ids, so ToDictionary cannot meet a repeated key; the values are
        // always true.
        var match = new SportsGameMatch { Game = game, Now = DateTimeOffset.Now };
        match.GuideNow = epg.Where(match.IsLiveEntry)
            .GroupBy(x => SportsHubService.NormalizeForNameMatch(x.ChannelId)).ToDictionary(g => g.Key, _ => true);
        foreach (var channel in channels)
        {
            // The first pass skips channels without a stream URL and returns the first, in list
            // order, whose EpgId, TvgName or Name is a live guide key.
            if (string.IsNullOrWhiteSpace(channel.StreamUrl)) continue;
            var names = new[] { channel.EpgId, channel.TvgName, channel.Name };
            if (names.Any(n => match.IsGuideNowKey(n!)))
                return channel;
        }
        // Otherwise the first channel that MatchesChannel accepts is returned.
        return channels.FirstOrDefault(match.MatchesChannel);
    }

    void SportsMatchupClick(object sender, RoutedEventArgs e) => ShowSportsMatchupDetailsAsync();

    void SportsShowReplaysClick(object sender, RoutedEventArgs e) => ShowSportsReplays(null);

    void SportsSelectedReplayClick(object sender, RoutedEventArgs e) => ShowSportsReplays(_sportsSelectedGame);

    /// <summary>
    /// Maps a league to a replay sport filter; for example "WNBA" gives "Basketball", and unknown
    /// leagues give "All Sports".
    /// </summary>
    static string SportForLeague(string league) => league switch
    {
        "NHL" => "Hockey",
        "NFL" or "NCAAF" => "Football",
        "NBA" or "WNBA" => "Basketball",
        "NCAAM" or "NCAAW" => "College Sports",
        "MLB" => "Baseball",
        "MLS" or "EPL" or "UCL" => "Soccer",
        _ => "All Sports"
    };

    void ShowSportsReplays(SportsHubGame? game)
    {
        SportsScoresView.Visibility = Visibility.Collapsed;
        SportsBotView.Visibility = Visibility.Collapsed;
        SportsReplayView.Visibility = Visibility.Visible;
        SportsTickerBar.Visibility = Visibility.Collapsed;
        // For a game, the search is seeded with "Away Home"; with no game the search is empty and
        // the sport is "All Sports".
        _sportsReplayInitialSearch = game is null ? "" : $"{game.Away} {game.Home}";
        _sportsReplayInitialSport = game is null ? "All Sports" : SportForLeague(game.League);
        // While this flag is set, the selection and text changes below cannot rebuild rows from
        // half-set filters; finally clears it even if setup throws.
        _sportsReplayFiltersLoading = true;
        try
        {
            var initialSport = _sportsReplayInitialSport;
            // The list is "All Sports" followed by the directory's distinct sports in alphabetical
            // order.
            SportsReplaySport.ItemsSource = new[] { "All Sports" }.Concat(OfficialSportsReplayService.Directory
                .Select(x => x.Sport).Distinct().OrderBy(x => x)).ToList();
            SportsReplaySport.SelectedItem = initialSport;
            SportsReplayType.ItemsSource = new[] { "All Videos", "Full Replays", "Highlights", "Official Catalogs" };
            SportsReplayType.SelectedIndex = 0;
            SportsReplaySearch.Text = _sportsReplayInitialSearch;
        }
        finally { _sportsReplayFiltersLoading = false; }
        SportsHubStatus.Text = "Official free sports replays and videos • external provider playback";
        // Rows are built at once from cached videos, then a refresh runs without being awaited and
        // rebuilds them when it completes.
        UpdateSportsReplayRows();
        _ = RefreshSportsReplaysAsync(false);
        // Framework filtering can reselect the first catalog after initial layout. Re-focus after its callback queue drains.
        DispatcherQueue.TryEnqueue(() => SportsReplaySearch.Focus(FocusState.Programmatic));
        UpdateSportsSelected();
    }

    async Task RefreshSportsReplaysAsync(bool force)
    {
        // Each call takes a new generation so that only the latest refresh applies its results.
        var generation = ++_sportsReplayGeneration;
        SportsReplayStatus.Text = "Checking official free video feeds…";
        try
        {
            var videos = await OfficialReplayClient.GetVideosAsync(force, CancellationToken.None);
            // Results are dropped if a newer refresh started or the user left the sports section.
            if (_activeSection != "sports" || generation != _sportsReplayGeneration) return;
            _sportsReplayVideos = videos;
            UpdateSportsReplayRows();
        }
        catch (Exception)
        {
            // On failure only the generation is checked, and the rows are rebuilt from whatever
            // videos are already cached.
            if (generation != _sportsReplayGeneration) return;
            SportsReplayStatus.Text = "Live feed unavailable. Official provider directory remains accessible.";
            UpdateSportsReplayRows();
        }
    }

    void SportsReplaySearchChanged(object sender, TextChangedEventArgs e) => UpdateSportsReplayRows();
    void SportsReplayFilterChanged(object sender, SelectionChangedEventArgs e) => UpdateSportsReplayRows();

    void UpdateSportsReplayRows()
    {
        // ComboBox.Items can be unavailable while XAML is still wiring its source. Bind only concrete collections so
        // filter callbacks cannot overwrite ItemsSource or hide an item's DataTemplate behind CollectionViewGroup.
        if (_sportsReplayFiltersLoading || SportsReplayView.Visibility != Visibility.Visible) return;
        var sport = SportsReplaySport.SelectedItem as string ?? "All Sports";
        var kind = SportsReplayType.SelectedItem as string ?? "All Videos";
        var search = SportsReplaySearch.Text.Trim();

        // Keep the cached public directory synchronous, but never let selecting category data
        // stall the UI. Player projection and provider playback remain outside this path.
        var videos = _sportsReplayVideos
            .Where(v => (sport == "All Sports" || v.Sport == sport) &&
                ((kind is "All Videos" or "Official Catalogs") ||
                 (kind == "Full Replays" && v.Kind == "Replay") ||
                 (kind == "Highlights" && v.Kind == "Highlights")) &&
                (search.Length == 0 || (v.Title + " " + v.Provider + " " + v.Sport).Contains(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // The kind test always passes for the four offered kinds. The search narrows catalogs only
        // when some video matched. For example, searching "Lakers" with no matching video shows
        // every catalog for the chosen sport together with the "No exact replay" note.
        var catalogs = OfficialSportsReplayService.Directory
            .Where(v => (sport == "All Sports" || v.Sport == sport) &&
                (kind is "All Videos" or "Official Catalogs" or "Full Replays" or "Highlights") &&
                (search.Length == 0 || videos.Count == 0 || (v.Title + " " + v.Sport).Contains(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // "Official Catalogs" lists catalogs only; every other kind lists videos first, then
        // catalogs.
        var visible = kind == "Official Catalogs" ? catalogs : videos.Concat(catalogs).ToList();
        SportsReplayList.ItemsSource = visible;
        SportsReplayStatus.Text = $"{videos.Count} free published videos · {catalogs.Count} official catalogs" +
            (search.Length > 0 && videos.Count == 0 ? " · No exact replay found; showing available providers" : "");
    }

    /// <summary>
    /// Setting the search text rebuilds rows through TextChanged. The awaited refresh then ensures
    /// _sportsReplayVideos is current before looking for a Replay item with an https URL that
    /// matches the entry's URL or title.
    /// </summary>
    async void SportsReplayChosen(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not SportsReplayEntry entry) return;
        SportsReplaySearch.Text = entry.Title;
        await RefreshSportsReplaysAsync(false);
        UpdateSportsReplayRows();
        var replay = _sportsReplayVideos.FirstOrDefault(v =>
            v.Kind == "Replay" && v.Url.StartsWith("https://", StringComparison.Ordinal) && (v.Url == entry.Url || v.Title == entry.Title));
        if (replay is null)
        {
            SportsReplayStatus.Text = "No managed replay/full-game item is published for this event yet. Browse the official provider catalogs only where playback is supported.";
            return;
        }
        OpenSportsReplay(replay);
    }

    /// <summary>
    /// Requires a session with CanPlayVod, the "streamingBot" permission, and permission to
    /// navigate to vod.
    /// </summary>
    bool BotAllowed() => _session is { CanPlayVod: true } session && session.Allows("streamingBot") && CanNavigate("vod");

    void UpdateBotCatalog()
    {
        // The catalog is cleared first, so a disallowed session is left with an empty list.
        _botCatalog.Clear();
        var term = BotCatalogFilter.Text.Trim();
        if (!BotAllowed()) { BotLandingStatus.Text = "Streaming Bot is disabled for this service."; return; }
        foreach (var item in _vod.Where(v => term.Length == 0 || v.Title.Contains(term, StringComparison.OrdinalIgnoreCase))) _botCatalog.Add(item);
        BotLandingStatus.Text = $"{_botCatalog.Count} authorized title(s). Select one to open its VOD detail screen.";
    }

    void BotCatalogFilterChanged(object sender, TextChangedEventArgs e) => UpdateBotCatalog();
    /// <summary>
    /// Resetting the selection to null lets the same title be chosen again; the SelectionChanged
    /// this raises exits at the type check.
    /// </summary>
    void BotCatalogChosen(object sender, SelectionChangedEventArgs e)
    {
        if (BotCatalogList.SelectedItem is not VodItem item) return;
        BotCatalogList.SelectedItem = null;
        ShowVodDetails(item, false);
    }

    /// <summary>
    /// Series need a valid episode selection; if DeepEpisodeSelection returns null it has already
    /// written the error and nothing starts. Movies search S0/E0. This passes false where the deep
    /// handlers pass true.
    /// </summary>
    void StartBotFromDetails(object sender, RoutedEventArgs e)
    {
        if (_detailsItem is null) return;
        if (IsSeries(_detailsItem))
        {
            if (DeepEpisodeSelection() is var selection && selection.HasValue)
                BeginBotSearch(_detailsItem, false, selection.Value.Season, selection.Value.Episode);
        }
        else BeginBotSearch(_detailsItem, false, 0, 0);
    }

    (int Season, int Episode)? DeepEpisodeSelection()
    {
        int season = 0, episode = 0;
        // Season must be 0 or more and episode 1 or more; short-circuiting leaves episode at 0 if
        // the season is invalid.
        var parsed = int.TryParse(BotSeasonBox.Text, out season) && season >= 0
            && int.TryParse(BotEpisodeBox.Text, out episode) && episode >= 1;
        // Example with S2E5 picked: boxes "1"/"1" give (2,5), boxes "3"/"4" give (3,4), and
        // invalid boxes give (2,5).
        if (BotEpisodePicker.SelectedItem is SeriesEpisode picked)
        {
            // Only the untouched S1/E1 placeholder follows a browsed episode. Any other valid
            // numeric input is searched exactly as entered.
            return parsed && (season != 1 || episode != 1) && (season != picked.Season || episode != picked.Number)
                ? (season, episode)
                : (picked.Season, picked.Number);
        }
        if (parsed) return (season, episode);
        DetailsEpisodesStatus.Text = "Enter a valid season (0 or greater) and episode (1 or greater).";
        return null;
    }

    void StartDeepFromDetails(object sender, RoutedEventArgs e)
    {
        if (_detailsItem is null) return;
        // Every TV title uses the concrete season/episode controls. Browsing still defaults to the
        // first Episode Guide row; a changed number remains an exact request. Movies use exact S0/E0 lookup.
        if (IsSeries(_detailsItem))
        {
            if (DeepEpisodeSelection() is var selection && selection.HasValue)
                BeginBotSearch(_detailsItem, true, selection.Value.Season, selection.Value.Episode);
        }
        else BeginBotSearch(_detailsItem, true, 0, 0);
    }

    /// <summary>
    /// Series only, and always with the deep flag set to true.
    /// </summary>
    void StartBotEpisode(object sender, RoutedEventArgs e)
    {
        if (_detailsItem is null || !IsSeries(_detailsItem)) return;
        if (DeepEpisodeSelection() is var selection && selection.HasValue)
            BeginBotSearch(_detailsItem, true, selection.Value.Season, selection.Value.Episode);
    }

    /// <summary>
    /// The URL is cleared before stopping, so repeated calls do nothing; StopCurrentAsync is not
    /// awaited.
    /// </summary>
    void ReleaseBotStream()
    {
        if (_botStreamUrl is null) return;
        _botStreamUrl = null; _streamingBot.StopCurrentAsync();
    }

    void ScheduleBotAutoStart(int generation, CancellationToken token)
    {
        // Skips scheduling during deep mode, an existing schedule, an open or prepare in progress,
        // or an active stream. It also skips when every release has been tried, which includes an
        // empty release list because All returns true.
        if (_botDeepMode || _botAutoStartScheduled || _openingBotRelease || _preparingBotPlayback ||
            _botStreamUrl is not null || _botReleases.All(r => _botAttemptedHashes.Contains(r.Hash))) return;
        _botAutoStartScheduled = true;
        _ = RunBotAutoStartAsync(generation, token);
    }

    async Task RunBotAutoStartAsync(int generation, CancellationToken token)
    {
        try
        {
            // After the 850 ms wait the state is checked again, because a stream, a new search or
            // a closed overlay may have arrived meanwhile; the first untried release is then
            // opened.
            await Task.Delay(850, token);
            if (generation != _botGeneration || _botStreamUrl is not null || _openingBotRelease ||
                _preparingBotPlayback || BotSearchOverlay.Visibility != Visibility.Visible) return;
            var release = _botReleases.FirstOrDefault(r => !_botAttemptedHashes.Contains(r.Hash));
            if (release is not null) await OpenBotReleaseAsync(release);
        }
        catch (OperationCanceledException) { }
        finally { _botAutoStartScheduled = false; }
    }

    /// <summary>
    /// Bumping _botGeneration makes any pending auto-start fail its check. The search token is
    /// detached before being cancelled, and an already-disposed source is ignored. Clearing the
    /// attempted hashes lets a later search retry every release.
    /// </summary>
    void CancelBotDiscovery()
    {
        _botGeneration++;
        _botAutoStartScheduled = false;
        _botAttemptedHashes.Clear();
        var cancellation = _botSearchCancel; _botSearchCancel = null;
        try { cancellation?.Cancel(); } catch (ObjectDisposedException) { }
        try { _botPlaybackCancel?.Cancel(); } catch (ObjectDisposedException) { }
    }
}

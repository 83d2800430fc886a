/*
 * Runs the series half of a VOD details page. It lazily builds an episode preview card above the
 * episode list, loads one season's episodes, keeps the preview, the bot picker and the prev/next
 * buttons in step with the list's selection, and starts playback only after re-validating the
 * session. Values such as the session, _detailGeneration, _episodeLoadGeneration and
 * _viewerGeneration are captured before each await and compared after it. That way, results for a
 * closed page, another item, a swapped session or a newer season request are dropped. Closing the
 * page bumps those counters, clears the episode state and queues focus back onto the card the page
 * was opened from.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the card once; later calls return at once because the card field is set. If
    /// DetailsEpisodeList is not directly inside a StackPanel, nothing is built and the fields stay
    /// null, so UpdateDetailEpisodePreview then only records the selected episode.
    /// </summary>
    void EnsureDetailEpisodePreview()
    {
        if (_detailEpisodePreviewCard is not null || DetailsEpisodeList.Parent is not StackPanel panel) return;

        var content = new StackPanel { Spacing = 9 };
        _detailEpisodeCounter = new TextBlock { Foreground = EpisodeUiBrush(255, 244, 243, 251), FontWeight = FontWeights.Bold, FontSize = 16 };
        _detailEpisodeTitle = new TextBlock { Foreground = EpisodeUiBrush(255, 211, 167, 255), FontWeight = FontWeights.SemiBold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        _detailEpisodeSynopsisButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 10, 12, 10),
            Background = EpisodeUiBrush(85, 17, 27, 53),
            BorderBrush = EpisodeUiBrush(102, 108, 121, 163),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        // The handler reads _detailPreviewEpisode when clicked, not when built, so it always shows
        // whichever episode is previewed at that moment; a blank description opens no dialog.
        _detailEpisodeSynopsisButton.Click += async (_, _) =>
        {
            if (_detailPreviewEpisode is not { } episode || string.IsNullOrWhiteSpace(episode.Description)) return;
            var dialog = new ContentDialog { XamlRoot = VodDetailOverlay.XamlRoot, Title = "EPISODE DESCRIPTION" };
            dialog.Content = new ScrollViewer { MaxHeight = 450, Content = new TextBlock { Text = episode.Description, TextWrapping = TextWrapping.Wrap, FontSize = 15 } };
            dialog.CloseButtonText = Ui("CLOSE");
            await ShowBrilaVanDialogAsync(dialog);
        };

        // Prev and next change the list's selection rather than the preview itself, so the list
        // stays the single source of the current episode.
        _detailEpisodePrevButton = EpisodeControlButton("◀", 50);
        _detailEpisodeNextButton = EpisodeControlButton("▶", 50);
        _detailEpisodePlayButton = EpisodeControlButton("PLAY EPISODE", 152);
        _detailEpisodePrevButton.Click += (_, _) => MoveDetailEpisode(-1);
        _detailEpisodeNextButton.Click += (_, _) => MoveDetailEpisode(1);
        // The item and episode are read at click time; PlayDetailEpisode repeats the session and
        // page checks itself.
        _detailEpisodePlayButton.Click += async (_, _) =>
        {
            if (_detailsItem is not null && _detailPreviewEpisode is not null) await PlayDetailEpisode(_detailsItem, _detailPreviewEpisode);
        };
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        controls.Children.Add(_detailEpisodePrevButton);
        controls.Children.Add(_detailEpisodeNextButton);
        controls.Children.Add(_detailEpisodePlayButton);

        // The frame is 248 wide to match the grid's first column, and UniformToFill crops stills
        // of other aspect ratios to fill the frame.
        _detailEpisodeStillImage = new Image { Width = 244, Height = 138, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var stillFrame = new Border
        {
            Width = 248,
            Height = 142,
            CornerRadius = new CornerRadius(10),
            Background = EpisodeUiBrush(255, 17, 27, 48),
            BorderBrush = EpisodeUiBrush(120, 119, 130, 179),
            BorderThickness = new Thickness(1),
            Child = _detailEpisodeStillImage
        };

        var copy = new StackPanel { Spacing = 9 };
        copy.Children.Add(_detailEpisodeCounter);
        copy.Children.Add(_detailEpisodeTitle);
        copy.Children.Add(_detailEpisodeSynopsisButton);
        copy.Children.Add(controls);

        var inner = new Grid { ColumnSpacing = 16 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(248) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(stillFrame, 0);
        Grid.SetColumn(copy, 1);
        inner.Children.Add(stillFrame);
        inner.Children.Add(copy);
        content.Children.Add(inner);

        _detailEpisodePreviewCard = new Border
        {
            Background = EpisodeUiBrush(180, 13, 21, 39),
            BorderBrush = EpisodeUiBrush(105, 100, 115, 156),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12),
            Child = content,
            Visibility = Visibility.Collapsed
        };

        // Inserting at the list's own index places the card directly above it; the index check
        // guards against the list having left the panel.
        var index = panel.Children.IndexOf(DetailsEpisodeList);
        if (index >= 0) panel.Children.Insert(index, _detailEpisodePreviewCard);
    }

    /// <summary>
    /// Shared look for the three preview buttons; minWidth keeps the arrow buttons at 50 while the
    /// play button gets 152 for its label.
    /// </summary>
    static Button EpisodeControlButton(string label, double minWidth)
    {
        return new Button
        {
            Content = label,
            Height = 42,
            MinWidth = minWidth,
            Padding = new Thickness(15, 6, 15, 6),
            CornerRadius = new CornerRadius(9),
            Background = EpisodeUiBrush(230, 35, 42, 73),
            Foreground = EpisodeUiBrush(255, 255, 255, 255),
            BorderBrush = EpisodeUiBrush(160, 124, 128, 188),
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold
        };
    }

    /// <summary>
    /// Steps by position in _detailsEpisodes, not by episode number: with the preview at index 3,
    /// delta -1 selects index 2. A target past either end is ignored, so the first and last
    /// episodes stay put. If the preview is not in the list, IndexOf gives -1, so delta +1 selects
    /// the first episode.
    /// </summary>
    void MoveDetailEpisode(int delta)
    {
        if (_detailPreviewEpisode is null) return;
        var target = _detailsEpisodes.IndexOf(_detailPreviewEpisode) + delta;
        if (target >= 0 && target < _detailsEpisodes.Count) DetailsEpisodeList.SelectedItem = _detailsEpisodes[target];
    }

    void UpdateDetailEpisodePreview()
    {
        // The card is ensured first, but the selected episode is still recorded even when the card
        // could not be built, so the synopsis, play and move handlers keep working on it.
        EnsureDetailEpisodePreview();
        var episode = DetailsEpisodeList.SelectedItem as SeriesEpisode;
        _detailPreviewEpisode = episode;
        if (_detailEpisodePreviewCard is null) return;
        _detailEpisodePreviewCard.Visibility = episode is null ? Visibility.Collapsed : Visibility.Visible;
        if (episode is null)
        {
            // Clearing the still keeps the previous season's image from showing when the card next
            // becomes visible.
            if (_detailEpisodeStillImage is not null) _detailEpisodeStillImage.Source = null;
            return;
        }
        if (_detailEpisodeStillImage is not null) _detailEpisodeStillImage.Source = Artwork(episode.StillUrl);
        var index = _detailsEpisodes.IndexOf(episode);
        // The counter uses the episode's own number over the list count, so "Episode 5 of 10" can
        // differ from the episode's position if numbering has gaps.
        if (_detailEpisodeCounter is not null) _detailEpisodeCounter.Text = $"Episode {episode.Number} of {_detailsEpisodes.Count}";
        if (_detailEpisodeTitle is not null) _detailEpisodeTitle.Text = episode.DisplayTitle;
        if (_detailEpisodeSynopsisButton is not null)
        {
            // The synopsis content is rebuilt on every update even when the button is collapsed
            // for a blank description.
            _detailEpisodeSynopsisButton.Visibility = string.IsNullOrWhiteSpace(episode.Description) ? Visibility.Collapsed : Visibility.Visible;
            var line = new StackPanel { Spacing = 7 };
            line.Children.Add(new TextBlock { Text = episode.Description, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = EpisodeUiBrush(255, 188, 199, 221) });
            line.Children.Add(new TextBlock { Text = Ui("READ FULL EPISODE DESCRIPTION  ·  OK"), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = EpisodeUiBrush(255, 255, 255, 255) });
            _detailEpisodeSynopsisButton.Content = line;
        }
        // With 10 episodes, index 0 disables prev and index 9 disables next; an episode missing
        // from the list (index -1) disables both.
        if (_detailEpisodePrevButton is not null) _detailEpisodePrevButton.IsEnabled = index > 0;
        if (_detailEpisodeNextButton is not null) _detailEpisodeNextButton.IsEnabled = index >= 0 && index < _detailsEpisodes.Count - 1;
        if (_detailEpisodePlayButton is not null)
        {
            // Trial sessions hide the button. With a null session the button is visible but
            // disabled, because IsTrial and CanPlayVod both compare false to true.
            _detailEpisodePlayButton.Visibility = _session?.IsTrial == true ? Visibility.Collapsed : Visibility.Visible;
            _detailEpisodePlayButton.IsEnabled = _session?.CanPlayVod == true;
        }
    }

    void ShowAvailableSeasons(VodItem item)
    {
        // Season number 0 is treated as specials and appears only while the specials toggle is on.
        var allowed = _allDetailSeasons.Where(x => x.Number != 0 || _detailShowSpecials).ToList();
        // The flag makes DetailsSeasonChanged ignore the ItemsSource and SelectedItem changes
        // below, so episodes load once, at the end, rather than per change.
        _changingDetailSeasons = true;
        DetailsSeasonPicker.ItemsSource = allowed;
        // The requested season comes from the saved episode cursor for this item, else season 1.
        var requested = _lastSelectedEpisode.TryGetValue(ProgressKey(item), out var progress) ? progress.Season : 1;
        // Fallback order is the requested season, then the first non-special season, then any
        // season (for example when only specials exist). An empty list leaves no selection, which
        // leads to the status message.
        DetailsSeasonPicker.SelectedItem = allowed.FirstOrDefault(x => x.Number == requested) ?? allowed.FirstOrDefault(x => x.Number > 0) ?? allowed.FirstOrDefault();
        _changingDetailSeasons = false;
        UpdateDetailSeasonPills();
        // The load is started without awaiting; it carries the current detail generation so a
        // closed or reopened page discards the result.
        if (DetailsSeasonPicker.SelectedItem is SeriesSeason selected) _ = LoadDetailEpisodes(item, selected.Number, _detailGeneration);
        else DetailsEpisodesStatus.Text = "No season metadata is available for this series.";
    }

    void DetailsToggleSpecials(object sender, RoutedEventArgs e)
    {
        if (_detailsItem is not { } item || !IsSeries(item)) return;
        // Rebuilding the season list can change the selected season, for example away from season
        // 0 when specials are hidden, and that reloads episodes.
        _detailShowSpecials = !_detailShowSpecials;
        DetailsSpecialsButton.Content = _detailShowSpecials ? "HIDE SPECIALS" : "SHOW SPECIALS";
        ShowAvailableSeasons(item);
    }

    void DetailsSeasonChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made inside ShowAvailableSeasons, non-series items and a cleared picker.
        if (_changingDetailSeasons || _detailsItem is not { } item || !IsSeries(item) || DetailsSeasonPicker.SelectedItem is not SeriesSeason season) return;
        UpdateDetailSeasonPills();
        _ = LoadDetailEpisodes(item, season.Number, _detailGeneration);
    }

    async Task LoadDetailEpisodes(VodItem item, int season, int detailGeneration)
    {
        // Each call takes a new request number. A later call or HideVodDetails raises the counter,
        // so this call's results fail the check after the await.
        var request = ++_episodeLoadGeneration;
        // The old season's episodes and preview are cleared before the await so they are not shown
        // while the new season loads.
        _detailsEpisodes.Clear();
        DetailsEpisodeList.SelectedItem = null;
        UpdateDetailEpisodePreview();
        DetailsEpisodesStatus.Text = $"Loading Season {season}...";
        try
        {
            var episodes = await _api.GetSeriesEpisodes(item, season, VodMetadataLanguage);
            // Drops the result if a newer season request started, the page was closed or reopened,
            // or another item is now shown.
            if (request != _episodeLoadGeneration || detailGeneration != _detailGeneration || _detailsItem != item) return;
            foreach (var episode in episodes) _detailsEpisodes.Add(episode);
            BotEpisodePicker.SelectedItem = episodes.FirstOrDefault();
            if (episodes.Count > 0)
            {
                // Reselects the saved episode when the cursor's season and number match one
                // returned; otherwise the first episode is selected.
                DetailsEpisodeList.SelectedItem = episodes.FirstOrDefault(ep => _lastSelectedEpisode.TryGetValue(ProgressKey(item), out var progress) && progress.Season == ep.Season && progress.Episode == ep.Number) ?? episodes[0];
            }
            UpdateDetailEpisodePreview();
            DetailsEpisodesStatus.Text = episodes.Count == 0 ? "No episodes returned for this season." : $"Season {season}  •  {episodes.Count} episodes  •  {(_session?.IsTrial == true ? "select an episode to view details" : "select an episode to play")}";
        }
        catch (Exception ex)
        {
            // Errors are reported only for a request that is still current, so a stale failure
            // cannot overwrite a newer status.
            if (request == _episodeLoadGeneration && detailGeneration == _detailGeneration && _detailsItem == item)
                DetailsEpisodesStatus.Text = "Episodes unavailable: " + SafeError(ex);
        }
    }

    void DetailsEpisodeSelected(object sender, SelectionChangedEventArgs e)
    {
        // Keeps the bot picker on the same episode as the list.
        if (DetailsEpisodeList.SelectedItem is SeriesEpisode episode) BotEpisodePicker.SelectedItem = episode;
        UpdateDetailEpisodePreview();
    }

    async void DetailsEpisodeClicked(object sender, ItemClickEventArgs e)
    {
        // A click plays at once; PlayDetailEpisode checks the session and whether the page is
        // still current.
        if (e.ClickedItem is SeriesEpisode episode && _detailsItem is { } item) await PlayDetailEpisode(item, episode);
    }

    async void DetailsEpisodeKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter, Space or GamepadA plays the selected episode, but only when the session allows
        // VOD; other keys keep their normal routing.
        if (_session?.CanPlayVod != true || e.Key is not (VirtualKey.Enter or VirtualKey.Space or VirtualKey.GamepadA)) return;
        if (DetailsEpisodeList.SelectedItem is not SeriesEpisode episode || _detailsItem is not { } item) return;
        // Marks the key handled before the await so it is not routed further.
        e.Handled = true;
        await PlayDetailEpisode(item, episode);
    }

    async Task PlayDetailEpisode(VodItem item, SeriesEpisode episode)
    {
        // The session, viewer generation and provider are captured before any await, so playback
        // uses the provider chosen when play was requested, and later changes can be detected.
        var requestedSession = _session;
        if (requestedSession is null || !requestedSession.CanPlayVod || _detailsItem != item || !ViewingProfileReady()) return;
        var viewerGeneration = _viewerGeneration;
        var chosenProvider = _detailsSelectedProvider;
        DetailsEpisodesStatus.Text = $"Checking access for S{episode.Season:D2}E{episode.Number:D2}...";
        try
        {
            // A false result or a revocation exception blocks playback only if the validated
            // session is still the active one; other errors just show a status and stop.
            if (!await _api.Validate(requestedSession)) { if (ReferenceEquals(requestedSession, _session)) BlockRevoked("VOD authorization revoked."); return; }
        }
        catch (BrilaVanSessionRevokedException ex) { if (ReferenceEquals(requestedSession, _session)) BlockRevoked(ex.UserMessage); return; }
        catch (Exception ex) { DetailsEpisodesStatus.Text = "Access verification failed: " + SafeError(ex); return; }
        // After validation, playback is abandoned if the session was replaced, the page moved to
        // another item, or the viewer generation changed.
        if (!ReferenceEquals(_session, requestedSession) || _detailsItem != item || viewerGeneration != _viewerGeneration) return;
        // The permission is checked again after validation.
        if (!requestedSession.CanPlayVod) { DetailsEpisodesStatus.Text = "VOD access is not enabled for this account."; return; }
        // The current playback position is saved before the cursor moves to this episode.
        SavePlaybackPosition(false);
        // This cursor, keyed by ProgressKey, is what ShowAvailableSeasons and LoadDetailEpisodes
        // use to reopen on this season and episode.
        _lastSelectedEpisode[ProgressKey(item)] = (episode.Season, episode.Number);
        SaveSeriesCursors();
        await StartSmartScanForItemAsync(item, episode.Season, episode.Number, chosenProvider);
        // The details page is hidden only if the scan left the player visible and no newer viewer
        // request started meanwhile.
        if (viewerGeneration == _viewerGeneration && PlayerPanel.Visibility == Visibility.Visible) HideVodDetails();
    }

    void CloseVodDetails(object sender, RoutedEventArgs e) => BackFromVodDetails();

    /// <summary>The poster card a details page was opened from, per section; <see cref="Presentation"/> gets the focus back.</summary>
    private sealed record VodCard(Control Presentation);
    /// <summary>
    /// One map per section; BackFromVodDetails chooses the map by _activeSection and looks up the
    /// remembered item in it.
    /// </summary>
    private readonly Dictionary<VodItem, VodCard> _vodCards = new(), _movieCards = new(), _seriesCards = new();
    private readonly Dictionary<string, VodCard> _top10PersonCards = new();

    /// <summary>Focus goes to the section's own navigation button.</summary>
    void RestorePrimaryFocus(string section) => RestoreDetailFocus(_detailGeneration, section, null);

    void BackFromVodDetails()
    {
        // The origin and section are captured first because HideVodDetails clears
        // _vodDetailFocusOrigin.
        var origin = _vodDetailFocusOrigin;
        var section = _activeSection;
        HideVodDetails();
        var generation = _detailGeneration;
        // Focus is restored on a later dispatcher pass. The captured generation and section abort
        // it if another details page, person view or drawer opened in the meantime.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (generation != _detailGeneration || _activeSection != section || IsPersonDetailVisible || IsDeepLinkDrawerOpen || IsDetailsVisible) return;
            // The remembered origin is used only while its element is still loaded; otherwise
            // focus goes to the section's navigation button.
            if (origin is { } remembered && remembered.Focus.IsLoaded)
            {
                // Top-10 cards are looked up by the remembered section string instead of the item.
                // If no card matches, primary focus is restored only when the remembered element
                // has lost focus, so a still-focused origin is left alone.
                if (section == "home" && _vodCards.TryGetValue(remembered.Item, out var homeVisual))
                    homeVisual.Presentation.Focus(FocusState.Programmatic);
                else if (section == "vod" && _movieCards.TryGetValue(remembered.Item, out var movieVisual))
                    movieVisual.Presentation.Focus(FocusState.Programmatic);
                else if (section == "series" && _seriesCards.TryGetValue(remembered.Item, out var seriesVisual))
                    seriesVisual.Presentation.Focus(FocusState.Programmatic);
                else if (section == "top10" && !string.IsNullOrWhiteSpace(remembered.Section) && _top10PersonCards.TryGetValue(remembered.Section, out var personVisual))
                    personVisual.Presentation.Focus(FocusState.Programmatic);
                else if (remembered.Focus.FocusState == FocusState.Unfocused) RestorePrimaryFocus(section);
                return;
            }
            RestorePrimaryFocus(section);
        });
    }

    void HideVodDetails()
    {
        _vodDetailFocusOrigin = null;
        CloseDeepLinkDrawer();
        HidePersonDetails();
        _detailsMetadataOnly = false;
        // Bumping both counters makes pending episode loads, playback checks and queued focus work
        // from this page discard their results.
        _detailGeneration++; _episodeLoadGeneration++;
        VodDetailOverlay.Visibility = Visibility.Collapsed;
        _detailsItem = null; _detailsEpisodes.Clear(); _detailsMoreTitles.Clear();
        // Back on home without the player, the featured artwork reloads under a new token so any
        // older artwork load is superseded.
        if (_activeSection == "home" && PlayerPanel.Visibility != Visibility.Visible && _featuredVod is not null && _session is not null)
        {
            var featured = _featuredVod;
            var token = ++_featuredArtworkGeneration;
            LoadFeaturedArtwork(featured, token);
        }
    }
}

/*
 * Fills the movie and series details overlay in two stages. ShowVodDetails first resets every
 * panel synchronously from the catalog item, then starts LoadDetailSeasons (series only) and
 * LoadDetailMetadata without awaiting them. Both loaders capture the generation number that
 * ShowVodDetails assigned, and they drop their results once _detailGeneration or the shown item
 * has moved on, so a slow reply cannot overwrite a newer title. Metadata adds ratings, extra
 * facts, credits, recommendations and a trailer URL, from which the trailer button is rebuilt. The
 * season pills mirror DetailsSeasonPicker and select seasons through it.
 */
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{
    private async Task LoadDetailMetadata(Models.VodItem item, int generation)
    {
        try
        {
            // The language is read before the await so the check below can tell whether the user
            // switched metadata language while the request was running.
            var language = VodMetadataLanguage;
            var metadata = await _api.GetVodDetailMetadata(item, language);
            // This is the stale-result guard: every ShowVodDetails call increments
            // _detailGeneration, so a reply for an earlier open returns here without touching the
            // UI.
            if (generation != _detailGeneration || _detailsItem != item || _session is null ||
                language != VodMetadataLanguage) return;

            // A localized title replaces the catalog title only outside en-US, and only when it is
            // non-empty.
            if (language != "en-US" && metadata.Title.Length > 0)
                DetailsTitle.Text = metadata.Title;
            DetailsMetadataStatus.Text = "";
            // Rebuilds the summary line and drops blank parts at the join. For example, year
            // "2019", rating 7.46, 12345 votes and runtime 118 give "2019 • MOVIE • ★ 7.5/10
            // (12,345) • 118 min" (MOVIE as returned by Ui, with digit grouping that depends on
            // the current culture).
            var parts = new List<string> { item.Year, Ui(IsSeries(item) ? "SERIES" : "MOVIE") };
            if (metadata.Rating > 0)
                parts.Add($"★ {metadata.Rating:0.0}/10" + (metadata.Votes > 0 ? $" ({metadata.Votes:N0})" : ""));
            if (metadata.RuntimeMinutes > 0)
                parts.Add($"{metadata.RuntimeMinutes} min");
            DetailsMetadata.Text = string.Join("   •   ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
            // The progress display is redrawn with the real runtime, so the percent is computed
            // from the title's duration instead of the fixed fallback used before metadata
            // arrived.
            if (_watchPositions.TryGetValue(this.ProgressKey(item), out var resumeMillis)
                && resumeMillis >= ResumeMinimumMs)
                UpdateDetailsWatchProgress(item, resumeMillis, metadata.RuntimeMinutes);

            // Genres and tagline are stored but kept collapsed here.
            DetailsGenres.Text = metadata.Genres;
            DetailsGenres.Visibility = Visibility.Collapsed;
            DetailsTagline.Text = metadata.Tagline;
            DetailsTagline.Visibility = Visibility.Collapsed;
            if (metadata.BackdropUrl.Length > 0)
                DetailsArtwork.Source = Artwork(metadata.BackdropUrl);
            if (!string.IsNullOrWhiteSpace(metadata.Description))
            {
                DetailsFullDescription.Text = metadata.Description;
                // In en-US the catalog description stays as the synopsis unless it is blank; the
                // full description always takes the metadata text.
                if (language != "en-US" || string.IsNullOrWhiteSpace(item.Description))
                    DetailsSynopsis.Text = metadata.Description;
            }

            var extra = new List<string>();
            if (metadata.ReleaseDate.Length > 0) extra.Add("Released: " + metadata.ReleaseDate);
            // A date is kept only if it parses exactly as yyyy-MM-dd and falls after today, stored
            // as local midnight with the current offset. For example, a future "2030-05-01" is
            // kept, while "2030-5-1" or any past date gives null. The reminder button is then
            // refreshed from this value.
            _detailsReleaseDate = System.DateTime.TryParseExact(
                    metadata.ReleaseDate,
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var parsedReleaseDate)
                    && parsedReleaseDate.Date > System.DateTime.Today
                ? new System.DateTimeOffset(parsedReleaseDate.Date, System.DateTimeOffset.Now.Offset)
                : null;
            UpdateReleaseReminderButton();
            if (metadata.Status.Length > 0) extra.Add("Status: " + metadata.Status);
            // The original title is listed only when it differs from the catalog title, ignoring
            // case.
            if (metadata.OriginalTitle.Length > 0 && !metadata.OriginalTitle.Equals(item.Title, StringComparison.OrdinalIgnoreCase))
                extra.Add("Original title: " + metadata.OriginalTitle);
            if (metadata.Language.Length > 0) extra.Add("Original language: " + metadata.Language.ToUpperInvariant());
            if (metadata.Country.Length > 0) extra.Add("Origin: " + metadata.Country);
            if (metadata.SeasonCount > 0) extra.Add($"Seasons: {metadata.SeasonCount}");
            if (metadata.EpisodeCount > 0) extra.Add($"Episodes: {metadata.EpisodeCount}");
            if (metadata.Creators.Length > 0) extra.Add("Created by: " + metadata.Creators);
            if (metadata.Networks.Length > 0) extra.Add("Networks: " + metadata.Networks);
            DetailsExtraMetadata.Text = string.Join("    •    ", extra);

            // ShowVodDetails cleared both credit collections before starting this load, so
            // appending here does not mix in another title's credits.
            foreach (var credit in metadata.Cast) _detailsCast.Add(credit);
            foreach (var credit in metadata.Crew) _detailsCrew.Add(credit);
            // Reapplies the selected tab now that credits are present.
            SetDetailsTab(_detailsSelectedTab);
            if (metadata.RecommendedIds.Count > 0)
            {
                // Maps each recommended id to its position in the list. A repeated id makes
                // ToDictionary throw, which ends in the catch block's status message.
                var rank = metadata.RecommendedIds
                    .Select((id, index) => (id, index))
                    .ToDictionary(entry => entry.id, entry => entry.index);
                // Picks catalog entries of the same kind (series or movie), other than this item,
                // whose ExternalId parses to a recommended id, ordered by rank. For example, with
                // RecommendedIds [50, 10], the entry with ExternalId "10" follows the one with
                // "50".
                var recommendations = _vod
                    .Where(v => v.Id != item.Id && IsSeries(v) == IsSeries(item)
                        && long.TryParse(v.ExternalId, out var id) && rank.ContainsKey(id))
                    .OrderBy(v => rank[long.Parse(v.ExternalId)])
                    .Take(24)
                    .ToList();
                if (recommendations.Count > 0)
                {
                    // Recommendations go first, followed by the earlier similar-titles list minus
                    // anything already recommended by poster key, capped at 24 in total.
                    var recommendedIds = recommendations.Select(VodPosterKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var fallback = _detailsMoreTitles.Where(v => !recommendedIds.Contains(VodPosterKey(v))).ToList();
                    _detailsMoreTitles.Clear();
                    foreach (var recommendation in recommendations.Concat(fallback).DistinctBy(VodPosterKey).Take(24))
                        _detailsMoreTitles.Add(recommendation);
                }
            }
            _detailsTrailerUrl = metadata.TrailerUrl;
            UpdateDetailsTrailerButton();
            SetDetailsTab(_detailsSelectedTab);
        }
        catch (Exception e)
        {
            // An error is shown only if this load is still the current one for the same item.
            if (generation == _detailGeneration && _detailsItem == item)
                DetailsMetadataStatus.Text = "Additional metadata unavailable: " + SafeError(e);
        }
    }

    /// <summary>
    /// Starts a YouTube trailer in the in-app web player. It does nothing unless a session exists
    /// and the details overlay is showing.
    /// </summary>
    private async void OpenDetailsTrailer(object sender, RoutedEventArgs e)
    {
        if (_session is null || VodDetailOverlay.Visibility != Visibility.Visible) return;
        // If the stored URL yields no YouTube id, the method returns silently.
        var youtubeId = TrailerYouTubeId(_detailsTrailerUrl);
        if (youtubeId is null) return;
        try
        {
            // The browser is made ready before current playback is torn down. An initialization
            // failure therefore leaves the running stream alone and only reports in the footer.
            await EnsureBrilaVanBrowserAsync(WebPlayer);
            // The position is saved before the player stops, so resume data reflects where
            // playback was.
            SavePlaybackPosition();
            _player?.Stop();
            StopVodProviderMyBot();
            ReleaseBotStream();
            VideoSurface.Visibility = Visibility.Visible;
            WebPlayer.Visibility = Visibility.Visible;
            if (WebPlayer.CoreWebView2 is not null) WebPlayer.CoreWebView2.IsMuted = false;
            if (WebPlayer.CoreWebView2 is null) throw new InvalidOperationException("Trailer player could not initialize.");
            NavigateYouTubeEmbed(WebPlayer.CoreWebView2, youtubeId, false);
            NowPlaying.Text = (_detailsItem?.Title ?? "BrilaVan OTT") + " · Trailer";
            PlayerStatus.Text = "Trailer · in-app playback";
            // Once the embed is navigating, the details overlay is hidden and the window switches
            // to playback mode.
            HideVodDetails();
            EnterPlaybackMode();
        }
        catch (Exception ex)
        {
            Footer.Text = "Trailer unavailable: " + SafeError(ex);
        }
    }

    /// <summary>
    /// The trailer button lives in the same StackPanel as the play button. Buttons tagged "trailer"
    /// are removed first, so repeated calls leave at most one. ToList copies the matches so removal
    /// does not change the collection being enumerated.
    /// </summary>
    private void UpdateDetailsTrailerButton()
    {
        if (DetailsPlayButton.Parent is not StackPanel actions) return;
        foreach (var old in actions.Children.OfType<Button>().Where(b => b.Tag is "trailer").ToList())
            actions.Children.Remove(old);
        if (TrailerYouTubeId(_detailsTrailerUrl) is null) return;
        var trailer = new Button { Content = Ui("TRAILER"), Tag = "trailer" };
        trailer.Click += OpenDetailsTrailer;
        actions.Children.Add(trailer);
    }

    private void UpdateDetailsWatchProgress(Models.VodItem item, long resumeMillis, int runtimeMinutes = 0)
    {
        // Resume points of 15 seconds or less hide the progress display entirely.
        if (resumeMillis <= 15_000)
        {
            DetailsWatchProgressText.Visibility = Visibility.Collapsed;
            DetailsWatchProgressBar.Visibility = Visibility.Collapsed;
            DetailsWatchProgressBar.Value = 0;
            return;
        }
        var percent = 0d;
        if (runtimeMinutes > 0)
        {
            // For example, 30 minutes into a 118-minute title gives 1,800,000 / 7,080,000 × 100 ≈
            // 25.4, shown as "25% watched". Positions past the runtime clamp to 99.
            var durationMs = runtimeMinutes * 60_000d;
            if (durationMs > 0)
                percent = Math.Clamp(resumeMillis / durationMs * 100d, 0, 99);
        }
        // Without a runtime, a fixed 13% is displayed.
        if (percent <= 0)
            percent = 13;
        // Math.Max keeps a small positive percent, such as 0.3, from rendering as "0% watched".
        DetailsWatchProgressText.Text = $"{Math.Max(1, Math.Round(percent))}% watched";
        DetailsWatchProgressBar.Value = percent;
        DetailsWatchProgressText.Visibility = Visibility.Visible;
        DetailsWatchProgressBar.Visibility = Visibility.Visible;
    }

    private void ShowVodDetails(Models.VodItem item, bool metadataOnly = false, Control? focusOrigin = null)
    {
        if (!ViewingProfileReady() || !CanNavigate("vod")) return;
        _detailsMetadataOnly = metadataOnly;
        if (VodDetailOverlay.Visibility != Visibility.Visible)
        {
            // The focus origin is captured only when the overlay opens fresh. Moving between
            // titles inside the overlay keeps the original return target.
            _vodDetailFocusOrigin = focusOrigin is not null ? (focusOrigin, item, _activeSection) : null;
            var cards = _activeSection switch { "home" => _vodCards, "vod" => _movieCards, "series" => _seriesCards, _ => null };
            // The card dictionary for the active section is reduced to the single card that was
            // opened, and only when the origin is a list that contains this item.
            if (cards is not null && focusOrigin is ListViewBase shelf && shelf.ContainerFromItem(item) is Control card)
            {
                cards.Clear();
                cards[item] = new VodCard(card);
            }
        }
        // The new generation invalidates metadata and season loads still running for a previous
        // title. The episode load counter is bumped alongside it.
        var generation = ++_detailGeneration;
        _episodeLoadGeneration++;
        CloseDeepLinkDrawer();
        _detailsItem = item;
        _allDetailSeasons.Clear();
        _detailsEpisodes.Clear();
        DetailsEpisodeList.SelectedItem = null;
        UpdateDetailEpisodePreview();
        _detailShowSpecials = false;
        DetailsEpisodesSection.Visibility = IsSeries(item) && !metadataOnly ? Visibility.Visible : Visibility.Collapsed;
        DetailsSpecialsButton.Visibility = Visibility.Collapsed;
        _changingDetailSeasons = true;
        DetailsSeasonPicker.ItemsSource = null;
        _changingDetailSeasons = false;
        DetailsEpisodesStatus.Text = IsSeries(item) && !metadataOnly ? "Loading season information..." : "";
        DetailsType.Text = Ui(IsSeries(item) ? "ORIGINAL SERIES" : "MOVIE SPOTLIGHT");
        DetailsSectionType.Text = Ui(IsSeries(item) ? "SERIES" : "MOVIES");
        DetailsPageCrumb.Text = Ui(IsSeries(item) ? "SERIES  /  EPISODES" : "MOVIES  /  DETAILS");
        DetailsTitle.Text = item.Title;
        DetailsMetadata.Text = string.Join("   •   ", new[] { item.Year, Ui(IsSeries(item) ? "SERIES" : "MOVIE") }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        DetailsGenres.Text = "";
        DetailsGenres.Visibility = Visibility.Collapsed;
        DetailsTagline.Text = "";
        DetailsTagline.Visibility = Visibility.Collapsed;
        DetailsExtraMetadata.Text = "";
        DetailsMetadataStatus.Text = "Loading title metadata...";
        _detailsCast.Clear();
        _detailsCrew.Clear();
        DetailsCast.Visibility = Visibility.Collapsed;
        DetailsCastHeading.Visibility = Visibility.Collapsed;
        DetailsCrew.Visibility = Visibility.Collapsed;
        DetailsCrewHeading.Visibility = Visibility.Collapsed;
        _detailsTrailerUrl = "";
        UpdateDetailsTrailerButton();
        _detailsReleaseDate = null;
        UpdateReleaseReminderButton();

        // The null-forgiving operator assumes a session exists by this point. Trial accounts lose
        // the player panel and episode clicks.
        var trial = _session!.IsTrial;
        var availableVideo = _session.CanPlayVod;
        DetailsPlayerPanel.Visibility = trial ? Visibility.Collapsed : Visibility.Visible;
        DetailsPlayerChoices.Visibility = metadataOnly || trial ? Visibility.Collapsed : Visibility.Visible;
        DetailsEpisodeList.IsItemClickEnabled = !trial;
        // For metadata-only or trial views, provider selection and player choices are cleared
        // instead of rebuilt.
        if (metadataOnly || trial)
        {
            _detailsSelectedProvider = null;
            DetailsPlayerChoices.Children.Clear();
            DetailsPlayerStatus.Text = "";
        }
        else
        {
            UpdateDetailsPlayerChoices(item);
        }
        DetailsDeepSearchButton.Visibility = BotAllowed() && !metadataOnly ? Visibility.Visible : Visibility.Collapsed;
        BotEpisodeButton.Visibility = BotAllowed() && IsSeries(item) && !metadataOnly ? Visibility.Visible : Visibility.Collapsed;
        BotEpisodePicker.Visibility = BotAllowed() && IsSeries(item) && !metadataOnly ? Visibility.Visible : Visibility.Collapsed;
        BotManualEpisode.Visibility = BotAllowed() && IsSeries(item) && !metadataOnly ? Visibility.Visible : Visibility.Collapsed;
        DetailsSynopsis.Text = string.IsNullOrWhiteSpace(item.Description)
            ? Ui("Description unavailable for this title.")
            : item.Description;
        DetailsFullDescription.Text = DetailsSynopsis.Text;
        _detailsLastTabButton = null;
        // Full series views open on tab 3; everything else opens on tab 0.
        SetDetailsTab(IsSeries(item) && !metadataOnly ? 3 : 0);
        DetailsArtwork.Source = Artwork(item.PosterUrl);
        var favorite = IsFavoriteVod(item);
        DetailsFavoriteButton.IsEnabled = !metadataOnly;
        DetailsFavoriteButton.Content = Ui(favorite ? "IN MY LIST  ✓" : "ADD TO MY LIST");
        // A resume point counts only at or above ResumeMinimumMs. Since no runtime is known yet,
        // the progress display uses the 13% fallback until metadata supplies one.
        var hasResumePoint = _watchPositions.TryGetValue(this.ProgressKey(item), out var resumeMillis)
                              && resumeMillis >= ResumeMinimumMs;
        DetailsResumeInfo.Visibility = hasResumePoint ? Visibility.Visible : Visibility.Collapsed;
        DetailsResumeInfo.Text = hasResumePoint ? "Continue from " + PlayerTime(resumeMillis) : "";
        UpdateDetailsWatchProgress(item, hasResumePoint ? resumeMillis : 0);
        DetailsPlayButton.Content = Ui(IsSeries(item) ? "BROWSE EPISODES" : hasResumePoint ? "RESUME" : "PLAY");
        // Trial users can still browse a series' episodes, but the play button is hidden for
        // movies.
        DetailsPlayButton.Visibility = trial && !IsSeries(item) ? Visibility.Collapsed : Visibility.Visible;
        DetailsPlayButton.IsEnabled = (availableVideo || (trial && IsSeries(item))) && !metadataOnly;
        DetailsSmartScanButton.IsEnabled = availableVideo && !metadataOnly;
        DetailsPartyButton.Visibility = availableVideo && !metadataOnly && CanNavigate("party")
            ? Visibility.Visible : Visibility.Collapsed;
        DetailsPlaybackHint.Text = Ui(trial
            ? "VOD playback requires a paid account."
            : metadataOnly
                ? "This title is not in your authorized BrilaVan catalog. Information only."
                : availableVideo ? "" : "This subscription does not have VOD access.");
        DetailsPlaybackHint.Visibility = metadataOnly || !availableVideo ? Visibility.Visible : Visibility.Collapsed;
        _detailsMoreTitles.Clear();
        // This is the initial similar-titles list: same kind, a different poster key, a poster
        // present, distinct by poster key, and at most 24. LoadDetailMetadata may later put
        // recommendations ahead of these.
        foreach (var candidate in _vod.Where(v => VodPosterKey(v) != VodPosterKey(item)
                                                  && IsSeries(v) == IsSeries(item))
                                     .Where(v => !string.IsNullOrWhiteSpace(v.PosterUrl))
                                     .DistinctBy(VodPosterKey)
                                     .Take(24))
            _detailsMoreTitles.Add(candidate);
        SetDetailsTab(_detailsSelectedTab);
        if (_activeSection == "home") StopHomeTrailerPreview();
        VodDetailOverlay.Visibility = Visibility.Visible;
        // The scroll position is reset right away and again after the dispatcher runs queued work.
        // The queued reset is skipped if another title has opened or the overlay has closed.
        DetailsScroller.UpdateLayout();
        DetailsScroller.ChangeView(null, 0, null, true);
        DetailsBackButton.Focus(FocusState.Programmatic);
        DispatcherQueue.TryEnqueue(() =>
        {
            if (generation == _detailGeneration && VodDetailOverlay.Visibility == Visibility.Visible)
                DetailsScroller.ChangeView(null, 0, null, true);
        });
        // Seasons load only for full series views with video access or a trial account.
        if (IsSeries(item) && (availableVideo || trial) && !metadataOnly)
            _ = LoadDetailSeasons(item, generation);
        _ = LoadDetailMetadata(item, generation);
    }

    private async Task LoadDetailSeasons(Models.VodItem item, int generation)
    {
        try
        {
            // The season request uses the metadata language current at call time, and the result
            // is discarded for a stale generation or item.
            var seasons = await _api.GetSeriesSeasons(item, VodMetadataLanguage);
            if (generation != _detailGeneration || _detailsItem != item || _session is null) return;
            _allDetailSeasons = seasons;
            // Season number 0 is the specials season; the specials toggle appears only when one
            // exists.
            DetailsSpecialsButton.Visibility = seasons.Any(x => x.Number == 0) ? Visibility.Visible : Visibility.Collapsed;
            ShowAvailableSeasons(item);
        }
        catch (Exception ex)
        {
            if (generation == _detailGeneration && _detailsItem == item)
                DetailsEpisodesStatus.Text = "Season metadata: " + SafeError(ex);
        }
    }

private static SolidColorBrush EpisodeUiBrush(byte a, byte r, byte g, byte b)
    {
        return new SolidColorBrush(Color.FromArgb(a, r, g, b));
    }

    /// <summary>
    /// Rebuilds the season pill row from scratch. It needs the picker's parent to be a StackPanel
    /// that holds a ScrollViewer whose content is a StackPanel; with any other layout, or with no
    /// selected season, the row stays empty.
    /// </summary>
    private void UpdateDetailSeasonPills()
    {
        if (DetailsSeasonPicker.Parent is not StackPanel pillCell) return;
        if (pillCell.Children.OfType<ScrollViewer>().FirstOrDefault()?.Content is not StackPanel panel) return;
        panel.Children.Clear();
        if (DetailsSeasonPicker.SelectedItem is not Models.SeriesSeason selected) return;
        // Season 0 is listed only while specials are switched on, and the highlighted pill is
        // found by comparing season numbers.
        foreach (var season in _allDetailSeasons.Where(s => s.Number != 0 || _detailShowSpecials))
        {
            var isSelected = season.Number == selected.Number;
            var pill = new Button
            {
                Content = season.ToString(),
                MinWidth = 98,
                Height = 42,
                Padding = new Thickness(17, 8, 17, 8),
                CornerRadius = new CornerRadius(9),
                FontWeight = FontWeights.SemiBold,
                Foreground = EpisodeUiBrush(255, 255, 255, 255),
                Background = isSelected ? EpisodeUiBrush(255, 148, 39, 245) : EpisodeUiBrush(196, 32, 43, 75),
                BorderBrush = isSelected ? EpisodeUiBrush(233, 204, 173, 255) : EpisodeUiBrush(115, 93, 121, 175),
                BorderThickness = new Thickness(isSelected ? 1.4 : 1)
            };
            // A click only sets the picker's selection, so its change handling does the actual
            // season switch. The click is ignored when no series is being shown.
            pill.Click += (_, _) =>
            {
                if (_detailsItem is not { } currentItem || !IsSeries(currentItem)) return;
                DetailsSeasonPicker.SelectedItem = season;
            };
            panel.Children.Add(pill);
        }
    }
}

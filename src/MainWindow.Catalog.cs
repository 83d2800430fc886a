/*
 * Builds the movie and series catalog page. FillVod narrows the loaded VOD list to the current
 * view, rebuilds the year and genre pills, and hands off to PopulateCatalogSections, which applies
 * the selected year and genre and spreads posters over the shelves. Year and genre clicks increase
 * _catalogFilterGeneration, repopulate from local data at once, and then, for direct accounts,
 * fetch server-filtered results in the background. The generation counter and session checks drop
 * replies that are out of date. Resizing recomputes _catalogFeaturedColumns, which also caps how
 * many posters each shelf holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows;
public sealed partial class MainWindow
{
    /// <summary>
    /// Deduplicates by poster key and keeps 100 items. The first 36 go to home and the next 36 to
    /// recommended, so with 80 unique posters the last 8 are not shown.
    /// </summary>
    private void RefreshHomeCatalog()
    {
        var products = _vod.DistinctBy(VodPosterKey).Take(100).ToList();
        _homeVod.Clear(); foreach (var v in products.Take(36)) _homeVod.Add(v);
        _recommended.Clear(); foreach (var v in products.Skip(36).Take(36)) _recommended.Add(v);
        UpdateFeatured(_homeVod.FirstOrDefault());
        RefreshContinueWatching();
    }

    /// <summary>
    /// "all" matches every item. A numeric genre is compared as text against the trimmed,
    /// comma-separated GenreIds, so "028" parses to 28 and matches an entry " 28". Failing that,
    /// the id's label from MovieGenres is compared case-insensitively against Genres. A non-numeric
    /// genre leaves id at 0, so the label lookup uses key 0.
    /// </summary>
    private static bool HasGenre(VodItem item, string genre)
    {
        if (genre == "all") return true;
        if (int.TryParse(genre, out var id) && item.GenreIds.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Any(value => value == id.ToString())) return true;
        return MovieGenres.TryGetValue(id, out var label) &&
               item.Genres.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Any(value => value.Equals(label, StringComparison.OrdinalIgnoreCase));
    }

    private void FillVod(IEnumerable<VodItem> result)
    {
        // Increasing the generation makes any pending direct filter request discard its reply, and
        // clearing the results returns the page to local filtering.
        _catalogFilterGeneration++;
        _catalogFilterResults = null;
        // The key includes CatalogCategory, so one title can stay once for each category.
        // Duplicate posters are removed later, when the shelves are filled.
        _catalogUnfiltered = result.Where(v => !string.IsNullOrWhiteSpace(v.Title)
            && (_vodView == "all" || (_vodView == "series" ? IsSeries(v) : !IsSeries(v))))
            .DistinctBy(v => v.MediaType + ":" + v.Id + ":" + v.CatalogCategory).ToList();
        // Direct accounts get every year from the current one down to 1900, for example 2025 down
        // to 1900 (126 entries). Other accounts get only the distinct years of 1900 or later found
        // in the data, sorted descending as strings.
        var years = (_session?.Mode == AccountMode.DirectBrilaVan ? Enumerable.Range(1900, DateTime.Now.Year - 1899).Reverse().Select(y => y.ToString()) : _catalogUnfiltered
            .Select(x => x.Year).Where(x => int.TryParse(x, out var y) && y >= 1900).Distinct().OrderByDescending(x => x)).ToList();
        CatalogYears.ItemsSource = years;
        // The pill buttons are recreated with the new ItemsSource, so the stored selection no
        // longer points at a live pill.
        _selectedYearPill = null;
        CatalogAllYears.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources[_catalogYear == "all" ? "GCAction" : "GCSecondaryAction"];
        // Direct accounts list every known genre, while other accounts list only genres that at
        // least one item matches. Both are sorted by their translated names.
        var genres = MovieGenres.Where(entry => _session?.Mode == AccountMode.DirectBrilaVan || _catalogUnfiltered.Any(item => HasGenre(item, entry.Key.ToString())))
            .Select(entry => new CatalogGenreChoice(entry.Key.ToString(), Ui(entry.Value))).OrderBy(entry => entry.Name).ToArray();
        CatalogGenres.ItemsSource = genres;
        _selectedGenrePill = null;
        // A selected genre that is no longer offered falls back to "all", so the shelves are not
        // left filtered by a hidden choice.
        if (_catalogGenre != "all" && !genres.Any(g => g.Key == _catalogGenre)) _catalogGenre = "all";
        CatalogAllGenres.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources[_catalogGenre == "all" ? "GCAction" : "GCSecondaryAction"];
        // The genre filter is shown for movies and the "all" view, and the year filter only for
        // series.
        CatalogMovieGenreFilter.Visibility = _vodView == "series" ? Visibility.Collapsed : Visibility.Visible;
        CatalogSeriesYearFilter.Visibility = _vodView == "series" ? Visibility.Visible : Visibility.Collapsed;
        PopulateCatalogSections();
    }

    /// <summary>
    /// Round-robin mix across release decades, newest decade first, keeping source order within each decade.
    /// </summary>
    private static List<VodItem> MixedYearPosters(IEnumerable<VodItem> items, int limit)
    {
        // Years that cannot be parsed, and years up to and including 1900, fall into bucket 0,
        // which sorts last. For example, 2021, 2015, 2023 and 1999 form queues [2021, 2023],
        // [2015] and [1999]. One round yields 2021, 2015, 1999, and the next round yields 2023.
        var eras = items.Where(v => !string.IsNullOrWhiteSpace(v.PosterUrl))
            .DistinctBy(VodPosterKey)
            .ToList()
            .GroupBy(v => int.TryParse(v.Year, out var y) && y > 1900 ? y / 10 * 10 : 0)
            .OrderByDescending(group => group.Key)
            .Select(group => new Queue<VodItem>(group))
            .ToList();
        var mixed = new List<VodItem>();
        // The per-item limit check inside the round stops a round partway through once the limit
        // is reached. The outer condition ends the loop when every queue is empty.
        while (mixed.Count < limit && eras.Any(era => era.Count > 0))
            foreach (var era in eras)
                if (era.Count > 0 && mixed.Count < limit) mixed.Add(era.Dequeue());
        return mixed;
    }

    private void PopulateCatalogSections()
    {
        // Server-filtered results skip the local year and genre tests entirely. For series, a year
        // also matches when the title contains it, and titles containing "COMING SOON" are
        // dropped.
        var source = _catalogFilterResults ?? _catalogUnfiltered
            .Where(x => (_catalogYear == "all" || x.Year == _catalogYear || (_vodView == "series" && x.Title.Contains(_catalogYear, StringComparison.OrdinalIgnoreCase)))
                && (_catalogGenre == "all" || HasGenre(x, _catalogGenre))
                && (_vodView != "series" || !x.Title.Contains("COMING SOON", StringComparison.OrdinalIgnoreCase))).ToList();
        _visibleVod.Clear(); _catalogRecent.Clear(); _catalogBrowse.Clear(); _catalogMore.Clear(); _catalogFourth.Clear(); _catalogHistory.Clear();
        // This set is shared by every shelf in this pass, so a poster appears on only the first
        // shelf that takes it. The featured shelf is filled first.
        var displayed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(ObservableCollection<VodItem> target, IEnumerable<VodItem> values)
        {
            // Take comes after the Where, so duplicates that are skipped do not use up slots.
            // Because enumeration stops at the cap, items past it are not marked as displayed and
            // stay available to later shelves.
            foreach (var v in values.Where(v => displayed.Add(VodPosterKey(v))).Take(_catalogFeaturedColumns))
                target.Add(v);
        }
        // Twice the column count is offered as candidates, but Add still caps the shelf at the
        // column count. With 6 columns, up to 12 candidates give at most 6 posters.
        Add(_visibleVod, MixedYearPosters(source, _catalogFeaturedColumns * 2));
        var categoryNames = _vodView == "series"
            ? new[] { "Trending Series", "Popular Series", "Top Rated Series", "On The Air" }
            : new[] { "Trending Movies", "Popular Movies", "Top Rated Movies", "Latest Movies" };
        // With server results, only the browse shelf is filled. The other shelves keep their
        // cleared collections, so their sections are hidden below even though their headings are
        // set.
        if (_catalogFilterResults != null)
        {
            Add(_catalogBrowse, source);
            CatalogBrowseHeading.Text = _vodView == "series"
                ? Ui("SERIES {0}", _catalogYear)
                : Ui("GENRE: {0}", Ui(int.TryParse(_catalogGenre, out var genreId) && MovieGenres.TryGetValue(genreId, out var genreName) ? genreName : "MOVIES").ToUpperInvariant());
            CatalogRecentHeading.Text = Ui("TRENDING");
            CatalogMoreHeading.Text = Ui("MORE TO WATCH");
            CatalogFourthHeading.Text = "LATEST";
        }
        else if (source.Any(v => v.CatalogCategory.Length > 0))
        {
            // Each category name fills the shelf at the same index. The history shelf then takes
            // "Across the Years" items and items with no category.
            var targets = new[] { _catalogRecent, _catalogBrowse, _catalogMore, _catalogFourth };
            for (var i = 0; i < categoryNames.Length; i++)
                Add(targets[i], source.Where(x => string.Equals(x.CatalogCategory, categoryNames[i], StringComparison.OrdinalIgnoreCase)));
            CatalogRecentHeading.Text = Ui(categoryNames[0]).ToUpperInvariant();
            CatalogBrowseHeading.Text = Ui(categoryNames[1]).ToUpperInvariant();
            CatalogMoreHeading.Text = Ui(categoryNames[2]).ToUpperInvariant();
            CatalogFourthHeading.Text = Ui(categoryNames[3]).ToUpperInvariant();
            var history = source.Where(x => x.CatalogCategory == "Across the Years")
                .Concat(source.Where(x => x.CatalogCategory.Length == 0));
            Add(_catalogHistory, MixedYearPosters(history, int.MaxValue));
        }
        else
        {
            // Without categories, the shelves are filled by newest year, by decade mix, and
            // alphabetically. The fourth shelf stays empty, and history receives whatever earlier
            // shelves did not claim.
            Add(_catalogRecent, source.OrderByDescending(x => int.TryParse(x.Year, out var y) ? y : 0).Take(24));
            Add(_catalogBrowse, MixedYearPosters(source, int.MaxValue).Take(24));
            Add(_catalogMore, source.OrderBy(x => x.Title).Take(24));
            Add(_catalogHistory, MixedYearPosters(source, int.MaxValue));
            CatalogRecentHeading.Text = Ui(_vodView == "series" ? "RECENT SERIES" : "RECENT MOVIES");
            CatalogBrowseHeading.Text = Ui(_vodView == "series" ? "EXPLORE SERIES" : "EXPLORE MOVIES");
            CatalogMoreHeading.Text = Ui(_vodView == "series" ? "MORE SERIES TO WATCH" : "MORE MOVIES TO WATCH");
        }
        CatalogHistoryHeading.Text = Ui(_vodView == "series" ? "SERIES THROUGH THE YEARS" : "MOVIES THROUGH THE YEARS");
        // The count is of distinct poster keys in the filtered source, not of posters placed on
        // shelves.
        VodStatus.Text = Ui(_vodView == "series" ? "{0} authorized series available" : "{0} authorized movies available", source.Select(VodPosterKey).Distinct().Count());
        CatalogGridHeading.Text = Ui(_vodView == "series" ? "FEATURED SERIES" : "FEATURED MOVIES");
        CatalogFeaturedSection.Visibility = Visibility.Collapsed;
        CatalogRecentSection.Visibility = _catalogRecent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        CatalogBrowseSection.Visibility = _catalogBrowse.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        CatalogMoreSection.Visibility = _catalogMore.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        CatalogFourthSection.Visibility = _catalogFourth.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        CatalogHistorySection.Visibility = _catalogHistory.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The hero uses the first featured poster. If every source poster was claimed elsewhere or
        // lacked a poster URL, it falls back to the first source item.
        if (source.Count > 0) UpdateCatalogHero(_visibleVod.FirstOrDefault() ?? source[0]);
        UpdateSavedTitles();
    }

    /// <summary>
    /// A pill with no Tag counts as "all". The earlier pill is restyled before the clicked one so
    /// that only one pill is highlighted. The local repopulate runs first, and the server fetch
    /// then runs without being awaited.
    /// </summary>
    private void CatalogYearClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button clicked) return;
        _catalogYear = clicked.Tag?.ToString() ?? "all";
        _catalogFilterResults = null;
        _catalogFilterGeneration++;
        if (_selectedYearPill != null && _selectedYearPill != CatalogAllYears) _selectedYearPill.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["GCSecondaryAction"];
        CatalogAllYears.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources[_catalogYear == "all" ? "GCAction" : "GCSecondaryAction"];
        if (_catalogYear != "all") clicked.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["GCAction"];
        _selectedYearPill = clicked;
        CatalogFilterTitle.Text = _catalogYear == "all" ? Ui("FILTER BY YEAR") : Ui("YEAR: {0}", _catalogYear);
        PopulateCatalogSections();
        _ = RefreshSelectedDirectCatalogAsync();
    }

    /// <summary>
    /// Mirrors CatalogYearClick for genres. The title shows the genre's label only when the tag is
    /// a known numeric id.
    /// </summary>
    private void CatalogGenreClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button clicked) return;
        _catalogGenre = clicked.Tag?.ToString() ?? "all";
        _catalogFilterResults = null;
        _catalogFilterGeneration++;
        if (_selectedGenrePill != null && _selectedGenrePill != CatalogAllGenres) _selectedGenrePill.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["GCSecondaryAction"];
        CatalogAllGenres.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources[_catalogGenre == "all" ? "GCAction" : "GCSecondaryAction"];
        if (_catalogGenre != "all") clicked.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["GCAction"];
        _selectedGenrePill = clicked;
        CatalogGenreTitle.Text = _catalogGenre == "all" ? "MOVIE GENRES" : int.TryParse(_catalogGenre, out var id) && MovieGenres.TryGetValue(id, out var name) ? "GENRE: " + name.ToUpperInvariant() : "MOVIE GENRES";
        PopulateCatalogSections();
        _ = RefreshSelectedDirectCatalogAsync();
    }

    private void CatalogPaneSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCatalogGridSize();

    /// <summary>
    /// For a width of 1000: columns = (966 / 160) = 6, itemWidth = max(92, 970 / 6) ≈ 161.7, and
    /// itemHeight ≈ 211.8. The list becomes about 974 wide and 430.6 high, or two rows.
    /// </summary>
    private void UpdateCatalogGridSize()
    {
        if (VodList.ItemsPanelRoot is not ItemsWrapGrid grid) return;
        var width = VodPane.ActualWidth;
        if (width <= 0) return;
        var columns = Math.Clamp((int)((width - 34) / 160), 3, 12);
        var itemWidth = Math.Max(92, (width - 30) / columns);
        var itemHeight = itemWidth * 1.31;
        grid.MaximumRowsOrColumns = columns;
        grid.ItemWidth = itemWidth;
        grid.ItemHeight = itemHeight;
        VodList.Width = itemWidth * columns + 4;
        VodList.Height = itemHeight * 2 + 7;
        // The shelves are rebuilt only when the column count changes, because each shelf is capped
        // at that count.
        if (columns != _catalogFeaturedColumns)
        {
            _catalogFeaturedColumns = columns;
            PopulateCatalogSections();
        }
    }

    private async Task RefreshSelectedDirectCatalogAsync()
    {
        var session = _session;
        // Only direct sessions with VOD allowed fetch. The series view filters by year, and every
        // other view filters by genre.
        if (session?.Mode != AccountMode.DirectBrilaVan || !session.VodAllowed) return;
        var series = _vodView == "series";
        var choice = series ? _catalogYear : _catalogGenre;
        if (choice == "all") return;
        var generation = _catalogFilterGeneration;
        var policy = session.VodPreferences.CatalogKey;
        // For example, a policy "p" with genre 28 gives the key "p|genre:28", so a change of
        // preferences misses the old cache entries.
        var key = policy + (series ? "|year:" : "|genre:") + choice;
        try
        {
            if (!_directFilterCache.TryGetValue(key, out var results))
            {
                results = await _api.GetDirectFilteredMetadata(session, series ? null : choice, series ? choice : null);
                // Only non-empty results are cached, and only if the session and policy did not
                // change during the await.
                if (ReferenceEquals(session, _session) && session.VodPreferences.CatalogKey == policy && results.Count > 0)
                    _directFilterCache[key] = results;
            }
            // The reply is dropped if the session or policy changed, a newer filter or FillVod
            // increased the generation, the view or choice changed, or the pane is hidden.
            if (!ReferenceEquals(session, _session) || session.VodPreferences.CatalogKey != policy
                || generation != _catalogFilterGeneration || _vodView != (series ? "series" : "movies")
                || (series ? _catalogYear : _catalogGenre) != choice || VodPane.Visibility != Visibility.Visible)
                return;
            // An empty reply leaves the locally filtered shelves in place.
            _catalogFilterResults = results.Count > 0 ? results : null;
            PopulateCatalogSections();
            CatalogVerticalScroll?.ChangeView(null, 0, null);
        }
        catch (Exception ex)
        {
            // The error is shown only when no newer filter has started since this request.
            if (generation == _catalogFilterGeneration)
                VodStatus.Text = "Unable to load full " + (series ? "year" : "genre") + " results: " + SafeError(ex);
        }
    }

    /// <summary>
    /// Maps the shelf ids used in arrow button tags to lists. An unknown id gives null, and the
    /// click is then ignored.
    /// </summary>
    private static ListView? CatalogShelfFromId(string id, MainWindow window) => id switch
    {
        "featured" => window.VodList,
        "recent" => window.CatalogRecentShelf,
        "browse" => window.CatalogBrowseShelf,
        "more" => window.CatalogMoreShelf,
        "fourth" => window.CatalogFourthShelf,
        "history" => window.CatalogHistoryShelf,
        "search" => window.SearchVodList,
        "saved" => window.SavedList,
        "saved-continue" => window.SavedContinueShelf,
        "saved-movies" => window.SavedMovieShelf,
        "saved-series" => window.SavedSeriesShelf,
        _ => null
    };

    private void CatalogShelfArrowClick(object sender, RoutedEventArgs e)
    {
        // The tag has the form "id:direction", so "recent:-1" moves CatalogRecentShelf by -1. A
        // tag without a colon or with a non-numeric direction is ignored.
        if (sender is not Button { Tag: string spec }) return;
        var parts = spec.Split(':', 2);
        if (parts.Length != 2 || !int.TryParse(parts[1], out var direction)) return;
        if (CatalogShelfFromId(parts[0], this) is ListView shelf) MoveHomeShelf(shelf, direction);
    }

    private void CatalogShelfKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (sender is not ListView shelf) return;
        // Marking the key handled stops the event from routing further once the shelf has moved.
        if (e.Key == global::Windows.System.VirtualKey.Right) { MoveHomeShelf(shelf, 1); e.Handled = true; }
        else if (e.Key == global::Windows.System.VirtualKey.Left) { MoveHomeShelf(shelf, -1); e.Handled = true; }
    }

    private void CatalogShelfWheel(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is not ListView shelf) return;
        // The vertical wheel is turned into horizontal scrolling, and a positive delta moves the
        // shelf left.
        var delta = e.GetCurrentPoint(shelf).Properties.MouseWheelDelta;
        if (delta == 0) return;
        var viewer = HomeShelfScrollViewer(shelf);
        if (viewer == null || viewer.ScrollableWidth <= 0) return;
        // At either edge, within half a pixel, the event is left unhandled so the surrounding page
        // can scroll vertically instead.
        if ((delta > 0 && viewer.HorizontalOffset <= 0.5) || (delta < 0 && viewer.HorizontalOffset >= viewer.ScrollableWidth - 0.5))
            return;
        // For example, a delta of 120 at offset 50 gives -70, which is clamped to 0.
        var offset = Math.Clamp(viewer.HorizontalOffset - delta, 0, viewer.ScrollableWidth);
        viewer.ChangeView(offset, null, null);
        e.Handled = true;
    }

    private void CatalogItemClick(object sender, ItemClickEventArgs e)
    {
        // The list that raised the click is passed on as the origin of focus.
        if (e.ClickedItem is VodItem item) ShowVodDetails(item, focusOrigin: sender as ListViewBase);
    }

    private void CatalogShelfItemClick(object sender, ItemClickEventArgs e) => CatalogItemClick(sender, e);

    /// <summary>
    /// Builds a lower-case key from EpgId, Name and Group joined by "|". Trim removes only
    /// whitespace at the outer ends of the joined text.
    /// </summary>
    private static string ChannelId(Channel channel) => (channel.EpgId + "|" + channel.Name + "|" + channel.Group).Trim().ToLowerInvariant();



}

/*
 * Drives the VOD details overlay: a tab index decides which cast, crew, episodes, related-titles
 * and story sections show and which nav button is highlighted, while the action handlers open the
 * story dialog, open a related title, start playback or jump to episodes, toggle My List and open
 * the watch party. All handlers act on _detailsItem; Play and the favorite toggle capture
 * _viewerGeneration before awaiting and stop if the viewer changed meanwhile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using MonoTorrent;
using MonoTorrent.BEncoding;
using MonoTorrent.Client;
using Sharpcaster;
using Sharpcaster.Channels;
using Sharpcaster.Models;
using Sharpcaster.Services;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{
    // MainWindow.DetailsActions.cs owns the Details tabs, Story dialog, related-title navigation, and the "Play", "Add To My List" and watch-party actions.
    private IEnumerable<Button> DetailNavButtons()
    {
        // Nav buttons are the siblings of DetailsSectionType in its StackPanel parent; with any
        // other parent no buttons come back and only the sections are updated.
        return DetailsSectionType.Parent is StackPanel nav
            ? nav.Children.OfType<Button>()
            : Enumerable.Empty<Button>();
    }

    /// <summary>
    /// Tabs are 0 overview, 1 cast and crew, 2 similar, 3 episodes; the highlighted button is found
    /// by matching each button's Tag, so the button argument is not read.
    /// </summary>
    private void SetDetailsTab(int tab, Button? button = null)
    {
        _detailsSelectedTab = tab;
        bool series = _detailsItem != null && IsSeries(_detailsItem);
        foreach (var candidate in DetailNavButtons())
        {
            int index = candidate.Tag switch
            {
                "overview" => 0, "cast" => 1, "similar" => 2, "episodes" => 3, _ => -1
            };
            if (index < 0)
            {
                continue;
            }
            // The episodes tab keeps its place and is only shown for series.
            if (index == 3)
            {
                candidate.Visibility = series ? Visibility.Visible : Visibility.Collapsed;
            }
            // Tab 3 on a film highlights no button, and every section below then stays collapsed.
            var selected = index == tab && (index != 3 || series);
            candidate.Background = new SolidColorBrush(selected
                ? Color.FromArgb(255, 0x94, 0x27, 0xF5)
                : Color.FromArgb(0, 0, 0, 0));
            candidate.BorderBrush = new SolidColorBrush(selected
                ? Color.FromArgb(0xE9, 0xCC, 0xAD, 0xFF)
                : Color.FromArgb(0, 0, 0, 0));
            candidate.BorderThickness = new Thickness(selected ? 1.4 : 0);
            if (selected)
            {
                _detailsLastTabButton = candidate;
            }
        }

        bool episodes = series && tab == 3;
        // Example: a series on tab 3 with cast shows it under CAST & CREW, tab 1 labels it CAST
        // and tab 0 FEATURING; crew appears only on tab 1.
        bool showCast = _detailsCast.Count > 0 && (tab == 0 || tab == 1 || episodes);
        bool showCrew = _detailsCrew.Count > 0 && tab == 1;
        DetailsCast.Visibility = showCast ? Visibility.Visible : Visibility.Collapsed;
        DetailsCastHeading.Visibility = DetailsCast.Visibility;
        DetailsCastHeading.Text = Ui(tab == 1 ? "CAST" : episodes ? "CAST & CREW" : "FEATURING");
        DetailsCrew.Visibility = showCrew ? Visibility.Visible : Visibility.Collapsed;
        DetailsCrewHeading.Visibility = DetailsCrew.Visibility;
        DetailsEpisodesSection.Visibility = episodes ? Visibility.Visible : Visibility.Collapsed;
        bool showMore = (tab == 0 || tab == 2 || episodes) && _detailsMoreTitles.Count > 0;
        DetailsMoreTitles.Visibility = showMore ? Visibility.Visible : Visibility.Collapsed;
        // The related-titles heading is the TextBlock placed just before DetailsMoreTitles; if
        // that sibling is missing or not a TextBlock, the heading is left unchanged.
        if (DetailsMoreTitles.Parent is StackPanel moreParent)
        {
            int moreIndex = moreParent.Children.IndexOf(DetailsMoreTitles);
            if (moreIndex > 0 && moreParent.Children[moreIndex - 1] is TextBlock moreHeading)
            {
                moreHeading.Text = Ui(episodes ? "MORE LIKE THIS" : "YOU MAY ALSO LIKE");
                moreHeading.Visibility = DetailsMoreTitles.Visibility;
            }
        }
        DetailsStoryCard.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The jump to the top is not animated, so each tab opens at its start at once.
        if (VodDetailOverlay.Visibility == Visibility.Visible)
        {
            DetailsScroller.ChangeView(null, 0, null, true);
        }
    }

    private void DetailsOverviewClick(object sender, RoutedEventArgs e) => SetDetailsTab(0, sender as Button);
    private void DetailsCastCrewClick(object sender, RoutedEventArgs e) => SetDetailsTab(1, sender as Button);
    private void DetailsMoreTitlesClick(object sender, RoutedEventArgs e) => SetDetailsTab(2, sender as Button);
    private void DetailsEpisodesClick(object sender, RoutedEventArgs e) => SetDetailsTab(3, sender as Button);

    /// <summary>
    /// The dialog reuses the text already in DetailsFullDescription, capped at 510 pixels high so
    /// long synopses scroll instead of growing the dialog.
    /// </summary>
    private async void DetailsStoryClick(object sender, RoutedEventArgs e)
    {
        if (_detailsItem == null || VodDetailOverlay.Visibility != Visibility.Visible) return;
        var dialog = new ContentDialog
        {
            XamlRoot = VodDetailOverlay.XamlRoot,
            Title = _detailsItem.Title,
            Content = new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = DetailsFullDescription.Text,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 16,
                },
                MaxHeight = 510,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
            CloseButtonText = Ui("CLOSE"),
        };
        await ShowBrilaVanDialogAsync(dialog);
    }

    private void DetailsRelatedSelected(object sender, SelectionChangedEventArgs e) { }

    private void RelatedTitleClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is VodItem item)
        {
            ShowVodDetails(item);
        }
    }

    private async void DetailsPlayClick(object sender, RoutedEventArgs e)
    {
        if (_detailsItem == null) return;
        if (IsSeries(_detailsItem))
        {
            // A series has no single stream, so Play opens the episodes tab and scrolls 420 down
            // toward the list.
            SetDetailsTab(3);
            DetailsScroller.ChangeView(null, 420, null);
        }
        else
        {
            if (_session?.CanPlayVod != true || !ViewingProfileReady()) return;
            // If _viewerGeneration differs after the scan, the viewer changed during the await and
            // nothing more is touched.
            int viewer = _viewerGeneration;
            SavePlaybackPosition();
            // The current title, channel and provider are saved, then the details item becomes
            // current so the scan sees it; the saved values are restored below if playback did not
            // begin.
            var previousVod = _currentVod; var previousChannel = _currentChannel; var previousProvider = _activeChosenVodProvider;
            var detailItem = _detailsItem;
            _currentVod = detailItem;
            _activeChosenVodProvider = _detailsSelectedProvider;
            await StartSmartScanForItemAsync(detailItem, 0, 0, _detailsSelectedProvider);
            if (viewer != _viewerGeneration) return;
            // A running scan, a visible search overlay or the player showing this title counts as
            // started, and only then do the details close.
            if (_smartScanActive || BotSearchOverlay.Visibility == Visibility.Visible ||
                (PlayerPanel.Visibility == Visibility.Visible && NowPlaying.Text == detailItem.Title))
            {
                HideVodDetails();
            }
            else if (_session != null)
            {
                // Otherwise the earlier playback state comes back; with no session nothing is
                // restored.
                _currentVod = previousVod; _currentChannel = previousChannel; _activeChosenVodProvider = previousProvider;
            }
        }
    }

    private async void DetailsFavoriteClick(object sender, RoutedEventArgs e)
    {
        var item = _detailsItem;
        if (item == null) return;
        int viewer = _viewerGeneration;
        await ToggleVodFavorite(item);
        // The label changes only if the same viewer is active and the same item, by reference, is
        // still shown, so a late toggle never relabels another title.
        if (viewer == _viewerGeneration && ReferenceEquals(_detailsItem, item))
        {
            DetailsFavoriteButton.Content = Ui(IsFavoriteVod(item) ? "IN MY LIST  ✓" : "ADD TO MY LIST");
        }
    }

    private async void DetailsPartyClick(object sender, RoutedEventArgs e)
    {
        if (_detailsItem == null || !CanNavigate("party")) return;
        await ShowItemWatchPartyDialogAsync(_detailsItem);
    }
}

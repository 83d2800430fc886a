/*
 * Builds the live TV guide's program cards and handles keyboard and gamepad navigation across
 * them. Each card is a Button placed on its row's timeline Canvas, with its EpgEntry in Tag, so
 * focus and key handlers can find the program from the focused element. Arrow keys move between
 * cards by their index in the timeline and between rows by their index in _liveGuideRows.
 * FocusGuideRow selects and lays out a row before focusing it, and QueueGuideFocus defers that
 * work to the dispatcher. CanFocusLiveGuide gates all focus changes, and a flag stops the
 * upcoming-program dialog from opening twice.
 */
using System.Runtime.InteropServices;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using ReusableTasks;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using Windows.Storage;
using Windows.Networking.Connectivity;
using Microsoft.Win32;
using Sharpcaster.Channels;
using Sharpcaster.Extensions;
using Sharpcaster.Models;
using Sharpcaster.Models.Media;
using Sharpcaster.Services;
using LibVLCSharpMediaState = LibVLCSharp.Shared.VLCState;
using MonoTorrent;
using MonoTorrent.BEncoding;
using MonoTorrent.Client;
using MonoTorrent.PiecePicking;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Adds one card at horizontal offset left with the given width; a null program produces a
    /// placeholder card that still lets the user start the channel.
    /// </summary>
    private void AddGuideProgramCard(LiveGuideRow row, EpgEntry? program,
        double left, double width, DateTimeOffset now)
    {
        // MinWidth 0 lets very short programs shrink to their computed width. Tag is read back as
        // EpgEntry by GuideItemFocused and the arrow-key handler.
        var card = new Button
        {
            Tag = program,
            Width = width,
            Height = 52,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 8, 6),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            MinWidth = 0
        };
        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(new TextBlock
        {
            Text = program?.Title ?? "No guide information",
            Foreground = GuideBrush(255, 255, 255, 255),
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });
        // Real programs show their local start–end time. Placeholders show the channel group, or a
        // generic prompt when the group is blank.
        content.Children.Add(new TextBlock
        {
            Text = program is null
                ? (string.IsNullOrWhiteSpace(row.Channel.Group) ? "Select to watch live" : row.Channel.Group)
                : $"{program.Start.ToLocalTime():h:mm tt} – {program.End.ToLocalTime():h:mm tt}",
            Foreground = GuideBrush(255, 210, 213, 224),
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });
        card.Content = content;
        card.Click += (_, _) =>
        {
            // A blocked channel ignores the click entirely, so neither selection nor the guide's
            // selected program changes.
            if (KidsBlocked(row.Channel))
                return;
            ChannelList.SelectedItem = row;
            _guideSelectedChannel = row.Channel;
            _guideSelectedProgram = program;
            UpdateGuideNowNext();
            // A program starting in the future opens the upcoming dialog without awaiting it; that
            // dialog guards against re-entry itself. Otherwise playback starts only if the player
            // is hidden, so a click while watching just changes the guide selection.
            if (program is not null && program.Start > DateTimeOffset.Now)
                _ = ShowUpcomingLiveProgramAsync(row.Channel, program);
            else if (PlayerPanel.Visibility != Visibility.Visible)
                WatchCurrentChannelClick(card, new RoutedEventArgs());
        };
        // Position is absolute within the row's Canvas; the caller computes left and width from
        // the program's times.
        Canvas.SetLeft(card, left);
        Canvas.SetTop(card, 1);
        row.Timeline.Children.Add(card);
    }

    /// <summary>
    /// Restyles every Button child of the row's timeline with the selected or unselected colours;
    /// other children are left alone.
    /// </summary>
    private static void UpdateGuideHighlight(LiveGuideRow row, bool selected)
    {
        var fill = selected ? GuideBrush(255, 148, 39, 245) : GuideBrush(230, 8, 11, 18);
        var border = selected ? GuideBrush(240, 206, 173, 255) : GuideBrush(100, 127, 117, 250);
        foreach (var card in row.Timeline.Children.OfType<Button>())
        {
            card.Background = fill;
            card.BorderBrush = border;
        }
    }

    /// <summary>
    /// Guide focus is allowed only when the live pane is showing and no player, overlay or upcoming
    /// dialog covers it. Every focus path checks this, and FocusGuideRow checks it again after
    /// layout.
    /// </summary>
    private bool CanFocusLiveGuide() =>
        Root.XamlRoot is not null
        && ChannelList.IsLoaded
        && ViewingProfileReady()
        && LivePane.Visibility == Visibility.Visible
        && MainContent.Visibility == Visibility.Visible
        && PlayerPanel.Visibility != Visibility.Visible
        && ActivationOverlay.Visibility != Visibility.Visible
        && WindowsUpdateOverlay.Visibility != Visibility.Visible
        && VodDetailOverlay.Visibility != Visibility.Visible
        && PersonDetailOverlay.Visibility != Visibility.Visible
        && BotSearchOverlay.Visibility != Visibility.Visible
        && !_upcomingGuideDialogVisible;

    /// <summary>
    /// Walks up the visual tree until ChannelList. The first Button met is the innermost card, and
    /// the walk stops at the ListViewItem holding a LiveGuideRow. If it reaches ChannelList or the
    /// root first, it returns (null, null) even when a button was found.
    /// </summary>
    private (LiveGuideRow? Row, Button? Card) GuideItemAt(DependencyObject element)
    {
        Button? card = null;
        for (var current = element;
             current is not null && current != ChannelList;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is Button button && card is null)
                card = button;
            if (current is ListViewItem item
                && ChannelList.ItemFromContainer(item) is LiveGuideRow row)
                return (row, card);
        }
        return (null, null);
    }

    /// <summary>
    /// Rows are matched by ChannelId, preferring the one with the same StreamUrl. This way,
    /// duplicate ids resolve to the exact stream and fall back to the first row with that id.
    /// </summary>
    private LiveGuideRow? FindGuideRow(Channel channel)
    {
        var id = ChannelId(channel);
        var sameChannel = _liveGuideRows.Where(row => ChannelId(row.Channel) == id);
        return sameChannel.FirstOrDefault(row => row.Channel.StreamUrl == channel.StreamUrl)
            ?? sameChannel.FirstOrDefault();
    }

    /// <summary>
    /// D-pad keys map onto arrow keys so gamepad and keyboard share one navigation path.
    /// </summary>
    private static VirtualKey GuideArrow(VirtualKey key) => key switch
    {
        VirtualKey.GamepadDPadUp => VirtualKey.Up,
        VirtualKey.GamepadDPadDown => VirtualKey.Down,
        VirtualKey.GamepadDPadLeft => VirtualKey.Left,
        VirtualKey.GamepadDPadRight => VirtualKey.Right,
        _ => key
    };
    private static bool IsGuideBackKey(VirtualKey key) =>
        key is VirtualKey.Escape or VirtualKey.GoBack or VirtualKey.GamepadB;

    /// <summary>
    /// Keeps the list selection in step with focus; nothing happens while rows are being rebuilt.
    /// Focus on the row itself selects it but leaves the selected program unchanged.
    /// </summary>
    private void GuideItemFocused(object sender, RoutedEventArgs e)
    {
        if (_guideRowsUpdating || !CanFocusLiveGuide())
            return;
        var (row, card) = GuideItemAt(e.OriginalSource as DependencyObject);
        if (row is null || KidsBlocked(row.Channel))
            return;
        ChannelList.SelectedItem = row;
        if (card is null)
            return;
        _guideSelectedProgram = card.Tag as EpgEntry;
        UpdateGuideNowNext();
    }

    /// <summary>
    /// The row passed in may belong to an older rebuild. After selecting it, ScrollIntoView plus
    /// UpdateLayout realizes its container and cards, and the selected row is used if it is the
    /// same channel.
    /// </summary>
    private void FocusGuideRow(LiveGuideRow row, bool focusProgram = false,
        EpgEntry? program = null)
    {
        ChannelList.SelectedItem = row;
        ChannelList.ScrollIntoView(row);
        ChannelList.UpdateLayout();
        if (!CanFocusLiveGuide()
            || ChannelList.SelectedItem is not LiveGuideRow current
            || (row != current && FindGuideRow(row.Channel) != current))
            return;
        row = current;
        if (focusProgram)
        {
            var cards = row.Timeline.Children.OfType<Button>().ToList();
            var now = WindowsDeviceEnvironment.Now;
            // Example: with a program from 20:00 to 21:00 and now 19:30, time becomes 20:00; at
            // 20:15 time stays at now. This keeps vertical moves in the same time column.
            var time = program is not null && (now < program.Start || now >= program.End)
                ? program.Start
                : now;
            // Card choice, in order: same start and title as the requested program, then the card
            // whose span covers time, then the first card.
            var target = cards.FirstOrDefault(card =>
                    card.Tag is EpgEntry entry && program is not null
                    && entry.Start == program.Start
                    && entry.Title == program.Title)
                ?? cards.FirstOrDefault(card =>
                    card.Tag is EpgEntry entry && entry.Start <= time && time < entry.End)
                ?? cards.FirstOrDefault();
            // If no card takes focus, focus falls back to the row's container, and then to the
            // list itself.
            if (target?.Focus(FocusState.Programmatic) == true)
                return;
        }
        if (ChannelList.ContainerFromItem(row) is not Control item
            || !item.Focus(FocusState.Programmatic))
            ChannelList.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Captures the selection, session, profile and section now and focuses later on the
    /// dispatcher, after layout has run. The queued work is dropped if any of those changed in
    /// between, or if the selected row no longer maps to the captured channel.
    /// </summary>
    private void QueueGuideFocus(bool focusProgram = false, EpgEntry? program = null)
    {
        var channel = (ChannelList.SelectedItem as LiveGuideRow)?.Channel;
        var session = _session;
        var profileId = session?.ProfileId;
        var section = _activeSection;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!CanFocusLiveGuide() || !ReferenceEquals(_session, session)
                || _session?.ProfileId != profileId || _activeSection != section)
                return;
            if (channel is not null
                && ChannelList.SelectedItem is LiveGuideRow row
                && FindGuideRow(channel) == row)
                FocusGuideRow(row, focusProgram, program);
            else if (channel is null && ChannelList.SelectedItem is null)
                GuideScopeButton.Focus(FocusState.Programmatic);
        });
    }

    /// <summary>
    /// Handles only arrow or D-pad keys, and marks the event handled only when it moved focus.
    /// </summary>
    private void GuidePaneKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var key = GuideArrow(e.Key);
        if (key is not (VirtualKey.Up or VirtualKey.Down or VirtualKey.Left or VirtualKey.Right)
            || !CanFocusLiveGuide()
            || ChannelList.SelectedItem is not LiveGuideRow selectedRow)
            return;

        var source = e.OriginalSource as DependencyObject;
        // Down from the scope button, or Up from the actions bar, enters the list at the selected
        // row.
        if ((key == VirtualKey.Down && IsDescendantOf(source, GuideScopeButton))
            || (key == VirtualKey.Up && IsDescendantOf(source, GuideActions)))
        {
            FocusGuideRow(selectedRow);
        }
        else if (IsDescendantOf(source, ChannelList))
        {
            // Falls back to the selected row when the source is inside the list but not inside a
            // row item.
            var (sourceRow, card) = GuideItemAt(source);
            sourceRow ??= selectedRow;
            if (key is VirtualKey.Left or VirtualKey.Right)
            {
                // From the row header, Right enters its cards at the selected program and Left
                // goes to the scope button.
                if (card is null)
                {
                    if (key == VirtualKey.Right)
                        FocusGuideRow(sourceRow, true, _guideSelectedProgram);
                    else
                        GuideScopeButton.Focus(FocusState.Programmatic);
                }
                else
                {
                    // Example: a card at child index 2 moves to index 3 on Right. A card at index
                    // 0 pressing Left goes to -1 and focus returns to the row header. Right past
                    // the last card does nothing.
                    var cards = sourceRow.Timeline.Children;
                    var next = cards.IndexOf(card)
                        + (key == VirtualKey.Right ? 1 : -1);
                    if (next >= 0 && next < cards.Count
                        && cards[next] is Button nextCard)
                        nextCard.Focus(FocusState.Programmatic);
                    else if (key == VirtualKey.Left)
                        FocusGuideRow(sourceRow);
                }
            }
            else
            {
                // Up from the first row gives -1 and focuses the scope button; Down from the last
                // row focuses the watch button. When a card was focused, its program is carried so
                // the new row focuses the card in the same time slot.
                var index = _liveGuideRows.IndexOf(sourceRow)
                    + (key == VirtualKey.Down ? 1 : -1);
                if (index < 0)
                    GuideScopeButton.Focus(FocusState.Programmatic);
                else if (index >= _liveGuideRows.Count)
                    GuideWatchButton.Focus(FocusState.Programmatic);
                else
                    FocusGuideRow(_liveGuideRows[index], card is not null,
                        card?.Tag as EpgEntry);
            }
        }
        else
        {
            // Keys from outside the scope button, the actions bar and the list stay unhandled so
            // other handlers receive them.
            return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// If the channel has no row in the current scope but a non-blocked channel with its id exists,
    /// the scope is switched to its group and the filter is reapplied. A blank group switches to
    /// sports or all channels instead, and the row is then looked up again.
    /// </summary>
    private void RestoreLiveGuideChannel(Channel channel)
    {
        if (!CanFocusLiveGuide())
            return;
        var row = FindGuideRow(channel);
        if (row is null)
        {
            var id = ChannelId(channel);
            if (_channels.Any(candidate => ChannelId(candidate) == id
                && !KidsBlocked(candidate)))
            {
                if (string.IsNullOrWhiteSpace(channel.Group))
                {
                    _guideScope = _filter == "sports" ? "sports" : "all";
                    GuideScopeTitle.Text = _filter == "sports" ? "Sports" : "All Channels";
                }
                else
                {
                    _guideScope = "group:" + channel.Group;
                    GuideScopeTitle.Text = channel.Group;
                }
                _guideSelectedChannel = channel;
                _guideSelectedProgram = null;
                ApplyChannelFilter();
                row = FindGuideRow(channel);
            }
        }
        if (row is not null)
        {
            ChannelList.SelectedItem = row;
            _guideSelectedChannel = row.Channel;
            _guideSelectedProgram = null;
            UpdateGuideNowNext();
        }
        // Focus is queued even when no row was found; QueueGuideFocus then focuses the scope
        // button only if nothing is selected.
        QueueGuideFocus();
    }

    /// <summary>
    /// Returns at once if a dialog is already open, there is no session, the airing has started, or
    /// the channel is blocked. The flag is cleared in finally.
    /// </summary>
    private async Task ShowUpcomingLiveProgramAsync(Channel channel, EpgEntry program)
    {
        if (_upcomingGuideDialogVisible || _session is null
            || program.Start <= DateTimeOffset.Now
            || KidsBlocked(channel))
            return;
        _upcomingGuideDialogVisible = true;

        try
        {
            VodItem? match = null;
            if (_session.VodAllowed)
            {
                // ToList copies the catalogue, so search results appended below do not alter _vod.
                var candidates = _vod.ToList();
                match = SelectReplayMovie(program, candidates);
                if (match is null)
                {
                    if (SearchableReplayTitle(program.Title) is { } search)
                    {
                        // The search has an 8-second limit. Timeouts and other failures are
                        // swallowed, so the dialog still opens with whatever local candidates
                        // matched.
                        using var lookupTimeout = new CancellationTokenSource(
                            TimeSpan.FromSeconds(8));
                        try
                        {
                            candidates.AddRange((await _api.GetVod(
                                _session,
                                search,
                                lookupTimeout.Token)).items);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception)
                        {
                        }
                    }
                    match = SelectReplayMovie(program, candidates);
                }
                if (match is null)
                {
                    // Series fallback is accepted only when exactly one distinct Id matches;
                    // Take(2) is enough to tell one from many. Example: two entries with the same
                    // Id match, but two different Ids leave no match.
                    var uniqueSeries = candidates
                        .Where(v => ReplaySeriesTitleMatches(program.Title, v))
                        .GroupBy(v => v.Id)
                        .Take(2)
                        .Select(g => g.First())
                        .ToArray();
                    if (uniqueSeries.Length == 1)
                        match = uniqueSeries[0];
                }
            }

            var panel = new StackPanel { Spacing = 12, MaxWidth = 470 };
            panel.Children.Add(new TextBlock
            {
                Text = "UPCOMING ON " + channel.Name,
                FontSize = 13,
                Foreground = GuideBrush(255, 159, 185, 255),
                TextWrapping = TextWrapping.Wrap
            });
            // Artwork may return null, in which case the image is simply omitted.
            if (match is not null && !string.IsNullOrWhiteSpace(match.PosterUrl))
            {
                var art = Artwork(match.PosterUrl);
                if (art is not null)
                    panel.Children.Add(new Microsoft.UI.Xaml.Controls.Image
                    {
                        Source = art,
                        Height = 190,
                        Stretch = Stretch.UniformToFill
                    });
            }
            panel.Children.Add(new TextBlock
            {
                Text = program.Title,
                Foreground = GuideBrush(255, 255, 255, 255),
                FontSize = 22,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = program.Start.ToLocalTime().ToString("ddd, MMM d · h:mm tt")
                    + " – " + program.End.ToLocalTime().ToString("h:mm tt"),
                Foreground = GuideBrush(255, 203, 216, 239)
            });
            panel.Children.Add(new TextBlock
            {
                Text = match is null
                    ? "No verified VOD match for this airing. You can still set a reminder."
                    : "Set a reminder, or open the matching movie or series in VOD now.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = GuideBrush(255, 211, 219, 234)
            });

            // The primary button toggles a reminder keyed by "LIVE", the channel id and the start
            // time.
            var hasReminder = ExistingReminder("LIVE", ChannelId(channel), program.Start) is not null;
            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Upcoming Live TV",
                Content = panel,
                PrimaryButtonText = hasReminder ? "Remove Reminder" : "Set Reminder",
                SecondaryButtonText = match is not null ? "Go Directly to VOD" : "",
                CloseButtonText = Ui("Back"),
                DefaultButton = ContentDialogButton.Primary
            };
            var result = await ShowBrilaVanDialogAsync(dialog);
            // Stores this airing as the guide selection, then invokes the reminder handler with
            // the dialog as sender.
            if (result == ContentDialogResult.Primary)
            {
                _guideSelectedChannel = channel;
                _guideSelectedProgram = program;
                LiveReminderClick(dialog, new RoutedEventArgs());
            }
            else if (result == ContentDialogResult.Secondary
                && match is not null && _session.VodAllowed)
            {
                if (PlayerPanel.Visibility == Visibility.Visible)
                    StopPlayback(null, null);
                CloseLivePlayerGuide();
                ShowVodDetails(match);
            }
        }
        finally
        {
            // Runs even if the dialog throws. Focus returns to this airing's card only if the same
            // channel's row is still selected.
            _upcomingGuideDialogVisible = false;
            if (CanFocusLiveGuide()
                && ChannelList.SelectedItem is LiveGuideRow row
                && ChannelId(row.Channel) == ChannelId(channel))
                QueueGuideFocus(true, program);
        }
    }
}

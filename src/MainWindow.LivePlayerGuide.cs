/*
 * Handles the remote-control keys, the in-player live guide overlay, the instant-replay offer and
 * the setup of live stream recovery for the live player. Each key goes through
 * HandleLiveRemoteKey, which drops quick repeats and passes the key to ApplyLiveRemoteKey. That
 * method sends the key to the replay offer if it is showing, otherwise to the guide overlay if it
 * is open, and otherwise uses it for channel zapping or to open the guide. Each tune runs
 * OnLiveChannelTuned, which clears the offer and the guide, restarts recovery and starts the
 * replay poll. On each tick the poll looks up the programme on air and may start an async
 * catalogue search that shows a movie or series offer. The guide's three lists are bound to
 * observable collections, and _playerGuideChanging silences their selection handlers while the
 * code rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using BrilaVan.Windows.Models;
using Windows.System;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Steps through the channels the guide would show: channels that KidsBlocked rejects are left
    /// out, and only sports channels are kept when the "sports" filter is active. The index wraps
    /// at both ends, and a current channel missing from that list counts as index 0.
    /// </summary>
    private void TuneRelativeLiveChannel(int direction)
    {
        if (!IsLivePlayerActive() || _currentChannel is null) return;

        var guideChannels = _channels
            .Where(c => !KidsBlocked(c) && (_filter != "sports" || MatchesGuideCategory(c, "sports")))
            .ToList();
        if (guideChannels.Count == 0) return;

        int currentIndex = guideChannels.FindIndex(c => ChannelId(c) == ChannelId(_currentChannel));
        if (currentIndex < 0) currentIndex = 0;
        // Adding Count keeps the value non-negative before the modulo. With 5 channels, current
        // index 0 and direction -1, this gives (0 - 1 + 5) % 5 = 4, the last channel.
        int nextIndex = (currentIndex + direction + guideChannels.Count) % guideChannels.Count;
        TunePlayerGuideChannel(guideChannels[nextIndex]);
    }

    private void ReturnToPreviousLiveChannel()
    {
        if (!IsLivePlayerActive()) return;
        var channel = _previousLiveChannel;
        // The previous channel is checked against KidsBlocked again because blocking may have
        // changed since it was watched.
        if (channel is not null && !KidsBlocked(channel)) TunePlayerGuideChannel(channel);
    }

    private void LiveRemoteAcceleratorInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        => args.Handled = HandleLiveRemoteKey(sender.Key);

    /// <summary>
    /// Wraps the key-event path so that a handled key also marks the routed event as handled and
    /// stops it bubbling further.
    /// </summary>
    private bool HandleLiveRemoteKey(KeyRoutedEventArgs e)
    {
        bool handled = HandleLiveRemoteKey(e.Key);
        if (handled) e.Handled = true;
        return handled;
    }

    private bool HandleLiveRemoteKey(VirtualKey key)
    {
        if (WindowsUpdateOverlay.Visibility == Visibility.Visible) return false;
        if (!IsLivePlayerActive()) return false;

        key = GuideArrow(key);
        long now = Environment.TickCount64;
        // The same key within 110 ms counts as handled without acting again. This way a press that
        // reaches both the accelerator handler and the key-event overload, or a fast auto-repeat,
        // moves only once.
        if (key == _lastHandledLiveKey && now - _lastHandledLiveKeyTick < 110) return true;

        bool handled = ApplyLiveRemoteKey(key);
        // Only keys that did something are stored, so an ignored key never starts the 110 ms
        // window.
        if (handled)
        {
            _lastHandledLiveKey = key;
            _lastHandledLiveKeyTick = now;
        }
        return handled;
    }

    private bool ApplyLiveRemoteKey(VirtualKey key)
    {
        // The replay offer takes the keys first. Left and Up go to Watch, Right and Down go to
        // Continue, and the back keys dismiss the offer.
        if (LiveReplayOffer.Visibility == Visibility.Visible)
        {
            switch (key)
            {
                case VirtualKey.Left:
                case VirtualKey.Up:
                    LiveReplayWatchButton.Focus(FocusState.Keyboard);
                    return true;
                case VirtualKey.Right:
                case VirtualKey.Down:
                    LiveReplayContinueButton.Focus(FocusState.Keyboard);
                    return true;
                case VirtualKey.Enter:
                    var focused = FocusManager.GetFocusedElement(Root.XamlRoot);
                    // When one of the offer's buttons already has focus, Enter returns false so
                    // that the button itself handles the press. From anywhere else, the first
                    // Enter only moves focus to Watch.
                    if (ReferenceEquals(focused, LiveReplayWatchButton)
                        || ReferenceEquals(focused, LiveReplayContinueButton)) return false;
                    LiveReplayWatchButton.Focus(FocusState.Keyboard);
                    return true;
                case VirtualKey.Escape:
                case VirtualKey.GoBack:
                case VirtualKey.GamepadB:
                    DismissLiveReplayOffer();
                    LiveRemoteFocusTarget.Focus(FocusState.Keyboard);
                    return true;
                default:
                    return false;
            }
        }

        if (LivePlayerGuideOverlay.Visibility == Visibility.Visible)
        {
            // IsGuideBackKey decides which keys close the guide, so the other keys are checked
            // only after this test.
            if (IsGuideBackKey(key))
            {
                CloseLivePlayerGuide();
                return true;
            }

            var focused = FocusManager.GetFocusedElement(Root.XamlRoot);
            if (ReferenceEquals(focused, LiveGuideSearchBox) || IsDescendantOf(focused as DependencyObject, LiveGuideSearchBox))
            {
                // In the search box only Down and Enter leave for the channel list. Every other
                // key returns false so that typing and caret keys still reach the text box.
                if (key is not (VirtualKey.Down or VirtualKey.Enter)) return false;
                FocusLiveGuideColumn(1);
                return true;
            }

            // The column comes from whichever list holds focus, including focus on an item inside
            // the list. When none of the lists has focus, the last column set by keyboard is used.
            int column = ReferenceEquals(focused, LiveGuideOverlayCategories) || IsDescendantOf(focused as DependencyObject, LiveGuideOverlayCategories) ? 0
                : ReferenceEquals(focused, LiveGuideOverlayChannels) || IsDescendantOf(focused as DependencyObject, LiveGuideOverlayChannels) ? 1
                : ReferenceEquals(focused, LiveGuideOverlayPrograms) || IsDescendantOf(focused as DependencyObject, LiveGuideOverlayPrograms) ? 2
                : _liveGuideKeyboardColumn;
            // Left moves only from programmes (2) to channels (1) and Right only from channels to
            // programmes. FocusLiveGuideColumn also clamps to 1..2, so the arrow keys never land
            // on the category list.
            if (key == VirtualKey.Left && column > 1)
            {
                FocusLiveGuideColumn(column - 1);
                return true;
            }
            if (key == VirtualKey.Right && column < 2)
            {
                FocusLiveGuideColumn(column + 1);
                return true;
            }
            if (key == VirtualKey.Up || key == VirtualKey.Down)
            {
                MoveLiveGuideSelection(column, key == VirtualKey.Up ? -1 : 1);
                return true;
            }
            if (key == VirtualKey.Enter)
            {
                LiveGuideWatchSelectedClick(null, new RoutedEventArgs());
                return true;
            }
            // Left or Right at the edge still counts as handled, so the key does not fall through
            // to other handlers while the guide is open.
            return key is VirtualKey.Left or VirtualKey.Right;
        }
        // While a subtitle or audio dropdown is open, its own list gets the arrow keys and Enter.
        if (SubtitlePicker.IsDropDownOpen || AudioPicker.IsDropDownOpen) return false;

        switch (key)
        {
            case VirtualKey.Up: TuneRelativeLiveChannel(-1); break;
            case VirtualKey.Down: TuneRelativeLiveChannel(1); break;
            case VirtualKey.Left: OpenLivePlayerGuide(false); break;
            case VirtualKey.Right: ReturnToPreviousLiveChannel(); break;
            case VirtualKey.Enter: OpenLivePlayerGuide(true); break;
            default: return false;
        }
        return true;
    }

    private void FocusLiveGuideColumn(int column)
    {
        // The clamp turns any request for column 0 into 1. If the list has items but no selection,
        // the first item is selected so that focus has something to land on.
        _liveGuideKeyboardColumn = Math.Clamp(column, 1, 2);
        var list = _liveGuideKeyboardColumn switch { 0 => LiveGuideOverlayCategories, 1 => LiveGuideOverlayChannels, _ => LiveGuideOverlayPrograms };
        if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
        if (list.SelectedItem is not null) list.ScrollIntoView(list.SelectedItem);
        list.Focus(FocusState.Keyboard);
    }

    private void MoveLiveGuideSelection(int column, int delta)
    {
        var list = column switch { 0 => LiveGuideOverlayCategories, 1 => LiveGuideOverlayChannels, _ => LiveGuideOverlayPrograms };
        if (list.Items.Count == 0) return;
        // With no selection, Up starts from Count and Down starts from -1. After the clamp, Up
        // lands on the last item and Down on the first. With 4 items and no selection, Up gives
        // Clamp(4 - 1, 0, 3) = 3.
        int current = list.SelectedIndex < 0 ? (delta < 0 ? list.Items.Count : -1) : list.SelectedIndex;
        int next = Math.Clamp(current + delta, 0, list.Items.Count - 1);
        list.SelectedIndex = next;
        list.ScrollIntoView(list.Items[next]);
        _liveGuideKeyboardColumn = column;
        list.Focus(FocusState.Keyboard);
    }

    // ----- In-player live guide -----
    private void InitializeLivePlayerEnhancements()
    {
        // The overlay lists stay bound to these collections for the whole session. Later refreshes
        // change only the collection contents.
        LiveGuideOverlayCategories.ItemsSource = _playerGuideCategories;
        LiveGuideOverlayChannels.ItemsSource = _playerGuideChannels;
        LiveGuideOverlayPrograms.ItemsSource = _playerGuidePrograms;
        // The replay poll checks the programme on air on each tick, and the dismiss timer hides an
        // offer that has been left untouched.
        _liveReplayPoll.Tick += (_, _) => CheckLiveInstantReplay();
        _liveReplayDismissTimer.Tick += (_, _) => DismissLiveReplayOffer();
    }

    // Ends what the live player added to the playback: the replay offer and its searches, and the guide overlay.
    private void ResetLivePlayerEnhancements()
    {
        _liveReplayPoll.Stop();
        // The generation number goes up so that a replay search still running from before this
        // reset fails its generation check and neither shows an offer nor sets a retry.
        _liveReplayGeneration++;
        _liveReplayRequest?.Cancel();
        // Clearing both program keys and the retry time lets the next programme on the new channel
        // be searched at once.
        _liveReplayLastProgram = "";
        _liveReplayRetryProgram = "";
        _liveReplayNextRetryAt = DateTimeOffset.MinValue;
        DismissLiveReplayOffer();
        CloseLivePlayerGuide();
    }

    private void OnLiveChannelTuned(Channel channel)
    {
        // The reset runs before the active check, so the offer and guide are cleared even when the
        // live player has stopped.
        ResetLivePlayerEnhancements();
        if (!IsLivePlayerActive()) return;
        StartLiveRecoveryBot(channel);
        // A sports source played without a playlist channel is not a recent channel.
        if (_channels.Contains(channel)) RecordProfileRecentChannel(channel);
        _liveReplayPoll.Start();
    }

    private void TunePlayerGuideChannel(Channel channel)
    {
        _guideSelectedChannel = channel;
        _guideSelectedProgram = null;
        // The channel is stored as the guide selection with no programme chosen, and then the
        // normal watch handler runs. The remote focus target is passed as the sender.
        WatchCurrentChannelClick(LiveRemoteFocusTarget, new RoutedEventArgs());
    }

    private void OpenLivePlayerGuide(bool focusPrograms)
    {
        if (!IsLivePlayerActive() || _currentChannel is null) return;
        DismissLiveReplayOffer();
        // If the current channel is not in the chosen category, the scope goes back to "all" so
        // that the guide opens with the current channel listed and selected.
        if (!MatchesGuideFilter(_currentChannel, _playerGuideScope, "")) _playerGuideScope = "all";
        LivePlayerGuideOverlay.Visibility = Visibility.Visible;
        RefreshLivePlayerGuide();
        FocusLiveGuideColumn(focusPrograms ? 2 : 1);
    }

    private void CloseLivePlayerGuide()
    {
        // Returns early when the guide is already closed. Every tune calls this through
        // ResetLivePlayerEnhancements, and without the check it would reveal controls and move
        // focus each time.
        if (LivePlayerGuideOverlay.Visibility != Visibility.Visible) return;
        LivePlayerGuideOverlay.Visibility = Visibility.Collapsed;
        // The clears run with the changing flag set so that the selection handlers do not rebuild
        // channels or programmes from half-emptied lists. The finally block makes sure the flag is
        // cleared again.
        _playerGuideChanging = true;
        try
        {
            _playerGuidePrograms.Clear();
            _playerGuideChannels.Clear();
            _playerGuideCategories.Clear();
        }
        finally { _playerGuideChanging = false; }
        // Clearing the search text can raise LiveGuideSearchChanged, but the overlay is already
        // collapsed at this point, so that handler does nothing.
        LiveGuideSearchBox.Text = "";
        if (!IsLivePlayerActive()) return;
        RevealPlayerControls(null, null);
        LiveRemoteFocusTarget.Focus(FocusState.Keyboard);
    }

    private void CloseLivePlayerGuideClick(object sender, RoutedEventArgs e) => CloseLivePlayerGuide();

    // Rebuilds the open guide (categories, channels, programmes) and keeps the selection and the focused column.
    private void RefreshLivePlayerGuide()
    {
        if (LivePlayerGuideOverlay.Visibility != Visibility.Visible) return;
        if (!IsLivePlayerActive())
        {
            CloseLivePlayerGuide();
            return;
        }
        // Records which guide list held focus and which programme row was selected before the
        // rebuild, so both can be restored afterwards.
        var focused = FocusManager.GetFocusedElement(Root.XamlRoot) as DependencyObject;
        var focusedList = new[] { LiveGuideOverlayCategories, LiveGuideOverlayChannels, LiveGuideOverlayPrograms }
            .FirstOrDefault(list => IsDescendantOf(focused, list));
        var programIndex = LiveGuideOverlayPrograms.SelectedIndex;
        var categories = GuideCategories();
        // A category that no longer exists, for example after the playlist changed, puts the scope
        // back to "all".
        if (!categories.Any(c => c.Id == _playerGuideScope)) _playerGuideScope = "all";
        _playerGuideChanging = true;
        try
        {
            _playerGuideCategories.Clear();
            foreach (var category in categories) _playerGuideCategories.Add(category);
            LiveGuideOverlayCategories.SelectedItem = _playerGuideCategories.FirstOrDefault(c => c.Id == _playerGuideScope);
        }
        finally { _playerGuideChanging = false; }
        ShowPlayerGuideChannels();
        // The programme selection is restored by position, not by entry. The same index may
        // therefore point to a different programme once the list has moved on in time.
        if (programIndex >= 0 && programIndex < _playerGuidePrograms.Count) LiveGuideOverlayPrograms.SelectedIndex = programIndex;
        if (focusedList?.SelectedItem is { } item)
        {
            focusedList.ScrollIntoView(item);
            focusedList.Focus(FocusState.Keyboard);
        }
    }

    private void ShowPlayerGuideChannels()
    {
        // Keeps the channel selected in the guide when there is one. Otherwise it selects the
        // channel that is playing. Matching is done by ChannelId, because the PlayerGuideChannel
        // wrappers are created fresh.
        var selected = (LiveGuideOverlayChannels.SelectedItem as PlayerGuideChannel)?.Channel ?? _currentChannel;
        var selectedId = selected is null ? "" : ChannelId(selected);
        var query = LiveGuideSearchBox.Text.Trim();
        var now = DateTimeOffset.Now;
        _playerGuideChanging = true;
        try
        {
            _playerGuideChannels.Clear();
            var number = 1;
            // Channels are numbered from 001 in the order of the filtered list. The numbers
            // therefore change with the category and the search text, not per channel. The "now"
            // title is the first entry whose span covers the current time, or empty if there is
            // none.
            foreach (var channel in _channels.Where(c => MatchesGuideFilter(c, _playerGuideScope, query)))
                _playerGuideChannels.Add(new PlayerGuideChannel(channel, (number++).ToString("000"), channel.Name, channel.Logo,
                    GetChannelGuideEntries(channel).FirstOrDefault(p => p.Start <= now && p.End > now)?.Title ?? ""));
            LiveGuideOverlayChannels.SelectedItem = _playerGuideChannels.FirstOrDefault(c => ChannelId(c.Channel) == selectedId)
                ?? _playerGuideChannels.FirstOrDefault();
        }
        finally { _playerGuideChanging = false; }
        // ShowPlayerGuidePrograms is called directly here because LiveGuideChannelSelected ignores
        // the selection change that happens while the flag is set.
        if (LiveGuideOverlayChannels.SelectedItem is { } shown) LiveGuideOverlayChannels.ScrollIntoView(shown);
        ShowPlayerGuidePrograms();
    }

    private void ShowPlayerGuidePrograms()
    {
        var channel = (LiveGuideOverlayChannels.SelectedItem as PlayerGuideChannel)?.Channel;
        var now = DateTimeOffset.Now;
        // Keeps every entry that has not yet ended, so a programme on air now comes first,
        // followed by the upcoming ones.
        List<EpgEntry> programs = channel is null ? [] : GetChannelGuideEntries(channel).Where(p => p.End > now).ToList();
        _playerGuidePrograms.Clear();
        foreach (var program in programs)
            _playerGuidePrograms.Add(new PlayerGuideProgram(program, program.Title,
                $"{program.Start.ToLocalTime():h:mm tt} – {program.End.ToLocalTime():h:mm tt}"));
        var current = programs.FirstOrDefault(p => p.Start <= now);
        LiveGuideOverlayHeading.Text = channel?.Name ?? Ui("Live TV");
        LiveGuideOverlayNow.Text = current is null ? ""
            : $"{current.Title}   •   {current.Start.ToLocalTime():h:mm tt} – {current.End.ToLocalTime():h:mm tt}";
        // The status line checks in order: no channels, then programmes found (empty text), then
        // EPG still loading, then no data for this channel.
        LiveGuideOverlayStatus.Text = _playerGuideChannels.Count == 0 ? "No channels match the selected category."
            : programs.Count > 0 ? "" : !_epgLoadCompleted ? "Updating program information..." : "No program information for this channel.";
        LiveGuideOverlayWatchButton.IsEnabled = channel is not null;
    }

    private void LiveGuideCategorySelected(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by the code itself and re-selection of the current scope,
        // so rebuilding the category list does not rebuild the channels a second time.
        if (_playerGuideChanging || LiveGuideOverlayCategories.SelectedItem is not PlayerGuideCategory category
            || category.Id == _playerGuideScope) return;
        _playerGuideScope = category.Id;
        ShowPlayerGuideChannels();
    }

    /// <summary>
    /// Clicking an item also applies the category even if selection did not change, and then moves
    /// focus to the channel list.
    /// </summary>
    private void LiveGuideCategoryInvoked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not PlayerGuideCategory category) return;
        if (category.Id != _playerGuideScope)
        {
            _playerGuideScope = category.Id;
            ShowPlayerGuideChannels();
        }
        FocusLiveGuideColumn(1);
    }

    private void LiveGuideChannelSelected(object sender, SelectionChangedEventArgs e)
    {
        if (!_playerGuideChanging) ShowPlayerGuidePrograms();
    }

    private void LiveGuideChannelInvoked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is PlayerGuideChannel item) TunePlayerGuideChannel(item.Channel);
    }

    // An upcoming programme opens its reminder and VOD choices; one on air tunes its channel.
    private void LiveGuideProgramInvoked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not PlayerGuideProgram item
            || LiveGuideOverlayChannels.SelectedItem is not PlayerGuideChannel channel) return;
        // The async call is not awaited. Any programme that has already started, including one on
        // air, tunes the channel instead.
        if (item.Program.Start > DateTimeOffset.Now) _ = ShowUpcomingLiveProgramAsync(channel.Channel, item.Program);
        else TunePlayerGuideChannel(channel.Channel);
    }

    private void LiveGuideSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (LivePlayerGuideOverlay.Visibility == Visibility.Visible) ShowPlayerGuideChannels();
    }

    private void LiveGuideWatchSelectedClick(object? sender, RoutedEventArgs e)
    {
        if (LiveGuideOverlayChannels.SelectedItem is PlayerGuideChannel item) TunePlayerGuideChannel(item.Channel);
    }

    /// <summary>
    /// Walks up through visual parents starting from the element itself, so an element counts as
    /// its own descendant. A null child returns false.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject? child, DependencyObject ancestor)
    {
        while (child is not null)
        {
            if (ReferenceEquals(child, ancestor)) return true;
            child = VisualTreeHelper.GetParent(child);
        }
        return false;
    }

    /// <summary>
    /// Lowercases the title, replaces matches of ReplayWords with a space and collapses runs of
    /// whitespace. This lets titles that differ only in those words and in spacing compare as
    /// equal.
    /// </summary>
    private static string NormalizedReplayTitle(string title)
        => Regex.Replace(ReplayWords.Replace(title.Trim().ToLowerInvariant(), " ").Trim(), @"\s+", " ");

    private static string? SearchableReplayTitle(string epgTitle)
    {
        string title = ReplaySeason.Replace(ReplayYear.Replace(ReplayTags.Replace(
            ReplayPrefix.Replace(epgTitle.Trim(), ""), ""), ""), "").Trim();
        string normalized = NormalizedReplayTitle(title);
        // Returns null, meaning no search, when the cleaned title has fewer than 3 normalized
        // characters, is longer than 110 characters, or is listed in ReplayNonTitles.
        return normalized.Length < 3 || title.Length > 110 || ReplayNonTitles.Contains(normalized) ? null : title;
    }

    private static string ReplayMovieReleaseYear(EpgEntry program)
    {
        var title = (program.Title ?? "").Trim();
        // Finds a year in the title that is in brackets, after a dash or comma, or after "film" or
        // "movie", and that ends at a closing bracket or the end of the title. "Heat (1995)" and
        // "Heat - 1995" both give 1995.
        var titleMatch = Regex.Match(title, @"(?:[\[(]\s*|\s*[-–,]\s*|\b(?:film|movie)\s+)(?<year>(?:18|19|20)\d{2})(?:\s*[\])]|\s*$)", RegexOptions.IgnoreCase);
        if (titleMatch.Success) return titleMatch.Groups["year"].Value;

        var description = (program.Description ?? "").Trim();
        // Next, looks for a labelled year in the description, such as "Released: 1995" or
        // "production year 1995". As a last try, it looks for a bracketed year at the start of the
        // description.
        var fieldMatch = Regex.Match(description, @"\b(?:release(?:d)?(?:\s+(?:date|year))?|production\s+year|year\s+of\s+release|originally\s+released|film\s+from)\s*(?::|=|-|\bin\b|\bfrom\b)?\s*(?<year>(?:18|19|20)\d{2})\b", RegexOptions.IgnoreCase);
        if (fieldMatch.Success) return fieldMatch.Groups["year"].Value;

        var leadingMatch = Regex.Match(description, @"^(?:(?:film|movie|feature)\s*[:\-]?\s*)?[\[(](?<year>(?:18|19|20)\d{2})[\])]", RegexOptions.IgnoreCase);
        return leadingMatch.Success ? leadingMatch.Groups["year"].Value : "";
    }

    private static string ReplayCatalogMovieYear(VodItem vod)
    {
        // Uses a four-digit year in the catalogue Year field that is not part of a longer number.
        // Otherwise it uses a trailing "(1995)" or "[1995]" in the title, and otherwise an empty
        // string.
        var yearMatch = Regex.Match(vod.Year ?? "", @"(?<!\d)(?:18|19|20)\d{2}(?!\d)");
        if (yearMatch.Success) return yearMatch.Value;
        var titleMatch = Regex.Match(vod.Title, @"\s*[\[(](?<year>(?:18|19|20)\d{2})[\])]\s*$");
        return titleMatch.Success ? titleMatch.Groups["year"].Value : "";
    }

    /// <summary>
    /// Series never count as a movie match. Both titles lose a trailing year before comparison, so
    /// "Heat (1995)" in the catalogue and "Heat - 1995" in the EPG compare as the same normalized
    /// title.
    /// </summary>
    private static bool ReplayMovieTitleMatches(EpgEntry program, VodItem vod)
    {
        if (IsSeries(vod)) return false;
        var programTitle = SearchableReplayTitle(program.Title);
        if (programTitle is null) return false;
        var vodTitle = Regex.Replace(vod.Title, @"\s*[\[(](?:18|19|20)\d{2}[\])]\s*$", "").Trim();
        programTitle = Regex.Replace(programTitle, @"\s*[-–,]\s*(?:18|19|20)\d{2}\s*$", "").Trim();
        return NormalizedReplayTitle(programTitle) == NormalizedReplayTitle(vodTitle);
    }

    private static VodItem? SelectReplayMovie(EpgEntry program, IEnumerable<VodItem> candidates)
    {
        var matches = candidates.Where(v => ReplayMovieTitleMatches(program, v)).ToList();
        if (matches.Count == 0) return null;
        string epgYear = ReplayMovieReleaseYear(program);
        // When the EPG gives a year, a catalogue entry with that exact year wins. If there is
        // none, a match is returned only when exactly one candidate has no year. Otherwise the
        // result is null rather than a guess.
        if (epgYear.Length > 0)
        {
            var exactYear = matches.FirstOrDefault(v => ReplayCatalogMovieYear(v) == epgYear);
            if (exactYear is not null) return exactYear;
            var unknownYear = matches.Where(v => ReplayCatalogMovieYear(v).Length == 0).ToList();
            return unknownYear.Count == 1 ? unknownYear[0] : null;
        }
        if (matches.Count == 1) return matches[0];
        // Cross-reference synopsis keywords against each candidate's own
        // synopsis.
        var synopsisWords = Regex.Split(NormalizedReplayTitle(program.Description ?? ""), @"\s+")
            .Where(w => w.Length >= 5).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        if (synopsisWords.Count > 0)
        {
            int Overlap(VodItem v) => Regex.Split(NormalizedReplayTitle(v.Description ?? ""), @"\s+")
                .Where(w => synopsisWords.Contains(w)).Distinct(StringComparer.Ordinal).Count();
            var scored = matches.Select(v => new { Item = v, Score = Overlap(v) })
                .OrderByDescending(x => x.Score).ToList();
            // Only pick a candidate whose own synopsis confirms shared
            // vocabulary: a near-tie on a topical word ("earthquake") must
            // not tip the choice toward one indistinguishable strong card.
            if (scored[0].Score >= 2 && (scored.Count == 1 || scored[0].Score > scored[1].Score))
                return scored[0].Item;
        }
        // Candidate order comes from the caller. When the search succeeded, the API results come
        // before the local catalogue.
        return matches[0];
    }

    private static IEnumerable<string> ReplaySeriesTitles(string epgTitle)
    {
        var title = SearchableReplayTitle(epgTitle);
        if (title is null) yield break;
        // Builds title variants from most to least trimmed: without the episode marker, the part
        // before the first " - ", " : " or " – ", without the trailing year, and the full title.
        // "Show - S01E02 Pilot" gives "Show" first. Variants shorter than 3 characters are
        // skipped, and duplicates are possible.
        var withoutDate = Regex.Replace(title, @"\s*(?:\((?:19|20)\d{2}\)|\[(?:19|20)\d{2}\])\s*$", "").Trim();
        var withoutEpisode = Regex.Replace(
            withoutDate,
            @"\s*(?:[-–:]\s*)?(?:S\d{1,2}\s*E\d{1,3}|\d{1,2}x\d{1,3}|season\s+\d+\s+episode\s+\d+)(?:\b.*)?$",
            "",
            RegexOptions.IgnoreCase).Trim();
        var episodeTitle = Regex.Split(withoutEpisode, @"\s+[:–]\s+|\s+-\s+")[0].Trim();
        foreach (string candidate in new[] { withoutEpisode, episodeTitle, withoutDate, title })
            if (candidate.Length >= 3) yield return candidate;
    }

    /// <summary>
    /// A series matches when any title variant equals the catalogue title after normalizing, either
    /// as written or with a trailing bracketed year removed.
    /// </summary>
    private static bool ReplaySeriesTitleMatches(string epgTitle, VodItem item)
        => IsSeries(item) && ReplaySeriesTitles(epgTitle).Any(title =>
            NormalizedReplayTitle(title) == NormalizedReplayTitle(item.Title)
            || NormalizedReplayTitle(title) == NormalizedReplayTitle(Regex.Replace(item.Title, @"\s*[\[(](?:19|20)\d{2}[\])]\s*$", "").Trim()));
    private void CheckLiveInstantReplay()
    {
        // No offer is made while the guide is open, when no channel is playing, or when BotAllowed
        // returns false.
        if (!IsLivePlayerActive() || LivePlayerGuideOverlay.Visibility == Visibility.Visible
            || _currentChannel is null || !BotAllowed()) return;
        var now = DateTimeOffset.Now;
        var channel = _currentChannel;
        var program = GetChannelGuideEntries(channel)
            .FirstOrDefault(p => p.Start <= now && p.End > now);
        if (program is null)
        {
            DismissLiveReplayOffer();
            return;
        }
        // Channel, start time and title together identify one showing, so the same title shown
        // again later on the same channel is searched again.
        string key = ChannelId(channel) + "|" + program.Start.ToUnixTimeSeconds() + "|" + program.Title;
        if (key == _liveReplayLastProgram) return;
        // During the retry wait, the programme that had no match is skipped until
        // _liveReplayNextRetryAt.
        if (key == _liveReplayRetryProgram && DateTimeOffset.UtcNow < _liveReplayNextRetryAt) return;
        DismissLiveReplayOffer();
        // The key is stored before the searchability test so that a title that cannot be searched
        // is not looked at again on every tick.
        _liveReplayLastProgram = key;
        var query = SearchableReplayTitle(program.Title);
        if (query is null) return;

        // Cancels and disposes any earlier search before starting a new one. The token, the
        // session and the generation are captured so that the search can later tell whether it has
        // gone stale.
        _liveReplayRequest?.Cancel();
        _liveReplayRequest?.Dispose();
        _liveReplayRequest = new CancellationTokenSource();
        _ = OfferLiveInstantReplayAsync(
            channel, program, query, key, _session, _liveReplayGeneration, _liveReplayRequest.Token);
    }

    private async Task OfferLiveInstantReplayAsync(Channel channel, EpgEntry program, string query,
        string key, ClientSession? session, int generation, CancellationToken ct)
    {
        try
        {
            // The current EPG row often starts before the programme itself.
            // Let the channel settle briefly, preventing transient offer flashes
            // during rapid channel changes and avoiding needless searches.
            await Task.Delay(2000, ct);
            // A programme with a release year is treated as a movie, so the local series lookup is
            // skipped.
            VodItem? match = ReplayMovieReleaseYear(program).Length > 0
                ? null
                : _vod.FirstOrDefault(v => ReplaySeriesTitleMatches(program.Title, v));

            if (match is null)
            {
                string movieTitle = Regex.Replace(query, @"\s*[-–,]\s*(?:18|19|20)\d{2}\s*$", "").Trim();
                var movieResults = new List<VodItem>();
                // A failed movie search other than a cancellation leaves movieResults empty, and
                // matching falls back to the local catalogue alone. A cancellation is rethrown to
                // the outer catch.
                try { (movieResults, _) = await _api.GetVod(session!, movieTitle, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { }
                match = SelectReplayMovie(program, movieResults.Concat(_vod));
            }

            // Series searches run only when no match was found yet. They go through the distinct
            // title variants in order and stop at the first hit. A failure here goes to the outer
            // catch.
            foreach (string seriesTitle in match is null
                ? ReplaySeriesTitles(program.Title).Distinct(StringComparer.OrdinalIgnoreCase)
                : [])
            {
                var (results, _) = await _api.GetVod(session!, seriesTitle, ct);
                match = results.FirstOrDefault(v => ReplaySeriesTitleMatches(program.Title, v));
                if (match is not null) break;
            }
            // Nothing matched: allow one delayed retry for the still-current row.
            if (match is null && !ct.IsCancellationRequested
                && generation == _liveReplayGeneration && key == _liveReplayLastProgram && key != _liveReplayRetryProgram)
            {
                _liveReplayRetryProgram = key;
                _liveReplayNextRetryAt = DateTimeOffset.UtcNow.AddSeconds(20);
                _liveReplayLastProgram = "";
            }

            // Every condition is checked again after the awaits, because the channel, the
            // programme, the session or the generation may have changed. Any difference drops the
            // result silently.
            if (ct.IsCancellationRequested || match is null
                || generation != _liveReplayGeneration || !ReferenceEquals(_session, session)
                || _currentChannel is null || ChannelId(_currentChannel) != ChannelId(channel)
                || key != _liveReplayLastProgram || DateTimeOffset.Now >= program.End
                || !IsLivePlayerActive() || !BotAllowed() || LivePlayerGuideOverlay.Visibility == Visibility.Visible)
                return;

            _liveReplayMatchedItem = match;
            LiveReplayTitle.Text = match.Title;
            // Leaves out a missing year, so the text reads "SERIES" or "1995  •  MOVIE".
            LiveReplayMetadata.Text = string.Join("  •  ", new[] { match.Year, IsSeries(match) ? "SERIES" : "MOVIE" }
                .Where(v => !string.IsNullOrWhiteSpace(v)));
            LiveReplayPoster.Source = Artwork(match.PosterUrl);
            LiveReplayPosterFallback.Visibility = LiveReplayPoster.Source is null ? Visibility.Visible : Visibility.Collapsed;
            LiveReplayOffer.Visibility = Visibility.Visible;
            LiveReplayWatchButton.Focus(FocusState.Keyboard);
            // Stopping before starting restarts the dismiss countdown from its full interval.
            _liveReplayDismissTimer.Stop();
            _liveReplayDismissTimer.Start();
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // A transient EPG, authentication or network failure must not
            // suppress the next detected programme. Allow at most one delayed
            // retry for the still-current row, keeping nuisance searches bounded.
            if (!ct.IsCancellationRequested && generation == _liveReplayGeneration
                && key == _liveReplayLastProgram && key != _liveReplayRetryProgram)
            {
                _liveReplayRetryProgram = key;
                _liveReplayNextRetryAt = DateTimeOffset.UtcNow.AddSeconds(20);
                _liveReplayLastProgram = "";
            }
        }
    }

    private void DismissLiveReplayOffer()
    {
        _liveReplayDismissTimer.Stop();
        // Focus goes back to the remote target only when an offer was actually showing and the
        // guide is closed, so dismissing never takes focus from the guide lists.
        bool wasVisible = LiveReplayOffer.Visibility == Visibility.Visible;
        LiveReplayOffer.Visibility = Visibility.Collapsed;
        _liveReplayMatchedItem = null;
        if (wasVisible && IsLivePlayerActive()
            && LivePlayerGuideOverlay.Visibility != Visibility.Visible)
            LiveRemoteFocusTarget.Focus(FocusState.Keyboard);
    }

    private void LiveReplayContinueClick(object sender, RoutedEventArgs e)
    {
        DismissLiveReplayOffer();
        LiveRemoteFocusTarget.Focus(FocusState.Keyboard);
    }

    private void LiveReplayWatchClick(object sender, RoutedEventArgs e)
    {
        // The item is read before the dismiss because DismissLiveReplayOffer clears
        // _liveReplayMatchedItem.
        var item = _liveReplayMatchedItem;
        DismissLiveReplayOffer();
        if (item is null || !BotAllowed()) return;
        StopPlayback(null, null);
        ShowVodDetails(item, false, null);
    }

    // ----- Live stream recovery -----
    private void InitializeLiveRecoveryBot()
    {
        _liveRecoveryTimer.Tick += LiveRecoveryTick;
    }

    private void StartLiveRecoveryBot(Channel channel)
    {
        var id = ChannelId(channel);
        // Re-tuning the same channel keeps _liveRecoveryCount. Only a different channel ID sets it
        // back to zero.
        if (!string.Equals(_liveRecoveryChannelId, id, StringComparison.Ordinal))
        {
            _liveRecoveryCount = 0;
            _liveRecoveryChannelId = id;
        }
        _liveRecoveryStartedAt = DateTimeOffset.UtcNow;
        _liveRecoveryLastDecoderProgress = _liveRecoveryStartedAt;
        // The -1 sample values and MinValue timestamps clear what was recorded for the earlier
        // stream before the timer starts.
        _liveRecoveryPriorPictures = -1;
        _liveRecoveryPriorAudioBuffers = -1;
        _liveRecoveryPriorPosition = -1;
        _liveRecoveryNotPlayingSince = DateTimeOffset.MinValue;
        _liveRecoveryRewinds = 0;
        _liveRecoveryFirstRewind = DateTimeOffset.MinValue;
        _liveRecoveryTimer.Start();
    }

    private void StopLiveRecoveryBot()
    {
        _liveRecoveryTimer.Stop();
        // Clears the channel ID so that the next StartLiveRecoveryBot, even on the same channel,
        // starts counting from zero.
        _liveRecoveryChannelId = "";
        _liveRecoveryCount = 0;
    }

    private void OnLiveVideoPlaybackStarted()
    {
        if (!IsLivePlayerActive()) return;
        // Resets the progress time and the samples when video starts. Unlike StartLiveRecoveryBot,
        // it keeps _liveRecoveryCount and the rewind counters.
        _liveRecoveryLastDecoderProgress = DateTimeOffset.UtcNow;
        _liveRecoveryPriorPictures = -1;
        _liveRecoveryPriorAudioBuffers = -1;
        _liveRecoveryPriorPosition = -1;
        _liveRecoveryNotPlayingSince = DateTimeOffset.MinValue;
    }
}

/*
 * Drives the media player's subtitle and audio pickers, the keyboard and pointer handling of the
 * native VOD player, and the auto-hiding of the player chrome in fullscreen. It also switches the
 * shell between its panes, with each section gated by the session's features.
 * RefreshAvailableTracks fills the pickers while _updatingTracks makes the picker handlers ignore
 * those programmatic changes. Pointer moves and keys go through RevealPlayerControls, which stamps
 * _lastPlayerInteraction, and MonitorPlayerInactivity hides the chrome once that stamp is five
 * seconds old. NavigateTo checks CanNavigate, collapses every pane, shows the one for the target,
 * then records _activeSection, applies ApplyViewerGate and restyles the nav buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds both pickers from the player's current tracks. _updatingTracks stays true for the
    /// whole rebuild so the selection handlers return early, and finally clears it even when a
    /// player call throws, which leaves the pickers partly filled.
    /// </summary>
    void RefreshAvailableTracks()
    {
        if (_player == null) return;
        _updatingTracks = true;
        try
        {
            _subtitlesByLabel.Clear(); _audioByLabel.Clear();
            _lastSubtitleTrackCount = _player.SpuCount; _lastAudioTrackCount = _player.AudioTrackCount;
            SubtitlePicker.Items.Clear(); SubtitlePicker.Items.Add("OFF");
            // Negative ids are skipped because the "OFF" entry stands for -1. The id in the label
            // keeps same-named tracks apart, e.g. "English (2)" and "English (3)".
            foreach (var track in _player.SpuDescription.Where(t => t.Id >= 0))
            { var label = $"{track.Name} ({track.Id})"; _subtitlesByLabel[label] = track.Id; SubtitlePicker.Items.Add(label); }
            // A pending request to turn subtitles off is applied only during VOD playback with no
            // channel, and it is cleared once applied.
            if (_subtitleOffPending && _currentVod != null && _currentChannel == null)
            { _player.SetSpu(-1); _subtitleOffPending = false; }
            // When no label matches the active track, FirstOrDefault yields a pair with a null
            // Key, so the picker falls back to "OFF". This happens, for example, when Spu is -1.
            SubtitlePicker.SelectedItem = _subtitlesByLabel.FirstOrDefault(t => t.Value == _player.Spu).Key ?? "OFF";
            AudioPicker.Items.Clear();
            foreach (var track in _player.AudioTrackDescription.Where(t => t.Id >= 0))
            { var label = $"{track.Name} ({track.Id})"; _audioByLabel[label] = track.Id; AudioPicker.Items.Add(label); }
            // There is no fallback here, so when no audio label matches the current track the
            // picker ends up with no selection.
            AudioPicker.SelectedItem = _audioByLabel.FirstOrDefault(t => t.Value == _player.AudioTrack).Key;
        }
        catch (Exception) { PlayerStatus.Text = "Track information unavailable from this source."; }
        finally { _updatingTracks = false; }
    }

    void SubtitleTrackChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when the selection is not a string, including null after Items were
        // cleared.
        if (_updatingTracks || _player == null || SubtitlePicker.SelectedItem is not string label) return;
        // An unknown label maps to -1, which turns subtitles off.
        var id = label == "OFF" ? -1 : _subtitlesByLabel.GetValueOrDefault(label, -1);
        // The footer changes only if SetSpu reports success, but the chrome is revealed either
        // way.
        if (_player.SetSpu(id)) Footer.Text = id < 0 ? "Subtitles OFF" : "Subtitle track: " + label;
        RevealPlayerControls(null, null);
    }
    void AudioTrackChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingTracks || _player == null || AudioPicker.SelectedItem is not string label) return;
        // Labels missing from the map are ignored, and the footer only changes when the switch
        // succeeds.
        if (_audioByLabel.TryGetValue(label, out var id) && _player.SetAudioTrack(id)) Footer.Text = Ui("Audio track: ") + label;
        RevealPlayerControls(null, null);
    }
    void PlayerPickerClosed(object sender, object e) => RevealPlayerControls(null, null);

    bool IsLivePlayerActive() =>
        PlayerPanel.Visibility == Visibility.Visible
        && _currentChannel != null && _currentVod == null
        && ViewingProfileReady();

    bool IsDetailsVisible => VodDetailOverlay.Visibility == Visibility.Visible;
    bool IsPersonDetailVisible => PersonDetailOverlay.Visibility == Visibility.Visible;
    bool IsDeepLinkDrawerOpen => DeepLinkDrawer.Visibility == Visibility.Visible;

    /// <summary>The TMDB metadata language of the account's catalogue preferences.</summary>
    string VodMetadataLanguage => (_session?.VodPreferences ?? new ServiceVodPreferences()).MetadataLanguage;

    /// <summary>
    /// Requires a visible player panel with the web player hidden, a VOD with no channel, a session
    /// that permits VOD, and a ready profile. A null session counts as not permitted.
    /// </summary>
    bool IsNativeVodPlayerActive() =>
        PlayerPanel.Visibility == Visibility.Visible
        && WebPlayer.Visibility != Visibility.Visible
        && _currentVod != null && _currentChannel == null
        && (_session?.CanPlayVod ?? false)
        && ViewingProfileReady();

    /// <summary>
    /// While the native VOD player is active, arrow navigation and Tab cycling stay inside
    /// PlayerPanel. Focus goes to LiveRemoteFocusTarget so PlayerPanelKeyDown sees the keys, unless
    /// the settings panel or update overlay is up.
    /// </summary>
    void UpdateVodPlayerFocus()
    {
        var active = IsNativeVodPlayerActive();
        PlayerPanel.XYFocusKeyboardNavigation = active ? XYFocusKeyboardNavigationMode.Enabled : XYFocusKeyboardNavigationMode.Auto;
        PlayerPanel.TabFocusNavigation = active ? KeyboardNavigationMode.Cycle : KeyboardNavigationMode.Local;
        if (active && !_playerSettingsOpen && WindowsUpdateOverlay.Visibility != Visibility.Visible)
            LiveRemoteFocusTarget.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// If play/pause cannot take focus, for example because the chrome was just made visible and is
    /// not laid out yet, PlayerChrome is laid out and the focus is tried once more.
    /// </summary>
    void FocusVodTransport(object sender, KeyRoutedEventArgs e)
    {
        RevealPlayerControls(sender, e);
        if (PlayerPlayPauseButton.Focus(FocusState.Programmatic)) return;
        PlayerChrome.UpdateLayout();
        PlayerPlayPauseButton.Focus(FocusState.Programmatic);
    }

    void PlayerPanelKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys are left alone while an overlay, the settings panel or either picker's dropdown has
        // input.
        if (!IsNativeVodPlayerActive() || _playerSettingsOpen || WindowsUpdateOverlay.Visibility == Visibility.Visible
            || SubtitlePicker.IsDropDownOpen || AudioPicker.IsDropDownOpen) return;
        var chromeWasVisible = PlayerChrome.Visibility == Visibility.Visible;
        // A keypress while the chrome shows pushes back the five-second hide in
        // MonitorPlayerInactivity.
        if (chromeWasVisible) _lastPlayerInteraction = DateTimeOffset.UtcNow;
        var key = GuideArrow(e.Key);
        var transportAction = key is VirtualKey.Enter or VirtualKey.Space or VirtualKey.GamepadA;
        // Repeats of a held Enter, Space or A are swallowed before the source check, so holding
        // the key toggles pause only once.
        if (transportAction && e.KeyStatus.WasKeyDown) { e.Handled = true; return; }
        // Only keys from the focus target or the video surface are handled here. Keys on focused
        // transport buttons fall through to their own handling.
        if (!IsDescendantOf(e.OriginalSource as DependencyObject, LiveRemoteFocusTarget)
            && !IsDescendantOf(e.OriginalSource as DependencyObject, VideoSurface)) return;
        switch (key)
        {
            case VirtualKey.Up:
                // Up opens the panel on the first press only, not on auto-repeat.
                if (!e.KeyStatus.WasKeyDown) OpenBotProtocolPanel(LiveRemoteFocusTarget, e);
                break;
            case VirtualKey.Down: FocusVodTransport(sender, e); break;
            case VirtualKey.Left or VirtualKey.Right:
                RevealPlayerControls(sender, e);
                // Only the host, or a viewer outside a watch party, may seek, and while casting
                // held-key repeats are ignored. Values are milliseconds: Left goes back 10 s,
                // Right goes forward 30 s when _botStreamUrl is set and 10 s otherwise.
                if ((_party?.IsHost ?? true) && (!IsCasting || !e.KeyStatus.WasKeyDown))
                    SkipVod(key == VirtualKey.Left ? -10_000 : (_botStreamUrl != null ? 30_000 : 10_000));
                break;
            case VirtualKey.Enter or VirtualKey.Space or VirtualKey.GamepadA:
                // With the chrome hidden, the first press only reveals it and focuses play/pause;
                // a later press toggles pause.
                if (!chromeWasVisible) FocusVodTransport(sender, e);
                else if (_party?.IsHost ?? true) TogglePause(sender, e);
                break;
            // Other keys return without setting Handled so they keep bubbling.
            default: return;
        }
        e.Handled = true;
    }

    void PlayerPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (PlayerPanel.Visibility == Visibility.Visible) RevealPlayerControls(null, null);
    }

    /// <summary>
    /// Does nothing while the guide or replay offer is showing, so the chrome never covers them.
    /// The hide timer runs only in fullscreen and is not restarted if already running.
    /// </summary>
    void RevealPlayerControls(object sender, RoutedEventArgs e)
    {
        if (PlayerPanel.Visibility != Visibility.Visible
            || LivePlayerGuideOverlay.Visibility == Visibility.Visible
            || LiveReplayOffer.Visibility == Visibility.Visible) return;
        _lastPlayerInteraction = DateTimeOffset.UtcNow;
        PlayerTopChrome.Visibility = Visibility.Visible;
        PlayerChrome.Visibility = Visibility.Visible;
        PlayerTransportBar.Visibility = Visibility.Visible;
        RevealControlsButton.Visibility = Visibility.Collapsed;
        PositionWatchPartyBadge();
        if (_fullscreenPlayer && !_hidePlayerTimer.IsEnabled) _hidePlayerTimer.Start();
    }

    void MonitorPlayerInactivity()
    {
        // Leaving fullscreen or hiding the panel stops the timer, so it ticks only while it is
        // needed.
        if (!_fullscreenPlayer || PlayerPanel.Visibility != Visibility.Visible) { _hidePlayerTimer.Stop(); return; }
        if (GetCursorPos(out var cursor))
        {
            // The first sample only records the position because _lastPointerX starts null. Later
            // samples reveal the chrome only when the cursor moved inside the window rectangle,
            // with the right and bottom edges excluded.
            if (_lastPointerX is { } lastX && (lastX != cursor.X || _lastPointerY != cursor.Y))
            {
                if (GetWindowRect(WindowNative.GetWindowHandle(this), out var window)
                    && cursor.X >= window.Left && cursor.X < window.Right
                    && cursor.Y >= window.Top && cursor.Y < window.Bottom)
                    RevealPlayerControls(null, null);
            }
            _lastPointerX = cursor.X;
            _lastPointerY = cursor.Y;
        }
        // Every reveal resets the stamp: a reveal at t=0 with no further input is hidden by the
        // first check at or after t=5 s.
        if (DateTimeOffset.UtcNow - _lastPlayerInteraction >= TimeSpan.FromSeconds(5))
            HidePlayerControls();
    }

    void HidePlayerControls()
    {
        if (_sportsWebActive) return;
        // The chrome stays visible while seeking, while the settings panel or a dropdown is open,
        // and while the guide or replay overlay shows, so none of them loses its controls.
        if (!_fullscreenPlayer || _seeking || _playerSettingsOpen || SubtitlePicker.IsDropDownOpen
            || AudioPicker.IsDropDownOpen || LivePlayerGuideOverlay.Visibility == Visibility.Visible
            || LiveReplayOffer.Visibility == Visibility.Visible) return;
        // When focus sits inside the chrome, it is first moved to LiveRemoteFocusTarget so it does
        // not stay on a collapsed control. If that move fails, the chrome stays visible.
        if (IsNativeVodPlayerActive() && Root.XamlRoot != null
            && FocusManager.GetFocusedElement(Root.XamlRoot) is DependencyObject focusedElement
            && (IsDescendantOf(focusedElement, PlayerChrome) || IsDescendantOf(focusedElement, PlayerTopChrome))
            && !LiveRemoteFocusTarget.Focus(FocusState.Programmatic))
            return;
        // PlayerTransportBar is not collapsed here; it hides with PlayerChrome.
        PlayerTopChrome.Visibility = Visibility.Collapsed;
        PlayerChrome.Visibility = Visibility.Collapsed;
        RevealControlsButton.Visibility = Visibility.Collapsed;
        PositionWatchPartyBadge();
    }
#region Shell
    /// <summary>
    /// The button's Tag names the target, and "party" opens the join dialog instead of switching
    /// panes.
    /// </summary>
    async void Navigate(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string target) return;
        if (target == "party") { await ShowWatchPartyJoinDialogAsync(); return; }
        NavigateTo(target);
        if (target == "live" && CanFocusLiveGuide())
            GuideScopeButton.Focus(FocusState.Programmatic);
    }

    void NavigateTo(string target)
    {
        // With a session but no ready profile, every target is redirected to the profile picker.
        if (_session != null && !ViewingProfileReady()) target = "profiles";
        // The check runs before any pane is collapsed, so a refused target leaves the current view
        // untouched and only updates the footer.
        if (!CanNavigate(target))
        {
            Footer.Text = "This feature is not enabled on your operator subscription.";
            return;
        }
        // The score refresh is stopped on leaving sports and started again by
        // StartSportsScoreRefresh in the sports case.
        if (target != "sports") _sportsScoreRefreshTimer.Stop();

        // Every pane is collapsed first so exactly one becomes visible below. Targets not matched
        // in the switch, "home" included, show HomePane.
        foreach (var pane in new UIElement[] { HomePane, LivePane, SportsHubPane, VodPane, BotPane, SearchPane, PartyPane, SavedPane, ProfilePane, NoticesPane, SupportPane, SettingsPane, PrivateBrowserPane })
            pane.Visibility = Visibility.Collapsed;
        RefreshSectionLabels(target);
        // Invalidate pending catalog backdrop and year/genre loads outside the catalog.
        if (target is not "vod" and not "series")
        {
            ++_catalogBackdropGeneration;
            ++_catalogFilterGeneration;
        }
        HomeCinematicBackdrop.Visibility = target == "home" ? Visibility.Visible : Visibility.Collapsed;
        HomeGoldHorizon.Visibility = target == "home" ? Visibility.Visible : Visibility.Collapsed;
        PageGoldHorizon.Visibility = target == "home" ? Visibility.Collapsed : Visibility.Visible;
        StopCatalogTrailerPreview();
        if (target != "home") StopHomeTrailerPreview();
        else if (_featuredVod != null && _session != null) LoadFeaturedArtwork(_featuredVod, ++_featuredArtworkGeneration);
        switch (target)
        {
            case "sports":
                SportsHubPane.Visibility = Visibility.Visible;
                StartSportsScoreRefresh();
                SportsScoresView.Visibility = Visibility.Visible;
                SportsBotView.Visibility = Visibility.Collapsed;
                SportsReplayView.Visibility = Visibility.Collapsed;
                SportsTickerBar.Visibility = Visibility.Visible;
                RefreshSportsScoresAsync(false);
                break;
            case "live" or "sports-guide":
                _filter = target == "sports-guide" ? "sports" : "live";
                _guideScope = target == "sports-guide" ? "sports" : "all";
                GuideTitle.Text = Ui(target == "sports-guide" ? "SPORTS TV GUIDE" : "TV GUIDE");
                GuideScopeTitle.Text = Ui(target == "sports-guide" ? "Sports" : "All Channels");
                LivePane.Visibility = Visibility.Visible;
                ApplyChannelFilter();
                break;
            case "series" or "vod":
                _vodView = target == "series" ? "series" : target == "vod" ? "movies" : "all";
                _catalogYear = "all";
                _catalogGenre = "all";
                CatalogFilterTitle.Text = Ui("FILTER BY YEAR");
                CatalogGenreTitle.Text = Ui("MOVIE GENRES");
                CatalogPageHeading.Text = Ui(target == "series" ? "Series" : "Movies");
                VodPane.Visibility = Visibility.Visible;
                CatalogFeatureLabel.Text = target == "series" ? "FEATURED SERIES"
                    : target == "bot" ? "MASTER-AUTHORIZED CATALOG" : "FEATURED MOVIE";
                VodSearchBox.PlaceholderText = target == "bot"
                    ? "Search authorized titles for Streaming Bot" : "Search movies and shows";
                FillVod(_vod);
                UpdateCatalogHero(_visibleVod.FirstOrDefault());
                if (_vodView == "series" ? _catalogYear != "all" : _catalogGenre != "all")
                    RefreshSelectedDirectCatalogAsync();
                break;
            case "bot":
                BotPane.Visibility = Visibility.Visible;
                UpdateBotCatalog();
                break;
            case "search":
                SearchPane.Visibility = Visibility.Visible;
                UpdateSearchLists(_vod, UnifiedSearchBox.Text.Trim(), false);
                break;
            case "party":
                PartyPane.Visibility = Visibility.Visible;
                break;
            case "saved":
                SavedPane.Visibility = Visibility.Visible;
                UpdateSavedTitles();
                break;
            case "profiles":
                ProfilePane.Visibility = Visibility.Visible;
                if (_session != null && !ProfileControlsBusy) LoadProfiles(false);
                break;
            case "notices":
                NoticesPane.Visibility = Visibility.Visible;
                break;
            case "support":
                SupportPane.Visibility = Visibility.Visible;
                break;
            case "settings":
                SettingsPane.Visibility = Visibility.Visible;
                RefreshApkSettingsLabels();
                break;
            case "private-browser":
                PrivateBrowserPane.Visibility = Visibility.Visible;
                EnsurePrivateBrowserAsync();
                break;
            default:
                HomePane.Visibility = Visibility.Visible;
                break;
        }

        // Set after the switch because ApplyViewerGate reads it for the home backdrop and
        // NavBlurred reads it for border colours.
        _activeSection = target;
        ApplyViewerGate();
        if (target == "profiles") FocusProfilePicker(null);
        RefreshTorControls(null);

        foreach (var button in new[] { NavHome, NavLive, NavMovies, NavSeries, NavSports, NavParty, NavSaved, NavSearch, NavSettings, NavPrivateBrowser })
        {
            // "sports-guide" highlights NavSports even though no button carries that tag.
            var active = button.Tag as string == target || (target == "sports-guide" && button == NavSports) || (target == "home" && button == NavHome);
            // Active buttons get an opaque fill and a light border, and the others get translucent
            // ones. NavBlurred restores the same border colours.
            button.Background = new SolidColorBrush(active ? ColorHelper.FromArgb(255, 112, 19, 226) : ColorHelper.FromArgb(170, 20, 18, 34));
            button.BorderBrush = new SolidColorBrush(active ? ColorHelper.FromArgb(255, 222, 207, 255) : ColorHelper.FromArgb(95, 95, 116, 157));
        }
    }

    /// <summary>
    /// In fullscreen nothing is changed. Otherwise, while a profile is awaited, the sidebar column
    /// shrinks to 0 and the rail, utility bar and brand overlay are hidden, leaving only the
    /// profile picker.
    /// </summary>
    void ApplyViewerGate()
    {
        bool awaitingProfile = _session != null && !ViewingProfileReady();
        if (_fullscreenPlayer) return;
        SidebarRail.Visibility = awaitingProfile ? Visibility.Collapsed : Visibility.Visible;
        UtilityBar.Visibility = awaitingProfile ? Visibility.Collapsed : Visibility.Visible;
        AppBrandOverlay.Visibility = awaitingProfile ? Visibility.Collapsed : Visibility.Visible;
        Root.ColumnDefinitions[0].Width = new GridLength(awaitingProfile ? 0 : _sidebarWidth);
        HomeCinematicBackdrop.Visibility = !awaitingProfile && _activeSection == "home"
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void SwitchViewerClick(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        LockViewingProfile();
        NavigateTo("profiles");
    }

    /// <summary>
    /// Gives the focused nav button a 2-pixel highlight border that NavBlurred resets to 1 pixel.
    /// </summary>
    void NavFocused(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        { button.BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 210, 168, 255)); button.BorderThickness = new Thickness(2); }
    }
    void NavBlurred(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        button.BorderThickness = new Thickness(1);
        button.BorderBrush = new SolidColorBrush(button.Tag as string == _activeSection
            ? ColorHelper.FromArgb(255, 222, 207, 255) : ColorHelper.FromArgb(95, 95, 116, 157));
    }

    /// <summary>
    /// The private browser has its own gate even without a session, and no session allows
    /// everything else. Trial accounts map each target to a feature key, and unmapped targets such
    /// as "settings" map to "profiles", so they need that feature.
    /// </summary>
    bool CanNavigate(string target)
    {
        if (target == "private-browser") return CanOpenPrivateBrowser;
        if (_session == null) return true;
        if (_session.IsTrial)
        {
            var trialFeature = target switch
            {
                "live" or "sports" or "sports-guide" => "liveTv",
                "series" or "vod" => "vod",
                "bot" => "streamingBot",
                "party" => "watchParty",
                "saved" => "myList",
                "search" => "search",
                "notices" => "notifications",
                _ => "profiles"
            };
            return _session.Allows(trialFeature);
        }
        // Direct accounts may open every section.
        if (_session.Mode == AccountMode.DirectBrilaVan) return true;

        var feature = target switch
        {
            "live" or "sports" or "sports-guide" => "liveTv",
            "series" or "vod" => "vod",
            "bot" => "streamingBot",
            "party" => "watchParty",
            "saved" => "myList",
            "search" => "search",
            "notices" => "notifications",
            _ => null
        };
        // Unmapped targets are always allowed. "party" also needs "vod", and "bot" also needs
        // VodAllowed: a session allowing watchParty but not vod cannot open the party pane.
        return feature == null
            || (_session.Allows(feature) && (target != "party" || _session.Allows("vod"))
                && (target != "bot" || _session.VodAllowed));
    }

    /// <summary>
    /// Watch Now is hidden for trial accounts and shown with no session. Only the seven listed nav
    /// buttons are toggled, each through CanNavigate, and the others keep their visibility.
    /// </summary>
    void UpdateAllowedNavigation()
    {
        HomeWatchNowButton.Visibility = _session?.IsTrial ?? false ? Visibility.Collapsed : Visibility.Visible;
        RefreshTorControls(null);
        foreach (var item in new[] {
            (NavLive, "live"), (NavSports, "sports"), (NavMovies, "vod"), (NavSeries, "series"),
            (NavParty, "party"), (NavSaved, "saved"), (NavSearch, "search") })
            item.Item1.Visibility = CanNavigate(item.Item2) ? Visibility.Visible : Visibility.Collapsed;
    }
    #endregion
}

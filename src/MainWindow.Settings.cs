/*
 * Handles the settings page, the update prompt, Smart Scan playback, the Deep Link drawer and
 * sports scores for the main window. Settings handlers can write a local diagnostic file, clear
 * one profile's library sections in the cloud or in local storage, save playback toggles and
 * switch between settings groups. Smart Scan starts with StartSmartScanForItemAsync, which hands
 * off to NextSmartScanPlayerAsync. A timer then runs SmartScanHealthTick, which moves to the next
 * source when RecordVodMediaProgress has not marked recent playback. Async handlers snapshot the
 * session, the profile and a generation counter before each await and check them again afterwards,
 * so results that finish late or belong to another session are dropped.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using System.Diagnostics;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.ApplicationModel.DataTransfer;
using LibVLCSharp.Shared;
using Windows.Storage;
using System.Windows.Input;
using System.Net.Http;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a plain-text report of the environment and in-memory counts and writes it to the
    /// local data folder. Any failure, from the path to the write, is shown in the status line and
    /// is not thrown.
    /// </summary>
    private void SettingsDiagnostics(object sender, RoutedEventArgs e)
    {
        try
        {
            // The stamp uses the yyyyMMdd-HHmmss pattern, so two saves within the same second get
            // the same name, and File.WriteAllText overwrites the first file.
            var path = Path.Combine(_local.DataPath, "windows-diagnostic-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + ".txt");
            var diagnostic = "BrilaVan Windows diagnostic\nUTC: " + DateTimeOffset.UtcNow.ToString("O")
                + "\nOS: " + Environment.OSVersion.VersionString
                + "\nRunning app version: " + BrilaVanVersion.Current.ToString(3)
                + "\nWindows local clock: " + WindowsDeviceEnvironment.Now.ToString("O")
                + "\nWindows time zone: " + WindowsDeviceEnvironment.TimeZoneLabel + " (" + WindowsDeviceEnvironment.UtcOffset + ")"
                + "\nWindows region: " + WindowsDeviceEnvironment.Region
                + "\nRunning EXE: " + (Environment.ProcessPath ?? "Unknown")
                + "\nRunning EXE file version: " + (Environment.ProcessPath is string processPath && File.Exists(processPath) ? FileVersionInfo.GetVersionInfo(processPath).FileVersion : "Unavailable")
                + "\nAccount type: " + (_session?.Mode.ToString() ?? "Not activated")
                + "\nChannels: " + _channels.Count
                + "\nEPG entries: " + _epg.Count
                + "\nCatalog titles: " + _vod.Count
                + "\nPlayback running: " + (_player?.IsPlaying ?? false)
                + "\nNo access tokens, stream URLs, operator secrets or profile PINs included.\n";
            File.WriteAllText(path, diagnostic);
            SettingsActionStatus.Text = "Local Windows diagnostic saved: " + path + " — not submitted to the master.";
        }
        catch (Exception ex) { SettingsActionStatus.Text = "Diagnostic save failed: " + SafeError(ex); }
    }
    /// <summary>
    /// These three handlers start the task and discard it; ClearApkLibrarySection catches its own
    /// exceptions and reports them in the status text. Any section string other than the two named
    /// ones falls into the favorites branch.
    /// </summary>
    private void SettingsClearContinue(object sender, RoutedEventArgs e) => _ = ClearApkLibrarySection("CONTINUE_WATCHING");
    private void SettingsClearRecent(object sender, RoutedEventArgs e) => _ = ClearApkLibrarySection("RECENT_CHANNELS");
    private void SettingsClearFavorites(object sender, RoutedEventArgs e) => _ = ClearApkLibrarySection("ALL_FAVORITES");
    /// <summary>
    /// Clears one library section for the verified viewing profile, after the user confirms it.
    /// Cloud profiles are cleared on the server first; local-profile sessions clear and save the
    /// managed shelves. The profile is checked again after every await, so a switch made meanwhile
    /// stops any further UI updates.
    /// </summary>
    private async Task ClearApkLibrarySection(string section)
    {
        // Snapshots of the session and profile id let later checks detect a change made while a
        // dialog or request was pending.
        var session = _session; var profileId = _verifiedProfileId;
        if (session == null || !IsViewingProfile(session, profileId)) { SettingsActionStatus.Text = "Select and unlock your viewing profile first."; return; }
        var label = section == "CONTINUE_WATCHING" ? "Continue Watching" : section == "RECENT_CHANNELS" ? "Recent Live channels" : "all favorites";
        var confirm = new ContentDialog
        {
            XamlRoot = SettingsPane.XamlRoot,
            Title = Ui("Clear ") + label + "?",
            Content = "This removes the selected profile's saved items and cannot be undone.",
            PrimaryButtonText = Ui("CLEAR"), CloseButtonText = Ui("CANCEL"), DefaultButton = ContentDialogButton.Close
        };
        // The profile is checked again because the user can switch profiles while the dialog is
        // open.
        if (await ShowBrilaVanDialogAsync(confirm) != ContentDialogResult.Primary || !IsViewingProfile(session, profileId)) return;
        try
        {
            var localFallback = UsesLocalProfiles(session);
            // If the server request throws, execution jumps to the catch blocks before any
            // in-memory collection is cleared.
            if (!localFallback) await RequestCloudProfileAsync(() => _api.ClearDirectProfileSection(session, profileId, section));
            if (!IsViewingProfile(session, profileId)) return;
            // In local mode profile stays null, so the profile?. calls below do nothing and only
            // the window's own collections are cleared.
            var profile = localFallback ? null : _cloudProfiles.FirstOrDefault(p => p.Identity.Id == profileId);
            if (section == "CONTINUE_WATCHING")
            {
                profile?.ContinueWatching.Clear(); RemoveProfilePositions(session, profileId); _profileContinueVod.Clear();
                var prefix = ProfileProgressPrefix(session, profileId);
                // ToArray takes a copy of the matching keys first, because removing entries from
                // the dictionary while enumerating it would throw. Keys are matched by the
                // profile's progress prefix with ordinal comparison.
                foreach (var key in _cloudProgressSent.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray()) _cloudProgressSent.Remove(key);
                if (!localFallback) _local.SaveWatchProgress(_watchPositions);
            }
            else if (section == "RECENT_CHANNELS") { profile?.RecentChannels.Clear(); _recentChannelIds.Clear(); }
            else { profile?.FavoriteMovies.Clear(); profile?.FavoriteChannels.Clear(); _favorites.Clear(); _channelFavorites.Clear(); _profileFavoriteVod.Clear(); }
            // In local mode a failed shelf save becomes an exception, so the status shows the
            // failure instead of "Cleared".
            if (localFallback && !SaveManagedShelves()) throw new InvalidOperationException("The profile library could not be saved.");
            // Cloud mode reloads profiles so the shown library matches the server after the clear.
            if (!localFallback) await LoadProfiles(false);
            if (!IsViewingProfile(session, profileId)) return;
            RefreshContinueWatching(); RefreshProfileChannelViews();
            SettingsActionStatus.Text = "Cleared " + label + " for this profile.";
        }
        catch (BrilaVanSessionRevokedException ex) { if (ReferenceEquals(session, _session)) BlockRevoked(ex.UserMessage); }
        catch (Exception ex) { if (IsViewingProfile(session, profileId)) SettingsActionStatus.Text = "Could not clear " + label + ": " + SafeError(ex); }
    }
    /// <summary>
    /// The toggles are set before _apkSettingsReady becomes true. Any Toggled event raised by this
    /// copy finds the flag false, so SaveApkPlaybackSetting ignores it and nothing is saved or
    /// applied.
    /// </summary>
    private void InitializeApkSettings()
    {
        SettingsSmartAdClose.IsOn = _playbackSettings.SmartVodAdClose;
        SettingsTrailerSound.IsOn = _playbackSettings.TrailerSound;
        SettingsTrailerPreviews.IsOn = _playbackSettings.TrailerPreviews;
        _apkSettingsReady = true;
        ShowSettingsGroup(_settingsGroup);
    }
    private void RefreshApkSettingsLabels()
    {
        // Combines the version display and the device id into one localized label.
        SettingsDeviceIdentity.Text = Ui("{0} • Device ID: {1}", BrilaVanVersion.Display, _local.GetDeviceId());
        SettingsDeviceLocality.Text = WindowsDeviceEnvironment.Display;
        // Falls back to a localized "No viewing profile selected" when no profile matches the
        // verified id.
        SettingsActiveProfile.Text = _profiles.FirstOrDefault(p => p.Id == _verifiedProfileId)?.Name ?? Ui("No viewing profile selected");
        ShowSettingsGroup(_settingsGroup);
    }
    /// <summary>
    /// Shows only the panel whose name equals group and highlights its button. An unknown name
    /// hides all five panels.
    /// </summary>
    private void ShowSettingsGroup(string group)
    {
        _settingsGroup = group;
        foreach (var (name, panel, button) in new[] {
            ("playback", SettingsPlaybackGroup, SettingsGroupPlaybackButton), ("library", SettingsLibraryGroup, SettingsGroupLibraryButton),
            ("downloads", SettingsDownloadsGroup, SettingsGroupDownloadsButton), ("notices", SettingsNoticesGroup, SettingsGroupNoticesButton),
            ("system", SettingsSystemGroup, SettingsGroupSystemButton) })
        {
            panel.Visibility = name == group ? Visibility.Visible : Visibility.Collapsed;
            // The selected button gets a fully opaque brush (alpha 255); the others get a partly
            // transparent one (alpha 170).
            button.Background = new SolidColorBrush(name == group ? ColorHelper.FromArgb(255, 112, 19, 226) : ColorHelper.FromArgb(170, 20, 18, 34));
        }
        // The download list is refreshed each time its group is opened.
        if (group == "downloads") RefreshDownloads();
    }
    /// <summary>
    /// Any sender not matched here, including the playback button, selects the "playback" group.
    /// </summary>
    private void ChangeSettingsGroup(object sender, RoutedEventArgs e) => ShowSettingsGroup(
        sender == SettingsGroupLibraryButton ? "library" : sender == SettingsGroupDownloadsButton ? "downloads" :
        sender == SettingsGroupNoticesButton ? "notices" : sender == SettingsGroupSystemButton ? "system" : "playback");
    /// <summary>
    /// Returns false only before InitializeApkSettings has run. After that the change is applied in
    /// memory and true is returned even if the save fails; the failure appears in the status text
    /// only.
    /// </summary>
    private bool SaveApkPlaybackSetting(Action<LocalState.PlaybackSettings> change)
    {
        if (!_apkSettingsReady) return false;
        change(_playbackSettings);
        try { _local.SavePlaybackSettings(_playbackSettings); SettingsActionStatus.Text = Ui("Playback settings saved on this PC."); }
        catch (Exception ex) { SettingsActionStatus.Text = Ui("Playback settings could not be saved: ") + SafeError(ex); }
        return true;
    }
    private async void SettingsAdCloseToggled(object sender, RoutedEventArgs e)
    {
        // The provider-page behaviour is updated only when the toggle was really saved, not during
        // initialization.
        if (!SaveApkPlaybackSetting(s => s.SmartVodAdClose = SettingsSmartAdClose.IsOn)) return;
        try { await ApplyVodMyBotProviderBehaviourAsync(); }
        catch (Exception ex) { SettingsActionStatus.Text = Ui("Smart ad close will apply to the next provider page: ") + SafeError(ex); }
    }
    private void SettingsSoundToggled(object sender, RoutedEventArgs e)
    {
        if (!SaveApkPlaybackSetting(s => s.TrailerSound = SettingsTrailerSound.IsOn)) return;
        // Mutes or unmutes both trailer views at once. A view whose CoreWebView2 has not been
        // created yet is skipped.
        foreach (var view in new[] { HomeTrailerView, CatalogTrailerView })
            if (view.CoreWebView2 is { } core) core.IsMuted = !_playbackSettings.TrailerSound;
    }
    private void SettingsPreviewToggled(object sender, RoutedEventArgs e) => SaveApkPlaybackSetting(s => s.TrailerPreviews = SettingsTrailerPreviews.IsOn);
    private async void SettingsAbout(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Ui("About BrilaVan"),
            Content = "BrilaVan OTT " + BrilaVanVersion.Display + "\n" + (_session is null ? Ui("Not activated") : PlanText.Text) + "\n" + WindowsDeviceEnvironment.Display,
            CloseButtonText = Ui("CLOSE"), DefaultButton = ContentDialogButton.Close
        };
        await ShowDialogAsync(dialog);
    }
    private void SettingsCheckUpdates(object sender, RoutedEventArgs e)
    {
        SettingsActionStatus.Text = Ui("Checking for a BrilaVan Windows update...");
        // The task is discarded; with manual set to true, CheckWindowsUpdatesAsync writes the
        // result to the status line.
        _ = CheckWindowsUpdatesAsync(manual: true);
    }
    private void SettingsOpenNotifications(object sender, RoutedEventArgs e) => NavigateTo("notices");
    private void ReloadNotifications(object sender, RoutedEventArgs e) => _ = LoadNotices();
    private void SettingsOpenParty(object sender, RoutedEventArgs e) => NavigateTo("party");
    private void SettingsOpenSupport(object sender, RoutedEventArgs e) => NavigateTo("support");

    // Windows updates: the feed and the package are checked by WindowsUpdateService; the
    // verified BrilaVan.Windows.exe staged from the release ZIP replaces this window.
    private void InitializeWindowsUpdates()
    {
        // The first tick switches the interval to 30 minutes, so every later automatic check runs
        // every half hour.
        _windowsUpdateTimer.Tick += async (_, _) =>
        {
            if (_updateTimerFirstTick) { _updateTimerFirstTick = false; _windowsUpdateTimer.Interval = TimeSpan.FromMinutes(30); }
            await CheckWindowsUpdatesAsync(manual: false);
        };
        _windowsUpdateTimer.Start();
    }
    private async Task CheckWindowsUpdatesAsync(bool manual)
    {
        // One flag covers both timer and manual checks, and no check runs during an install. A
        // manual check that arrives during another check returns at once, leaving the "Checking…"
        // text in place.
        if (_windowsUpdateBusy || _windowsUpdateInstalling) return;
        _windowsUpdateBusy = true;
        try
        {
            var release = await WindowsUpdateService.CheckAsync(_local, _windowsUpdateHttp, CancellationToken.None);
            // A null release means no newer version was found.
            if (release is null)
            {
                if (manual) SettingsActionStatus.Text = Ui("BrilaVan {0} is up to date.", BrilaVanVersion.Display);
                return;
            }
            if (manual) SettingsActionStatus.Text = Ui("BrilaVan {0} is available.", release.Version);
            // If the prompt is already showing this same version, a repeat check leaves the
            // overlay alone instead of resetting it.
            if (_updatePromptVisible && _pendingWindowsRelease?.Version == release.Version) return;
            _pendingWindowsRelease = release;
            _updatePromptVisible = true;
            WindowsUpdateTitle.Text = Ui("BrilaVan {0} is available", release.Version);
            WindowsUpdateMessage.Text = Ui("You are running {0}. The update is downloaded, verified and started in place of this window.", BrilaVanVersion.Display);
            WindowsUpdateStatus.Text = "";
            WindowsUpdateProgress.Value = 0;
            // Resets the overlay to its starting state: progress and Cancel hidden, Install and
            // Later shown.
            WindowsUpdateProgress.Visibility = WindowsUpdateCancelButton.Visibility = Visibility.Collapsed;
            WindowsUpdateInstallButton.Visibility = WindowsUpdateLaterButton.Visibility = Visibility.Visible;
            WindowsUpdateOverlay.Visibility = Visibility.Visible;
            WindowsUpdateInstallButton.Focus(FocusState.Programmatic);
        }
        catch (Exception ex) { if (manual) SettingsActionStatus.Text = Ui("Update check failed: ") + SafeError(ex); }
        finally { _windowsUpdateBusy = false; }
    }
    /// <summary>
    /// Downloads and stages the pending release, starts the staged executable and closes this
    /// window. The installing flag blocks new checks, a second install and the Later button until
    /// the finally block runs.
    /// </summary>
    private async void WindowsUpdateInstallClick(object sender, RoutedEventArgs e)
    {
        if (_pendingWindowsRelease is not { } release || _windowsUpdateInstalling) return;
        _windowsUpdateInstalling = true;
        // The field exposes the token source to WindowsUpdateCancelClick; the using statement
        // disposes it when the method ends.
        using var cancellation = _windowsUpdateDownloadCancellation = new CancellationTokenSource();
        WindowsUpdateInstallButton.Visibility = WindowsUpdateLaterButton.Visibility = Visibility.Collapsed;
        WindowsUpdateProgress.Visibility = WindowsUpdateCancelButton.Visibility = Visibility.Visible;
        WindowsUpdateProgress.Value = 0;
        WindowsUpdateStatus.Text = Ui("Downloading BrilaVan {0}...", release.Version);
        // The progress callback exits early once installing is false, so a late report cannot
        // overwrite the failure or cancellation text.
        var progress = new Progress<int>(percent =>
        {
            if (!_windowsUpdateInstalling) return;
            WindowsUpdateProgress.Value = percent;
            WindowsUpdateStatus.Text = Ui("Downloading BrilaVan {0}... {1}%", release.Version, percent);
        });
        try
        {
            // Returns the folder that holds the staged files, which is used as both the
            // executable's location and its working directory.
            var payload = await WindowsUpdateService.DownloadAndStageAsync(release, _local, _windowsUpdateHttp, progress, cancellation.Token);
            WindowsUpdateCancelButton.Visibility = Visibility.Collapsed;
            WindowsUpdateStatus.Text = Ui("Verified. Starting BrilaVan {0}...", release.Version);
            Process.Start(new ProcessStartInfo(Path.Combine(payload, "BrilaVan.Windows.exe")) { UseShellExecute = false, WorkingDirectory = payload });
            // This window closes only after Process.Start returns; if the start throws, the catch
            // restores the Install and Later buttons.
            Close();
        }
        catch (Exception ex)
        {
            // A requested cancellation is shown as a cancellation rather than as a failed update.
            WindowsUpdateStatus.Text = cancellation.IsCancellationRequested ? Ui("Update download cancelled.") : Ui("Update failed: ") + SafeError(ex);
            WindowsUpdateProgress.Visibility = WindowsUpdateCancelButton.Visibility = Visibility.Collapsed;
            WindowsUpdateInstallButton.Visibility = WindowsUpdateLaterButton.Visibility = Visibility.Visible;
        }
        finally { _windowsUpdateDownloadCancellation = null; _windowsUpdateInstalling = false; }
    }
    private void WindowsUpdateCancelClick(object sender, RoutedEventArgs e)
    {
        // During a download Cancel stops the download; at any other time it dismisses the prompt
        // like Later.
        if (_windowsUpdateDownloadCancellation is { } download) download.Cancel();
        else WindowsUpdateLaterClick(sender, e);
    }
    private void WindowsUpdateLaterClick(object sender, RoutedEventArgs e)
    {
        // The prompt cannot be dismissed while an install is running.
        if (_windowsUpdateInstalling) return;
        _updatePromptVisible = false;
        WindowsUpdateOverlay.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Marks the current Smart Scan source as playing, which stops the health timer from advancing.
    /// Only the first confirmation for a source triggers party sync: a guest polls the party, and a
    /// host publishes its control state.
    /// </summary>
    private void RecordVodMediaProgress(bool nativeVideoConfirmed = false)
    {
        if (!_smartScanActive) return;
        // The last-progress time is reset to MinValue whenever a new source starts, so MinValue
        // here means this is the first confirmation for that source.
        var firstConfirmation = _smartScanLastProgress == DateTimeOffset.MinValue;
        _smartScanLastProgress = DateTimeOffset.UtcNow;
        _smartScanVerifiedPlayback = true;
        if (nativeVideoConfirmed) _smartScanNativeVideoConfirmed = true;
        _smartScanIntentionallyPaused = false;
        HideBuffering();
        if (firstConfirmation && _party is { IsHost: false }) PollParty();
        if (firstConfirmation && _party is { IsHost: true }) PublishPartyHostControl();
    }
    /// <summary>
    /// Playback counts as recent for 18 seconds after the last recorded progress.
    /// </summary>
    private bool HasRecentSmartScanPlayback() => _smartScanLastProgress != DateTimeOffset.MinValue && DateTimeOffset.UtcNow - _smartScanLastProgress < TimeSpan.FromSeconds(18);
    /// <summary>
    /// Raising the generation makes any pending NextSmartScanPlayerAsync or health work holding the
    /// old value stop at its next check.
    /// </summary>
    private void StopSmartScan()
    {
        _smartScanGeneration++; _smartScanActive = false; _smartScanHealthTimer.Stop(); _smartScanPlayers.Clear();
        _deepLinkPlayback = null;
        _smartScanItem = null; _smartScanAdvancing = false; _smartScanDeepSearchPending = false; _smartScanVerifiedPlayback = false; _smartScanNativeVideoConfirmed = false; _smartScanIntentionallyPaused = false; _smartScanLastMediaTime = -1; _smartScanLastProgress = DateTimeOffset.MinValue;
    }
    /// <summary>
    /// Starts Smart Scan for an item or episode after validating the session with the server. The
    /// scan can start at a given provider or run over a supplied list of Deep Link sources. When
    /// expectedProfile is set, the scan also requires the same profile and the same open detail
    /// item, both before and after each await.
    /// </summary>
    private async Task StartSmartScanForItemAsync(VodItem item, int season = 0, int episode = 0, BrilaVanApi.VodServer? startAt = null, IReadOnlyList<BrilaVanApi.DeepLinkSource>? deepLinks = null, string? expectedProfile = null)
    {
        var session = _session;
        if (session == null || !session.CanPlayVod || !ViewingProfileReady() || !CanNavigate("vod")) { Footer.Text = "An unlocked, authorized VOD profile is required for Smart Scan."; return; }
        var viewer = _viewerGeneration;
        try
        {
            if (!await _api.Validate(session) || !ReferenceEquals(session, _session) || viewer != _viewerGeneration || !ViewingProfileReady() ||
                (expectedProfile != null && (session.ProfileId != expectedProfile || _detailsItem != item))) { Footer.Text = "Smart Scan couldn't verify your VOD subscription."; return; }
        }
        catch (Exception ex) { Footer.Text = "Smart Scan authorization: " + SafeError(ex); return; }
        // A series needs an episode of at least 1; season 0 is accepted.
        if (IsSeries(item) && (episode < 1 || season < 0)) { Footer.Text = "Choose an episode before starting Smart Scan."; return; }
        StopSmartScan(); CancelBotDiscovery(); await _streamingBot.StopCurrentAsync();
        // These checks repeat because stopping the previous playback awaited and the session or
        // profile may have changed.
        if (!ReferenceEquals(session, _session) || !session.CanPlayVod || !ViewingProfileReady() || viewer != _viewerGeneration ||
            (expectedProfile != null && (session.ProfileId != expectedProfile || _detailsItem != item))) return;
        _botStreamUrl = null;
        var generation = _smartScanGeneration;
        _smartScanItem = item; _smartScanSeason = season; _smartScanEpisode = episode;
        _deepLinkPlayback = deepLinks;
        _smartScanPlayers = DetailsProviders(item); var startIndex = startAt is null ? 0 : _smartScanPlayers.FindIndex(player => player == startAt);
        // The index starts one before the first source because the next step increments it first.
        // With 4 providers and startAt at index 2, the index becomes 1 and the first try uses
        // provider 2. If startAt is not found, the index becomes 3, the first step reaches 4, and
        // Deep Search begins at once.
        _smartScanPlayerIndex = (startIndex < 0 ? _smartScanPlayers.Count : startIndex) - 1; _smartScanActive = true; _currentVod = item; _currentChannel = null;
        _activeSeason = season; _activeEpisode = episode; _activeChosenVodProvider = null;
        // A party guest starts from 0; everyone else resumes from the saved position for the
        // episode key or the item key.
        if (_party is { IsHost: false }) _pendingResumeMs = 0; else _pendingResumeMs = _watchPositions.GetValueOrDefault(episode > 0 ? EpisodeProgressKey(item, season, episode) : ProgressKey(item));
        _smartScanHealthTimer.Start(); await NextSmartScanPlayerAsync(generation);
    }
    /// <summary>
    /// Moves to the next source until one starts or all are used up. _smartScanAdvancing keeps the
    /// health timer from entering while an advance is in progress.
    /// </summary>
    private async Task NextSmartScanPlayerAsync(int generation)
    {
        if (!_smartScanActive || _smartScanAdvancing || generation != _smartScanGeneration) return;
        if (_session is not { CanPlayVod: true }) { StopSmartScan(); return; }
        _smartScanAdvancing = true;
        try
        {
            while (_smartScanActive && generation == _smartScanGeneration && _session is { CanPlayVod: true })
            {
                _smartScanPlayerIndex++;
                // When Deep Link sources are present, they replace the provider list for both the
                // count and the label.
                var sourceCount = _deepLinkPlayback?.Count ?? _smartScanPlayers.Count;
                var sourceName = _deepLinkPlayback is null ? "Auto Scan" : "Deep Link";
                // Running out of sources tears down every player path and hands the item to Deep
                // Search with the same season and episode.
                if (_smartScanPlayerIndex >= sourceCount)
                {
                    _smartScanActive = false; _smartScanHealthTimer.Stop(); _smartScanDeepSearchPending = true; StopVodProviderMyBot(); StopProviderWebPlayback(); _pendingEmbeddedStream = null;
                    _player?.Stop(); HideBuffering(); PlayerPanel.Visibility = Visibility.Collapsed;
                    if (_fullscreenPlayer) ExitPlaybackMode(); Footer.Text = sourceName + " exhausted its sources. Starting Deep Search.";
                    // The pending flag is cleared even if the search throws.
                    if (_smartScanItem is { } exhaustedItem) try { await BeginBotSearch(exhaustedItem, true, _smartScanSeason, _smartScanEpisode); } finally { _smartScanDeepSearchPending = false; }
                    return;
                }
                if (_smartScanItem is not { } item) return;
                var deepLink = _deepLinkPlayback?[_smartScanPlayerIndex];
                var provider = deepLink is null ? _smartScanPlayers[_smartScanPlayerIndex] : null;
                // A Deep Link supplies its URL directly. A provider URL is resolved from a copy of
                // the item with PlaybackUrl emptied, paired with only the current provider.
                var url = deepLink?.Url.AbsoluteUri ?? (_smartScanEpisode <= 0
                    ? BrilaVanApi.ResolveVodStream(item with { PlaybackUrl = "" }, new[] { provider! })
                    : BrilaVanApi.ResolveVodEpisodeStream(item with { PlaybackUrl = "" }, new[] { provider! }, _smartScanSeason, _smartScanEpisode));
                // Only absolute https URLs are tried; any other URL is skipped and the loop moves
                // on to the next source.
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                {
                    // Resets the health state for the new source; the start time begins its
                    // 48-second grace period.
                    _smartScanLastProgress = DateTimeOffset.MinValue; _smartScanVerifiedPlayback = false; _smartScanNativeVideoConfirmed = false; _smartScanIntentionallyPaused = false; _smartScanLastMediaTime = -1; _smartScanPlayerStarted = DateTimeOffset.UtcNow;
                    _videoOutputCount = 0; _activeChosenVodProvider = provider;
                    _pendingEmbeddedStream = null; _player?.Stop(); StopVodProviderMyBot();
                    StopProviderWebPlayback(); _playingMediaUrl = null;
                    var title = item.Title + (_smartScanEpisode > 0 ? $" · S{_smartScanSeason:00}E{_smartScanEpisode:00}" : "");
                    try
                    {
                        // Deep Links and URLs ending in a known media extension go to the native
                        // player; all other URLs open the provider page.
                        if (deepLink is not null || IsDirectVodMedia(uri)) PlayUrl(url, title);
                        else await OpenVodProviderWithMyBotAsync(uri, title, $"{sourceName} · Source {_smartScanPlayerIndex + 1}/{sourceCount}");
                        // Returns without touching the UI if the scan was stopped or restarted
                        // while the provider page was opening.
                        if (!_smartScanActive || generation != _smartScanGeneration) return;
                        PlayerStatus.Text = $"{sourceName} · Source {_smartScanPlayerIndex + 1}/{sourceCount} · checking audio/video";
                        if (WebPlayer.Visibility != Visibility.Visible) ShowBuffering(sourceName + " · checking video and audio…");
                        return;
                    }
                    catch (Exception ex) { Footer.Text = "Smart Scan source unavailable: " + SafeError(ex); }
                }
            }
        }
        finally { _smartScanAdvancing = false; }
    }
    /// <summary>
    /// Only the path is checked, case-insensitively, so "/v/a.M3U8?t=1" matches because the query
    /// is not part of AbsolutePath.
    /// </summary>
    private static bool IsDirectVodMedia(Uri uri) => new[] { ".mp4", ".m3u8", ".ts", ".mkv", ".mpd", ".webm" }.Any(ext => uri.AbsolutePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Watches the current Smart Scan source and moves to the next one when no progress has been
    /// seen for long enough. Native player time and video output count as progress; web playback
    /// relies on RecordVodMediaProgress being called from elsewhere.
    /// </summary>
    private async void SmartScanHealthTick(object? sender, object e)
    {
        if (!_smartScanActive || _smartScanAdvancing || _smartScanItem == null) return;
        // If the user has switched to another title or to a channel, the scan stops instead of
        // advancing.
        if (_currentVod?.Id != _smartScanItem.Id || _currentChannel != null) { StopSmartScan(); return; }
        if (WebPlayer.Visibility != Visibility.Visible && _player?.IsPlaying == true)
        {
            var time = _player.Time;
            // Progress means the time moved more than 250 ms since the previous sample, or video
            // output was seen. A sample of 10000 then 10400 counts; 10000 then 10200 does not. -1
            // marks that there is no previous sample yet.
            if ((time > _smartScanLastMediaTime + 250 && _smartScanLastMediaTime >= 0) || (_videoOutputCount > 0 && _player.IsPlaying)) RecordVodMediaProgress(_videoOutputCount > 0);
            _smartScanLastMediaTime = time;
        }
        if (HasRecentSmartScanPlayback()) { HideBuffering(); return; }
        // A confirmed playback that is paused on purpose is not a dead source.
        if (_smartScanVerifiedPlayback && (_smartScanIntentionallyPaused || (WebPlayer.Visibility == Visibility.Visible && HasPartyWebPlayback() && _partyWebPaused))) return;
        // Each source gets 48 seconds from its start before it can be judged dead.
        if (DateTimeOffset.UtcNow - _smartScanPlayerStarted < TimeSpan.FromSeconds(48)) return;
        // Once progress has been seen, the scan advances only after 32 seconds without progress.
        // Between 18 and 32 seconds, buffering stays visible but the source is kept.
        if (_smartScanLastProgress != DateTimeOffset.MinValue && DateTimeOffset.UtcNow - _smartScanLastProgress < TimeSpan.FromSeconds(32)) return;
        await NextSmartScanPlayerAsync(_smartScanGeneration);
    }
    private void CollapseDeepLinkClick(object sender, RoutedEventArgs e)
    {
        CloseDeepLinkDrawer(); DetailsSmartScanButton.Focus(FocusState.Keyboard);
    }
    private void CloseDeepLinkDrawer()
    {
        // Cancelling the lookup and clearing the field makes any lookup still running fail its
        // ownership checks, so it cannot fill the drawer again.
        _deepLinkLookup?.Cancel(); _deepLinkLookup = null; DeepLinkLoading.IsActive = false; DeepLinkLoading.Visibility = Visibility.Collapsed; DeepLinkDrawer.Visibility = Visibility.Collapsed; DeepLinkSources.ItemsSource = null;
    }
    /// <summary>
    /// Toggles the Deep Link drawer. Opening it validates the session and fetches sources for the
    /// detail item and the chosen episode, with a 45-second timeout.
    /// </summary>
    private async void DetailsSmartScanClick(object sender, RoutedEventArgs e)
    {
        if (DeepLinkDrawer.Visibility == Visibility.Visible) { CloseDeepLinkDrawer(); return; }
        var item = _detailsItem;
        var session = _session;
        if (item == null || _detailsMetadataOnly || session is not { CanPlayVod: true } || !ViewingProfileReady() || !CanNavigate("vod")) return;
        var series = IsSeries(item);
        var episode = series ? DeepEpisodeSelection() : null;
        // A series with no episode chosen does nothing.
        if (series && episode == null) return;
        _deepLinkSeason = episode?.Season ?? 0;
        _deepLinkEpisode = episode?.Episode ?? 0;
        _deepLinkProfile = session.ProfileId;
        var lookup = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        try
        {
            _deepLinkLookup = lookup;
            DeepLinkDrawer.Visibility = Visibility.Visible;
            DeepLinkLoading.Visibility = Visibility.Visible; DeepLinkLoading.IsActive = true;
            DeepLinkStatus.Text = "Looking for Deep Link sources…";
            try
            {
                // A failed validation revokes the session, but only when it is still the current
                // one.
                if (!await _api.Validate(session, lookup.Token)) { if (ReferenceEquals(session, _session)) BlockRevoked("VOD authorization revoked."); return; }
                // Repeated taps must not overlap or repopulate a drawer after
                // navigation. Only the latest opening may publish results, and
                // it must still see the same detail item and authorized profile.
                if (!ReferenceEquals(_deepLinkLookup, lookup) || !ReferenceEquals(session, _session) || !session.CanPlayVod || session.ProfileId != _deepLinkProfile) return;
                var sources = await _api.GetDeepLinkSources(item, series, _deepLinkSeason, _deepLinkEpisode, lookup.Token);
                if (!ReferenceEquals(_deepLinkLookup, lookup) || !ReferenceEquals(session, _session) || _detailsItem != item || session.ProfileId != _deepLinkProfile) return;
                DeepLinkSources.ItemsSource = sources;
                // An empty result is stated as such; otherwise the count is shown.
                DeepLinkStatus.Text = sources.Length == 0 ? "No direct sources found for this title." : $"{sources.Length} available · smallest known file first";
            }
            catch (BrilaVanSessionRevokedException ex) { if (ReferenceEquals(session, _session)) BlockRevoked(ex.UserMessage); }
            catch (Exception) { if (ReferenceEquals(_deepLinkLookup, lookup)) DeepLinkStatus.Text = "Deep Link lookup unavailable. Close and reopen to retry."; }
            finally { if (ReferenceEquals(_deepLinkLookup, lookup)) { _deepLinkLookup = null; DeepLinkLoading.IsActive = false; DeepLinkLoading.Visibility = Visibility.Collapsed; } }
        }
        finally { lookup.Dispose(); }
    }
    /// <summary>
    /// Starts Smart Scan from the clicked Deep Link. It passes the clicked source and all sources
    /// after it, so a failing link falls through to the next one in list order.
    /// </summary>
    private async void DeepLinkSourceClicked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not BrilaVanApi.DeepLinkSource selected || DeepLinkSources.ItemsSource is not BrilaVanApi.DeepLinkSource[] sources || _detailsItem is not { } item || _detailsMetadataOnly || _session is not { CanPlayVod: true } || _session.ProfileId != _deepLinkProfile || !ViewingProfileReady() || !CanNavigate("vod")) return;
        // A selection not found in the current array is ignored.
        var selectedIndex = Array.IndexOf(sources, selected); if (selectedIndex < 0) return;
        var season = _deepLinkSeason; var episode = _deepLinkEpisode;
        var selection = IsSeries(item) ? DeepEpisodeSelection() : null;
        // A changed episode selection makes this click stale; refuse it rather
        // than playing the wrong episode.
        if (IsSeries(item) && (selection?.Season != season || selection?.Episode != episode)) { CloseDeepLinkDrawer(); return; }
        SavePlaybackPosition();
        await StartSmartScanForItemAsync(item, season, episode, null, sources.Skip(selectedIndex).ToArray(), _deepLinkProfile);
        // Leave the detail page open when no stream or search was started.
        if (_detailsItem == item && (PlayerPanel.Visibility == Visibility.Visible || BotSearchOverlay.Visibility == Visibility.Visible)) HideVodDetails();
    }
    /// <summary>
    /// The client is created on first use and reused afterwards.
    /// </summary>
    private BrilaVan.Windows.Services.SportsHubService SportsClient => _sportsClient ??= new(_local);
    private void StartSportsScoreRefresh()
    {
        _sportsScoreRefreshTimer.Stop();
        // Removing the handler before adding it keeps repeated calls from attaching it twice.
        _sportsScoreRefreshTimer.Tick -= SportsScoreRefreshTick;
        _sportsScoreRefreshTimer.Tick += SportsScoreRefreshTick;
        _sportsScoreRefreshTimer.Start();
    }
    private void SportsScoreRefreshTick(object? sender, object e)
    {
        // Ticks refresh only while the sports scores view is on screen.
        if (_activeSection == "sports" && SportsScoresView.Visibility == Visibility.Visible)
            _ = RefreshSportsScoresAsync(true);
    }
    private void SportsShowScoresClick(object sender, RoutedEventArgs e)
    {
        SportsScoresView.Visibility = Visibility.Visible; SportsBotView.Visibility = Visibility.Collapsed; SportsReplayView.Visibility = Visibility.Collapsed; SportsTickerBar.Visibility = Visibility.Visible;
        StartSportsScoreRefresh();
        _ = RefreshSportsScoresAsync(false);
    }
    private void SportsShowBotClick(object sender, RoutedEventArgs e) => ShowSportsSources();

    private void SportsOpenGuideClick(object sender, RoutedEventArgs e) => NavigateTo("sports-guide");
    private void SportsRefreshClick(object sender, RoutedEventArgs e)
    {
        if (SportsReplayView.Visibility == Visibility.Visible) _ = RefreshSportsReplaysAsync(true);
        else if (SportsBotView.Visibility == Visibility.Visible) _ = RefreshSportsSourcesAsync();
        else _ = RefreshSportsScoresAsync(true);
    }
    /// <summary>
    /// Each call takes a new generation, so only the latest request may publish its games.
    /// </summary>
    private async Task RefreshSportsScoresAsync(bool force)
    {
        var generation = ++_sportsScoresGeneration;
        SportsHubStatus.Text = "Updating scores…";
        try
        {
            var games = await SportsClient.GetScoresAsync(force);
            // Results that arrive after a newer refresh or after the user leaves the view are
            // dropped.
            if (generation != _sportsScoresGeneration || _activeSection != "sports" || SportsScoresView.Visibility != Visibility.Visible) return;
            _sportsGames = games;
            DisplaySportsGames();
            // An empty list is shown as unavailable feeds; otherwise the live count comes from
            // games with InProgress set.
            SportsHubStatus.Text = games.Count == 0
                ? "Score feeds are unavailable. STREAM BOT still provides Master sources."
                : $"{games.Count(g => g.InProgress)} live games  •  {games.Count} score entries · Scores are from an unofficial public feed";
        }
        catch (Exception)
        {
            // An error from an older request leaves the status alone.
            if (generation == _sportsScoresGeneration) SportsHubStatus.Text = "Scores temporarily unavailable. STREAM BOT sources remain accessible.";
        }
    }
}

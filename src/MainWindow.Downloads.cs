/*
 * Manages the offline downloads library for the current account and profile. It lists saved
 * videos, registers new ones, removes entries and plays a saved file through the embedded player.
 * SaveCurrentVodOffline takes the current VOD's network URL and downloads it either as HLS
 * segments or as one file written to a ".part" path and then moved into place. The result is
 * registered only if the session, account and profile have not changed. The shared flags
 * _vodFileDownloading and _botDownloadActive stop a second download from starting and decide
 * whether status text may be overwritten. The file also builds and rotates the buffering spinner,
 * indexes EPG entries by channel key and lays out a two-hour guide timeline for each channel row.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Net.Http;
using System.Text.Json;
using Windows.Storage.Pickers;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using Microsoft.UI.Xaml.Shapes;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Dispatching;
using System.Threading;
using Windows.System;
using Microsoft.UI.Xaml.Media.Animation;
using LibVLCSharp.Shared;
using System.IO;
using Windows.Graphics;
using WinRT.Interop;
using Path = System.IO.Path;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Rebuilds the bound list from the library for the current account and profile. With no
    /// session, or a profile that is not ready, the list stays empty.
    /// </summary>
    private void RefreshDownloads() {
        _downloadItems.Clear();
        if (_session != null && ViewingProfileReady())
            foreach (var v in _downloadLibrary.Get(DownloadAccount(), DownloadProfile())) _downloadItems.Add(v);
        DownloadStoragePath.Text = _downloadLibrary.Folder;
        DownloadStorageFree.Text = GetStorageFreeLabel(_downloadLibrary.Folder);
        // The count message only replaces the status line when neither kind of download is
        // running, so live progress text is not overwritten.
        if (!_vodFileDownloading && !_botDownloadActive)
            SettingsDownloadProgress.Text = $"{_downloadItems.Count} download(s) available on this PC.";
        SavedDownloadSection.Visibility =
            _savedScope is "all" or "downloads" && _downloadItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Converts free bytes to GB with one decimal, e.g. 53,687,091,200 bytes gives "50.0 GB". Any
    /// exception, such as a path with no usable root or an unavailable drive, returns the fallback
    /// text instead.
    /// </summary>
    private static string GetStorageFreeLabel(string folder) {
        try {
            var root = new DriveInfo(Path.GetPathRoot(folder));
            return $"{root.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0:0.0} GB available on {root.Name}";
        }
        catch { return "Check the selected drive before downloading."; }
    }

    private void OpenDownloadsSettings(object sender, RoutedEventArgs e) {
        NavigateTo("settings");
        ShowSettingsGroup("downloads");
    }

    private void SetDownloadStatus(string value) {
        SettingsDownloadProgress.Text = value;
        // The overlay copy is only updated while the overlay is showing and no bot download is
        // running, so bot progress text on it is kept.
        if (BotDownloadOverlay.Visibility == Visibility.Visible && !_botDownloadActive)
            BotDownloadStatus.Text = value;
    }

    private void RefreshOfflineLibraryAfterSave() {
        RefreshDownloads();
        if (SavedPane.Visibility == Visibility.Visible) UpdateSavedTitles();
    }

    /// <summary>
    /// Does nothing without a session or item, or when the file is not on disk. Movies store season
    /// and episode as 0, so only series entries carry episode numbers.
    /// </summary>
    private void RegisterSavedDownload(string path, VodItem item, int season, int episode) {
        if (_session == null || item == null || !File.Exists(path)) return;
        _downloadLibrary.Add(new Services.OfflineVideo {
            Account = DownloadAccount(), Profile = DownloadProfile(), ItemId = item.Id, Title = item.Title,
            PosterUrl = item.PosterUrl, MediaType = IsSeries(item) ? "tv" : "movie",
            Season = IsSeries(item) ? season : 0, Episode = IsSeries(item) ? episode : 0, LocalPath = path
        });
        RefreshOfflineLibraryAfterSave();
    }

    private void PlayDownloadedItem(object sender, RoutedEventArgs e) {
        if (sender is Button { CommandParameter: Services.OfflineVideo item }) PlayOfflineVideo(item);
    }

    private void DownloadedItemClicked(object sender, ItemClickEventArgs e) {
        if (e.ClickedItem is Services.OfflineVideo item) PlayOfflineVideo(item);
    }

    private async void RemoveDownloadedItem(object sender, RoutedEventArgs e) {
        if (sender is not Button { CommandParameter: Services.OfflineVideo item } || _session == null) return;
        // Entries belonging to another account or profile are ignored, even if their button is
        // clicked.
        if (item.Account != DownloadAccount() || item.Profile != DownloadProfile()) return;
        var confirm = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "REMOVE FROM MY DOWNLOADS",
            Content = "Remove this title from BrilaVan's library? The file remains in Windows storage and can be managed with File Explorer.",
            PrimaryButtonText = "REMOVE FROM LIBRARY", CloseButtonText = Ui("CANCEL") };
        if (await ShowBrilaVanDialogAsync(confirm) != ContentDialogResult.Primary) return;
        // Only the library entry is removed here; the dialog tells the user that the file itself
        // stays in Windows storage.
        _downloadLibrary.Remove(item.Id, DownloadAccount(), DownloadProfile()); RefreshOfflineLibraryAfterSave();
    }

    private void PlayOfflineVideo(Services.OfflineVideo item) {
        // Saved videos play only for a non-trial session with VOD access and a ready profile, and
        // only when the entry matches the current account and profile.
        if (_session?.VodAllowed != true || !ViewingProfileReady() || _session.IsTrial ||
            item.Account != DownloadAccount() || item.Profile != DownloadProfile()) {
            Footer.Text = "A valid, non-trial VOD session and profile are required."; return;
        }
        if (!File.Exists(item.LocalPath)) {
            // A missing file triggers a list refresh so the user sees the library as it is now.
            Footer.Text = "Downloaded file was moved or deleted. Choose another item."; RefreshDownloads(); return;
        }
        try {
            if (IsCasting) _ = StopCastingAsync();
            _offlineNowPlaying = item; _botStreamUrl = null; _currentChannel = null;
            _activeSeason = item.Season; _activeEpisode = item.Episode;
            // When the catalogue no longer contains the id, a minimal VodItem is built from the
            // metadata saved with the download.
            _currentVod = _vod.FirstOrDefault(v => v.Id == item.ItemId) ??
                new VodItem(item.ItemId, item.Title, "", item.PosterUrl, "", item.MediaType, "", "");
            var mediaUri = new Uri(Path.GetFullPath(item.LocalPath));
            _playingMediaUrl = mediaUri.AbsoluteUri; _pendingResumeMs = 0; _subtitleOffPending = true; ResetPlayerTracks();
            StopVodProviderMyBot(); StopProviderWebPlayback();
            NowPlaying.Text = item.DisplayTitle; VodTimeline.Visibility = Visibility.Collapsed;
            _pendingEmbeddedStream = mediaUri; EnterPlaybackMode(); PlayerStatus.Text = "Playing saved video from this PC";
            // The embedded start is queued on the dispatcher, so it runs after the current UI
            // updates rather than inside them.
            ShowBuffering("OPENING DOWNLOADED VIDEO..."); DispatcherQueue.TryEnqueue(TryStartEmbeddedVideo); UpdatePartyPlaybackControls();
        }
        catch (Exception ex) { Footer.Text = "Downloaded playback failed: " + SafeError(ex); }
    }

    private void CancelVodFileDownload(object sender, RoutedEventArgs e) {
        // Both sources are cancelled because either kind of download may be running; each field is
        // null when that kind is idle.
        _vodDownloadCancellation?.Cancel();
        _botDownloadCancel?.Cancel();
    }

    private async void SaveCurrentVodOffline(object sender, RoutedEventArgs e) {
        if (_vodFileDownloading || _botDownloadActive) { PlayerStatus.Text = "A download is already in progress."; return; }
        if (_session?.IsTrial == true || _session?.VodAllowed != true || !ViewingProfileReady() || _currentVod == null) {
            PlayerStatus.Text = "Downloads require an active VOD subscription and viewing profile."; return;
        }
        // In bot mode with the provider web player showing, the URL captured from that player is
        // used instead of the player URL.
        var sourceText = WebPlayer.Visibility == Visibility.Visible && _vodMyBotActive ? _providerCapturedMediaUrl : _playingMediaUrl;
        if (!Uri.TryCreate(sourceText, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.IsLoopback) {
            PlayerStatus.Text = "No downloadable network video detected. Use the Bot's Download action for torrent sources.";
            return;
        }
        if (uri.AbsolutePath.EndsWith(".mpd", StringComparison.OrdinalIgnoreCase)) {
            PlayerStatus.Text = "DASH MPD offline download isn't available. No unsafe MP4 conversion attempted.";
            return;
        }
        // Snapshots the item, session, account, profile and episode. Later checks can then detect
        // a change, and the result is registered for the title that was being downloaded even if
        // playback moves on.
        var item = _currentVod; var session = _session; var account = DownloadAccount(); var profile = DownloadProfile();
        var season = _activeSeason; var episode = _activeEpisode;
        _vodFileDownloading = true;
        using var cancel = new CancellationTokenSource();
        _vodDownloadCancellation = cancel;
        var token = cancel.Token;
        try {
            SetDownloadStatus("Preparing " + item.Title + "...");
            using var client = TorConnection.CreateHttpClient(TimeSpan.FromHours(8), true, false);
            // HLS is detected by a ".m3u8" path or, failing that, by a HEAD content type
            // containing "mpegurl". Only HttpRequestException is swallowed there, so a
            // cancellation still propagates.
            var hls = uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);
            if (!hls) {
                try {
                    using var head = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, uri), token);
                    var contentType = head.Content.Headers.ContentType?.MediaType ?? "";
                    hls = contentType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase);
                }
                catch (HttpRequestException) { /* some servers reject HEAD; use the URL extension fallback. */ }
            }
            string resultPath; string workPath;
            // Segments go into a folder allocated from the sanitised title. On any failure the
            // folder is deleted and the error is rethrown to the outer handlers.
            if (hls) {
                var baseName = SanitizeName(item.Title);
                workPath = _downloadLibrary.Allocate(baseName + "-segments");
                Directory.CreateDirectory(workPath);
                try {
                    resultPath = await SegmentedHlsDownload.SaveAsync(client, uri, workPath, baseName,
                        (done, total) => DispatcherQueue.TryEnqueue(() => SetDownloadStatus($"Downloading segments: {done}/{total}")), token);
                }
                catch { try { Directory.Delete(workPath, true); } catch { } throw; }
            }
            else {
                var extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
                // Unknown extensions default to ".mp4". For example, "/v/Clip.MKV" keeps ".mkv",
                // while "/play?id=1" has no extension and becomes ".mp4".
                if (extension != ".mp4" && extension != ".mkv" && extension != ".ts" && extension != ".webm" && extension != ".mov") extension = ".mp4";
                resultPath = _downloadLibrary.Allocate(SanitizeName(item.Title) + extension);
                // Data is written to a ".part" file so a partial download never sits under the
                // final name. FileMode.CreateNew throws if that ".part" file already exists.
                workPath = resultPath + ".part";
                try {
                    using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
                    response.EnsureSuccessStatusCode();
                    await using var src = await response.Content.ReadAsStreamAsync(token);
                    await using var dest = new FileStream(workPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
                    var buffer = new byte[128 * 1024]; long done = 0; var expected = response.Content.Headers.ContentLength ?? 0;
                    while (true) {
                        token.ThrowIfCancellationRequested();
                        // Checked before every read: a new session object or a changed account or
                        // profile aborts the download as a cancellation.
                        if (!ReferenceEquals(_session, session) || account != DownloadAccount() || profile != DownloadProfile())
                            throw new OperationCanceledException("Profile or account changed.");
                        var n = await src.ReadAsync(buffer, token); if (n == 0) break;
                        await dest.WriteAsync(buffer.AsMemory(0, n), token); done += n;
                        // Throttles status updates to when done falls in the first 128 KiB after a
                        // MiB boundary. With full 128 KiB reads that is once per MiB; e.g.
                        // 1,048,576 leaves 0 and reports. Percentages use integer division, so
                        // 52,428,800 of 104,857,600 gives 50%.
                        if (done % (1024 * 1024) < 128 * 1024) {
                            var detail = expected > 0 ? $"{done * 100 / expected}%" : $"{done / 1024 / 1024} MB";
                            SetDownloadStatus("Downloading " + item.Title + ": " + detail);
                        }
                    }
                    await dest.FlushAsync(token);
                    // When Content-Length was sent, a byte count that does not match makes the
                    // download fail, and the finally block deletes the ".part" file.
                    if (expected > 0 && done != expected) throw new IOException("Incomplete download.");
                    // The stream is closed before the move so the handle on the ".part" file is
                    // released.
                    await dest.DisposeAsync();
                    File.Move(workPath, resultPath);
                }
                finally { try { if (File.Exists(workPath)) File.Delete(workPath); } catch { } }
            }
            // A final identity check stops a file downloaded under one account or profile from
            // being registered to another.
            if (!ReferenceEquals(_session, session) || account != DownloadAccount() || profile != DownloadProfile())
                throw new OperationCanceledException("Account changed during download.");
            RegisterSavedDownload(resultPath, item, season, episode);
            SetDownloadStatus("Saved in BrilaVan: " + resultPath);
        }
        catch (OperationCanceledException) { SetDownloadStatus("Download cancelled."); }
        catch (Exception ex) { SetDownloadStatus("Download failed: " + SafeError(ex)); }
        finally { _vodDownloadCancellation = null; _vodFileDownloading = false; }
    }

    /// <summary>
    /// Replaces invalid filename characters with '_', trims spaces and trailing dots, and limits
    /// the name to 100 characters. For example "Ep: 1?" becomes "Ep_ 1_". A name left blank after
    /// cleaning becomes "BrilaVan-video".
    /// </summary>
    private static string SanitizeName(string name) {
        var chars = Path.GetInvalidFileNameChars();
        var cleaned = string.Concat(name.Select(c => chars.Contains(c) ? '_' : c)).Trim().TrimEnd('.');
        return cleaned.Length <= 100 ? (string.IsNullOrWhiteSpace(cleaned) ? "BrilaVan-video" : cleaned) : cleaned[..100];
    }

    private void InitializeLiveBufferingArtwork() {
        // Draws 12 spokes 30° apart, starting at -90° (the top), with the first four bright. Each
        // spoke runs from radius 43 to 62 around (70,70); e.g. i=3 is at 0° and goes from (113,70)
        // to (132,70).
        for (var i = 0; i < 12; i++) {
            var angle = (i * 30.0 - 90.0) * Math.PI / 180.0; var dx = Math.Cos(angle); var dy = Math.Sin(angle);
            var bright = i < 4; var core = bright ? global::Windows.UI.Color.FromArgb(255, 248, 237, 255) : global::Windows.UI.Color.FromArgb(255, 146, 86, 228);
            var glow = bright ? global::Windows.UI.Color.FromArgb(71, 248, 237, 255) : global::Windows.UI.Color.FromArgb(33, 146, 86, 228);
            // Each spoke is drawn twice, a wide translucent glow first and then a narrow opaque
            // core on top of it.
            foreach (var (color, thickness) in new[] { (glow, 19.0), (core, 10.0) }) {
                LiveGlassSpinner.Children.Add(new Line { X1 = 70 + dx * 43, Y1 = 70 + dy * 43, X2 = 70 + dx * 62, Y2 = 70 + dy * 62,
                    Stroke = new SolidColorBrush(color), StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            }
        }
        // Moves the composition centre to (70,70) so the rotation turns around the middle of the
        // spokes.
        Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(LiveGlassSpinner).CenterPoint = new System.Numerics.Vector3(70, 70, 0);
    }

    private void StartLiveBufferingSpinner() {
        // The flag stops a second animation from being started, and lets Stop skip work when
        // nothing is running.
        if (_liveBufferingSpinnerRunning) return;
        _liveBufferingSpinnerRunning = true;
        var visual = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(LiveGlassSpinner);
        var spin = visual.Compositor.CreateScalarKeyFrameAnimation();
        // One full turn every 1250 ms, repeated until StopLiveBufferingSpinner is called.
        spin.InsertKeyFrame(0, 0); spin.InsertKeyFrame(1, 360);
        spin.Duration = TimeSpan.FromMilliseconds(1250);
        spin.IterationBehavior = Microsoft.UI.Composition.AnimationIterationBehavior.Forever;
        visual.StartAnimation("RotationAngleInDegrees", spin);
    }

    private void StopLiveBufferingSpinner() {
        if (!_liveBufferingSpinnerRunning) return;
        _liveBufferingSpinnerRunning = false;
        var visual = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(LiveGlassSpinner);
        visual.StopAnimation("RotationAngleInDegrees");
        // Resets the angle so the spinner starts upright the next time it is shown.
        visual.RotationAngleInDegrees = 0;
    }

    private static SolidColorBrush GuideBrush(byte a, byte r, byte g, byte b) {
        return new SolidColorBrush(global::Windows.UI.Color.FromArgb(a, r, g, b));
    }

    private void SetEpgEntries(IEnumerable<EpgEntry> entries) {
        _epg = entries.ToList();
        // Groups entries by their trimmed channel id, matched case-insensitively, with each
        // channel's list sorted by start time.
        _epgByChannel = _epg.GroupBy(e => e.ChannelId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Start).ToList(), StringComparer.OrdinalIgnoreCase);
    }

    private List<EpgEntry> GetChannelGuideEntries(Channel channel) {
        // Looks entries up under the channel's EpgId, TvgName and Name, skipping blanks and
        // duplicate keys. Entries found under more than one key are deduplicated by start, end and
        // title.
        return new[] { channel.EpgId, channel.TvgName, channel.Name }
            .Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(k => _epgByChannel.TryGetValue(k, out var entries) ? entries : Enumerable.Empty<EpgEntry>())
            .DistinctBy(e => (e.Start, e.End, e.Title)).OrderBy(e => e.Start).ToList();
    }

    private void RenderGuideTimeline(LiveGuideRow row, double width) {
        Button? focusedGuideButton = null;
        // Remembers which card had focus in this row, so focus can be restored after the row is
        // rebuilt.
        if (!_guideRowsUpdating && ReferenceEquals(ChannelList.SelectedItem, row) && CanFocusLiveGuide()) {
            var focused = GuideItemAt(FocusManager.GetFocusedElement(Root.XamlRoot) as DependencyObject);
            if (ReferenceEquals(focused.Row, row)) focusedGuideButton = focused.Card;
        }
        var timeline = row.Timeline;
        timeline.Children.Clear();
        timeline.Width = width;
        timeline.Height = 54;
        timeline.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new global::Windows.Foundation.Rect(0, 0, width, 54) };
        var now = WindowsDeviceEnvironment.Now;
        var start = GuideWindowStart(now);
        var end = start.AddHours(2);
        // Keeps programmes that overlap the two-hour window and have a positive duration,
        // deduplicates them and keeps at most 16.
        var programmes = GetChannelGuideEntries(row.Channel).Where(p => p.Start < end && p.End > start && p.End > p.Start)
            .GroupBy(p => (p.Title, p.Start, p.End)).Select(g => g.First()).OrderBy(p => p.Start).Take(16).ToList();
        // With no programmes, one placeholder card with a null entry spans the row.
        if (programmes.Count == 0) AddGuideProgramCard(row, null, 2, width - 4, now);
        else foreach (var program in programmes) {
            var cappedStart = program.Start > start ? program.Start : start;
            var cappedEnd = program.End < end ? program.End : end;
            // The window's 120 minutes map onto the full width. With width 600 and a 20:00 start,
            // a 20:30–21:00 programme gets left 150 and width 150, and is drawn at 151.
            var left = Math.Clamp((cappedStart - start).TotalMinutes / 120 * width, 0, width - 4);
            // Cards are at least 70 px wide but cut at the right edge. Any card left narrower than
            // 35 px is skipped; e.g. a programme at 1:55 with width 600 has left 575 and a width
            // of 22.
            var cardWidth = Math.Min(Math.Max(Math.Max(0, (cappedEnd - cappedStart).TotalMinutes / 120 * width), 70), width - left - 3);
            if (cardWidth < 35) continue;
            AddGuideProgramCard(row, program, left + 1, cardWidth, now);
        }
        // The now line is clamped to the window edges when the current time falls outside it.
        var nowFraction = Math.Clamp((now - start).TotalMinutes / 120.0, 0d, 1.0);
        var nowLine = new Rectangle { Width = 1, Height = 54, Fill = GuideBrush(190, 183, 89, 255), IsHitTestVisible = false };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(nowLine, width * nowFraction);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(nowLine, 0);
        timeline.Children.Add(nowLine);
        UpdateGuideHighlight(row, ReferenceEquals(ChannelList.SelectedItem, row));
        // Focus is queued by the EpgEntry stored in the old card's Tag, because the card itself
        // has just been replaced.
        if (focusedGuideButton != null) QueueGuideFocus(true, focusedGuideButton.Tag as EpgEntry);
    }
}

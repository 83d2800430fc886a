/*
 * Drives the home screen: the header clock and guide time labels, the featured hero with its
 * poster, logo, backdrop and delayed trailer preview, the catalog hero's backdrop, and horizontal
 * movement through the home shelves. Focus, hover and shelf movement call UpdateFeatured, which
 * bumps _featuredArtworkGeneration, stops any preview and starts LoadFeaturedArtwork under a fresh
 * cancellation lifetime. Every asynchronous step rechecks IsCurrentHomePreview after each await,
 * so results for an item that is no longer featured are dropped. Trailer playback runs in a local
 * WebView2 page. The page must report "ready" before "play" is posted, and it answers with
 * "playing", "ended" or "failed" messages that advance or stop the preview.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime.InteropServices;
using Windows.Graphics.Display;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;
using Microsoft.Win32;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    private void RefreshHeaderProfileAvatar()
    {
        // Uses the profile matching _verifiedProfileId, else the first profile; with no profiles
        // the avatar is cleared to null.
        var active = _profiles.FirstOrDefault(p => p.Id == _verifiedProfileId) ?? _profiles.FirstOrDefault();
        HeaderProfileAvatar.ImageSource = active?.Avatar;
    }

    /// <summary>
    /// Formats one instant into the header, profile and guide texts, then relabels the guide slots;
    /// GuideCurrentStamp and SettingsDeviceLocality are null-checked, so the update still runs when
    /// they are absent.
    /// </summary>
    private void UpdateHeaderClock()
    {
        // Re-resolve the zone on every tick, not just at boot.
        WindowsDeviceEnvironment.Refresh();
        var now = WindowsDeviceEnvironment.Now;
        HeaderClock.Text = now.ToString("h:mm tt");
        HeaderDate.Text = now.ToString("ddd, MMM d");
        RefreshHeaderProfileAvatar();
        ProfileClock.Text = now.ToString("h:mm tt");
        ProfileDate.Text = now.ToString("ddd, MMM d");
        if (GuideCurrentStamp is not null)
        {
            // Shows weekday, month, day and time, followed by the UTC offset text from
            // WindowsDeviceEnvironment.
            GuideCurrentStamp.Text =
                $"{now:ddd, MMM d • h:mm tt} {WindowsDeviceEnvironment.UtcOffset}";
        }
        if (SettingsDeviceLocality is not null)
        {
            SettingsDeviceLocality.Text = WindowsDeviceEnvironment.Display;
        }
        UpdateGuideTimeHeader(now);
    }

    private void UpdateGuideTimeHeader(DateTimeOffset deviceNow)
    {
        // The five slot labels sit 30 minutes apart from the window start. If the start is 3:00
        // PM, they read 3:00, 3:30, 4:00, 4:30 and 5:00 PM after conversion into the device time
        // zone.
        var window = GuideWindowStart(deviceNow);
        TextBlock?[] slots =
        {
            GuideSlot0,
            GuideSlot1,
            GuideSlot2,
            GuideSlot3,
            GuideSlot4,
        };

        for (var i = 0; i < slots.Length; i++)
        {
            if (slots[i] is not null)
            {
                slots[i]!.Text = TimeZoneInfo.ConvertTime(window.AddMinutes(30 * i), WindowsDeviceEnvironment.TimeZone).ToString("h:mm tt");
            }
        }

        // Ticks are positioned after the labels are rewritten, for the same time window.
        PositionGuideTicks();
    }

    // Poster artwork goes through the artwork relay rather than straight from the provider.
    private static BitmapImage? Artwork(string? source)
    {
        // Only absolute https sources give an image. Null, relative, http or malformed sources
        // return null, and callers treat that as keeping whatever art is already shown.
        return global::System.Uri.TryCreate(source, global::System.UriKind.Absolute, out var uri)
            && uri.Scheme == global::System.Uri.UriSchemeHttps
            ? new BitmapImage(new Uri(TorArtworkRelay.Rewrite(uri.AbsoluteUri)))
            : null;
    }

    private void UpdateFeatured(VodItem? item)
    {
        _featuredVod = item;
        HomeFeaturedTitle.Text = item?.Title ?? "DISCOVER YOUR NEXT FAVORITE";
        HomeFeaturedTitle.Visibility = Visibility.Visible;
        HomeFeaturedLogo.Visibility = Visibility.Collapsed;
        HomeFeaturedLogo.Opacity = 0;
        HomeFeaturedLogo.Source = null;
        // Blank parts are dropped before joining. Year "2019" with type "movie" gives "2019  •
        // MOVIE"; a blank year gives just "MOVIE".
        HomeFeaturedYear.Text = item is null ? "MOVIES • SERIES • LIVE TV" : string.Join("  •  ",
            new[] { item.Year, item.MediaType.ToUpperInvariant() }.Where(s => !string.IsNullOrWhiteSpace(s)));
        HomeFeaturedArt.Source = null;
        HomePosterFallbackArt.Source = Artwork(item?.PosterUrl);
        HomePreviewArt.Source = Artwork(item?.PosterUrl);
        // Stopping here cancels the previous item's lifetime, so its pending logo, backdrop and
        // trailer work cannot land on the new item.
        StopHomeTrailerPreview();
        if (item is not null && _session is not null)
        {
            // Prefix increment, so the generation passed in equals the new field value. The task
            // is not awaited and runs alongside the rest of this method.
            LoadFeaturedArtwork(item, ++_featuredArtworkGeneration);
        }
        else
        {
            // The generation still advances when nothing loads, so any in-flight load for the
            // previous item fails its generation check.
            _featuredArtworkGeneration++;
        }
        HomeFeaturedSynopsis.Text = item?.Description ?? "";
        HomeFeaturedSynopsis.Visibility = string.IsNullOrWhiteSpace(item?.Description) ? Visibility.Collapsed : Visibility.Visible;
        // The catalog hero is only updated when all three of its elements exist.
        if (CatalogFeaturedTitle is not null && CatalogFeaturedArt is not null && CatalogFeaturedMeta is not null)
        {
            UpdateCatalogHero(item);
        }
    }

    private async Task LoadFeaturedArtwork(VodItem item, int generation)
    {
        // The new lifetime replaces and cancels the previous one. Logo and backdrop loads then
        // start concurrently without being awaited, and all three loads share this token.
        var lifetime = new CancellationTokenSource();
        _homePreviewLifetime?.Cancel();
        _homePreviewLifetime?.Dispose();
        _homePreviewLifetime = lifetime;
        LoadHomeFeaturedLogo(item, generation, lifetime);
        LoadHomeFeaturedBackdrop(item, generation, lifetime);
        if (!_playbackSettings.TrailerPreviews)
        {
            return;
        }
        try
        {
            // Trailers are fetched only after 2.2 seconds. Moving to another item in that time
            // cancels the delay or fails the currency check.
            await Task.Delay(2200, lifetime.Token);
            if (!IsCurrentHomePreview(item, generation, lifetime))
            {
                return;
            }
            var trailers = await _api.GetHomeTrailerUrls(item, lifetime.Token);
            if (!IsCurrentHomePreview(item, generation, lifetime))
            {
                return;
            }
            // URLs become validated video ids; invalid ones are dropped and duplicates removed,
            // and at most two are kept as an ordered fallback list.
            var keys = trailers.Select(TrailerYouTubeId).Where(k => k is not null).Select(k => k!).Distinct().Take(2).ToArray();
            if (keys.Length > 0)
            {
                await UpdateHomeTrailerPreview(keys, generation, item!, lifetime);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch { }
    }

    private async Task LoadHomeFeaturedLogo(VodItem item, int generation, CancellationTokenSource lifetime)
    {
        try
        {
            // An empty or non-https logo leaves the text title in place.
            var logo = await _api.GetHomeTitleLogo(item, VodMetadataLanguage, lifetime.Token);
            if (!IsCurrentHomePreview(item, generation, lifetime) || string.IsNullOrEmpty(logo))
            {
                return;
            }
            var image = Artwork(logo);
            if (image is null)
            {
                return;
            }
            // The logo stays invisible at opacity 0 until HomeFeaturedLogoOpened reports the image
            // loaded. Only then is the text title hidden.
            HomeFeaturedLogo.Opacity = 0;
            HomeFeaturedLogo.Source = image;
            HomeFeaturedLogo.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch
        {
            // The text title remains the truthful fallback.
        }
    }

    private void HomeFeaturedLogoOpened(object sender, RoutedEventArgs e)
    {
        // Ignores an open event once the source has been cleared or no item is featured.
        if (HomeFeaturedLogo.Source is null || _featuredVod is null)
        {
            return;
        }
        HomeFeaturedLogo.Opacity = 1;
        HomeFeaturedTitle.Visibility = Visibility.Collapsed;
    }

    private void HomeFeaturedLogoFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // A failed logo image brings back the text title.
        HomeFeaturedLogo.Visibility = Visibility.Collapsed;
        HomeFeaturedTitle.Visibility = Visibility.Visible;
    }

    private async Task LoadHomeFeaturedBackdrop(VodItem item, int generation, CancellationTokenSource lifetime)
    {
        try
        {
            var metadata = await _api.GetVodDetailMetadata(item, VodMetadataLanguage, lifetime.Token);
            if (!IsCurrentHomePreview(item, generation, lifetime))
            {
                return;
            }
            // A usable backdrop replaces the poster fallback in both the hero and the preview art;
            // otherwise the poster stays.
            var image = Artwork(metadata.BackdropUrl);
            if (image is null)
            {
                return;
            }
            HomeFeaturedArt.Source = image;
            HomePosterFallbackArt.Source = null;
            HomePreviewArt.Source = image;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch
        {
            // Artwork must never block the rails or the player; the poster stays visible.
        }
    }

    /// <summary>
    /// True only while the lifetime is uncancelled, the generation and the featured item reference
    /// are unchanged, a session exists, the home pane is visible, and neither the player nor the
    /// detail overlay is shown.
    /// </summary>
    private bool IsCurrentHomePreview(VodItem item, int generation, CancellationTokenSource lifetime) =>
        !lifetime.IsCancellationRequested
        && generation == _featuredArtworkGeneration
        && ReferenceEquals(_featuredVod, item)
        && _session is not null
        && HomePane.Visibility == Visibility.Visible
        && PlayerPanel.Visibility != Visibility.Visible
        && VodDetailOverlay.Visibility != Visibility.Visible;

    private static string? TrailerYouTubeId(string url)
    {
        // Only https URLs are considered. The host is lowercased, so host matching ignores case.
        if (!global::System.Uri.TryCreate(url, global::System.UriKind.Absolute, out var uri) || uri.Scheme != global::System.Uri.UriSchemeHttps)
        {
            return null;
        }
        var host = uri.Host.ToLowerInvariant();
        // youtu.be takes the first path segment. YouTube hosts take the segment after /embed/ or
        // /shorts/, or the v query value on /watch. For example, /watch?v=ABCDEFGHIJK&t=5 yields
        // ABCDEFGHIJK.
        var raw = host switch
        {
            "youtu.be" or "www.youtu.be" => uri.AbsolutePath.Trim('/').Split('/')[0],
            "youtube.com" or "www.youtube.com" or "m.youtube.com" or "www.youtube-nocookie.com" =>
                uri.AbsolutePath.StartsWith("/embed/", StringComparison.OrdinalIgnoreCase)
                    || uri.AbsolutePath.StartsWith("/shorts/", StringComparison.OrdinalIgnoreCase)
                    ? uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)
                    : uri.AbsolutePath == "/watch"
                        ? uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2 && p[0] == "v")
                            .Select(p => p[1]).FirstOrDefault()
                        : null,
            _ => null,
        };
        // The result must be exactly 11 letters, digits, underscores or hyphens; anything else,
        // including escaped characters, gives null.
        return raw is not null && global::System.Text.RegularExpressions.Regex.IsMatch(raw, "^[A-Za-z0-9_-]{11}$") ? raw : null;
    }

    private void NavigateYouTubeEmbed(CoreWebView2 view, string videoId, bool muted)
    {
        // Returns without navigating when the browser was created for a Tor mode other than
        // Enabled. A null mode does not block.
        if (_browserCreatedForTor is { } torMode && torMode != TorConnection.Enabled)
        {
            return;
        }
        var provider = new global::System.Uri(_local.PlatformApi);
        // The origin comes from PlatformApi and must be https without user info, otherwise
        // navigation throws.
        if (provider.Scheme != global::System.Uri.UriSchemeHttps || provider.UserInfo.Length > 0)
        {
            throw new InvalidOperationException("The master HTTPS origin is not configured.");
        }
        // Keeps scheme, host and any port, and drops path and query. The same value is used for
        // the origin parameter and the Referer header.
        var origin = provider.GetLeftPart(UriPartial.Authority);
        // Muted mode hides controls and loops by listing the same id as the playlist; unmuted mode
        // shows controls.
        var src = "https://www.youtube.com/embed/" + videoId
            + "?autoplay=1&playsinline=1"
            + (muted ? "&mute=1&controls=0&loop=1&playlist=" + videoId : "&controls=1")
            + "&rel=0&origin=" + global::System.Uri.EscapeDataString(origin);
        var request = view.Environment.CreateWebResourceRequest(src, "GET", null, null!);
        request.Headers.SetHeader("Referer", origin + "/");
        view.NavigateWithWebResourceRequest(request);
    }
    private void StopHomeTrailerPreview()
    {
        // Cancelling here also ends any pending logo, backdrop, delay or start monitor sharing
        // this lifetime.
        _homePreviewLifetime?.Cancel();
        _homePreviewLifetime?.Dispose();
        _homePreviewLifetime = null;
        _homePreviewKeys = Array.Empty<string>();
        _homePreviewVideoId = "";
        _homePreviewPlaying = false;
        // _homePreviewReady is not reset, so a page that has already reported ready is reused by
        // later previews.
        HomeTrailerView.Visibility = Visibility.Collapsed;
        HomePreviewArt.Visibility = Visibility.Visible;
        // Failures posting the stop command are ignored; the native view is already hidden.
        try { HomeTrailerView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { command = "stop" })); }
        catch { }
    }

    private async Task UpdateHomeTrailerPreview(
        IReadOnlyList<string> keys,
        int generation,
        VodItem item,
        CancellationTokenSource lifetime)
    {
        if (!IsCurrentHomePreview(item, generation, lifetime))
        {
            return;
        }
        // The generation stored here is what HomePreviewWebMessage uses to check messages that
        // arrive later.
        _homePreviewKeys = keys;
        _homePreviewIndex = 0;
        _homePreviewGeneration = generation;
        _homePreviewPlaying = false;
        // The web view is shown with the preview art on top, and the art is hidden only once
        // playback starts.
        HomePreviewArt.Visibility = Visibility.Visible;
        HomeTrailerView.Visibility = Visibility.Visible;
        try
        {
            await EnsureBrilaVanBrowserAsync(HomeTrailerView);
            if (!IsCurrentHomePreview(item, generation, lifetime))
            {
                return;
            }
            var core = HomeTrailerView.CoreWebView2 ?? throw new InvalidOperationException("Home preview browser unavailable.");
            // The flag guarantees the host mapping, the message handler and the page navigation
            // happen once per window. Repeating them would add duplicate handlers.
            if (!_homePreviewEventsAttached)
            {
                var root = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets");
                core.SetVirtualHostNameToFolderMapping("brilavan-preview.local", root, CoreWebView2HostResourceAccessKind.DenyCors);
                core.WebMessageReceived += HomePreviewWebMessage;
                // The home trailer preview's audio follows the configured preference.
                core.IsMuted = !_playbackSettings.TrailerSound;
                core.Navigate("https://brilavan-preview.local/home-trailer-preview.html");
                _homePreviewEventsAttached = true;
            }
            StartNextHomePreview(generation, item, lifetime);
        }
        catch
        {
            // Errors stop the preview only if it is still current, so a stale failure cannot tear
            // down a newer preview.
            if (IsCurrentHomePreview(item, generation, lifetime))
            {
                StopHomeTrailerPreview();
            }
        }
    }

    private void StartNextHomePreview(int generation, VodItem item, CancellationTokenSource lifetime)
    {
        if (!IsCurrentHomePreview(item, generation, lifetime))
        {
            return;
        }
        // Once the keys run out, the whole preview stops and the art stays.
        if (_homePreviewIndex >= _homePreviewKeys.Count)
        {
            StopHomeTrailerPreview();
            return;
        }
        var videoId = _homePreviewKeys[_homePreviewIndex];
        _homePreviewVideoId = videoId;
        _homePreviewPlaying = false;
        HomePreviewArt.Visibility = Visibility.Visible;
        // Until the page reports ready, the id is just recorded. The "ready" message handler calls
        // back in to play it.
        if (!_homePreviewReady)
        {
            return;
        }
        HomePreviewArt.Visibility = Visibility.Collapsed;
        try
        {
            // Posts JSON such as {"command":"play","videoId":"ABCDEFGHIJK","sound":true}.
            var message = JsonSerializer.Serialize(new
            {
                command = "play",
                videoId,
                sound = _playbackSettings.TrailerSound
            });
            HomeTrailerView.CoreWebView2?.PostWebMessageAsJson(message);
            // The monitor is not awaited; it runs for the 12 seconds alongside playback.
            _ = MonitorHomePreviewStart(videoId, generation, item, lifetime);
        }
        catch
        {
            // A post failure skips to the next key; with at most two keys the recursion stays
            // shallow.
            _homePreviewIndex++;
            StartNextHomePreview(generation, item, lifetime);
        }
    }

    private async Task MonitorHomePreviewStart(
        string videoId,
        int generation,
        VodItem item,
        CancellationTokenSource lifetime)
    {
        // Cancelling the lifetime ends the monitor silently.
        try { await Task.Delay(12000, lifetime.Token); }
        catch (OperationCanceledException) { return; }
        // Moves on only if the same preview and video are still current and no "playing" message
        // arrived within 12 seconds.
        if (!IsCurrentHomePreview(item, generation, lifetime)
            || !string.Equals(_homePreviewVideoId, videoId, StringComparison.Ordinal)
            || _homePreviewPlaying)
        {
            return;
        }
        _homePreviewIndex++;
        StartNextHomePreview(generation, item, lifetime);
    }

    private void HomePreviewWebMessage(
        object sender,
        CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages whose source does not start with HomePreviewOrigin are ignored.
        if (!args.Source.StartsWith(HomePreviewOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        string message;
        try
        {
            // Non-string messages make this call throw, and they are ignored.
            message = args.TryGetWebMessageAsString();
        }
        catch
        {
            return;
        }
        if (message == "ready")
        {
            // Readiness is remembered, and a key that was waiting is played at once if its preview
            // is still current.
            _homePreviewReady = true;
            if (_homePreviewKeys.Count > 0
                && _featuredVod is { } item
                && _homePreviewLifetime is { } lifetime
                && IsCurrentHomePreview(item, _homePreviewGeneration, lifetime))
            {
                StartNextHomePreview(_homePreviewGeneration, item, lifetime);
            }
            return;
        }
        // Status messages take the form "status:videoId". Splitting at the first colon turns
        // "failed:ABCDEFGHIJK" into "failed" and the id, and the id must match the current video.
        var parts = message.Split(':', 2);
        if (parts.Length != 2
            || _homePreviewVideoId != parts[1]
            || _featuredVod is not { } currentItem
            || _homePreviewLifetime is not { } currentLifetime
            || !IsCurrentHomePreview(currentItem, _homePreviewGeneration, currentLifetime))
        {
            return;
        }
        switch (parts[0])
        {
            case "playing":
                _homePreviewPlaying = true;
                HomePreviewArt.Visibility = Visibility.Collapsed;
                break;
            case "ended":
                // An ended trailer stops the whole preview instead of playing the next key.
                StopHomeTrailerPreview();
                break;
            case "failed":
                _homePreviewIndex++;
                // A failed video falls through to the next key, or stops the preview when none
                // remain.
                StartNextHomePreview(_homePreviewGeneration, currentItem, currentLifetime);
                break;
        }
    }

    private void UpdateCatalogHero(VodItem? item)
    {
        CatalogFeaturedTitle.Text = item?.Title ?? "BROWSE THE COLLECTION";
        CatalogFeaturedMeta.Text = item is null
            ? "SELECT A TITLE"
            : string.Join("  •  ", new[] { item.Year, item.MediaType.ToUpperInvariant() }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // The poster fills both the featured art and the backdrop first, and a wider backdrop may
        // replace it later.
        CatalogFeaturedArt.Source = Artwork(item?.PosterUrl);
        // Each call bumps the generation, so only the latest backdrop load may apply.
        var backdropGeneration = ++_catalogBackdropGeneration;
        CatalogBackdropImage.Source = Artwork(item?.PosterUrl);
        if (item is not null && VodPane.Visibility == Visibility.Visible)
        {
            _ = LoadCatalogBackdrop(item, backdropGeneration);
        }
        CatalogFeaturedSynopsis.Text = item?.Description ?? "";
        CatalogFeaturedSynopsis.Visibility = string.IsNullOrWhiteSpace(item?.Description) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task LoadCatalogBackdrop(VodItem item, int generation)
    {
        try
        {
            // No cancellation token is passed, so a stale load is dropped by the generation and
            // visibility checks instead.
            var metadata = await _api.GetVodDetailMetadata(item, VodMetadataLanguage);
            if (generation != _catalogBackdropGeneration || VodPane.Visibility != Visibility.Visible)
            {
                return;
            }
            var image = Artwork(metadata.BackdropUrl);
            if (image is not null)
            {
                // A null backdrop URL leaves the poster in place.
                CatalogBackdropImage.Source = image;
            }
        }
        catch
        {
            // The poster fallback is still a library image; never replace the rail with an error.
        }
    }

    /// <summary>
    /// Play opens the details view rather than starting playback; with no featured item it goes to
    /// the "vod" section.
    /// </summary>
    private void PlayFeaturedClick(object sender, RoutedEventArgs e) => OpenFeaturedDetails(sender, e);

    private void OpenFeaturedDetails(object sender, RoutedEventArgs e)
    {
        if (_featuredVod is not null)
        {
            ShowVodDetails(_featuredVod, false, sender as Button);
        }
        else
        {
            NavigateTo("vod");
        }
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found, including the element passed
    /// in.
    /// </summary>
    private static ScrollViewer? HomeShelfScrollViewer(DependencyObject parent)
    {
        if (parent is ScrollViewer direct)
        {
            return direct;
        }
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var nested = HomeShelfScrollViewer(VisualTreeHelper.GetChild(parent, i));
            if (nested is not null)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Unknown or non-string ids give null, and callers then do nothing.
    /// </summary>
    private static ListView? HomeShelfFromId(object? id, MainWindow window) => (id as string) switch
    {
        "trending" => window.HomeVodList,
        "continue" => window.ContinueList,
        "recommended" => window.HomeRecommendedList,
        "channels" => window.HomeChannelList,
        _ => null,
    };

    // Keep shelf movement independent from ScrollViewer pixel offsets: selection plus
    // ScrollIntoView moves one item at a time.
    private static void MoveHomeShelf(ListView shelf, int direction)
    {
        var count = shelf.Items.Count;
        if (count == 0)
        {
            return;
        }
        // With no selection, a forward move starts at the first item and a backward move at the
        // last. Otherwise the index is clamped, so ends don't wrap. With count 5, index 4 and +1,
        // it stays at 4.
        var current = shelf.SelectedIndex;
        var next = current < 0
            ? (direction > 0 ? 0 : count - 1)
            : Math.Clamp(current + direction, 0, count - 1);
        shelf.SelectedIndex = next;
        shelf.ScrollIntoView(shelf.Items[next]);
    }

    private void HomeShelfArrowClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
        {
            return;
        }
        // Tags take the form "shelf:direction"; "trending:-1" moves HomeVodList back one item.
        // Malformed tags are ignored.
        var parts = tag.Split(':', 2);
        if (parts.Length != 2 || !int.TryParse(parts[1], out var direction))
        {
            return;
        }
        var shelf = HomeShelfFromId(parts[0], this);
        if (shelf is not null)
        {
            MoveHomeShelf(shelf, direction);
        }
    }

    private void HomeShelfKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (sender is not ListView shelf)
        {
            return;
        }
        if (e.Key == VirtualKey.Right)
        {
            MoveHomeShelf(shelf, 1);
            // Only Left and Right are handled, so other keys still reach the list and the page.
            e.Handled = true;
        }
        else if (e.Key == VirtualKey.Left)
        {
            MoveHomeShelf(shelf, -1);
            e.Handled = true;
        }
    }

    private void HomeShelfWheel(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not ListView shelf)
        {
            return;
        }
        var wheel = e.GetCurrentPoint(shelf).Properties.MouseWheelDelta;
        // A zero delta does nothing and leaves the event for the page.
        if (wheel == 0)
        {
            return;
        }
        var viewer = HomeShelfScrollViewer(shelf);
        if (viewer is null || viewer.ScrollableWidth <= 0)
        {
            return;
        }
        // Offsets within half a pixel of either end count as the edge.
        bool atStart = viewer.HorizontalOffset <= 0.5;
        bool atEnd = viewer.HorizontalOffset >= viewer.ScrollableWidth - 0.5;
        // At the edges, let the enclosing page take the wheel. Mid-shelf, one notch is
        // one logical poster step rather than an arbitrary pixel movement.
        if ((wheel > 0 && atStart) || (wheel < 0 && atEnd))
        {
            return;
        }
        // A negative delta (wheel toward the user) moves forward one item, whatever its size, so
        // one notch moves exactly one poster.
        MoveHomeShelf(shelf, wheel < 0 ? 1 : -1);
        e.Handled = true;
    }

    private void HomeShelfGotFocus(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject cursor)
        {
            return;
        }
        // Walks up from the focused element to the first element whose data is a VodItem. It stops
        // at the shelf itself, so focus elsewhere in the shelf never features an item.
        while (cursor is not null)
        {
            if (cursor is FrameworkElement item && item.DataContext is VodItem vod)
            {
                if (_featuredVod != vod)
                {
                    UpdateFeatured(vod);
                }
                break;
            }
            if (ReferenceEquals(cursor, sender))
            {
                break;
            }
            cursor = VisualTreeHelper.GetParent(cursor);
        }
    }

    private void HomePosterPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Hovering features an item only under the same visibility conditions that
        // IsCurrentHomePreview requires. This way no preview starts behind the player or the
        // detail overlay.
        if (HomePane.Visibility != Visibility.Visible
            || PlayerPanel.Visibility == Visibility.Visible
            || VodDetailOverlay.Visibility == Visibility.Visible
            || sender is not FrameworkElement { DataContext: VodItem vod })
        {
            return;
        }
        if (!ReferenceEquals(_featuredVod, vod))
        {
            UpdateFeatured(vod);
        }
    }
}

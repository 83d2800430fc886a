/*
 * Hosts the WebView2 and capture helpers of the main window. It opens private-browser tabs in a
 * shared environment, pushes party playback sync into the web player, captures a size-capped JPEG
 * of the window as base64, picks a download folder, and builds a separate environment for direct
 * VOD playback. Tab opening adds the tab and its view to the UI first, then awaits load and engine
 * start. After each await it rechecks the browser state, and any exception removes the tab and
 * reports the step that failed.
 */
namespace BrilaVan.Windows;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using global::Windows.Foundation;
using global::Windows.Graphics.Imaging;
using global::Windows.Storage.Pickers;
using global::Windows.Storage.Streams;

public sealed partial class MainWindow
{
    /// <summary>
    /// A null destination opens the built-in home page; a destination that is not a web address
    /// leaves the new tab blank.
    /// </summary>
    private async Task AddPrivateBrowserTabAsync(string? destination)
    {
        if (_privateBrowserEnvironment == null || !_privateBrowserStarted || !PrivateBrowserAllowed)
        {
            return;
        }

        // Captured so that, after each await, a restart of the private browser (which changes the
        // generation) can be detected.
        var generation = _privateBrowserGeneration;
        var tab = new TabViewItem { Header = Ui("New tab"), IsClosable = true };
        tab.CornerRadius = new CornerRadius(2d);
        var web = new WebView2
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Visibility = Visibility.Visible
        };
        // Updated before each step so that an error message names the step that threw.
        var stage = "Creating tab";
        try
        {
            // Registering the view first lets the later checks and the catch block tell, through
            // the map, whether the tab is still open.
            _privateBrowserViews.Add(tab, web);
            PrivateBrowserTabs.TabItems.Add(tab);
            PrivateBrowserTabs.SelectedItem = tab;

            stage = "Attaching WebView2 to page viewport";
            PrivateBrowserViewport.Children.Add(web);
            ShowSelectedPrivateBrowserTab();

            stage = "Waiting for WebView2 to become visible";
            await WaitForPrivateBrowserViewLoadedAsync(web);
            // Stops here if the browser was stopped, restarted or disallowed, or if this tab no
            // longer maps to this view, while the control was loading.
            if (!_privateBrowserStarted || generation != _privateBrowserGeneration || !PrivateBrowserAllowed
                || !_privateBrowserViews.TryGetValue(tab, out var loadedView) || !ReferenceEquals(loadedView, web))
            {
                return;
            }

            stage = "Initializing the WebView2 runtime";
            // The environment may have been cleared during the await; throwing sends control to
            // the catch block with this stage.
            var environment = _privateBrowserEnvironment
                ?? throw new InvalidOperationException("Private browser environment was disposed while opening this tab.");
            await web.EnsureCoreWebView2Async(environment);
            if (!_privateBrowserStarted || generation != _privateBrowserGeneration || !PrivateBrowserAllowed
                || !_privateBrowserViews.TryGetValue(tab, out var initializedView) || !ReferenceEquals(initializedView, web))
            {
                return;
            }

            stage = "Configuring the WebView2 engine";
            var core = web.CoreWebView2
                ?? throw new InvalidOperationException("WebView2 did not provide its CoreWebView2 engine after initialization. The tab is visible, but the embedded browser controller is missing.");
            var settings = core.Settings;
            if (settings == null)
            {
                throw new InvalidOperationException("WebView2 initialized, but browser settings are unavailable.");
            }

            // Hides the status bar and turns off dev tools, host objects, password saving and
            // autofill, while keeping the default context menus.
            settings.IsStatusBarEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = true;
            settings.AreHostObjectsAllowed = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;

            // Navigation, process and download events go to the tab object; title and completion
            // events go to the page object that also holds the engine.
            var browser = new PrivateBrowserTab { Owner = this, Generation = generation, Web = web, Tab = tab };
            var page = new PrivateBrowserPage { Core = core, Browser = browser };
            core.NavigationStarting += browser.OnNavigationStarting;
            core.SourceChanged += browser.OnSourceChanged;
            core.DocumentTitleChanged += page.OnDocumentTitleChanged;
            core.NavigationCompleted += page.OnNavigationCompleted;
            core.ProcessFailed += browser.OnProcessFailed;
            core.NewWindowRequested += browser.OnNewWindowRequested;
            core.DownloadStarting += browser.OnDownloadStarting;

            stage = "Opening the browser start page";
            if (destination == null)
            {
                core.NavigateToString(BrowserHomeHtml);
            }
            else if (IsPrivateBrowserWebAddress(destination))
            {
                core.Navigate(destination);
            }
        }
        catch (Exception ex)
        {
            // Read before removal so it reflects whether the tab was still registered when the
            // failure happened.
            var wasOpen = _privateBrowserViews.ContainsKey(tab);
            RemovePrivateBrowserTab(tab);
            PrivateBrowserTabs.TabItems.Remove(tab);
            ShowSelectedPrivateBrowserTab();
            // Failures for tabs already closed, or from an older generation, are dropped without
            // showing an error.
            if (!wasOpen || generation != _privateBrowserGeneration)
            {
                return;
            }

            // Only the first stack line is kept, e.g. "Initializing the WebView2 runtime:
            // COMException: message | at ...".
            var firstFrame = ex.StackTrace?.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
            var detail = $"{stage}: {ex.GetType().Name}: {ex.Message}";
            if (!string.IsNullOrWhiteSpace(firstFrame))
            {
                detail = detail + " | " + firstFrame;
            }

            SetPrivateBrowserError("Could not open tab", detail);
        }
    }

    /// <summary>
    /// Only a guest sends sync; with no party the null check counts as host, so nothing is sent.
    /// Script errors are ignored.
    /// </summary>
    private async Task SendPartyWebSyncAsync(long? position, bool paused)
    {
        if ((_party?.IsHost ?? true) || !HasPartyWebPlayback() || WebPlayer.CoreWebView2 == null)
        {
            return;
        }

        // Negative positions clamp to zero (e.g. -250 becomes "0"). A missing position becomes the
        // JavaScript literal null, and invariant culture keeps the digits plain.
        var positionJson = position.HasValue
            ? Math.Max(0L, position.Value).ToString(CultureInfo.InvariantCulture)
            : "null";
        try
        {
            await WebPlayer.CoreWebView2.ExecuteScriptAsync(
                "window.postMessage({kind:'GC_VOD_PARTY_SYNC', positionMs:" + positionJson + ", paused:" + (paused ? "true" : "false") + "}, '*');");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null when the root is under 16 units on either side, when capture fails, or when no
    /// encoding fits within maxBytes.
    /// </summary>
    private async Task<string?> CaptureAppScreenshotBase64Async(int maxBytes)
    {
        if (Root.ActualWidth < 16d || Root.ActualHeight < 16d)
        {
            return null;
        }

        try
        {
            var longEdge = Math.Max(Root.ActualWidth, Root.ActualHeight);
            // The scale never exceeds 1. For example, with a 2000-wide root and a 1280 long-edge
            // limit, the attempts use 0.64, 0.512, 0.4096 and 0.32768.
            var baseScale = Math.Min(1d, _remoteCaptureLongEdge / longEdge);
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var scale = baseScale * Math.Pow(0.8, attempt);
                var width = Math.Max(16, (int)Math.Round(Root.ActualWidth * scale));
                var height = Math.Max(16, (int)Math.Round(Root.ActualHeight * scale));
                var bitmap = new RenderTargetBitmap();
                await bitmap.RenderAsync(Root, width, height);
                var pixelBuffer = await bitmap.GetPixelsAsync();
                if (pixelBuffer.Length == 0u)
                {
                    continue;
                }

                // The checked cast throws on a buffer too large for an int; the catch below turns
                // that into feedback.
                var pixels = new byte[checked((int)pixelBuffer.Length)];
                DataReader.FromBuffer(pixelBuffer).ReadBytes(pixels);
                // Qualities are tried from highest to lowest and the first encoding that fits is
                // returned, so there are at most 20 encodes in all.
                foreach (var quality in new uint[] { 88u, 82u, 75u, 67u, 58u })
                {
                    using var stream = new InMemoryRandomAccessStream();
                    var properties = new BitmapPropertySet
                    {
                        { "ImageQuality", new BitmapTypedValue(quality / 100f, PropertyType.Single) }
                    };
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, properties);
                    // The bitmap's own pixel size is used rather than the requested size, so the
                    // pixel data matches the dimensions given to the encoder.
                    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96d, 96d, pixels);
                    await encoder.FlushAsync();
                    // Encodings that are empty or larger than the byte limit are skipped in favour
                    // of the next quality.
                    if (stream.Size > (ulong)maxBytes || stream.Size == 0ul)
                    {
                        continue;
                    }

                    stream.Seek(0ul);
                    using var reader = new DataReader(stream.GetInputStreamAt(0ul));
                    await reader.LoadAsync((uint)stream.Size);
                    var bytes = new byte[(int)stream.Size];
                    reader.ReadBytes(bytes);
                    return Convert.ToBase64String(bytes);
                }
            }
        }
        catch (Exception ex)
        {
            SupportFeedback.Text = "App-only screen capture unavailable: " + SafeError(ex);
        }

        return null;
    }

    /// <summary>
    /// As an async void event handler, nothing awaits it, so every exception is caught here and
    /// shown in the settings text.
    /// </summary>
    private async void ChooseDownloadFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.Downloads, FileTypeFilter = { "*" } };
            // Desktop WinUI pickers need the window handle before they can be shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var folder = await picker.PickSingleFolderAsync();
            // Cancelling the picker leaves the current folder unchanged.
            if (folder == null)
            {
                return;
            }

            _downloadLibrary.SetFolder(folder.Path);
            RefreshDownloads();
            SettingsDownloadProgress.Text = "Download destination changed; existing files remain in their original folders.";
        }
        catch (Exception ex)
        {
            SettingsDownloadProgress.Text = "Cannot select storage: " + SafeError(ex);
        }
    }

    /// <summary>
    /// Uses its own user-data folder under the local data path and launches the browser with the
    /// proxy disabled, kept apart from other environments.
    /// </summary>
    private async Task<CoreWebView2Environment> CreateVodDirectEnvironmentAsync()
    {
        return await CoreWebView2Environment.CreateWithOptionsAsync(
            null,
            Path.Combine(_local.DataPath, "WebView2", "VodDirect"),
            new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--no-proxy-server" });
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrilaVan.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using XamlBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using WebRequest = Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    private async Task StartWebPlayerEnvironment(WebView2 view)
    {
        if (view.CoreWebView2 is not null)
            return;
        if (view == WebPlayer)
        {
            // The task is cached, not its result, so concurrent callers await the same environment
            // creation.
            _directVodBrowserEnvironment ??= CreateDirectVodBrowserEnvironmentAsync();
            var directEnvironment = await _directVodBrowserEnvironment;
            await view.EnsureCoreWebView2Async(directEnvironment);
            return;
        }
        await TorConnection.WaitUntilReadyAsync();
        // This is read after Tor is ready and before the shared environment is first created, so
        // it records the Tor state this browser started under.
        _browserCreatedForTor = TorConnection.Enabled;
        _browserEnvironmentTask ??= GetBrowserEnvironmentAsync();
        var environment = await _browserEnvironmentTask;
        await view.EnsureCoreWebView2Async(environment);
    }

    private async Task EnsurePrivateBrowserAsync()
    {
        if (_privateBrowserStarted || !CanOpenPrivateBrowser)
            return;
        _privateBrowserStarted = true;
        // Each start takes a new generation number. After any await, a changed number means this
        // attempt was closed or superseded, so its result must be dropped.
        int generation = ++_privateBrowserGeneration;
        _privateBrowserProxyPort = TorConnection.Port;

        try
        {
            SetPrivateBrowserStatus("Starting private browser over verified VPN...");
            SetPrivateBrowserLoading(true);
            PrivateBrowserErrorPanel.Visibility = Visibility.Collapsed;
            RefreshPrivateBrowserDownloads();
            RefreshPrivateBrowserHistory();
            CleanOrphanedPrivateBrowserSessions();
            // Each browser process uses its own temporary data folder. This keeps
            // private cookies, cache, storage, passwords, and local tabbed/download
            // history away from BrilaVan's shared WebView data.
            _privateBrowserSessionDirectory = Path.Combine(_local.DataPath, "PrivateBrowserSessions", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_privateBrowserSessionDirectory);
            // The version string is discarded. The call throws when no WebView2 Runtime is
            // installed, and that lands in the catch below with the install hint.
            _ = CoreWebView2Environment.GetAvailableBrowserVersionString();
            var additionalBrowserArguments = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
            if (additionalBrowserArguments.Contains("--no-proxy-server", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Windows has WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS set to --no-proxy-server. Remove that override before using the VPN-only browser");
            var options = new CoreWebView2EnvironmentOptions
            {
                // Every request uses the local SOCKS5 proxy, including
                // subresources, redirects, media, fonts, service calls, and sites
                // manually entered by the user. WebRTC is forced back through the
                // proxy; no physical-network UDP is allowed.
                //
                // A machine-level --no-proxy-server override would replace the
                // SOCKS5 route and leak the browser directly, so it is treated as
                // an error above rather than a fallback.
                AdditionalBrowserArguments =
                    $"--proxy-server=socks5://127.0.0.1:{_privateBrowserProxyPort} " +
                    "--proxy-bypass-list=<-loopback> " +
                    // Additional fail-closed DNS rule: hostnames are not resolved
                    // locally, except for the loopback address.
                    "--host-resolver-rules=\"MAP * ~NOTFOUND , EXCLUDE 127.0.0.1\" " +
                    "--disable-quic " +
                    "--force-webrtc-ip-handling-policy=disable_non_proxied_udp"
            };
            // The profile lives in the temporary session folder.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, Path.Combine(_privateBrowserSessionDirectory, "Profile"), options);
            if (!_privateBrowserStarted || generation != _privateBrowserGeneration || !PrivateBrowserAllowed)
                return;
            _privateBrowserEnvironment = environment;
            await AddPrivateBrowserTabAsync(null);
            if (_privateBrowserStarted && PrivateBrowserAllowed && PrivateBrowserTabs.TabItems.Count > 0)
                SetPrivateBrowserStatus("Ready · VPN active · session data is temporary");
        }
        catch (Exception ex)
        {
            // A failure from a superseded attempt is ignored so it cannot close or overwrite the
            // newer browser.
            if (generation != _privateBrowserGeneration)
                return;
            ClosePrivateBrowserNow(false);
            SetPrivateBrowserError("Browser could not start", $"{ex.Message}. Confirm that Microsoft Edge WebView2 Runtime is installed and VPN is connected, then select Retry.");
        }
        finally
        {
            // On success the loading state is left on here. It is cleared only when this attempt
            // is still current and ended without a started browser.
            if (generation == _privateBrowserGeneration && !_privateBrowserStarted)
                SetPrivateBrowserLoading(false);
        }
    }

    private async Task EnsureVodMyBotAsync()
    {
        if (_vodMyBotInstalled)
            return;

        await EnsureBrilaVanBrowserAsync(WebPlayer);

        // The provider script ships as an asset and is injected into each
        // provider document when it is created.
        var providerScript = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Assets", "vod-mybot-provider.js"));
        // The flag is prepended so it exists before the provider script runs. Its value is fixed
        // when the script is installed, and that happens once, so later setting changes do not
        // reach it.
        _providerAdCloseScriptId = await WebPlayer.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            $"window.__gcSmartVodAdCloseEnabled = {(_playbackSettings.SmartVodAdClose ? "true" : "false")};\n" + providerScript);

        // While the provider is active, pop-up windows are suppressed, navigation
        // stays on the provider's site, and media responses are captured.
        var core = WebPlayer.CoreWebView2;
        core.NewWindowRequested += OnVodBotNewWindowRequested;
        core.NavigationStarting += OnVodBotNavigationStarting;
        core.NavigationCompleted += OnVodBotNavigationCompleted;
        core.PermissionRequested += OnVodBotPermissionRequested;
        core.WebMessageReceived += OnVodBotWebMessageReceived;
        core.WebResourceResponseReceived += OnVodBotWebResourceResponseReceived;
        // Set only after every handler is attached.
        _vodMyBotInstalled = true;
    }
}

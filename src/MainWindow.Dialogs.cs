/*
 * Groups MainWindow handlers that show dialogs and run small async actions. These re-register a
 * WebView2 document-creation script with a settings flag, seek an active cast session by a
 * relative offset, report Windows Location status, and build ContentDialogs for Tor messages and
 * sports box scores. Failures are caught and shown in a status TextBlock or the dialog, using
 * SafeError or fallback text. ShowDialogAsync applies a shared dark styling, but the Tor and
 * sports dialogs call ShowAsync directly and so do not get it.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Text.Json;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using BrilaVan.Windows.Services;
using LibVLCSharp.Shared;
using MonoTorrent;
using MonoTorrent.Client;
using MonoTorrent.PiecePicking;
using Sharpcaster;
using Sharpcaster.Models;
using Sharpcaster.Models.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Geolocation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Media.SpeechSynthesis;
using Windows.UI;
namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing unless the provider extension is installed and the WebView core exists;
    /// otherwise it re-registers the provider script so each new document starts with the current
    /// ad-close setting.
    /// </summary>
    private async Task ApplyVodMyBotProviderBehaviourAsync()
    {
        if (!_vodMyBotInstalled || WebPlayer.CoreWebView2 is not { } core)
            return;
        // Removing the previous registration first keeps repeated calls from stacking copies of
        // the script that would each run on every new document.
        if (_providerAdCloseScriptId is not null)
            core.RemoveScriptToExecuteOnDocumentCreated(_providerAdCloseScriptId);
        var script = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Assets", "vod-mybot-provider.js"));
        // The flag is placed ahead of the script body so the global is set before any script code
        // can read it.
        var flag = "window.__gcSmartVodAdCloseEnabled = " + (_playbackSettings.SmartVodAdClose ? "true;\n" : "false;\n");
        _providerAdCloseScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(flag + script);
        // Document-creation scripts only reach later navigations, so an already loaded provider
        // page also gets the flag set directly.
        if (_vodMyBotActive)
            await core.ExecuteScriptAsync("window.__gcSmartVodAdCloseEnabled = " + (_playbackSettings.SmartVodAdClose ? "true" : "false") + ";");
    }

    /// <summary>
    /// Delta is in milliseconds and is relative: positive skips forward, negative skips back.
    /// </summary>
    private async Task SkipPlaybackAsync(long delta)
    {
        try
        {
            // One five-second timeout covers both the position query and the seek.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // A null cast position falls back to the local player's time, then to 0. Example: null
            // from the cast, _player.Time 30000, delta -45000 gives 30000 - 45000 = -15000, which
            // clamps to 0.
            long current = (_googleCast.IsCasting
                ? await _googleCast.GetPositionMsAsync(cts.Token)
                : await _lanCast.GetPositionMsAsync(cts.Token)) ?? _player?.Time ?? 0;
            var target = Math.Max(0, current + delta);
            if (_googleCast.IsCasting) await _googleCast.SeekAsync(target, cts.Token);
            else await _lanCast.SeekAsync(target, cts.Token);
            PlayerStatus.Text = "Cast seek: " + PlayerTime(target);
        }
        catch (Exception ex) { PlayerStatus.Text = "Cast skip failed: " + SafeError(ex); }
    }

    /// <summary>
    /// Shows a coarse location reading next to the guide clock, so the user can compare it with the
    /// PC's time zone.
    /// </summary>
    private async void SettingsCheckDeviceLocation(object sender, RoutedEventArgs e)
    {
        SettingsActionStatus.Text = "Checking Windows Location permission...";
        try
        {
            var access = await Geolocator.RequestAccessAsync();
            if (access != GeolocationAccessStatus.Allowed)
            {
                SettingsActionStatus.Text = "Windows Location permission is not enabled. Time zone and program-guide times still use this PC's settings.";
                return;
            }
            // A cached fix up to five minutes old may be reused, and the call waits at most twelve
            // seconds for a new one.
            var geoposition = await new Geolocator().GetGeopositionAsync(TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(12));
            var position = geoposition.Coordinate.Point.Position;
            // F1 rounds the coordinates to one decimal place, which keeps the reading approximate.
            SettingsActionStatus.Text = $"Windows Location: approximately {position.Latitude:F1}°, {position.Longitude:F1}°. " +
                $"Guide clock: {WindowsDeviceEnvironment.Now:ddd h:mm tt} ({WindowsDeviceEnvironment.TimeZoneLabel}, {WindowsDeviceEnvironment.UtcOffset}).";
        }
        catch (Exception ex)
        {
            SettingsActionStatus.Text = "Windows Location unavailable (or disabled): " + SafeError(ex) +
                ". Guide still uses the PC's time zone and daylight-saving rules.";
        }
    }

    /// <summary>
    /// Applies the app's dark dialog look before showing the dialog, then returns which button
    /// closed it.
    /// </summary>
    private static async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        var resources = Application.Current.Resources;
        dialog.Style = (Style)resources["GCDialogSurface"];
        dialog.RequestedTheme = ElementTheme.Dark;
        var panel = new SolidColorBrush(Color.FromArgb(255, 16, 24, 45));
        var highlight = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        dialog.Background = panel;
        dialog.Foreground = highlight;
        dialog.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 172, 72, 255));
        dialog.BorderThickness = new Thickness(2);
        dialog.CornerRadius = new CornerRadius(18);
        // ??= keeps any button style the caller already set and only fills in the defaults.
        dialog.PrimaryButtonStyle ??= (Style)resources["GCDialogPrimaryButton"];
        dialog.SecondaryButtonStyle ??= (Style)resources["GCDialogSecondaryButton"];
        dialog.CloseButtonStyle ??= (Style)resources["GCDialogSecondaryButton"];
        // Overriding these theme resource keys covers template parts that read the keys instead of
        // the Background, Foreground and BorderBrush properties.
        dialog.Resources["ContentDialogBackground"] = panel;
        dialog.Resources["ContentDialogForeground"] = highlight;
        dialog.Resources["ContentDialogBorderBrush"] = dialog.BorderBrush;
        // Element content is wrapped in a padded panel-coloured Border, a plain string becomes a
        // wrapping TextBlock, and any other content is left as it is.
        if (dialog.Content is UIElement content)
            dialog.Content = new Border { Background = panel, Padding = new Thickness(2, 5, 2, 5), Child = content };
        else if (dialog.Content is string text)
            dialog.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = highlight, FontSize = 14 };
        return await dialog.ShowAsync();
    }

    /// <summary>
    /// Attaches to NavTor's XamlRoot and uses the default dialog look.
    /// </summary>
    private async Task ShowTorMessageAsync(string message)
    {
        var dialog = new ContentDialog { Title = "Tor connection", Content = message, CloseButtonText = "OK", XamlRoot = NavTor.XamlRoot };
        await dialog.ShowAsync();
    }

    private async void ShowSportsMatchupDetailsAsync()
    {
        // Taking a local copy pins the game this dialog describes, even if the selection changes
        // during the stats request.
        var game = _sportsSelectedGame;
        if (game is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = game.Matchup,
            CloseButtonText = Ui("Close"),
            DefaultButton = ContentDialogButton.Close,
        };
        var stats = new StackPanel { Spacing = 9, MinWidth = 430, MaxWidth = 620 };
        stats.Children.Add(new TextBlock
        {
            Text = $"{game.League}   ·   {game.AwayShort} {game.AwayScore} – {game.HomeScore} {game.HomeShort}   ·   {game.Status}",
            FontSize = 16,
            Foreground = SportsBrush(232, 207, 255),
        });
        // The placeholder sits at index 1, just after the header at index 0, which is why both
        // branches remove index 1.
        stats.Children.Add(new TextBlock { Text = "Loading game statistics…", Foreground = SportsBrush(190, 178, 216) });
        dialog.Content = new ScrollViewer { Content = stats, MaxHeight = 480 };
        try
        {
            // The stats request finishes before ShowAsync, so the dialog opens with its final rows
            // already in place.
            var lines = await SportsClient.GetStatsAsync(game);
            stats.Children.RemoveAt(1);
            if (lines.Count == 0)
            {
                stats.Children.Add(new TextBlock { Text = "No box score available from this feed.", Foreground = SportsBrush(214, 200, 226) });
            }
            else
            {
                stats.Children.Add(new TextBlock { Text = $"{game.AwayShort}                         {game.HomeShort}", Foreground = SportsBrush(224, 188, 255), FontSize = 13 });
                foreach (var line in lines)
                    stats.Children.Add(new TextBlock { Text = $"{line.Away}     |     {line.Label}     |     {line.Home}", Foreground = SportsBrush(255, 255, 255), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            }
        }
        catch
        {
            // The count check stops RemoveAt from throwing when only the header is left.
            if (stats.Children.Count > 1) stats.Children.RemoveAt(1);
            stats.Children.Add(new TextBlock { Text = "Stats temporarily unavailable." });
        }
        await dialog.ShowAsync();
        // Focus goes back to the matchup button only if the sports section is still active after
        // the dialog closes.
        if (_activeSection == "sports") SportsMatchupButton.Focus(FocusState.Programmatic);
    }
}

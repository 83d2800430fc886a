/*
 * Routes key presses reaching the window root through stages in a fixed order: the update overlay,
 * keys owned by the player or its open menus, the sports web pointer target, the live pane and
 * live remote keys, stopping playback, closing person details and finally leaving the VOD details.
 * A stage that takes a key returns early, so the later stages never see it.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using LibVLCSharp.Shared;
using LibVLCSharp.Platforms.Windows;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;
using MonoTorrent;
using MonoTorrent.PiecePicking;
using MonoTorrent.Client;
using MonoTorrent.Connections;
using Sharpcaster;
using Sharpcaster.Channels;
using Sharpcaster.Models;
using Sharpcaster.Services;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{

    private void RootKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // While the update overlay shows, no other stage runs for any key; Escape chooses Later
        // unless an install is running.
        if (WindowsUpdateOverlay.Visibility == Visibility.Visible)
        {
            if (e.Key == VirtualKey.Escape && !_windowsUpdateInstalling)
            {
                WindowsUpdateLaterClick(null!, null!);
                e.Handled = true;
            }
            return;
        }
        if (IsGuideBackKey(e.Key))
        {
            // A back key already handled inside the player, or pressed while a player menu
            // is open, belongs to the player.
            if ((e.Handled &&
                 IsDescendantOf(e.OriginalSource as DependencyObject, PlayerPanel)) ||
                (IsNativeVodPlayerActive() && (_playerSettingsOpen || SubtitlePicker.IsDropDownOpen || AudioPicker.IsDropDownOpen)))
            {
                return;
            }
        }
        // While the sports web page shows its pointer target, navigation keys go there first.
        if (_sportsWebActive && SportsPointerFocusTarget.Visibility == Visibility.Visible &&
            (e.Key == VirtualKey.Tab ||
             e.Key == VirtualKey.Enter ||
             e.Key == VirtualKey.Left ||
             e.Key == VirtualKey.Right ||
             e.Key == VirtualKey.Up ||
             e.Key == VirtualKey.Down ||
             e.Key == VirtualKey.Space))
        {
            // The pointer handler gets the first chance; if it leaves e.Handled false, the key
            // goes on to the stages below.
            SportsPointerKeyDown(SportsPointerFocusTarget, e);
            if (e.Handled)
            {
                return;
            }
        }
        // Keys coming from inside the live pane are left to the live player.
        if (IsLivePlayerActive() && IsDescendantOf(e.OriginalSource as DependencyObject, LivePane))
        {
            return;
        }
        if (HandleLiveRemoteKey(e))
        {
            return;
        }
        // Escape stops any visible player, but the back keys stop it only during live or native
        // VOD playback; otherwise they fall through.
        if (PlayerPanel.Visibility == Visibility.Visible && (e.Key == VirtualKey.Escape || ((IsLivePlayerActive() || IsNativeVodPlayerActive()) && IsGuideBackKey(e.Key))))
        {
            e.Handled = true;
            StopPlayback(sender, e);
            return;
        }
        // Only Escape closes person details here; a Back or gamepad B key falls through, and the
        // check below skips the VOD details while the person overlay is open.
        if (e.Key == VirtualKey.Escape && PersonDetailOverlay.Visibility == Visibility.Visible)
        {
            HidePersonDetails();
            e.Handled = true;
            return;
        }
        // Escape, Back and gamepad B leave the VOD details when nothing sits above them.
        if ((e.Key == VirtualKey.Escape ||
             e.Key == VirtualKey.GoBack ||
             e.Key == VirtualKey.GamepadB) &&
            VodDetailOverlay.Visibility == Visibility.Visible &&
            PlayerPanel.Visibility != Visibility.Visible &&
            PersonDetailOverlay.Visibility != Visibility.Visible &&
            BotSearchOverlay.Visibility != Visibility.Visible)
        {
            BackFromVodDetails();
            e.Handled = true;
        }
    }
}

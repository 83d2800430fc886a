/*
 * Forwards the play button click to PlayCurrentVodAsync, awaited inside an async void handler so
 * the UI thread stays free while playback starts.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using MonoTorrent;
using MonoTorrent.BEncoding;
using MonoTorrent.Client;
using Sharpcaster;
using Sharpcaster.Channels;
using Sharpcaster.Models;
using Sharpcaster.Services;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{
    private async void PlayVodClick(object sender, RoutedEventArgs e)
    {
        await PlayCurrentVodAsync();
    }
}

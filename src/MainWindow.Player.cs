/*
 * Plays streams in the embedded VLC player and keeps the transport controls in step with it.
 * PlayUrl stops mismatched casting, bot and web playback, checks session, profile, kids mode and
 * URL, resets the track menus and queues the embedded start on the dispatcher. Each
 * UpdatePlayerProgress run clears buffering once video or bot audio moves, applies a pending
 * resume once, and refreshes slider, times and tracks. Slider moves set _seeking and are committed
 * by CommitSeek, skips move the clock at once, and while casting, seeks and pauses go to the
 * receiver.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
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
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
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

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    // MainWindow.Player.cs owns local VLC playback, track reset, seek state, and the pause/skip transport behavior.

    private void PlayUrl(string url, string title)
    {
        // Trial sessions do not play on-demand titles.
        if (_session?.IsTrial == true && _currentVod != null && _currentChannel == null)
        {
            return;
        }
        EnsureVodPlayerMatchesNetwork();
        _offlineNowPlaying = null;
        // Casting stops only when a different URL replaces the one playing.
        if (_playingMediaUrl != null && _playingMediaUrl != url && IsCasting)
        {
            _ = StopCastingAsync();
        }
        if (_botStreamUrl != null && !string.Equals(_botStreamUrl, url, StringComparison.Ordinal))
        {
            _botStreamUrl = null;
            _streamingBot.StopCurrentAsync();
        }

        // These checks run after the cast and bot teardown, so a refused start still leaves those
        // stopped.
        if (_session == null)
        {
            return;
        }
        if (!ViewingProfileReady())
        {
            Footer.Text = "Select and unlock a viewing profile under Who's Watching first.";
            return;
        }
        if (_currentChannel != null && KidsBlocked(_currentChannel))
        {
            Footer.Text = "This channel is restricted in Kids Mode.";
            return;
        }

        // Example: a relative path or an rtsp URL stops here with a footer message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var streamUri) ||
            (streamUri.Scheme != Uri.UriSchemeHttp && streamUri.Scheme != Uri.UriSchemeHttps))
        {
            Footer.Text = "Unsupported stream URL.";
            return;
        }

        try
        {
            StopVodProviderMyBot();
            StopProviderWebPlayback();
            _playingMediaUrl = streamUri.AbsoluteUri;
            // Subtitles are marked to go off for on-demand titles only, not channels;
            // ResetPlayerTracks leaves OFF as the only subtitle choice.
            _subtitleOffPending = _currentVod != null && _currentChannel == null;
            ResetPlayerTracks();
            VodTimeline.Visibility = Visibility.Collapsed;
            NowPlaying.Text = title;
            // The URI is parked and TryStartEmbeddedVideo is queued on the dispatcher, so it runs
            // after playback mode and the buffering overlay are set up here.
            _pendingEmbeddedStream = streamUri;
            EnterPlaybackMode();
            PlayerStatus.Text = "Preparing embedded playback...";
            // _botStreamUrl is by now either this URL or null, so the deep-search label appears
            // only for the bot's own stream.
            ShowBuffering(_botStreamUrl == url ? "DEEP SEARCH · BUFFERING..." : "BUFFERING VIDEO...");
            DispatcherQueue.TryEnqueue(TryStartEmbeddedVideo);
            UpdatePartyPlaybackControls();
        }
        catch (Exception error)
        {
            PlayerStatus.Text = "Playback error: " + SafeError(error);
        }
    }

    private void TogglePause(object sender, RoutedEventArgs e)
    {
        if (IsCasting)
        {
            _ = ToggleCastPauseAsync();
            return;
        }
        if (_player?.CanPause == true)
        {
            // SetPause(true) pauses and SetPause(false) resumes, so passing the old playing state
            // flips it; during a smart scan a pause is flagged as intentional and a resume clears
            // the flag.
            bool wasPlaying = _player.IsPlaying;
            _player.SetPause(wasPlaying);
            if (_smartScanActive)
            {
                _smartScanIntentionallyPaused = wasPlaying;
            }
            QueuePartyHostControl();
        }
        RevealPlayerControls(null, null);
    }

    private void StopProviderWebPlayback()
    {
        try
        {
            if (WebPlayer.CoreWebView2 != null)
            {
                // Mute and blank the page so no audio keeps playing behind the native player.
                WebPlayer.CoreWebView2.IsMuted = true;
                WebPlayer.CoreWebView2.Stop();
                WebPlayer.CoreWebView2.Navigate("about:blank");
            }
        }
        catch { }
        WebPlayer.Source = null;
        WebPlayer.Visibility = Visibility.Collapsed;
        VideoSurface.Visibility = Visibility.Visible;
    }

    private static string PlayerTime(long milliseconds)
    {
        // Negative times show as zero; e.g. 3,725,000 ms gives 1:02:05 and 125,000 ms gives 02:05.
        var span = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        return span.TotalHours >= 1
            ? span.ToString(@"h\:mm\:ss")
            : span.ToString(@"mm\:ss");
    }

    private void UpdatePlayerProgress()
    {
        var player = _player;
        if (player == null || PlayerPanel.Visibility != Visibility.Visible ||
            WebPlayer.Visibility == Visibility.Visible)
        {
            return;
        }
        // For bot streams, note when the playback clock actually moves forward.
        if (player.IsPlaying && _botStreamUrl != null)
        {
            // A gain of more than 200 ms since the last sample counts as progress; while
            // _botLastPlaybackTime is negative, only the time is recorded.
            if (_botLastPlaybackTime >= 0 && player.Time > _botLastPlaybackTime + 200)
            {
                _botLastAudioProgress = DateTimeOffset.UtcNow;
            }
            _botLastPlaybackTime = player.Time;
        }
        // A video output, or bot audio that moved within the last 12 seconds, counts as ready:
        // buffering is cleared and the bot video timeout stopped.
        if (player.IsPlaying &&
            (_videoOutputCount > 0 ||
             DateTimeOffset.UtcNow - _botLastAudioProgress < TimeSpan.FromSeconds(12)))
        {
            if (_waitingForBotVideo || PlayerBufferingOverlay.Visibility == Visibility.Visible ||
                LiveBufferingOverlay.Visibility == Visibility.Visible)
            {
                _waitingForBotVideo = false;
                _botVideoStartTimeout.Stop();
                PlayerStatus.Text = Ui("Playing • video ready");
                HideBuffering();
            }
        }
        bool vod = _currentVod != null && _currentChannel == null;
        long length = player.Length;
        bool seekable = vod && player.IsSeekable && length > 0;
        // A resume applies only to a seekable on-demand title of known length, for the party host
        // or with no party. Example: 7,200,000 ms in a 5,400,000 ms title clamps to 5,399,000.
        if (vod &&
            _pendingResumeMs >= ResumeMinimumMs &&
            seekable &&
            (_party?.IsHost ?? true))
        {
            long target = Math.Clamp(_pendingResumeMs, 0L, Math.Max(0L, length - 1000L));
            // The pending resume is used once, even when the clamped target is too small.
            _pendingResumeMs = 0;
            if (target >= ResumeMinimumMs)
            {
                player.Time = target;
            }
        }

        VodTimeline.Visibility = seekable ? Visibility.Visible : Visibility.Collapsed;
        // Live or unseekable playback hides the timeline and watch-next prompt and skips all
        // updates below.
        if (!seekable)
        {
            HideWatchNext();
            return;
        }
        CheckWatchNext();
        if (_seeking)
        {
            return;
        }

        bool casting = IsCasting;
        PlaybackSeek.IsEnabled = true;
        // _updatingSeekSlider marks these writes as code-driven so SeekValueChanged ignores them;
        // the finally clears it even if a write throws.
        _updatingSeekSlider = true;
        try
        {
            // The slider works in seconds; the maximum is at least 1, so a sub-second length still
            // gives a valid range.
            PlaybackSeek.Maximum = Math.Max(1, length / 1000.0);
            if (!casting)
            {
                PlaybackSeek.Value = Math.Clamp(player.Time / 1000.0, 0, PlaybackSeek.Maximum);
            }
        }
        finally
        {
            _updatingSeekSlider = false;
        }

        if (casting)
        {
            // While casting, the slider is not fed from the local player; the receiver's position
            // is polled at most every 2 seconds, and the track and time labels are skipped.
            if (DateTimeOffset.UtcNow - _lastCastPositionPoll >= TimeSpan.FromSeconds(2))
            {
                _lastCastPositionPoll = DateTimeOffset.UtcNow;
                _ = RefreshCastPositionAsync();
            }
            return;
        }
        // Rebuild the track menus when the player's track counts change.
        if (player.SpuCount != _lastSubtitleTrackCount ||
            player.AudioTrackCount != _lastAudioTrackCount)
        {
            RefreshAvailableTracks();
        }
        PlaybackElapsed.Text = PlayerTime(player.Time);
        PlaybackDuration.Text = PlayerTime(length);
    }

    private void SeekValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Code-driven changes and anything but a seekable on-demand title are ignored; otherwise
        // the target time shows at once and _seekDebounce restarts from the latest change.
        if (_updatingSeekSlider || _currentVod == null || _currentChannel != null || _player?.IsSeekable != true)
        {
            return;
        }
        _seeking = true;
        PlaybackElapsed.Text = PlayerTime((long)(PlaybackSeek.Value * 1000));
        _seekDebounce.Stop();
        _seekDebounce.Start();
    }

    private void SeekPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_player?.IsSeekable == true && _currentVod != null)
        {
            _seeking = true;
        }
        RevealPlayerControls(null, null);
    }

    private void SeekPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        FinishSeek();
    }

    private void SeekKeyReleased(object sender, KeyRoutedEventArgs e)
    {
        FinishSeek();
    }

    private void CommitSeek()
    {
        if (!_seeking)
        {
            return;
        }
        _seeking = false;
        var player = _player;
        if (_currentVod == null || _currentChannel != null || player?.IsSeekable != true || player.Length <= 0)
        {
            return;
        }
        // The target stops 1000 ms short of the end; e.g. slider value 5400 on a 5,400,000 ms
        // title gives 5,399,000.
        long target = Math.Clamp((long)(PlaybackSeek.Value * 1000), 0L, Math.Max(0L, player.Length - 1000));
        if (IsCasting)
        {
            _ = SeekCastAsync(target);
            return;
        }
        player.Time = target;
        SavePlaybackPosition();
        QueuePartyHostControl();
    }

    private void FinishSeek()
    {
        _seekDebounce.Stop();
        CommitSeek();
        RevealPlayerControls(null, null);
    }

    private void SkipBackward(object sender, RoutedEventArgs e)
    {
        SkipVod(-10000);
    }
    private void SkipForward(object sender, RoutedEventArgs e)
    {
        SkipVod(10000);
    }
    private void SkipBackwardThirty(object sender, RoutedEventArgs e)
    {
        SkipVod(-30000);
    }
    private void SkipForwardThirty(object sender, RoutedEventArgs e)
    {
        SkipVod(30000);
    }

    /// <summary>
    /// A pending slider seek is dropped and the skip applies directly, clamped to 0 and 1000 ms
    /// before the end; e.g. -10000 at 4000 ms lands on 0.
    /// </summary>
    private void SkipVod(long delta)
    {
        if (_currentVod == null || _currentChannel != null || _player?.IsSeekable != true || _player.Length <= 0)
        {
            return;
        }
        _seekDebounce.Stop();
        _seeking = false;
        if (IsCasting)
        {
            _ = SeekCastRelativeAsync(delta);
            return;
        }
        _player.Time = Math.Clamp(_player.Time + delta, 0L, Math.Max(0L, _player.Length - 1000));
        QueuePartyHostControl();
        UpdatePlayerProgress();
        RevealPlayerControls(null, null);
    }

    // The length of the title now playing, for seeks sent to the cast receiver.
    private Task<long> GetPlaybackDurationMsAsync() => Task.FromResult(Math.Max(0L, _player?.Length ?? 0L));

    private void ResetPlayerTracks()
    {
        // Setting the last track counts to -1, which no real count equals, makes the next progress
        // update that reaches the track check rebuild the menus.
        _updatingTracks = true;
        try
        {
            _subtitlesByLabel.Clear();
            _audioByLabel.Clear();
            _lastSubtitleTrackCount = -1;
            _lastAudioTrackCount = -1;
            SubtitlePicker.Items.Clear();
            SubtitlePicker.Items.Add("OFF");
            SubtitlePicker.SelectedIndex = 0;
            AudioPicker.Items.Clear();
        }
        finally
        {
            _updatingTracks = false;
        }
    }
}

/*
 * Runs the main window's Streaming Bot: it searches for releases of a VOD title, lets the user
 * play or download one, and falls back to later results when a source fails. BeginBotSearch fills
 * _botReleases, showing partial hits as they arrive through a progress callback.
 * OpenBotReleaseAsync walks that list from the chosen entry. For each release it inspects,
 * prepares a local HTTP stream and buffers, then hands the URL to PlayUrl. TryNextBotReleaseAsync
 * resumes that walk after playback fails. DownloadBotReleaseClicked tries up to eight distinct
 * releases, copying the loopback stream into a ".part" file. After each await, a snapshot of
 * _botGeneration, the session reference and busy flags are rechecked so stale work leaves the UI
 * alone.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using Windows.Graphics;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.DirectX;
using Windows.Graphics.Effects;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Graphics.Display;
using Windows.System;
using LibVLCSharp.Shared;
using WinRT.Interop;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
private async Task BeginBotSearch(VodItem item,bool deep,int season,int episode)
{
    var session=_session;
    // A search runs only with a session and a permitted bot, and only when the item is the open
    // details item, a pending smart-scan deep search targets the current VOD, or a watch party is
    // playing this same title.
    if(session is null||!BotAllowed()||
       (_detailsItem?.Id!=item.Id&&
        !(_smartScanDeepSearchPending&&_currentVod?.Id==item.Id)&&
        (_party==null||_currentVod?.Id!=item.Id))){
        Footer.Text="Streaming Bot requires an active VOD account and a selected authorized title.";
        return;
    }
    CancelBotDiscovery();
    // Every later step compares this snapshot with _botGeneration and quits quietly on a mismatch,
    // so a superseded search never writes into a newer one's list or status.
    int generation=_botGeneration;
    _botSearchCancel=new();
    var token=_botSearchCancel.Token;
    _botTarget=item;
    // Clearing _botSelectedRelease makes PlaySelectedBotFile do nothing until a release from this
    // search is opened.
    _botDeepMode=deep;_botSeason=season;_botEpisode=episode;_botReleases.Clear();_botVideos.Clear();_botSelectedRelease=null;
    BotPlayFileButton.IsEnabled=false;
    BotOverlayTitle.Text=deep?"STREAMING BOT · DEEP SEARCH":"STREAMING BOT";
    BotOverlaySubtitle.Text=item.Title+(episode>0?$" · S{season:00}E{episode:00}":"");
    BotSearchStatus.Text="0 results · searching · choose Play or Download";
    BotSearchProgress.Value=0;BotSearchProgress.Visibility=Visibility.Visible;BotSearchProgress.IsIndeterminate=true;
    BotPlaybackStatus.Text="Streaming Bot: searching "+item.Title+". Pick any result to play.";
    BotReleaseList.SelectedItem=null;
    BotSearchOverlay.Visibility=Visibility.Visible;
    try{
        if(!await _api.Validate(session))throw new InvalidOperationException("The active license has expired or was revoked.");
        // The license check awaited, so the session object, generation and permission are checked
        // again before any search starts.
        if(!ReferenceEquals(_session,session)||generation!=_botGeneration||!BotAllowed())return;bool searchComplete=false;
        // Partial hit lists are marshalled to the UI thread. They are ignored once the final list
        // has landed, when the generation is stale, or when the overlay was closed.
        var searchProgress=new Progress<IReadOnlyList<BotRelease>>(hits=>DispatcherQueue.TryEnqueue(()=>{
            if(searchComplete||generation!=_botGeneration||BotSearchOverlay.Visibility!=Visibility.Visible)return;
            // While a release is being opened, the list is only appended to, de-duplicated by hash
            // ignoring case, so the index OpenBotReleaseAsync is walking keeps pointing at the
            // same items. Otherwise each snapshot replaces the list.
            if(_openingBotRelease||_preparingBotPlayback){
                var shown=_botReleases.Select(r=>r.Hash).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach(var hit in hits)if(shown.Add(hit.Hash))_botReleases.Add(hit);
            }else{
                _botReleases.Clear();
                foreach(var hit in hits)_botReleases.Add(hit);
            }
            BotSearchStatus.Text=$"{hits.Count} results · choose Play or Download";
            ScheduleBotAutoStart(generation,token);
        }));
        // The IMDb lookup task is started but not awaited here; SearchAsync receives the task
        // itself.
        var imdb=_api.FindImdbIdAsync(item,IsSeries(item),token);
        var initial=await _streamingBot.SearchAsync(item.Title,item.Year,season,episode,imdb,deep,token,searchProgress);
        // Setting searchComplete stops progress callbacks still queued on the dispatcher from
        // overwriting the final list.
        if(generation!=_botGeneration)return;searchComplete=true;
        // The same append-only merge applies while a bot stream is playing, so the results behind
        // current playback keep their positions.
        if(_openingBotRelease||_preparingBotPlayback||_botStreamUrl!=null){
            var shown=_botReleases.Select(r=>r.Hash).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach(var hit in initial)if(shown.Add(hit.Hash))_botReleases.Add(hit);
        }else{
            _botReleases.Clear();foreach(var r in initial)_botReleases.Add(r);
        }
        BotSearchStatus.Text=initial.Count==0?(deep?"No English-labeled sources found for this title.":"No video sources found for this title."):(deep?$"{initial.Count} English results · choose Play or Download":$"{initial.Count} results · choose Play or Download");
        BotPlaybackStatus.Text=initial.Count==0?"No results available. CLOSE to return.":"Streaming Bot: Pick any result to buffer and play.";
        // Only a normal search offers auto-start; a deep search waits for the user to pick.
        if(!deep&&initial.Count>0&&generation==_botGeneration)ScheduleBotAutoStart(generation,token);
    }catch(OperationCanceledException) when(token.IsCancellationRequested){
        if(generation==_botGeneration)BotSearchStatus.Text="Deep Search cancelled.";
    }catch(OperationCanceledException){
        if(generation==_botGeneration)BotSearchStatus.Text="A search provider timed out. Try searching again.";
    }catch(Exception ex){if(generation==_botGeneration)BotSearchStatus.Text="Search unavailable: "+SafeError(ex);}
    finally{if(generation==_botGeneration){BotSearchProgress.IsIndeterminate=false;BotSearchProgress.Visibility=Visibility.Collapsed;}}
}

private void BotReleaseSelected(object s,SelectionChangedEventArgs e)
{
    if(BotReleaseList.SelectedItem is BotRelease release)
        BotPlaybackStatus.Text="Selected: "+release.Name+" · choose Play or Download.";
}


private void CancelBotDownloadClicked(object sender,RoutedEventArgs e)
{
    if(!_botDownloadActive)return;
    _botDownloadCancel?.Cancel();
    BotDownloadCancelButton.IsEnabled=false;
    BotDownloadStatus.Text="Cancelling download...";
}

private void CloseBotDownloadClicked(object sender,RoutedEventArgs e)
{
    if(_botDownloadActive)return;
    BotDownloadOverlay.Visibility=Visibility.Collapsed;
}

/// <summary>
/// The message is mirrored to the settings page text. The bar value changes only when determinate
/// with a known size; for example 52,428,800 of 209,715,200 bytes gives 25.
/// </summary>
private void ShowBotDownloadProgress(string message,bool indeterminate,long bytes=0,long size=0)
{
    BotDownloadOverlay.Visibility=Visibility.Visible;
    BotDownloadStatus.Text=message;
    SettingsDownloadProgress.Text=message;
    BotDownloadProgress.IsIndeterminate=indeterminate;
    if(!indeterminate&&size>0)BotDownloadProgress.Value=Math.Clamp(bytes*100.0/size,0,100);
}


private void DownloadBotButtonLoaded(object sender,RoutedEventArgs e)
{
    // Trial sessions never see the download button; the click handler repeats the trial check.
    if(sender is Button b)b.Visibility=_session?.IsTrial==true?Visibility.Collapsed:Visibility.Visible;
}

private async void DownloadBotReleaseClicked(object sender,RoutedEventArgs e)
{
    if(_session?.IsTrial==true)
    {
        BotPlaybackStatus.Text="Downloads are not available during the 3-day trial.";
        return;
    }
    if(sender is not Button{CommandParameter:BotRelease initial})return;
    if(_botDownloadActive||_vodFileDownloading)
    {
        BotPlaybackStatus.Text="A video download is already running.";
        return;
    }
    
    // The session, title, episode and a copy of the release list are captured, so later searches
    // or selections do not change what this download tries.
    if(!BotAllowed()||_botTarget is null)return;
    var authorizedSession=_session;
    var downloadTitle=_botTarget;
    var downloadSeason=_botSeason;
    var downloadEpisode=_botEpisode;
    var candidates=_botReleases.ToArray();
    int start=Array.FindIndex(candidates,r=>r.Hash.Equals(initial.Hash,StringComparison.OrdinalIgnoreCase));
    // If the clicked release is no longer in the list by hash, nothing starts.
    if(start<0)return;
    _botDownloadActive=true;
    using var cancellation=new CancellationTokenSource();
    // The field lets CancelBotDownloadClicked reach this source; the using declaration disposes it
    // when the method exits.
    _botDownloadCancel=cancellation;var ct=cancellation.Token;
    BotDownloadCancelButton.IsEnabled=true;BotDownloadCloseButton.Visibility=Visibility.Collapsed;BotDownloadProgress.Value=0;
    ShowBotDownloadProgress("Finding video source...",true);
    string lastFailure="";bool completed=false;
    try
    {
        var attempted=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int attempts=0;
        // The walk runs from the clicked release onward and counts at most 8 distinct hashes,
        // skipping duplicates without counting them. For example, start 3 of 20 candidates tries
        // index 3 onward until 8 attempts or a save.
        for(int i=start;i<candidates.Length&&attempts<8;i++)
        {
            ct.ThrowIfCancellationRequested();
            // An account change is raised as OperationCanceledException, which the inner handler
            // rethrows, so it ends the whole download instead of moving to the next source.
            if(!ReferenceEquals(authorizedSession,_session)||_session?.IsTrial==true||!BotAllowed())throw new OperationCanceledException("Account changed during download.");
            var release=candidates[i];
            if(!attempted.Add(release.Hash))continue;
            attempts++;
            string? incompletePath=null;
            try
            {
                ShowBotDownloadProgress($"Checking BrilaVan source {attempts}/8: {release.Name}",true);
                var videos=await _botDownloadService.InspectAsync(release,downloadSeason,downloadEpisode,_botDeepMode,ct);
                if(videos.Count==0)throw new InvalidOperationException("No matching video file in this result.");
                // Only the first matching video file of a release is downloaded.
                var video=videos[0];
                var downloadUrl=await _botDownloadService.PrepareAsync(release,video,ct);
                if(!ReferenceEquals(authorizedSession,_session)||_session?.IsTrial==true||!BotAllowed())throw new OperationCanceledException("Account changed during download.");
                // Backslashes become slashes so Path.GetFileName takes the last segment with
                // either separator; an empty result falls back to a fixed name.
                string fileName=Path.GetFileName(video.Path.Replace('\\','/'));if(string.IsNullOrWhiteSpace(fileName))fileName="BrilaVan-video.mp4";
                string destination=_downloadLibrary.Allocate(fileName);
                // Data goes to destination plus ".part" and is renamed only after the size check.
                // The finally block deletes the part file while this path is still set.
                incompletePath=destination+".part";
                ShowBotDownloadProgress("Downloading "+fileName,true);
                if(!Uri.TryCreate(downloadUrl,UriKind.Absolute,out var downloadEndpoint)||downloadEndpoint.Scheme!=Uri.UriSchemeHttp||downloadEndpoint.Host!="127.0.0.1"||!downloadEndpoint.IsLoopback)
                    throw new InvalidOperationException("BrilaVan download endpoint must be the local Streaming Bot stream.");
                using var request=new HttpRequestMessage(HttpMethod.Get,downloadEndpoint);
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // rather than held in memory.
                using var response=await BotDownloadClient.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
                response.EnsureSuccessStatusCode();
                await using(var input=await response.Content.ReadAsStreamAsync(ct))
                await using(var output=new FileStream(incompletePath,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,true))
                {
                    var buffer=new byte[128*1024];long total=0;int lastPercent=-1;
                    while(true)
                    {
                        ct.ThrowIfCancellationRequested();
                        if(!ReferenceEquals(authorizedSession,_session)||_session?.IsTrial==true||!BotAllowed())throw new OperationCanceledException("Account changed during download.");
                        int read=await input.ReadAsync(buffer,ct);if(read==0)break;
                        await output.WriteAsync(buffer.AsMemory(0,read),ct);total+=read;
                        // The expected size prefers the inspected file size, then Content-Length,
                        // else 0 for an indeterminate bar. For example, 30 MB of 120 MB gives 25,
                        // and the UI updates only when that integer changes.
                        long expected=video.SizeBytes>0?video.SizeBytes:(response.Content.Headers.ContentLength??0);
                        int percent=expected>0?(int)Math.Min(100,total*100/expected):0;
                        if(percent!=lastPercent){lastPercent=percent;ShowBotDownloadProgress($"Downloading {fileName}: {percent}%",expected<=0,total,expected);}
                    }
                    // When the inspected size is known, the received byte count must match it
                    // exactly or this source counts as failed.
                    if(video.SizeBytes>0&&total!=video.SizeBytes)throw new IOException($"Incomplete video ({total} of {video.SizeBytes} bytes).");
                }
                ct.ThrowIfCancellationRequested();
                if(!ReferenceEquals(authorizedSession,_session)||_session?.IsTrial==true||!BotAllowed())throw new OperationCanceledException("Account changed during download.");
                // Clearing incompletePath after the move stops the finally block from deleting the
                // saved file.
                File.Move(incompletePath,destination);incompletePath=null;completed=true;
                RegisterSavedDownload(destination,downloadTitle,downloadSeason,downloadEpisode);
                BotPlaybackStatus.Text="Download saved: "+destination;ShowBotDownloadProgress("Saved: "+destination,false,100,100);break;
            }
            catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
            catch(OperationCanceledException){throw;}
            catch(Exception ex)
            {
                // A failure other than cancellation is recorded, and the loop goes on to the next
                // candidate.
                lastFailure=SafeError(ex);BotDownloadStatus.Text=$"BrilaVan source {attempts} unavailable. Trying the next result...";
            }
            finally
            {
                if(incompletePath!=null)try{File.Delete(incompletePath);}catch{}
                // The local download stream is stopped after every attempt, whether it succeeded
                // or failed.
                await _botDownloadService.StopCurrentAsync();
            }
        }
        // Reached when candidates run out or 8 attempts pass without a save; the last recorded
        // error is shown.
        if(!completed)
        {
            string message="No downloadable BrilaVan source found. "+lastFailure;
            BotPlaybackStatus.Text=message;
            BotDownloadStatus.Text=message;
            SettingsDownloadProgress.Text=message;
        }
    }
    catch(OperationCanceledException)
    {
        BotPlaybackStatus.Text="Video download cancelled.";
        BotDownloadStatus.Text=Ui("Download cancelled.");
        SettingsDownloadProgress.Text=BotDownloadStatus.Text;
    }
    catch(Exception ex)
    {
        BotPlaybackStatus.Text=Ui("Download failed: ")+SafeError(ex);
        BotDownloadStatus.Text=Ui("Download failed: ")+SafeError(ex);
        SettingsDownloadProgress.Text=BotDownloadStatus.Text;
    }
    finally
    {
        // Stopping the service and clearing the flags lets a new download start; the close button
        // comes back for dismissing the overlay.
        await _botDownloadService.StopCurrentAsync();
        _botDownloadCancel=null;_botDownloadActive=false;
        BotDownloadCancelButton.IsEnabled=false;BotDownloadCloseButton.Visibility=Visibility.Visible;BotDownloadProgress.IsIndeterminate=false;
    }
}

private async Task<bool> TryNextBotReleaseAsync(string reason)
{
    // The playing source failed: drop it and open the next result not tried yet.
    if(_botAdvancingSource||_openingBotRelease||_preparingBotPlayback)return true;
    if(!BotAllowed()||_botTarget is null)return false;
    // _botAttemptedHashes persists across opens, so this picks the first result never tried for
    // the current list.
    var next=_botReleases.FirstOrDefault(r=>!_botAttemptedHashes.Contains(r.Hash));
    if(next is null)return false;
    // OpenBotReleaseAsync's finally clears this flag again.
    _botAdvancingSource=true;
    ReleaseBotStream();
    BotPlaybackStatus.Text=reason+" Trying the next result...";
    await OpenBotReleaseAsync(next);
    // Success means _botStreamUrl is non-null after the open attempt.
    return _botStreamUrl!=null;
}

private async void CloseBotOverlay(object sender,RoutedEventArgs e)
{
    CancelBotDiscovery();
    BotSearchOverlay.Visibility=Visibility.Collapsed;
    BotSearchProgress.IsIndeterminate=false;BotSearchProgress.Visibility=Visibility.Collapsed;
    BotBufferRing.IsActive=false;BotBufferRing.Visibility=Visibility.Collapsed;
    // The bot service is stopped only when nothing is playing from it, so closing the overlay
    // during playback keeps the stream alive.
    if(_botStreamUrl is null)await _streamingBot.StopCurrentAsync();
}

private async void PlayBotReleaseClicked(object sender,RoutedEventArgs e)
{
    if(sender is Button{CommandParameter:BotRelease release})await OpenBotReleaseAsync(release);
}

private void BotReleaseClicked(object sender,ItemClickEventArgs e)
{
    if(e.ClickedItem is BotRelease release)
        BotPlaybackStatus.Text="Selected: "+release.Name+" · choose Play or Download.";
}

private async void BotReleaseKeyDown(object sender,Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
{
    if(e.Key!=VirtualKey.Enter&&e.Key!=VirtualKey.Space&&e.Key!=VirtualKey.GamepadA)return;
    if(BotReleaseList.SelectedItem is not BotRelease release)return;
    // In deep mode, Enter, Space or gamepad A only reports the selection, and playback needs the
    // Play button. In normal mode the key opens the release directly.
    if(_botDeepMode)
    {
        e.Handled=true;
        BotPlaybackStatus.Text="Selected: "+release.Name+" · press PLAY or DOWNLOAD.";
        return;
    }
    e.Handled=true;
    await OpenBotReleaseAsync(release);
}

private void BotVideoSelected(object sender,SelectionChangedEventArgs e)
{
    // Playing the inspected file requires a selected video, an already opened release and bot
    // permission.
    BotPlayFileButton.IsEnabled=BotVideoList.SelectedItem is BotVideo&&_botSelectedRelease!=null&&BotAllowed();
    if(BotVideoList.SelectedItem is BotVideo video)
        BotPlaybackStatus.Text="Inspected file: "+video.Path+" · "+BotStreamService.FormatSize(video.SizeBytes);
}

private async void PlaySelectedBotFile(object sender,RoutedEventArgs e)
{
    // That release's hash is already in _botAttemptedHashes, so OpenBotReleaseAsync's loop skips
    // it and moves on to later untried results.
    if(_botSelectedRelease is {} release)await OpenBotReleaseAsync(release);
}

private async Task OpenBotReleaseAsync(BotRelease selected)
{
    // The guard blocks a second open while one is in progress or without a target title.
    if(_openingBotRelease||_preparingBotPlayback||!BotAllowed()||_botTarget is null)return;
    _openingBotRelease=true;_preparingBotPlayback=true;
    int generation=_botGeneration;
    var cancellation=new CancellationTokenSource();
    // _botPlaybackCancel exposes this source to other code; finally clears the field only if it
    // still holds this source.
    _botPlaybackCancel=cancellation;var ct=cancellation.Token;
    var target=_botTarget;
    // The walk starts at the selected release, or at the first one if it has left the list.
    int start=_botReleases.IndexOf(selected);
    if(start<0)start=0;
    BotSearchOverlay.Visibility=Visibility.Visible;
    BotSearchProgress.Visibility=Visibility.Visible;
    BotSearchProgress.IsIndeterminate=true;BotSearchProgress.Value=0;
    BotBufferRing.Visibility=Visibility.Visible;
    BotBufferRing.IsActive=true;
    BotPlayFileButton.IsEnabled=false;
    string lastFailure="";
    try
    {
        if(_session is null||!ViewingProfileReady()||!await _api.Validate(_session))
        {
            throw new InvalidOperationException("Select an unlocked profile and verify your active license first.");
        }
        // Count is read on each pass, so hits appended by a still-running search are also tried.
        for(int index=start;index<_botReleases.Count;index++)
        {
            ct.ThrowIfCancellationRequested();
            if(generation!=_botGeneration||!BotAllowed())return;
            var release=_botReleases[index];
            // Each hash is attempted at most once across all calls until _botAttemptedHashes is
            // reset.
            if(!_botAttemptedHashes.Add(release.Hash))continue;
            _botSelectedRelease=release;BotReleaseList.SelectedItem=release;_botVideos.Clear();
            BotSearchStatus.Text=$"STREAMING BOT · DEEP SEARCH · checking source {index+1}/{_botReleases.Count}";
            BotPlaybackStatus.Text=$"Checking {release.Name} · {release.Seeders} available sources";
            BotSearchProgress.IsIndeterminate=true;BotSearchProgress.Value=0;
            try
            {
                // Any previous bot stream is stopped before inspecting, so only one source is
                // active.
                await _streamingBot.StopCurrentAsync();
                var videos=await _streamingBot.InspectAsync(release,_botSeason,_botEpisode,_botDeepMode,ct);
                if(generation!=_botGeneration)return;
                if(videos.Count==0)throw new InvalidOperationException("No video file matching this episode/source.");
                foreach(var v in videos)_botVideos.Add(v);
                var file=videos[0];BotVideoList.SelectedItem=file;
                BotSearchStatus.Text="Creating local HTTP stream for "+file.Path;
                var url=await _streamingBot.PrepareAsync(release,file,ct);
                if(generation!=_botGeneration)return;
                // Buffer progress is marshalled to the UI thread and ignored once the generation
                // is stale or the overlay is hidden.
                var progress=new Progress<int>(percent=>DispatcherQueue.TryEnqueue(()=>
                {
                    if(generation!=_botGeneration||BotSearchOverlay.Visibility!=Visibility.Visible)return;
                    BotSearchProgress.IsIndeterminate=false;BotSearchProgress.Value=percent;
                    BotSearchStatus.Text=$"BUFFERING ACTUAL VIDEO BYTES · {percent}%";
                }));
                await _streamingBot.BufferSelectedAsync(file,url,progress,_botDeepMode,ct);
                if(generation!=_botGeneration)return;
                if(_session is null||!BotAllowed())throw new InvalidOperationException("Playback permission expired.");
                // The position of whatever was playing is saved before the current VOD is switched
                // to the target.
                SavePlaybackPosition(false);
                _currentVod=target;
                _currentChannel=null;
                _activeSeason=_botSeason;_activeEpisode=_botEpisode;
                _activeChosenVodProvider=null;
                // Watch-party guests start at 0 ms. Everyone else resumes from the saved position,
                // keyed per episode when an episode is set and per title otherwise.
                _pendingResumeMs=_party?.IsHost==false?0:_watchPositions.GetValueOrDefault(_botEpisode>0?EpisodeProgressKey(target,_botSeason,_botEpisode):ProgressKey(target));
                _botStreamUrl=url;
                BotSearchOverlay.Visibility=Visibility.Collapsed;
                HideVodDetails();
                PlayUrl(url,target.Title+(_botEpisode>0?$" · S{_botSeason:00}E{_botEpisode:00}":""));
                PlayerStatus.Text=(_botDeepMode?"Deep Search":"Streaming Bot")+" · verified local video handed to BrilaVan player";
                return;
            }catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
             catch(OperationCanceledException){lastFailure="Video source timed out while connecting. Trying the next source.";BotSearchStatus.Text=lastFailure;await _streamingBot.StopCurrentAsync();continue;}
             catch(Exception ex){lastFailure=SafeError(ex);BotSearchStatus.Text=$"Source {index+1} unavailable: {lastFailure}";_botStreamUrl=null;await _streamingBot.StopCurrentAsync();}
        }
        // Reached when every release from the start index was tried or skipped without a hand-off.
        BotSearchStatus.Text="No playable source. Last error: "+(lastFailure.Length>0?lastFailure:"No results received.");
        BotPlaybackStatus.Text="BrilaVan could not buffer a playable video from the available results.";
    }
    catch(OperationCanceledException) when(ct.IsCancellationRequested)
    {
        if(generation==_botGeneration)BotSearchStatus.Text="Deep Search cancelled.";
    }
    catch(OperationCanceledException)
    {
        if(generation==_botGeneration)BotSearchStatus.Text="A source timed out. Select another result to retry.";
    }
    catch(Exception ex){if(generation==_botGeneration)BotSearchStatus.Text=Ui("Deep Search: ")+SafeError(ex);}
    finally
    {
        // All three busy flags are reset here, including _botAdvancingSource set by
        // TryNextBotReleaseAsync, so a later failure can advance again.
        _openingBotRelease=false;_preparingBotPlayback=false;_botAdvancingSource=false;
        if(ReferenceEquals(_botPlaybackCancel,cancellation))_botPlaybackCancel=null;
        cancellation.Dispose();
        if(generation==_botGeneration)
        {
            BotBufferRing.IsActive=false;BotBufferRing.Visibility=Visibility.Collapsed;
            BotSearchProgress.IsIndeterminate=false;BotSearchProgress.Visibility=Visibility.Collapsed;
            // After a failed walk, the Play button is enabled whenever a video is still selected
            // in the list.
            BotPlayFileButton.IsEnabled=BotVideoList.SelectedItem is BotVideo;
        }
    }
}
}

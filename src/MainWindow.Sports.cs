/*
 * Drives the sports section of the main window. It rebuilds the live ticker, the league filter
 * buttons and the game list from _sportsGames, keeps one selected game in _sportsSelectedGame, and
 * routes the watch action to replays, a game watch or the source browser. The source browser loads
 * leagues and then each league's sources from SportsClient for the current session. It uses the
 * captured session reference, _activeSection and a generation counter to drop results that arrive
 * after the user has moved on. A chosen source plays natively through PlayUrl or as an HTTPS
 * provider page in WebPlayer, where _sportsWebActive gates the pointer, autoplay and handoff code.
 */
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BrilaVan.Windows
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Rebuilds every scores widget from scratch, so any filter or selection change simply
        /// calls it again instead of patching controls. The ticker shows only in-progress games,
        /// capped at 60 tiles, while the count text reports every live game. The list below is
        /// filtered separately by _sportsScoreState and _sportsScoreLeague.
        /// </summary>
        void DisplaySportsGames()
        {
            SportsLiveTicker.Children.Clear();
            var liveNow = _sportsGames.Where(x => x.InProgress).ToList();
            SportsTickerCount.Text = $"{liveNow.Count} games";
            // An empty live set gets a hint text, and the loop below then runs over zero items, so
            // the ticker is never left blank.
            if (liveNow.Count == 0)
            {
                SportsLiveTicker.Children.Add(new TextBlock
                {
                    Text = "No games live. Try Upcoming.",
                    Foreground = SportsBrush(215, 198, 236),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12)
                });
            }
            foreach (var game in liveNow.Take(60))
            {
                var tile = new Button();
                tile.Content = new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock{Text=game.League+"  ● LIVE",FontSize=10,Foreground=SportsBrush(244,134,197)},
                        new TextBlock{Text=$"{game.AwayShort} {game.AwayScore}  –  {game.HomeScore} {game.HomeShort}",FontSize=15,FontWeight=Microsoft.UI.Text.FontWeights.Bold,Foreground=SportsBrush(255,255,255)},
                        new TextBlock{Text=game.Status,FontSize=10,Foreground=SportsBrush(216,187,243)}
                    }
                };
                tile.Width = 189; tile.Height = 56; tile.Padding = new Thickness(8, 2, 8, 2);
                tile.BorderBrush = SportsBrush(159, 95, 221); tile.BorderThickness = new Thickness(1);
                tile.Background = SportsBrush(28, 36, 65);
                // Each handler captures its own game, because foreach gives a fresh variable per
                // iteration. Switching to live state across all leagues lets the tapped game be
                // found in the filtered list, so the Id check near the end keeps it selected.
                // Focus then moves to the watch button.
                tile.Click += (_, _) => { _sportsScoreState = "in"; _sportsScoreLeague = "ALL"; _sportsSelectedGame = game; DisplaySportsGames(); SportsWatchButton.Focus(FocusState.Programmatic); };
                SportsLiveTicker.Children.Add(tile);
            }

            SportsScoresFilters.Children.Clear();
            // The filter row is rebuilt on every render. A null state makes each button a league
            // filter only, and "ALL" is the sentinel league that turns league filtering off in the
            // query below.
            AddSportsScoreFilter("All Sports", null, "ALL");
            foreach (string league in _sportsGames.Select(x=>x.League).Distinct().OrderBy(x=>x))
                AddSportsScoreFilter(SportsLeagueLabel(league), null, league);
            // Example: with state "pre" and league "NBA", only games with State "pre" and League
            // "NBA" pass. With league "ALL", every "pre" game of any league passes.
            var games = _sportsGames.Where(g=>g.State == _sportsScoreState && (_sportsScoreLeague == "ALL" || g.League == _sportsScoreLeague)).ToList();
            // Any state other than "in" or "pre" is labeled as final scores.
            SportsGamesCount.Text = $"{games.Count} " + (_sportsScoreState == "in" ? "LIVE GAMES" : _sportsScoreState == "pre" ? "UPCOMING" : "FINAL SCORES");
            SportsFilterLive.Opacity = _sportsScoreState == "in" ? 1 : .62;
            SportsFilterUpcoming.Opacity = _sportsScoreState == "pre" ? 1 : .62;
            SportsFilterFinal.Opacity = _sportsScoreState == "post" ? 1 : .62;
            SportsGamesList.ItemsSource = games;
            // Matching is by Id, so a selected object from an earlier list still counts when a
            // game with that Id is listed. Otherwise the selection falls back to the first listed
            // game, or to null when the list is empty.
            if (_sportsSelectedGame == null || !games.Any(g=>g.Id == _sportsSelectedGame.Id)) _sportsSelectedGame = games.FirstOrDefault();
            SportsGamesList.SelectedItem = _sportsSelectedGame;
            UpdateSportsSelected();
        }

        /// <summary>
        /// Creates a new brush on each call, with alpha fixed at 255 so the color is fully opaque.
        /// </summary>
        static SolidColorBrush SportsBrush(byte r, byte g, byte b) =>
            new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, r, g, b));

        /// <summary>
        /// With a non-null state the button is highlighted when it matches _sportsScoreState;
        /// otherwise it is highlighted when league matches _sportsScoreLeague. A click applies the
        /// state only when one is given, applies the league, and re-renders.
        /// </summary>
        void AddSportsScoreFilter(string title, string? state, string league)
        {
            bool selected = (state != null && _sportsScoreState == state) || (state == null && _sportsScoreLeague == league);
            var button = new Button();
            button.Content = title;
             button.MinWidth = 77;
             button.Height = 36;
            button.Padding = new Thickness(9, 4, 9, 4);
            button.BorderThickness = new Thickness(1);
            button.BorderBrush = SportsBrush(175, 109, 239);
            button.Background = SportsBrush(selected ? (byte)118 : (byte)33, selected ? (byte)30 : (byte)43, selected ? (byte)201 : (byte)80);
            button.Foreground = SportsBrush(255,255,255);
            button.Click += (_, _) =>
            {
                if (state != null) _sportsScoreState = state;
                if (league != null) _sportsScoreLeague = league;
                DisplaySportsGames();
            };
            SportsScoresFilters.Children.Add(button);
        }

        void SportsGameSelected(object sender, SelectionChangedEventArgs e)
        {
            // Passes false because this runs from the list's own selection change, so the
            // selection does not need to be written back.
            if (SportsGamesList.SelectedItem is SportsHubGame game) SelectSportsGame(game, false);
        }

        void SportsGameClicked(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is SportsHubGame game) SelectSportsGame(game);
        }

        void SelectSportsGame(SportsHubGame game, bool selectList = true)
        {
            _sportsSelectedGame = game;
            // The list selection is set only when a game with the same Id is in the current
            // ItemsSource. Otherwise the game still becomes _sportsSelectedGame and fills the
            // footer, but the list selection is left as it is.
            if (selectList && SportsGamesList.ItemsSource is IEnumerable<SportsHubGame> games && games.Any(x => x.Id == game.Id))
                SportsGamesList.SelectedItem = game;
            UpdateSportsSelected();
        }

        /// <summary>
        /// Fills the footer from _sportsSelectedGame. With null it shows the default title and
        /// prompt, disables the matchup button and passes null logos to SportsTeamImage. The
        /// play-best button shows only while the bot view is visible, so view switches must call
        /// this afterwards.
        /// </summary>
        void UpdateSportsSelected()
        {
            SportsSelectedMatchup.Text = _sportsSelectedGame?.Matchup ?? "BrilaVan Sports Bot";
            SportsSelectedStatus.Text = _sportsSelectedGame is { } selected ? $"{selected.League}  •  {selected.AwayScore} – {selected.HomeScore}  •  {selected.Status}" : "Choose a game or select STREAM BOT to browse every imported league";
            SportsWatchButton.Content = _sportsSelectedGame?.State == "post" ? "FIND REPLAY" : "▶ WATCH / FIND";
            SportsReplayAction.Visibility = Visibility.Visible;
            SportsMatchupButton.IsEnabled = _sportsSelectedGame != null;
            SportsFooterAwayLogo.Source = SportsTeamImage(_sportsSelectedGame?.AwayLogo);
            SportsFooterHomeLogo.Source = SportsTeamImage(_sportsSelectedGame?.HomeLogo);
            SportsPlayBestButton.Visibility = SportsBotView.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        }

        async void SportsWatchClick(object sender, RoutedEventArgs e)
        {
            // Finished ("post") games go to replays, any other selected game goes to
            // WatchSportsGameAsync, and no selection opens the source browser.
            if (_sportsSelectedGame?.State == "post") ShowSportsReplays(_sportsSelectedGame);
            else if (_sportsSelectedGame is { } game) await WatchSportsGameAsync(game);
            else ShowSportsSources();
        }

        void ShowSportsSources()
        {
            SportsScoresView.Visibility = Visibility.Collapsed;
            SportsReplayView.Visibility = Visibility.Collapsed;
            SportsBotView.Visibility = Visibility.Visible;
            SportsTickerBar.Visibility = Visibility.Visible;
            _sportsShowBackups = false;
            // The league load is not awaited, so the view switches at once. Search focus is queued
            // on the dispatcher to run after this handler returns.
            _ = RefreshSportsLeaguesAsync();
            DispatcherQueue.TryEnqueue(() => SportsBotSearch.Focus(FocusState.Programmatic));
            UpdateSportsSelected();
        }

        /// <summary>
        /// Server leagues are merged with every league seen in _sportsGames, which are added with
        /// 0. Concat puts the server entries first and DistinctBy keeps the first occurrence per
        /// Code, so a server entry wins over a local one. The result is then sorted by Code.
        /// </summary>
        async Task RefreshSportsLeaguesAsync()
        {
            // The session is captured before the await so a session change during the request can
            // be detected by reference afterwards.
            var session = _session;
            if (session is null || !ViewingProfileReady()) { SportsBotStatus.Text = "Select your viewing profile first."; return; }
            if (session.IsTrial) { SportsBotStatus.Text = "Provider source access requires an active paid account."; return; }
            SportsBotStatus.Text = "Loading imported sports leagues from Master…";
            try
            {
                var leagues = (await SportsClient.GetLeaguesAsync(session, CancellationToken.None))
                    .Concat(_sportsGames.Select(g => new SportsHubLeague(g.League, 0)))
                    .DistinctBy(l => l.Code)
                    .OrderBy(l => l.Code)
                    .ToList();
                // Results are dropped if the session changed or the user left the sports section
                // while the request was pending.
                if (!ReferenceEquals(_session, session) || _activeSection != "sports") return;
                // The flag makes SportsBotLeagueChanged ignore the selection events raised while
                // ItemsSource and SelectedItem are replaced, so no second source load starts. The
                // finally block clears it even if an assignment throws.
                _sportsChangingLeagues = true;
                try
                {
                    SportsBotLeaguePicker.ItemsSource = leagues;
                    var desired = _sportsSelectedGame?.League ?? _sportsLeague;
                    // Prefers the selected game's league, then the last _sportsLeague, then the
                    // first league. With no leagues SelectedItem stays null and the else branch
                    // below reports that no sources are configured.
                    SportsBotLeaguePicker.SelectedItem = leagues.FirstOrDefault(l=>l.Code == desired) ?? leagues.FirstOrDefault();
                }
                finally
                {
                    _sportsChangingLeagues = false;
                }
                if (SportsBotLeaguePicker.SelectedItem is SportsHubLeague league)
                {
                    _sportsLeague = league.Code;
                    // Sources are loaded here explicitly because the change handler was suppressed
                    // while the picker was filled.
                    await RefreshSportsSourcesAsync();
                }
                else
                {
                    _sportsLeague = ""; SportsBotStatus.Text = "No sports URLs configured yet. Import sources in Master → Sports Bot Sources."; SportsBotSourceList.ItemsSource = null;
                }
            }
            catch (Exception exception) { SportsBotStatus.Text = "Sports Master unavailable: " + SafeError(exception); }
        }

        async void SportsBotLeagueChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_sportsChangingLeagues || SportsBotLeaguePicker.SelectedItem is not SportsHubLeague league) return;
            _sportsLeague = league.Code;
            // Switching to a league the selected game is not in clears that selection, and backups
            // are hidden again for the new league.
            if (_sportsSelectedGame?.League != league.Code) _sportsSelectedGame = null;
            _sportsShowBackups = false;
            await RefreshSportsSourcesAsync();
        }

        /// <summary>
        /// Each call cancels the previous request and increments _sportsSourcesGeneration. A
        /// response is applied only if its generation is still the latest, the session is unchanged
        /// and the sports section is active. Example: picking league A then B quickly gives A
        /// generation 5 and B generation 6. A is cancelled, and even a late result from A fails the
        /// generation check.
        /// </summary>
        async Task RefreshSportsSourcesAsync()
        {
            var session = _session; var league = _sportsLeague;
            // Returns without touching the status text when there is no session, the profile is
            // not ready, or no league is set.
            if (session is null || !ViewingProfileReady() || league.Length == 0) return;
            _sportsSourceCancel?.Cancel();
            var cancel = _sportsSourceCancel = new CancellationTokenSource(); int generation = ++_sportsSourcesGeneration;
            SportsBotStatus.Text = Ui("Loading {0} sources from Master…", league);
            try
            {
                var authorized=await SportsClient.GetSourcesAsync(session,league,cancel.Token);
                if(generation!=_sportsSourcesGeneration || !ReferenceEquals(_session,session) || _activeSection!="sports") return;
                _sportsSources=authorized;
                SportsBotStatus.Text=$"{authorized.Count} authorized {league} sources · click to play, or use the pointer on embedded pages";
                await UpdateSportsSourceOptionsAsync();
            }
            catch(OperationCanceledException){}
            catch(Exception exception)
            {
                // A failure from a superseded request does not overwrite the status of the newer
                // one.
                if(generation==_sportsSourcesGeneration) SportsBotStatus.Text="Unable to load sports sources: "+SafeError(exception);
            }
        }

        /// <summary>
        /// Re-filtering is started without awaiting, so typing never blocks on it.
        /// </summary>
        void SportsBotSearchChanged(object sender, TextChangedEventArgs e) => _=UpdateSportsSourceOptionsAsync();
        void SportsShowM3uClick(object sender, RoutedEventArgs e)
        {
            _sportsShowBackups=!_sportsShowBackups;
            SportsBotStatus.Text=_sportsShowBackups?"M3U backups included. Search all your authorized channels in the field above.":"M3U backups hidden. Showing your Master sports sources.";
            _=UpdateSportsSourceOptionsAsync();
        }

        async void SportsSourceChosen(object sender, ItemClickEventArgs e)
        {
            if(e.ClickedItem is SportsSourceOption entry) await OpenSportsSourceAsync(entry);
        }

        async void SportsPlayBestClick(object sender, RoutedEventArgs e)
        {
            // When the browser is not showing, this only opens it. Otherwise it plays the first
            // entry of _sportsOptions.
            if(SportsBotView.Visibility!=Visibility.Visible) ShowSportsSources();
            else if(_sportsOptions.FirstOrDefault() is {} entry) await OpenSportsSourceAsync(entry);
            else SportsBotStatus.Text="No matching source. Choose another league, or search M3U backups.";
        }

        /// <summary>
        /// An imported source's PlaybackUrl and Title take priority over a backup's StreamUrl and
        /// Name. Only imported sources of type "embed" open as a provider page; everything else
        /// plays natively.
        /// </summary>
        async Task OpenSportsSourceAsync(SportsSourceOption entry)
        {
            // Returns silently when there is no session, the profile is not ready, or a backup
            // channel is blocked by KidsBlocked.
            if(_session is null || !ViewingProfileReady() || (entry.Backup is { } backup && KidsBlocked(backup))) return;
            string? rawUrl=entry.Imported?.PlaybackUrl ?? entry.Backup?.StreamUrl;
            string name=entry.Imported?.Title ?? entry.Backup?.Name ?? "Sports";
            // A null rawUrl also fails TryCreate, so an entry with neither URL gets this same
            // message.
            if(!Uri.TryCreate(rawUrl,UriKind.Absolute,out var url) || (url.Scheme!=Uri.UriSchemeHttps && url.Scheme!=Uri.UriSchemeHttp)) { SportsBotStatus.Text="This provider URL is not playable."; return; }
            if(entry.Imported?.PlaybackType == "embed")
            {
                if(url.Scheme != Uri.UriSchemeHttps) { SportsBotStatus.Text="Sports embeds must use HTTPS."; return; }
                try
                {
                    // Position is saved and the current VOD and channel are cleared before the
                    // page opens. _sportsWebActive is set before opening so the navigation handler
                    // already sees embed mode.
                    SavePlaybackPosition(false);
                    StopSmartScan();
                    _currentVod=null;
                    _currentChannel=null;
                    _sportsWebActive=true;
                    await OpenVodProviderWithMyBotAsync(url,name,"Sports Bot · provider page");
                    // A page that did not become visible is turned into an exception, so the catch
                    // below resets the embed state.
                    if(WebPlayer.Visibility!=Visibility.Visible) throw new InvalidOperationException("Provider page did not open.");
                    SportsWebHint.Visibility=Visibility.Visible;
                    SportsPointerFocusTarget.Visibility=Visibility.Visible;
                    PlayerChrome.Visibility=Visibility.Collapsed;
                    // _sportsAutoPlayWired ensures the handler is attached only once, so repeated
                    // opens don't stack handlers. If CoreWebView2 is still null, wiring waits for
                    // a later open. The handler acts only on successful navigations while embed
                    // mode is on. It calls play() on every video element after 350 ms and again
                    // after 1800 ms, and ignores rejected play promises.
                    if(!_sportsAutoPlayWired && WebPlayer.CoreWebView2 is not null)
                    {
                        _sportsAutoPlayWired=true;
                        WebPlayer.CoreWebView2.NavigationCompleted+=(core,navigation)=>
                        {
                            if(_sportsWebActive && navigation.IsSuccess)
                            {
                                core.ExecuteScriptAsync("setTimeout(()=>document.querySelectorAll('video').forEach(v=>v.play().catch(()=>{})),350)");
                                core.ExecuteScriptAsync("setTimeout(()=>document.querySelectorAll('video').forEach(v=>v.play().catch(()=>{})),1800)");
                            }
                        };
                    }
                    // The pointer is reset to the page centre. The zero move is queued so the
                    // system cursor is placed there after the current layout pass.
                    _sportsPointerX=.5; _sportsPointerY=.5;
                    DispatcherQueue.TryEnqueue(() => { SportsPointerFocusTarget.Focus(FocusState.Programmatic); MoveSportsWebPointer(0,0); });
                    // A further play attempt at 600 ms targets the page just opened, independent
                    // of the navigation handler.
                    if(WebPlayer.CoreWebView2 is not null)
                        _ = WebPlayer.CoreWebView2.ExecuteScriptAsync("setTimeout(()=>{document.querySelectorAll('video').forEach(v=>v.play().catch(()=>{}));},600)");
                }
                catch(Exception exception)
                {
                    // Undoes the embed flags and overlays so the pointer code stays inactive after
                    // a failed open.
                    _sportsWebActive=false; SportsWebHint.Visibility=Visibility.Collapsed; SportsPointerFocusTarget.Visibility=Visibility.Collapsed;
                    SportsBotStatus.Text="Provider failed to open: "+SafeError(exception);
                }
            }
            else
            {
                _sportsWebActive=false;
                SportsWebHint.Visibility=Visibility.Collapsed;
                SportsPointerFocusTarget.Visibility=Visibility.Collapsed;
                _currentVod=null;
                // A backup channel is reused as is. An imported stream gets a Channel built from
                // its title, URL and current league so OnLiveChannelTuned receives a channel
                // either way.
                _currentChannel=entry.Backup ?? new Channel(name,url.AbsoluteUri,"Sports Bot - "+_sportsLeague,"","");
                PlayUrl(url.AbsoluteUri,name);
                OnLiveChannelTuned(_currentChannel);
            }
        }

        /// <summary>
        /// Moves the real system cursor. The pointer is stored as fractions of the player size,
        /// clamped to 0.02–0.98, so 0.97 plus 0.05 becomes 0.98 and the cursor stays inside the
        /// page. The fraction is added to the player origin relative to Root, scaled by
        /// RasterizationScale into physical pixels, and converted with ClientToScreen. Example: a
        /// 1000×600 player at (100,50), pointer (0.5,0.5) and scale 1.5 give the client point
        /// (900,525).
        /// </summary>
        void MoveSportsWebPointer(double dx,double dy)
        {
            if(!_sportsWebActive || WebPlayer.Visibility!= Visibility.Visible || WebPlayer.ActualWidth<10 || WebPlayer.ActualHeight<10) return;
            _sportsPointerX=Math.Clamp(_sportsPointerX+dx,.02,.98);
            _sportsPointerY=Math.Clamp(_sportsPointerY+dy,.02,.98);
            var origin=WebPlayer.TransformToVisual(Root).TransformPoint(new global::Windows.Foundation.Point(0,0));
            double scale=Root.XamlRoot?.RasterizationScale ?? 1;
            var cursor=new CursorPoint{X=(int)Math.Round((origin.X+WebPlayer.ActualWidth*_sportsPointerX)*scale),Y=(int)Math.Round((origin.Y+WebPlayer.ActualHeight*_sportsPointerY)*scale)};
            if(ClientToScreen(WinRT.Interop.WindowNative.GetWindowHandle(this),ref cursor)) SetCursorPos(cursor.X,cursor.Y);
        }

        /// <summary>
        /// A zero move re-places the cursor at its stored position, and focus returns to the
        /// pointer target.
        /// </summary>
        void SportsPointerClick(object sender,RoutedEventArgs e)
        {
            if(!_sportsWebActive) return;
            MoveSportsWebPointer(0,0);
            SportsPointerFocusTarget.Focus(FocusState.Programmatic);
        }

        async Task RestoreSportsPointerFocusAsync()
        {
            // After the delay both conditions are checked again, because the embed may have closed
            // in the meantime.
            await Task.Delay(180);
            if(_sportsWebActive && SportsPointerFocusTarget.Visibility==Visibility.Visible)
                SportsPointerFocusTarget.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Leaves embed mode when a direct media URL is handed over. The overlays are hidden and a
        /// Channel is built from the NowPlaying text and that URL. Calls after embed mode has
        /// already ended do nothing.
        /// </summary>
        void OnSportsNativeHandoff(Uri media)
        {
            if(!_sportsWebActive) return;
            _sportsWebActive=false;
            SportsPointerFocusTarget.Visibility=Visibility.Collapsed;
            SportsWebHint.Visibility=Visibility.Collapsed;
            _currentChannel=new Channel(NowPlaying.Text,media.AbsoluteUri,"Sports Bot - "+_sportsLeague,"","");
            OnLiveChannelTuned(_currentChannel);
        }
    }
}

/*
 * Holds the main window's shared state and its constructor. Fields back the panes (catalog
 * shelves, live guide, player, saved, sports, search, private browser, downloads) with observable
 * collections that the constructor binds to lists. Dispatcher timers drive playback tracking, the
 * guide clock, notices, health checks and stall detection. The constructor configures the
 * connection from local state, builds the video and web views in code, loads settings, progress,
 * provider preferences and reminders, wires and starts timers, then navigates home and restores
 * the session. Closing the window saves playback with a forced sync, stops the timers and disposes
 * the players, clients and services.
 */
namespace BrilaVan.Windows;

using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using global::Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using LibVLCSharp.Shared;
using LibVLCSharp.Platforms.Windows;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using System.Collections.ObjectModel;
using global::Windows.Storage.Pickers;
using MonoTorrent;
using MonoTorrent.Client;
using MonoTorrent.Connections.Dht;

public sealed partial class MainWindow
{
    /// <summary>
    /// Initial and maximum count of 1 let only one cloud profile request run at a time.
    /// </summary>
    private readonly SemaphoreSlim _cloudProfileRequests = new(1, 1);
    private string _lastViewerId = "";

    // ---- Cast (LAN + Google) -------------------------------------------
    private readonly LanCastService _lanCast = new();
    private readonly GoogleCastService _googleCast = new();
    /// <summary>
    /// Starts at MinValue so any elapsed-time check against it passes on first use.
    /// </summary>
    private DateTimeOffset _lastCastPositionPoll = DateTimeOffset.MinValue;

    private int _catalogFeaturedColumns = 6;
    private IReadOnlyList<string> _catalogPreviewKeys = Array.Empty<string>();
    private string _catalogPreviewVideoId = "";
    /// <summary>
    /// Offline downloads are kept under the user's local application data folder, in
    /// BrilaVanOTT\Windows.
    /// </summary>
    private readonly Windows.Services.OfflineDownloadLibrary _downloadLibrary = new(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaVanOTT", "Windows"));
    /// <summary>
    /// The constructor binds this one collection to both SavedDownloadList and
    /// SettingsDownloadList.
    /// </summary>
    private readonly ObservableCollection<Services.OfflineVideo> _downloadItems = new();
    /// <summary>
    /// Keyed case-insensitively, so channel keys that differ only in letter case share one
    /// programme list.
    /// </summary>
    private Dictionary<string, List<EpgEntry>> _epgByChannel = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<PlayerGuideCategory> _playerGuideCategories = new();
    private readonly ObservableCollection<PlayerGuideChannel> _playerGuideChannels = new();
    private readonly ObservableCollection<PlayerGuideProgram> _playerGuidePrograms = new();
    private string _playerGuideScope = "all";
    /// <summary>
    /// Live replay state is polled every 5 seconds, and its dismiss timer runs 13 seconds.
    /// </summary>
    private readonly DispatcherTimer _liveReplayPoll = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _liveReplayDismissTimer = new() { Interval = TimeSpan.FromSeconds(13) };
    private string _liveReplayLastProgram = "";
    private DateTimeOffset _liveReplayNextRetryAt = DateTimeOffset.MinValue;
    private string _liveReplayRetryProgram = "";
    /// <summary>
    /// Live stall checks run every 1.5 seconds. The prior-sample fields below start at -1 to mean
    /// no sample has been taken yet.
    /// </summary>
    private readonly DispatcherTimer _liveRecoveryTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    private string _liveRecoveryChannelId = "";
    private DateTimeOffset _liveRecoveryNextAllowed = DateTimeOffset.MinValue;
    private long _liveRecoveryPriorPictures = -1L;
    private long _liveRecoveryPriorAudioBuffers = -1L;
    private long _liveRecoveryPriorPosition = -1L;
    private DateTimeOffset _liveRecoveryNotPlayingSince = DateTimeOffset.MinValue;
    private DateTimeOffset _liveRecoveryFirstRewind = DateTimeOffset.MinValue;
    /// <summary>
    /// Notices are polled every 20 seconds; the constructor starts this timer.
    /// </summary>
    private readonly DispatcherTimer _noticePoll = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Dismissed notice keys are compared ordinally, so keys differing only in case stay distinct.
    /// </summary>
    private readonly HashSet<string> _dismissedNoticeKeys = new(StringComparer.Ordinal);
    private readonly List<(Notice Notice, string Key)> _availableAnnouncements = new();
    private readonly List<string> _privateBrowserDownloads = new();
    private readonly List<CoreWebView2DownloadOperation> _privateBrowserActiveDownloads = new();
    private readonly List<CoreWebView2DownloadOperation> _privateBrowserDownloadOperations = new();
    private readonly List<string> _privateBrowserHistory = new();
    private readonly Dictionary<WebView2, string> _privateBrowserErrors = new();
    private readonly Dictionary<TabViewItem, WebView2> _privateBrowserViews = new();
    private readonly List<WindowsReminder> _scheduledReminders = new();
    private readonly DispatcherTimer _remoteSupportTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private string _remoteSupportState = "OFF";
    private DateTimeOffset _remoteLastFrame = DateTimeOffset.MinValue;
    private int _remoteCaptureLongEdge = 1280;
    private CancellationTokenSource _remoteSupportCancel = new();
    private string _settingsGroup = "playback";
    /// <summary>
    /// Smart scan health is checked every 2 seconds, with -1 meaning no media time has been
    /// sampled.
    /// </summary>
    private readonly DispatcherTimer _smartScanHealthTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private long _smartScanLastMediaTime = -1;
    private DateTimeOffset _smartScanLastProgress = DateTimeOffset.MinValue;
    private DateTimeOffset _smartScanPlayerStarted = DateTimeOffset.MinValue;
    private List<BrilaVanApi.VodServer> _smartScanPlayers = new();
    private string _deepLinkProfile = "";
    private IReadOnlyList<SportsHubGame> _sportsGames = Array.Empty<SportsHubGame>();
    private IReadOnlyList<SportsHubSource> _sportsSources = Array.Empty<SportsHubSource>();
    private List<SportsSourceOption> _sportsOptions = new();
    /// <summary>
    /// Sports scores refresh every 2 minutes.
    /// </summary>
    private readonly DispatcherTimer _sportsScoreRefreshTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    private string _sportsScoreState = "in";
    private string _sportsScoreLeague = "ALL";
    private string _sportsLeague = "";
    private double _sportsPointerX = 0.5;
    private double _sportsPointerY = 0.5;
    private IReadOnlyList<SportsReplayEntry> _sportsReplayVideos = Array.Empty<SportsReplayEntry>();
    private string _sportsReplayInitialSearch = "";
    private string _sportsReplayInitialSport = "All Sports";
    /// <summary>
    /// Hashes are compared case-insensitively, so the same hash in another letter case counts as
    /// already attempted.
    /// </summary>
    private readonly HashSet<string> _botAttemptedHashes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Created with isolateTorClient true, unlike _streamingBot, which is created with false.
    /// </summary>
    private readonly BotStreamService _botDownloadService = new(isolateTorClient: true);

    // TorrServer owns its cache once started, so BrilaVan normally stops
    // every Deep Search path before quitting. Only an improbable native-cache
    // path (TorBot removed/stuck, or external VLC starting in the meantime)
    // can leave torrent work pinned; this Tor-only window watchdog cleans up
    // that residue without touching FavedVOD, M3U URLs or downloaded media.
    private DateTime _torNextRecoveryUtc = DateTime.MinValue;
    /// <summary>
    /// Runs every 45 seconds once StartTorHealthMonitor starts it; the window's Closed handler
    /// stops it.
    /// </summary>
    private readonly DispatcherTimer _torHealthTimer = new() { Interval = TimeSpan.FromSeconds(45) };

    // Tor-only update checker and streaming-cache LRU cleanup. The timer waits
    // ten seconds, then rechecks every thirty minutes for a long-running app.
    private readonly DispatcherTimer _windowsUpdateTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Created through TorConnection with a 35-second value and disposed when the window closes.
    /// </summary>
    private readonly HttpClient _windowsUpdateHttp = TorConnection.CreateHttpClient(TimeSpan.FromSeconds(35));
    private bool _updateTimerFirstTick = true;
    private string _watchNextForKey = "";
    private readonly BotStreamService _streamingBot = new(isolateTorClient: false);
    private readonly ObservableCollection<BotRelease> _botReleases = new();
    private readonly ObservableCollection<BotVideo> _botVideos = new();
    private readonly ObservableCollection<Models.VodItem> _botCatalog = new();
    /// <summary>
    /// Created in the field initializer so the constructor can hand it to TorConnection.Configure
    /// and BrilaVanApi before anything else in its body.
    /// </summary>
    private readonly LocalState _local = new();
    private readonly ObservableCollection<Channel> _visibleChannels = new();
    private readonly ObservableCollection<LiveGuideRow> _liveGuideRows = new();
    private readonly ObservableCollection<VodItem> _visibleVod = new();
    private readonly ObservableCollection<VodItem> _catalogRecent = new();
    private readonly ObservableCollection<VodItem> _catalogBrowse = new();
    private readonly ObservableCollection<VodItem> _catalogMore = new();
    private readonly ObservableCollection<VodItem> _catalogFourth = new();
    private readonly ObservableCollection<VodItem> _catalogHistory = new();
    private readonly ObservableCollection<VodItem> _savedContinueShelf = new();
    private readonly ObservableCollection<VodItem> _savedMovieShelf = new();
    private readonly ObservableCollection<VodItem> _savedSeriesShelf = new();
    private List<VodItem> _catalogUnfiltered = new();
    private string _catalogYear = "all";
    private string _catalogGenre = "all";
    /// <summary>
    /// Filter cache keyed ordinally, so keys must match exactly.
    /// </summary>
    private readonly Dictionary<string, List<VodItem>> _directFilterCache =
        new(StringComparer.Ordinal);
    private readonly ObservableCollection<VodItem> _homeVod = new();
    private readonly ObservableCollection<Channel> _homeChannels = new();
    private string _vodView = "all";
    private string _searchScope = "all";
    private string _guideScope = "all";
    private string _savedScope = "all";
    private IReadOnlyList<string> _homePreviewKeys = Array.Empty<string>();
    private string _homePreviewVideoId = "";
    private readonly ObservableCollection<VodItem> _recommended = new();
    private readonly ObservableCollection<VodItem> _searchVod = new();
    private readonly ObservableCollection<VodItem> _detailsMoreTitles = new();
    private readonly ObservableCollection<SeriesEpisode> _detailsEpisodes = new();
    private List<SeriesSeason> _allDetailSeasons = new();
    private string _detailsTrailerUrl = "";
    private readonly ObservableCollection<VodCredit> _detailsCast = new();
    private readonly ObservableCollection<VodCredit> _detailsCrew = new();
    /// <summary>
    /// Remembers the last season and episode chosen for each key.
    /// </summary>
    private readonly Dictionary<string, (int Season, int Episode)> _lastSelectedEpisode = new();
    private readonly ObservableCollection<Channel> _searchChannels = new();
    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly ObservableCollection<EpgEntry> _visibleGuide = new();
    private readonly ObservableCollection<Notice> _notices = new();
    private readonly HashSet<long> _knownNoticeIds = new();
    private readonly ObservableCollection<Profile> _profiles = new();

    // Server-synced named profiles & parental controls; _profiles (the local
    // cache above) is repopulated from this list by RenderCloudProfiles.
    private List<CloudProfile> _cloudProfiles = new();

    // Profile-scoped favorites/continue data pulled from FavedVOD, plus a
    // change-detection cache for UpdateCloudContentProgressAsync.
    private readonly List<VodItem> _profileFavoriteVod = new();
    private readonly List<VodItem> _profileContinueVod = new();
    private readonly Dictionary<string, DateTimeOffset> _cloudProgressSent = new();
    private string _verifiedProfileId = "";
    private readonly ObservableCollection<VodItem> _savedVod = new();
    private readonly ObservableCollection<VodItem> _continueWatching = new();
    private readonly ObservableCollection<Channel> _savedChannels = new();
    /// <summary>
    /// Drives SavePlaybackPosition every 15 seconds.
    /// </summary>
    private readonly DispatcherTimer _playbackTracker = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Player progress UI refreshes every second.
    /// </summary>
    private readonly DispatcherTimer _playerUiTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Player inactivity is checked every 250 ms.
    /// </summary>
    private readonly DispatcherTimer _hidePlayerTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Starts at construction time, so the inactivity countdown begins when the window opens.
    /// </summary>
    private DateTimeOffset _lastPlayerInteraction = DateTimeOffset.UtcNow;
    // Deep Search / Video Search: if a magnet selects a video file but no
    // first media block arrives, abandon that source once and move on
    // without replaying it. The release list remains warm for fallback picks.
    private readonly DispatcherTimer _botVideoStartTimeout = new() { Interval = TimeSpan.FromSeconds(90) };
    /// <summary>
    /// -1 means no playback time has been sampled yet.
    /// </summary>
    private long _botLastPlaybackTime = -1;
    private DateTimeOffset _botLastAudioProgress = DateTimeOffset.MinValue;
    /// <summary>
    /// The tick stops this timer before calling CommitSeek, so each start commits a seek once, 260
    /// ms later.
    /// </summary>
    private readonly DispatcherTimer _seekDebounce = new() { Interval = TimeSpan.FromMilliseconds(260) };
    /// <summary>
    /// Only one party request runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _partyRequestGate = new(1, 1);
    private DateTimeOffset _lastPartyControl = DateTimeOffset.MinValue;
    private long _guestPriorHostPosition = -1;
    private long _guestPriorSampleTime = -1;
    private long _guestPriorRevision = -1;
    /// <summary>
    /// Track counts start at -1, which no real count equals, so the first observed count always
    /// differs.
    /// </summary>
    private int _lastSubtitleTrackCount = -1;
    private int _lastAudioTrackCount = -1;
    /// <summary>
    /// Maps a track label to its track index.
    /// </summary>
    private readonly Dictionary<string, int> _subtitlesByLabel = new();
    private readonly Dictionary<string, int> _audioByLabel = new();
    private double _sidebarWidth = 198d;
    private List<Channel> _channels = new();
    private List<EpgEntry> _epg = new();

    // Background EPG maintenance. Channel-list syncs refreshed the public
    // guide, but a paused session could sit past a programme boundary with no
    // sync due — Guide was under the hour, Player mini-guide over it. The
    // clock tick (minute-gated, see UpdateGuideNowNext) re-pulses any due
    // public source (EPG.BEST/miccun.net or the US daily feed) in the
    // background at its declared cadence: staleness is a time condition,
    // never a sync side effect.
    private DateTimeOffset _nextPublicEpgRefreshUtc = DateTimeOffset.MaxValue;

    // Declared <url-tvg> link(s) from the live playlist, re-used by the
    // minute-gated due-source pulse (below) so the service's periodic EPG
    // refresh never discards the public guide already populated at startup.
    // Cleared alongside the guide on a sign-out/playlist change (see
    // ReloadLiveData), so a fresh session never inherits a prior one's
    // declared link(s) — mirrors macOS's ownedGuideSources.
    private List<string> _playlistEpgUrls = new();
    private string _liveSourceStatus = "";
    private List<VodItem> _vod = new();
    private List<BrilaVanApi.VodServer> _vodServers = new();
    /// <summary>
    /// The channel filter defaults to "live".
    /// </summary>
    private string _filter = "live";
    /// <summary>
    /// Session validation runs every 10 seconds once started.
    /// </summary>
    private readonly DispatcherTimer _health = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Party state is polled every 4 seconds while a party is active; live tuning stops it.
    /// </summary>
    private readonly DispatcherTimer _partyPoll = new() { Interval = TimeSpan.FromSeconds(4) };
    private string _activeSection = "home";
    private DateTimeOffset _partyWebLastStatus = DateTimeOffset.MinValue;
    private DateTimeOffset _partyWebLastAdvancing = DateTimeOffset.MinValue;
    private readonly Queue<Uri> _pendingVodCandidates = new();
    /// <summary>
    /// Stream addresses already tried, compared ordinally.
    /// </summary>
    private readonly HashSet<string> _triedNativeVodStreams = new(StringComparer.Ordinal);

    private static readonly BrilaVan.Windows.Localization.UiStrings UiText = new();

    /// <summary>The interface text in the chosen language, formatted with the arguments when there are any.</summary>
    private static string Ui(string english, params object[] args)
    {
        // Looks up the translation of the English source text.
        var text = UiText.Translate(english);
        // Without arguments the text is returned unformatted, so literal braces in it are never
        // read as placeholders. With arguments it is formatted in the current culture, for example
        // Ui("Could not save viewing progress: {0}", message).
        return args.Length == 0 ? text : string.Format(System.Globalization.CultureInfo.CurrentCulture, text, args);
    }

    /// <summary>The message that the interface shows for an error.</summary>
    private static string SafeError(Exception exception) => exception switch
    {
        BrilaVanSessionRevokedException revoked => Ui(revoked.UserMessage),
        TaskCanceledException or TimeoutException => Ui("The request timed out. Try again."),
        HttpRequestException => Ui("The network request failed. Check your connection and try again."),
        _ => string.IsNullOrWhiteSpace(exception.Message) ? Ui("Something went wrong.") : exception.Message
    };

    /// <summary>
    /// Field initializers, including _local and the update HTTP client, run before this body.
    /// </summary>
    public MainWindow()
    {
        // Configured from local state before the API client and the other services in this body
        // are created.
        TorConnection.Configure(_local);
        // A failure while loading the XAML is logged and rethrown, so a half-built window is never
        // used.
        try { this.InitializeComponent(); }
        catch (Exception e) { App.WriteStartupError("MainWindow.InitializeComponent", e); throw; }
        // A crash or sleep/wake can leave a tokenized internal page/profile
        // root behind. Only root-prefixed internal state is removed; login,
        // identity, cookies, history, catalog entries and cloud data are not
        // in this fixed subfolder.
        CleanOrphanedPrivateBrowserSessions();
        // The video surface and web views are built here and then handed to InitializeMediaViews.
        // The catalog trailer view starts transparent and ignores pointer input.
        VideoSurface = new VideoView { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        WebPlayer = new WebView2 { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        HomeTrailerView = new WebView2 { Visibility = Visibility.Collapsed, IsHitTestVisible = true, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        CatalogTrailerView = new WebView2 { Visibility = Visibility.Collapsed, Opacity = 0, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        InitializeMediaViews();
        InitializeLiveBufferingArtwork();
        InitializeLivePlayerEnhancements();
        Title = "BrilaVan OTT • Windows";
        // An icon failure is ignored, and the window keeps the default icon.
        try { AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "BrilaVan-Windows.ico")); } catch { }
        _playbackSettings = _local.LoadPlaybackSettings();
        _api = new BrilaVanApi(_local);
        InitializeRemoteAssistance();
        // The favorite and recent sets start empty here, while positions, provider preferences and
        // reminders load from local storage.
        _favorites = new HashSet<string>();
        _channelFavorites = new HashSet<string>();
        _recentChannelIds = new List<string>();
        _watchPositions = _local.LoadWatchProgress();
        _preferredVodProviders = _local.LoadVodProviders();
        _scheduledReminders.AddRange(_local.LoadReminders());
        LoadSeriesCursors();
        BotReleaseList.ItemsSource = _botReleases;
        BotVideoList.ItemsSource = _botVideos;
        BotCatalogList.ItemsSource = _botCatalog;
        DetailsCast.ItemsSource = _detailsCast;
        DetailsCrew.ItemsSource = _detailsCrew;
        ContinueList.ItemsSource = _continueWatching;
        SavedChannelList.ItemsSource = _savedChannels;
        // The tracker starts at once; SavePlaybackPosition returns early until native VOD playback
        // is showing.
        _playbackTracker.Tick += (_, _) => SavePlaybackPosition();
        _playbackTracker.Start();
        _playerUiTimer.Tick += (_, _) => UpdatePlayerProgress();
        InitializeLiveRecoveryBot();
        _seekDebounce.Tick += (_, _) => { _seekDebounce.Stop(); CommitSeek(); };
        _playerUiTimer.Start();
        _smartScanHealthTimer.Tick += SmartScanHealthTick;
        _hidePlayerTimer.Tick += (_, _) => MonitorPlayerInactivity();
        // Start watchdog for a Deep Search video. After 90 seconds it either keeps a source that
        // is actually playing, or stops it and moves to the next release.
        _botVideoStartTimeout.Tick += async (_, _) =>
        {
            _botVideoStartTimeout.Stop();
            // Nothing to do if the video already arrived or the player was closed in the meantime.
            if (!_waitingForBotVideo || PlayerPanel.Visibility != Visibility.Visible) return;
            // A fading torrent that has sound and produced MP4 init/sidx bytes
            // may still be seeking its first displayable frame over Tor. Give
            // that active source the normal player watchdog instead of marking
            // it dead just because two hundred video callbacks were mostly the
            // initial-frame attempt, not a completed downloader heartbeat.
            if (_player?.IsPlaying == true &&
                (_videoOutputCount > 0 ||
                    DateTimeOffset.UtcNow - _botLastAudioProgress < TimeSpan.FromSeconds(18)))
            {
                _waitingForBotVideo = false;
                HideBuffering();
                return;
            }
            // The player is stopped and the overlay shows the retry state before the next release
            // is tried.
            _waitingForBotVideo = false;
            _player?.Stop();
            PlayerStatus.Text = "Deep Search source stalled. Trying the next result...";
            PlayerBufferingRing.IsActive = true;
            PlayerBufferingLabel.Text = "SOURCE STALLED · TRYING NEXT RESULT";
            PlayerBufferingOverlay.Visibility = Visibility.Visible;
            // When no other release can start, the bot stream is released and the controls are
            // shown so the user can pick another result.
            if (!await TryNextBotReleaseAsync("Selected source stalled."))
            {
                PlayerStatus.Text = "Deep Search source stalled: no playable video arrived. Try a source with active peers.";
                PlayerBufferingRing.IsActive = false;
                PlayerBufferingLabel.Text = "SOURCE NOT RESPONDING · TRY ANOTHER RESULT";
                PlayerBufferingOverlay.Visibility = Visibility.Visible;
                ReleaseBotStream();
                RevealPlayerControls(null, null);
            }
        };
        // OFF always sits at index 0 of the subtitle picker and is selected by default.
        SubtitlePicker.Items.Add("OFF");
        SubtitlePicker.SelectedIndex = 0;
        ChannelList.ItemsSource = _liveGuideRows;
        VodList.ItemsSource = _visibleVod;
        VodPane.SizeChanged += CatalogPaneSizeChanged;
        // The catalog grid is sized once the list has loaded and again whenever the pane resizes.
        VodList.Loaded += (_, _) => UpdateCatalogGridSize();
        CatalogRecentShelf.ItemsSource = _catalogRecent;
        CatalogBrowseShelf.ItemsSource = _catalogBrowse;
        CatalogMoreShelf.ItemsSource = _catalogMore;
        CatalogFourthShelf.ItemsSource = _catalogFourth;
        CatalogHistoryShelf.ItemsSource = _catalogHistory;
        SavedContinueShelf.ItemsSource = _savedContinueShelf;
        SavedMovieShelf.ItemsSource = _savedMovieShelf;
        SavedSeriesShelf.ItemsSource = _savedSeriesShelf;
        HomeVodList.ItemsSource = _homeVod;
        HomeRecommendedList.ItemsSource = _recommended;
        SearchVodList.ItemsSource = _searchVod;
        DetailsMoreTitles.ItemsSource = _detailsMoreTitles;
        DetailsEpisodeList.ItemsSource = _detailsEpisodes;
        BotEpisodePicker.ItemsSource = _detailsEpisodes;
        SearchChannelList.ItemsSource = _searchChannels;
        HomeChannelList.ItemsSource = _homeChannels;
        SavedList.ItemsSource = _savedVod;
        // Library tab still references SavedDownloadList; Settings owns the
        // canonical manager surface and is the only place that mutates Enabled.
        SavedDownloadList.ItemsSource = _downloadItems;
        SettingsDownloadList.ItemsSource = _downloadItems;
        NoticeList.ItemsSource = _notices;
        ProfileList.ItemsSource = _profiles;
        InitializeApkSettings();
        RefreshTorControls(null);
        StartTorHealthMonitor();
        ActivationDeviceText.Text = "Device ID: " + _local.GetDeviceId();
        // Only the notice poll starts here; the health and party timers are only wired.
        _health.Tick += async (_, _) => await ValidateInBackground();
        _partyPoll.Tick += async (_, _) => await PollParty();
        _noticePoll.Tick += async (_, _) => await LoadNotices();
        _noticePoll.Start();
        // Notices also load as soon as the root element loads, without waiting for the first
        // 20-second tick.
        Root.Loaded += (_, _) => _ = LoadNotices();
        // Revalidates on any activation other than deactivation, and only when signed in.
        Activated += (_, args) => { if (args.WindowActivationState != WindowActivationState.Deactivated && _session is not null) _ = ValidateInBackground(); };
        // Each minute refreshes the header clock, guide now/next, guide rows, due reminders, the
        // player mini-guide and any due public guide source.
        _clockTimer.Tick += (_, _) =>
        {
            UpdateHeaderClock();
            UpdateGuideNowNext();
            UpdateLiveGuideRows();
            CheckDueReminders();
            RefreshLivePlayerGuide();
            RefreshPublicEpgWhenDue();
        };
        // Shows the clock at once rather than after the first minute.
        UpdateHeaderClock();
        _clockTimer.Start();
        NavigateTo("home");
        // The position is saved while player state is still intact, then timers and background
        // work stop. Media and player are disposed before the VLC instance, then the API client.
        // The cast and bot services are disposed asynchronously without awaiting.
        Closed += (_, _) =>
        {
            ClosePrivateBrowserNow(hidePane: false);
            _torHealthTimer.Stop();
            StopRemoteSupportForAccountChange();
            // Must run before _player and _currentMedia are disposed below, because it reads both.
            SavePlaybackPosition(true);
            _playbackTracker.Stop();
            _playerUiTimer.Stop();
            _hidePlayerTimer.Stop();
            _liveReplayPoll.Stop();
            _liveReplayDismissTimer.Stop();
            StopLiveRecoveryBot();
            _liveReplayRequest?.Cancel();
            _botVideoStartTimeout.Stop();
            _clockTimer.Stop();
            _health.Stop();
            _partyPoll.Stop();
            StopSmartScan();
            _noticePoll.Stop();
            _seekDebounce.Stop();
            _windowsUpdateTimer.Stop();
            // Disposed after its timer has been stopped.
            _windowsUpdateHttp.Dispose();
            StopVodProviderMyBot();
            _player?.Stop();
            StopProviderWebPlayback();
            // Media and player are disposed before _vlc, which created them.
            _currentMedia?.Dispose();
            _player?.Dispose();
            _vlc?.Dispose();
            _api.Dispose();
            CancelBotDiscovery();
            _ = _lanCast.DisposeAsync();
            _ = _googleCast.DisposeAsync();
            StopCatalogTrailerPreview();
            _ = _streamingBot.DisposeAsync();
        };
        // Session restore is started without awaiting, so the constructor returns while it runs.
        _ = RestoreSession();
        InitializeWindowsUpdates();
    }
}

using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Documents;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using DispatcherTimer = Microsoft.UI.Xaml.DispatcherTimer;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;
using Microsoft.Web.WebView2.Core;
using LibVLCSharp.Platforms.Windows;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using Thickness = Microsoft.UI.Xaml.Thickness;
using Visibility = Microsoft.UI.Xaml.Visibility;
using Point = Windows.Foundation.Point;
using PointerRoutedEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using ComboBoxItem = Microsoft.UI.Xaml.Controls.ComboBoxItem;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using ListView = Microsoft.UI.Xaml.Controls.ListView;
using ListViewItem = Microsoft.UI.Xaml.Controls.ListViewItem;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using ScrollViewer = Microsoft.UI.Xaml.Controls.ScrollViewer;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using PasswordBox = Microsoft.UI.Xaml.Controls.PasswordBox;
using Slider = Microsoft.UI.Xaml.Controls.Slider;
using controls = Microsoft.UI.Xaml.Controls;
using input = Microsoft.UI.Xaml.Input;
using DataTemplate = Microsoft.UI.Xaml.DataTemplate;
using KeyEventArgsCompat = Microsoft.UI.Xaml.Input.KeyRoutedEventArgs;
using PointerEventArgsCompat = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using Application = Microsoft.UI.Xaml.Application;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using TextChangedEventArgs = Microsoft.UI.Xaml.Controls.TextChangedEventArgs;
using RectangleGeometry = Microsoft.UI.Xaml.Media.RectangleGeometry;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using WSize = Windows.Foundation.Size;
using IntSize = global::Windows.Foundation.Size;
using Windows.System;
using VirtualKeyCompat = Windows.System.VirtualKey;
using VirtualKeyModifiersCompat = Windows.System.VirtualKeyModifiers;
using Colors = Microsoft.UI.Colors;
using ElementSoundMode = Microsoft.UI.Xaml.ElementSoundMode;
using WinText = Windows.UI.Text;
using ImageBrush = Microsoft.UI.Xaml.Media.ImageBrush;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using WinColor = Windows.UI.Color;
using WinDispatcherPriority = Windows.UI.Core.CoreDispatcherPriority;
using MediaSource = LibVLCSharp.Shared.Media;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using Window = Microsoft.UI.Xaml.Window;
using PlaybackSettings = BrilaVan.Windows.Services.LocalState.PlaybackSettings;

namespace BrilaVan.Windows
{
    public sealed partial class MainWindow : Window
    {
        private ManagedProfilesDocument _managedProfiles;
        private ClientSession _profileLoadSession;
        private ClientSession _profileActionSession;
        private const int MaxProfiles = 5;
        private bool _profileManagementMode;
        private int _viewerGeneration;
        private static readonly string[] KidsBlockedLabels = { "Adult", "Mature", "Horror", "Retail ad", "Ads & mature" };
        private bool _playerSettingsOpen;
        /// <summary>
        /// Raw values passed to keybd_event below.
        /// </summary>
        private const byte VkLeftWindows = 0x5B;
        private const byte VkK = 0x4B;
        private const uint KeyUp = 0x0002;
        private OfflineCastRelay _offlineCastRelay;
        private bool _castDialogOpen;
        private bool _pollingCastPosition;
        private CancellationTokenSource _catalogPreviewLifetime;
        private VodItem _catalogPreviewItem;
        private int _catalogPreviewIndex;
        private bool _catalogPreviewReady;
        private bool _catalogPreviewEventsAttached;
        private bool _catalogPreviewPlaying;
        /// <summary>
        /// Set for the whole of SaveCurrentVodOffline and cleared in its finally block.
        /// CancelVodFileDownload cancels the source held here.
        /// </summary>
        private bool _vodFileDownloading;
        private CancellationTokenSource _vodDownloadCancellation;
        /// <summary>
        /// The saved entry currently playing, set by PlayOfflineVideo.
        /// </summary>
        private OfflineVideo _offlineNowPlaying;
        /// <summary>
        /// Records whether the spinner animation is running, so starting or stopping twice does
        /// nothing.
        /// </summary>
        private bool _liveBufferingSpinnerRunning;
        private Channel _guideSelectedChannel;
        private EpgEntry _guideSelectedProgram;
        /// <summary>
        /// While true, RenderGuideTimeline does not capture focus for restoring.
        /// </summary>
        private bool _guideRowsUpdating;
        private double _lastGuidePaneWidth;
        private double _lastMeasuredGuideTickWidth;
        private bool _upcomingGuideDialogVisible;
        private Channel _previousLiveChannel;
        private bool _playerGuideChanging;
        private int _liveGuideKeyboardColumn;
        private CancellationTokenSource _liveReplayRequest;
        private int _liveReplayGeneration;
        private VodItem _liveReplayMatchedItem;
        private VirtualKey _lastHandledLiveKey;
        private long _lastHandledLiveKeyTick;
        /// <summary>
        /// Strips a leading "APP:", "EN:" or "ENTV xx |" prefix, case-insensitively.
        /// </summary>
        private static readonly Regex ReplayPrefix = new(@"^(?:(APP:\s*)|(EN:\s*)|(ENTV\s+[A-Z]{0,3}\s*\|\s*))", RegexOptions.IgnoreCase);
        /// <summary>
        /// Cuts from the first "(", "|" or quality tag to the end, and removes bracketed tags. For
        /// example, "Match Night (Live) HD" becomes "Match Night".
        /// </summary>
        private static readonly Regex ReplayTags = new(@"\s*\(.*$|\s*\[[^\]]*\]|\s*\|.*$|\s*\b(FHD|UHD|HD|SD|HEVC|H264|1080p|720p)\b.*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Removes trailing episode markers such as "S01E02", "3x04" or "Season 2 …".
        /// </summary>
        private static readonly Regex ReplaySeason = new(@"\s*(S\d{1,2}E\d{1,3}|Season\s*\d{1,2}.*|\d{1,2}x\d{1,3})$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Removes a trailing year from 1800 to 2099 with an optional dash; "Film - 2019" becomes
        /// "Film".
        /// </summary>
        private static readonly Regex ReplayYear = new(@"\s*-?\s*(18|19|20)\d{2}\s*$");
        /// <summary>
        /// Only lowercase letters and digits are kept as word characters, so this expects
        /// lowercased input; uppercase letters would count as separators.
        /// </summary>
        private static readonly Regex ReplayWords = new(@"[^a-z0-9]+");
        /// <summary>
        /// Category names that are never treated as titles, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> ReplayNonTitles = new(StringComparer.OrdinalIgnoreCase) { "sports", "movies", "tv shows", "streaming services", "streaming-services", "irish sports" };
        private int _liveRecoveryCount;
        private DateTimeOffset _liveRecoveryStartedAt;
        private DateTimeOffset _liveRecoveryLastDecoderProgress;
        private int _liveRecoveryRewinds;
        private bool _noticeDismissalsLoaded;
        private bool _noticeDialogOpen;
        private bool _watchPartyJoinDialogOpen;
        private bool _itemPartyDialogOpen;
        private int _personPageGeneration;
        private bool _personFullBiography;
        private bool _detailsMetadataOnly;
        private DateTimeOffset? _detailsReleaseDate;
        private bool _checkingReminders;
        private RemoteAssistSession _remoteAssist;
        private bool _remoteSupportBusy;
        private long _remoteCommandRevision;
        private bool _apkSettingsReady;
        private bool _smartScanActive;
        private bool _smartScanAdvancing;
        private bool _smartScanDeepSearchPending;
        private bool _smartScanVerifiedPlayback;
        private bool _smartScanNativeVideoConfirmed;
        private bool _smartScanIntentionallyPaused;
        private int _smartScanGeneration;
        private int _smartScanPlayerIndex;
        private int _smartScanSeason;
        private int _smartScanEpisode;
        private VodItem _smartScanItem;
        private CancellationTokenSource _deepLinkLookup;
        private IReadOnlyList<BrilaVanApi.DeepLinkSource> _deepLinkPlayback;
        private int _deepLinkSeason;
        private int _deepLinkEpisode;
        private SportsHubService _sportsClient;
        private bool _sportsAutoPlayWired;
        private SportsHubGame _sportsSelectedGame;
        private int _sportsScoresGeneration;
        private int _sportsSourcesGeneration;
        private bool _sportsChangingLeagues;
        private bool _sportsShowBackups;
        private CancellationTokenSource _sportsSourceCancel;
        private CancellationTokenSource _sportsSearchCancel;
        private bool _sportsWebActive;
        private OfficialSportsReplayService _officialSportsReplayClient;
        private int _sportsReplayGeneration;
        private bool _sportsReplayFiltersLoading;
        private int _sportsWatchGeneration;
        private bool _botAutoStartScheduled;
        private bool _openingBotRelease;
        private bool _preparingBotPlayback;
        private bool _botAdvancingSource;
        private CancellationTokenSource _botDownloadCancel;
        private bool _botDownloadActive;
        /// <summary>
        /// A single shared client with a 90-minute timeout, separate from the per-download clients.
        /// </summary>
        private static readonly HttpClient BotDownloadClient = new() { Timeout = TimeSpan.FromMinutes(90) };
        private bool _torBusy;
        private CancellationTokenSource _torConnectCts;
        private int _torHealthMisses;
        private string _torLastMessage;
        private bool _windowsUpdateBusy;
        private bool _updatePromptVisible;
        private bool _windowsUpdateInstalling;
        private CancellationTokenSource _windowsUpdateDownloadCancellation;
        private WindowsUpdateService.Release _pendingWindowsRelease;
        private string _catalogPolicyKey;
        private int _vodCatalogRequest;
        private SeriesEpisode _nextEpisode;
        private bool _openingNextEpisode;
        private readonly VideoView VideoSurface;
        private Microsoft.UI.Xaml.Controls.WebView2 WebPlayer;
        private Microsoft.UI.Xaml.Controls.WebView2 HomeTrailerView;
        private Microsoft.UI.Xaml.Controls.WebView2 CatalogTrailerView;
        private Task<CoreWebView2Environment> _browserEnvironmentTask;
        private bool? _browserCreatedForTor;
        private Task<CoreWebView2Environment> _directVodBrowserEnvironment;
        private CancellationTokenSource _botSearchCancel;
        private CancellationTokenSource _botPlaybackCancel;
        private BotRelease _botSelectedRelease;
        private VodItem _botTarget;
        private string _botStreamUrl;
        private int _botSeason;
        private int _botEpisode;
        private bool _botDeepMode;
        private int _botGeneration;
        /// <summary>
        /// The search text is appended after "q=".
        /// </summary>
        private const string BrowserSearchUrl = "https://duckduckgo.com/?q=";
        private bool _privateBrowserStarted;
        private int _privateBrowserGeneration;
        private int _privateBrowserProxyPort;
        private string _privateBrowserSessionDirectory;
        private CoreWebView2Environment _privateBrowserEnvironment;
        /// <summary>
        /// Raw string literal, so the quotes and CSS braces need no escaping. The page's form
        /// submits to the search site on its own and does not use BrowserSearchUrl.
        /// </summary>
        private const string BrowserHomeHtml = """
<!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
<title>New tab — BrilaVan</title><style>
:root{color-scheme:dark}*{box-sizing:border-box}body{margin:0;min-height:100vh;font-family:'Segoe UI',system-ui,sans-serif;background:radial-gradient(ellipse at 50% -12%,#34205e 0%,#111526 45%,#0b101b 100%);color:#f5f5fb;display:flex;align-items:center;justify-content:center;padding:clamp(16px,3vh,30px)}
.wrap{width:min(790px,100%);text-align:center}.mark{display:inline-flex;align-items:center;gap:10px;background:#24203e;border:1px solid #594b83;border-radius:2px;padding:8px 16px;font-size:12px;letter-spacing:2px;font-weight:700;color:#d7c7ff}.dot{width:8px;height:8px;border-radius:100%;background:#69de9e;box-shadow:0 0 14px #56d58f}
h1{margin:16px 0 8px;font-size:clamp(29px,5vw,49px);letter-spacing:-1.7px}p{color:#b4bad1;font-size:15px;margin:0 0 20px}.search{display:flex;gap:8px;background:#1e2236;border:1px solid #5d5279;border-radius:3px;padding:8px;box-shadow:0 16px 50px #0005}.search:focus-within{border-color:#a787ff}.search input{min-width:0;flex:1;background:transparent;border:none;padding:12px;font:16px 'Segoe UI',sans-serif;color:#fff;outline:none}.search button{background:#8653e6;border:0;border-radius:2px;padding:0 23px;color:#fff;font-weight:700;cursor:pointer}.shortcuts{display:grid;grid-template-columns:repeat(3,1fr);gap:12px;margin:18px auto 0}.shortcuts a{background:#1a2032aa;border:1px solid #424564;border-radius:3px;color:#eef0ff;text-decoration:none;padding:15px 10px;font-weight:600}.shortcuts a:hover{border-color:#a58aff;background:#272743}.shortcuts span{display:block;font-size:12px;font-weight:400;color:#aab2d0;margin-top:5px}.foot{color:#8f99b7;font-size:12px;margin-top:20px}@media(max-width:540px){.shortcuts{grid-template-columns:1fr}.search button{padding:0 12px}}
</style></head><body><main class="wrap"><div class="mark"><span class="dot"></span> VPN SESSION ACTIVE</div><h1>Browse without leaving BrilaVan.</h1><p>Temporary browsing data stays inside BrilaVan. Downloads are saved permanently to Windows Downloads.</p><form class="search" action="https://duckduckgo.com/" method="get"><input name="q" autocomplete="off" placeholder="Search the web or enter an address above" aria-label="Search the web"><button>Search</button></form><div class="shortcuts"><a href="https://duckduckgo.com/">DuckDuckGo<span>Private web search</span></a><a href="https://www.wikipedia.org/">Wikipedia<span>Reference and discovery</span></a><a href="https://www.mozilla.org/">Mozilla<span>Explore the web</span></a></div><div class="foot">Browsing is allowed only while BrilaVan verifies your VPN connection.</div></main></body></html>
""";

        private readonly PlaybackSettings _playbackSettings;

        private readonly BrilaVanApi _api;
        private int _catalogBackdropGeneration;

        private List<VodItem> _catalogFilterResults;
        private int _catalogFilterGeneration;
        /// <summary>
        /// Genre ids mapped to display labels; 878 is shown as "Science". Ids not listed have no
        /// label here.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, string> MovieGenres = new Dictionary<int, string>
        {
            [28] = "Action", [12] = "Adventure", [16] = "Animation", [35] = "Comedy", [80] = "Crime",
            [18] = "Drama", [14] = "Fantasy", [27] = "Horror", [10749] = "Romance", [53] = "Thriller", [878] = "Science",
        };
        private Button _selectedGenrePill;
        private Button _selectedYearPill;
        private VodItem _featuredVod;
        private int _featuredArtworkGeneration;
        private CancellationTokenSource _homePreviewLifetime;
        private int _homePreviewIndex;
        private bool _homePreviewReady;
        private bool _homePreviewEventsAttached;
        private bool _homePreviewPlaying;
        private int _homePreviewGeneration;
        private const string HomePreviewOrigin = "https://brilavan-preview.local/";
        private VodItem _detailsItem;
        private bool _detailShowSpecials;
        private bool _changingDetailSeasons;
        private int _detailGeneration;
        private BrilaVanApi.VodServer _detailsSelectedProvider;
        private readonly Dictionary<string, string> _preferredVodProviders;
        private int _episodeLoadGeneration;
        private int _activeSeason;
        private int _activeEpisode;
        private bool _noticeBaselineLoaded;
        private bool _noticesRefreshing;
        private readonly HashSet<string> _channelFavorites;
        private readonly List<string> _recentChannelIds;
        private readonly Dictionary<string, long> _watchPositions;
        private int? _lastPointerX;
        private int? _lastPointerY;
        private bool _waitingForBotVideo;
        private int _videoOutputCount;
        private bool _seeking;
        private bool _updatingSeekSlider;
        /// <summary>
        /// Also the download source when the provider web player isn't active.
        /// </summary>
        private string _playingMediaUrl;
        private long _guestLastSeekAtTick;
        private bool? _guestPriorPaused;
        private bool _partyBusy;
        private bool _updatingTracks;
        private bool _subtitleOffPending;
        private bool _fullscreenPlayer;
        /// <summary>
        /// SaveCurrentVodOffline and PlayOfflineVideo read or reset this; offline playback always
        /// sets it to 0.
        /// </summary>
        private long _pendingResumeMs;
        private readonly HashSet<string> _favorites;
        private CancellationTokenSource _gracenoteGuideCancellation;
        private bool _epgLoadCompleted;
        private int _autoEpgPaintRevision;

        private ClientSession _session;
        private Channel _currentChannel;
        private VodItem _currentVod;
        private LibVLC _vlc;
        private MediaPlayer _player;
        private MediaSource _currentMedia;
        private Uri _pendingEmbeddedStream;
        private PartyInfo _party;
        private bool _loading;

        private string[] _pendingTorSwapChainOptions;
        private bool? _vlcStartedWithTor;
        private string[] _lastVlcSwapChainOptions;
        private const long ResumeMinimumMs = 5000;
        private BrilaVanApi.VodServer _activeChosenVodProvider;
        private (Control Focus, VodItem Item, string Section)? _vodDetailFocusOrigin;
        private Border _detailEpisodePreviewCard;
        private TextBlock _detailEpisodeCounter;
        private TextBlock _detailEpisodeTitle;
        private Image _detailEpisodeStillImage;
        private Button _detailEpisodeSynopsisButton;
        private Button _detailEpisodePrevButton;
        private Button _detailEpisodeNextButton;
        private Button _detailEpisodePlayButton;
        private SeriesEpisode _detailPreviewEpisode;
        private int _detailsSelectedTab;
        private Button _detailsLastTabButton;
        private long _partyWebPositionMs;
        private long _partyWebDurationMs;
        private bool _partyWebPaused;
        private bool _partyWebPositionKnown;
        /// <summary>
        /// URL captured from the provider page. It is preferred for downloads while the web player
        /// is visible and the bot is active.
        /// </summary>
        private string _providerCapturedMediaUrl;
        private bool _vodMyBotInstalled;
        /// <summary>
        /// Id of the registered document-created script, removed before every re-registration.
        /// </summary>
        private string _providerAdCloseScriptId;
        private Uri _vodProviderLandingUri;
        private bool _vodProviderLandingComplete;
        private bool _vodMyBotActive;
        private int _vodMyBotGeneration;
        private int _nativeVodAttempts;
        private bool _nativeVodPending;
        private Action _cancelNativeVodHandoff;
        private Uri _deferredNativeVodMedia;
        private int _deferredNativeVodGeneration;

        /// <summary>
        /// The KeyUp flag sends a key release; without it the call sends a key press.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "keybd_event", ExactSpelling = true)]
        private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, nuint extraInfo);

        /// <summary>
        /// Returns an HRESULT. On success the path is shell-allocated memory that the caller frees
        /// with CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags, nint token, out nint path);

        [DllImport("user32.dll", EntryPoint = "SetCursorPos", SetLastError = true)]
        private static extern bool SetCursorPos(int x, int y);

        /// <summary>
        /// SetCursorPos takes screen coordinates, so client-area points go through ClientToScreen
        /// first.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ClientToScreen", SetLastError = true)]
        private static extern bool ClientToScreen(nint hWnd, ref CursorPoint point);

        /// <summary>
        /// Imported under another name; EntryPoint keeps the Win32 function name.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "mouse_event")]
        private static extern void SportsMouseEvent(uint flags, uint dx, uint dy, uint data, nuint extra);

        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        private static extern bool GetCursorPos(out CursorPoint point);

        /// <summary>
        /// Gives the window bounds in screen coordinates, including the frame.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(nint window, out ScreenRect rect);
    }
}

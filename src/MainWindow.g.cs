using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrilaVan.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using MonoTorrent;
using MonoTorrent.BEncoding;
using MonoTorrent.Client;
using MonoTorrent.PiecePicking;
using Sharpcaster;
using Sharpcaster.Models;
using Sharpcaster.Models.ChromecastStatus;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Media.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.System.Display;
using Windows.UI.Core;
using Windows.UI.WindowManagement;
using WinRT;
using WinRT.Interop;

namespace BrilaVan.Windows
{
    public sealed partial class MainWindow
    {
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 2:
                    this.Root = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    ((global::Microsoft.UI.Xaml.Controls.Grid)this.Root).SizeChanged += this.RootSizeChanged;
                    ((global::Microsoft.UI.Xaml.UIElement)this.Root).PointerMoved += this.PlayerPointerMoved;
                    ((global::Microsoft.UI.Xaml.UIElement)this.Root).KeyDown += this.RootKeyDown;
                    break;
                case 3:
                    this.PageGoldHorizon = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 4:
                    this.HomeGoldHorizon = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 5:
                    this.SidebarRail = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 6:
                    this.ProfilePane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 7:
                    this.VodDetailOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 8:
                    this.PersonDetailOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 9:
                    this.AppBrandOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 10:
                    this.BotSearchOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 11:
                    this.BotDownloadOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 12:
                    this.PlayerPanel = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.PlayerPanel).PointerMoved += this.PlayerPointerMoved;
                    ((global::Microsoft.UI.Xaml.UIElement)this.PlayerPanel).PreviewKeyDown += this.PlayerPanelKeyDown;
                    break;
                case 13:
                    this.ActivationOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 14:
                    this.WindowsUpdateOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 15:
                    this.WindowsUpdateTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 16:
                    this.WindowsUpdateMessage = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 17:
                    this.WindowsUpdateStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 18:
                    this.WindowsUpdateProgress = target.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>();
                    break;
                case 19:
                    this.WindowsUpdateCancelButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WindowsUpdateCancelButton).Click += this.WindowsUpdateCancelClick;
                    break;
                case 20:
                    this.WindowsUpdateInstallButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WindowsUpdateInstallButton).Click += this.WindowsUpdateInstallClick;
                    break;
                case 21:
                    this.WindowsUpdateLaterButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WindowsUpdateLaterButton).Click += this.WindowsUpdateLaterClick;
                    break;
                case 22:
                    this.ActivationDeviceText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 23:
                    this.AccountSelector = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.AccountSelector).SelectionChanged += this.AccountModeChanged;
                    break;
                case 24:
                    this.ActivationChoosePane = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.ActivationChoosePane).Loaded += this.ActivationChooseLoaded;
                    break;
                case 25:
                    this.ActivationCodesPane = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 26:
                    this.ActivationError = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 27:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.ActivationBackClick;
                    break;
                case 28:
                    this.ActivationDirectHeading = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 29:
                    this.ActivationDirectPlans = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 30:
                    this.ActivationDirectFooter = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 31:
                    this.ActivationFormGrid = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 32:
                    this.ActivationDirectPaymentColumn = target.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>();
                    break;
                case 33:
                    this.ActivationDirectPaymentPanel = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 34:
                    this.ActivationRouteTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 35:
                    this.ActivationRouteSubtitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 36:
                    this.ServiceCodeBox = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    break;
                case 37:
                    this.UserCodeBox = target.As<global::Microsoft.UI.Xaml.Controls.PasswordBox>();
                    break;
                case 38:
                    this.ActivateButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ActivateButton).Click += this.ActivateClick;
                    break;
                case 39:
                    this.ActivationTrialButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ActivationTrialButton).Click += this.StartTrialClick;
                    break;
                case 40:
                    this.ActivationTrialNote = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 41:
                    this.ActivationOperatorChoiceButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ActivationOperatorChoiceButton).Click += this.ChooseOperatorClick;
                    ((global::Microsoft.UI.Xaml.UIElement)this.ActivationOperatorChoiceButton).GotFocus += this.ActivationServiceChoiceGotFocus;
                    ((global::Microsoft.UI.Xaml.UIElement)this.ActivationOperatorChoiceButton).LostFocus += this.ActivationServiceChoiceLostFocus;
                    break;
                case 42:
                    this.ActivationDirectChoiceButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ActivationDirectChoiceButton).Click += this.ChooseDirectClick;
                    ((global::Microsoft.UI.Xaml.UIElement)this.ActivationDirectChoiceButton).GotFocus += this.ActivationServiceChoiceGotFocus;
                    ((global::Microsoft.UI.Xaml.UIElement)this.ActivationDirectChoiceButton).LostFocus += this.ActivationServiceChoiceLostFocus;
                    break;
                case 43:
                    this.PlayerViewport = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.PlayerViewport).PointerMoved += this.PlayerPointerMoved;
                    break;
                case 44:
                    this.PlayerBufferingOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 45:
                    this.LiveBufferingOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 46:
                    this.SportsWebHint = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 47:
                    this.SportsPointerFocusTarget = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.SportsPointerFocusTarget).KeyDown += this.SportsPointerKeyDown;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsPointerFocusTarget).Click += this.SportsPointerClick;
                    break;
                case 48:
                    this.WatchNextButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WatchNextButton).Click += this.WatchNextClick;
                    break;
                case 49:
                    this.LiveRemoteFocusTarget = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    break;
                case 50:
                    this.PlayerTopChrome = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.PlayerTopChrome).PointerMoved += this.PlayerPointerMoved;
                    break;
                case 51:
                    this.PlayerChrome = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.PlayerChrome).PointerMoved += this.PlayerPointerMoved;
                    break;
                case 52:
                    this.ActivePartyBadge = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 53:
                    this.LivePlayerGuideOverlay = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 54:
                    this.LiveReplayOffer = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 55:
                    this.LiveReplayTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 56:
                    this.LiveReplayMetadata = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 57:
                    this.LiveReplayWatchButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LiveReplayWatchButton).Click += this.LiveReplayWatchClick;
                    break;
                case 58:
                    this.LiveReplayContinueButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LiveReplayContinueButton).Click += this.LiveReplayContinueClick;
                    break;
                case 59:
                    this.LiveReplayPoster = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 60:
                    this.LiveReplayPosterFallback = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 61:
                    this.LiveGuideOverlayStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 62:
                    this.LiveGuideOverlayWatchButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LiveGuideOverlayWatchButton).Click += this.LiveGuideWatchSelectedClick;
                    break;
                case 63:
                    this.LiveGuideOverlayNow = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 64:
                    this.LiveGuideOverlayPrograms = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.LiveGuideOverlayPrograms).ItemClick += this.LiveGuideProgramInvoked;
                    break;
                case 66:
                    this.LiveGuideOverlayChannels = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.LiveGuideOverlayChannels).ItemClick += this.LiveGuideChannelInvoked;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.LiveGuideOverlayChannels).SelectionChanged += this.LiveGuideChannelSelected;
                    break;
                case 68:
                    this.LiveGuideOverlayCategories = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.LiveGuideOverlayCategories).ItemClick += this.LiveGuideCategoryInvoked;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.LiveGuideOverlayCategories).SelectionChanged += this.LiveGuideCategorySelected;
                    break;
                case 70:
                    this.LiveGuideSearchBox = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    this.LiveGuideSearchBox.TextChanged += this.LiveGuideSearchChanged;
                    break;
                case 71:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CloseLivePlayerGuideClick;
                    break;
                case 72:
                    this.LiveGuideOverlayHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 73:
                    this.ActivePartyCode = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 74:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SyncParty;
                    break;
                case 75:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.LeaveParty;
                    break;
                case 76:
                    this.PlayerTransportBar = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 77:
                    this.VodTimeline = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 78:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SkipBackward;
                    break;
                case 79:
                    this.PlayerPlayPauseButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PlayerPlayPauseButton).Click += this.TogglePause;
                    break;
                case 80:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SkipForward;
                    break;
                case 81:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SkipBackwardThirty;
                    break;
                case 82:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SkipForwardThirty;
                    break;
                case 83:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.StopPlayback;
                    break;
                case 84:
                    this.SubtitlePicker = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SubtitlePicker).SelectionChanged += this.SubtitleTrackChanged;
                    this.SubtitlePicker.DropDownClosed += this.PlayerPickerClosed;
                    break;
                case 85:
                    this.AudioPicker = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.AudioPicker).SelectionChanged += this.AudioTrackChanged;
                    this.AudioPicker.DropDownClosed += this.PlayerPickerClosed;
                    break;
                case 86:
                    this.FullscreenPlayerButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.FullscreenPlayerButton).Click += this.OpenCastPicker;
                    break;
                case 87:
                    this.PlaybackElapsed = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 88:
                    this.PlaybackSeek = target.As<global::Microsoft.UI.Xaml.Controls.Slider>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.PlaybackSeek).ValueChanged += this.SeekValueChanged;
                    ((global::Microsoft.UI.Xaml.UIElement)this.PlaybackSeek).PointerPressed += this.SeekPointerPressed;
                    ((global::Microsoft.UI.Xaml.UIElement)this.PlaybackSeek).PointerReleased += this.SeekPointerReleased;
                    ((global::Microsoft.UI.Xaml.UIElement)this.PlaybackSeek).KeyUp += this.SeekKeyReleased;
                    break;
                case 89:
                    this.PlaybackDuration = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 90:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.OpenBotProtocolPanel;
                    break;
                case 91:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SaveCurrentVodOffline;
                    break;
                case 92:
                    this.PlayerStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 93:
                    this.RevealControlsButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RevealControlsButton).Click += this.RevealPlayerControls;
                    break;
                case 94:
                    this.NowPlaying = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 95:
                    this.PlayerCloseButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PlayerCloseButton).Click += this.StopPlayback;
                    break;
                case 96:
                    this.LiveGlassSpinner = target.As<global::Microsoft.UI.Xaml.Controls.Canvas>();
                    break;
                case 97:
                    this.PlayerBufferingRing = target.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>();
                    break;
                case 98:
                    this.PlayerBufferingLabel = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 99:
                    this.BotDownloadStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 100:
                    this.BotDownloadProgress = target.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>();
                    break;
                case 101:
                    this.BotDownloadCancelButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BotDownloadCancelButton).Click += this.CancelBotDownloadClicked;
                    break;
                case 102:
                    this.BotDownloadCloseButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BotDownloadCloseButton).Click += this.CloseBotDownloadClicked;
                    break;
                case 103:
                    this.BotOverlayTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 104:
                    this.BotOverlaySubtitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 105:
                    this.BotSearchStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 106:
                    this.BotReleaseList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.BotReleaseList).ItemClick += this.BotReleaseClicked;
                    ((global::Microsoft.UI.Xaml.UIElement)this.BotReleaseList).KeyDown += this.BotReleaseKeyDown;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.BotReleaseList).SelectionChanged += this.BotReleaseSelected;
                    break;
                case 107:
                    this.BotCancelButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BotCancelButton).Click += this.CloseBotOverlay;
                    break;
                case 108:
                    this.BotVideoList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.BotVideoList).SelectionChanged += this.BotVideoSelected;
                    break;
                case 109:
                    this.BotPlayFileButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BotPlayFileButton).Click += this.PlaySelectedBotFile;
                    break;
                case 110:
                    this.BotBufferRing = target.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>();
                    break;
                case 111:
                    this.BotSearchProgress = target.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>();
                    break;
                case 112:
                    this.BotPlaybackStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 114:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PlayBotReleaseClicked;
                    break;
                case 115:
                    global::Microsoft.UI.Xaml.Controls.Button downloadBotButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)downloadBotButton).Click += this.DownloadBotReleaseClicked;
                    ((global::Microsoft.UI.Xaml.FrameworkElement)downloadBotButton).Loaded += this.DownloadBotButtonLoaded;
                    break;
                case 116:
                    this.PersonScroller = target.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>();
                    break;
                case 117:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PersonBackClick;
                    break;
                case 118:
                    this.PersonStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 119:
                    this.PersonActingMoviesSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 120:
                    this.PersonActingTelevisionSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 121:
                    this.PersonCrewMoviesSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 122:
                    this.PersonCrewTelevisionSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 123:
                    this.PersonCrewTelevisionTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 124:
                    this.PersonCrewTelevision = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.PersonCrewTelevision).ItemClick += this.PersonTitleClicked;
                    break;
                case 126:
                    this.PersonCrewMoviesTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 127:
                    this.PersonCrewMovies = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.PersonCrewMovies).ItemClick += this.PersonTitleClicked;
                    break;
                case 129:
                    this.PersonActingTelevisionTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 130:
                    this.PersonActingTelevision = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.PersonActingTelevision).ItemClick += this.PersonTitleClicked;
                    break;
                case 132:
                    this.PersonActingMoviesTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 133:
                    this.PersonActingMovies = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.PersonActingMovies).ItemClick += this.PersonTitleClicked;
                    break;
                case 135:
                    this.PersonName = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 136:
                    this.PersonDepartment = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 137:
                    this.PersonFacts = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 138:
                    this.PersonBiography = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 139:
                    this.PersonBioToggle = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PersonBioToggle).Click += this.PersonBioToggleClick;
                    break;
                case 140:
                    this.PersonPortrait = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 141:
                    this.DetailsScroller = target.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>();
                    break;
                case 142:
                    this.DetailsPartyButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DetailsPartyButton).Click += this.DetailsPartyClick;
                    break;
                case 143:
                    this.DetailsPlayerPanel = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 144:
                    this.DetailsEpisodesSection = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 145:
                    this.DetailsCastHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 146:
                    this.DetailsCast = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.DetailsCast).ItemClick += this.PersonCardClicked;
                    break;
                case 147:
                    this.DetailsCrewHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 148:
                    this.DetailsCrew = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.DetailsCrew).ItemClick += this.PersonCardClicked;
                    break;
                case 149:
                    this.DetailsMoreTitles = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.DetailsMoreTitles).ItemClick += this.RelatedTitleClick;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.DetailsMoreTitles).SelectionChanged += this.DetailsRelatedSelected;
                    break;
                case 150:
                    this.DetailsStoryCard = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DetailsStoryCard).Click += this.DetailsStoryClick;
                    break;
                case 151:
                    this.DetailsMetadataStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 152:
                    this.DetailsExtraMetadata = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 153:
                    this.DetailsFullDescription = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 157:
                    this.DetailsEpisodesStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 158:
                    this.BotEpisodePicker = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                    break;
                case 159:
                    this.BotManualEpisode = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 160:
                    this.BotEpisodeButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BotEpisodeButton).Click += this.StartBotEpisode;
                    break;
                case 161:
                    this.DetailsEpisodeList = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.DetailsEpisodeList).ItemClick += this.DetailsEpisodeClicked;
                    ((global::Microsoft.UI.Xaml.UIElement)this.DetailsEpisodeList).KeyDown += this.DetailsEpisodeKeyDown;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.DetailsEpisodeList).SelectionChanged += this.DetailsEpisodeSelected;
                    break;
                case 163:
                    this.BotSeasonBox = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    break;
                case 164:
                    this.BotEpisodeBox = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    break;
                case 165:
                    this.DetailsSeasonPicker = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.DetailsSeasonPicker).SelectionChanged += this.DetailsSeasonChanged;
                    break;
                case 166:
                    this.DetailsSpecialsButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DetailsSpecialsButton).Click += this.DetailsToggleSpecials;
                    break;
                case 167:
                    this.DetailsPlayerStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 168:
                    this.DeepLinkDrawer = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 169:
                    this.DeepLinkSources = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.DeepLinkSources).ItemClick += this.DeepLinkSourceClicked;
                    break;
                case 171:
                    this.DeepLinkLoading = target.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>();
                    break;
                case 172:
                    this.DeepLinkStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 173:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CollapseDeepLinkClick;
                    break;
                case 174:
                    this.DetailsSmartScanButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DetailsSmartScanButton).Click += this.DetailsSmartScanClick;
                    break;
                case 175:
                    this.DetailsDeepSearchButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DetailsDeepSearchButton).Click += this.StartDeepFromDetails;
                    break;
                case 176:
                    this.DetailsPlayerChoices = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 177:
                    this.DetailsArtwork = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 178:
                    this.DetailsType = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 179:
                    this.DetailsTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 180:
                    this.DetailsMetadata = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 181:
                    this.DetailsGenres = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 182:
                    this.DetailsTagline = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 183:
                    this.DetailsSynopsis = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 184:
                    this.DetailsWatchProgressText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 185:
                    this.DetailsWatchProgressBar = target.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>();
                    break;
                case 186:
                    this.DetailsResumeInfo = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 187:
                    this.DetailsPlaybackHint = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 188:
                    this.DetailsPlayButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DetailsPlayButton).Click += this.DetailsPlayClick;
                    break;
                case 189:
                    this.DetailsFavoriteButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DetailsFavoriteButton).Click += this.DetailsFavoriteClick;
                    break;
                case 190:
                    this.DetailsReleaseReminderButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DetailsReleaseReminderButton).Click += this.ToggleReleaseReminder;
                    break;
                case 191:
                    this.DetailsPageCrumb = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 192:
                    this.DetailsSectionType = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 193:
                    this.DetailsBackButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DetailsBackButton).Click += this.CloseVodDetails;
                    break;
                case 194:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.DetailsOverviewClick;
                    break;
                case 195:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.DetailsEpisodesClick;
                    break;
                case 196:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.DetailsCastCrewClick;
                    break;
                case 197:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.DetailsMoreTitlesClick;
                    break;
                case 198:
                    this.ProfileStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 199:
                    this.ManageProfilesButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ManageProfilesButton).Click += this.ToggleProfileManagementClick;
                    break;
                case 200:
                    this.ProfileManageActions = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 201:
                    this.ProfileManageHint = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 202:
                    this.EditProfileButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.EditProfileButton).Click += this.EditProfileClick;
                    break;
                case 203:
                    this.DeleteProfileButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DeleteProfileButton).Click += this.DeleteProfileClick;
                    break;
                case 204:
                    this.RefreshProfilesButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RefreshProfilesButton).Click += this.RefreshProfilesClick;
                    break;
                case 205:
                    this.AccountSummary = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 206:
                    this.ProfileList = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.ProfileList).ItemClick += this.ProfileItemClick;
                    break;
                case 207:
                    this.AddRoundProfileButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AddRoundProfileButton).Click += this.CreateProfileClick;
                    break;
                case 209:
                    this.ProfileGearButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ProfileGearButton).Click += this.ToggleProfileManagementClick;
                    break;
                case 210:
                    this.ProfileClock = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 211:
                    this.ProfileDate = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 212:
                    this.HomeCinematicBackdrop = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 213:
                    this.UtilityBar = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 214:
                    this.MainContent = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 215:
                    this.Footer = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 216:
                    this.PrivateBrowserPane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 217:
                    this.HomePane = target.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>();
                    break;
                case 218:
                    this.LivePane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.LivePane).SizeChanged += this.LiveGuidePaneResized;
                    ((global::Microsoft.UI.Xaml.UIElement)this.LivePane).PreviewKeyDown += this.GuidePaneKeyDown;
                    break;
                case 219:
                    this.VodPane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 220:
                    this.SportsHubPane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 221:
                    this.BotPane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 222:
                    this.SearchPane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 223:
                    this.PartyPane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 224:
                    this.SavedPane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 225:
                    this.NoticesPane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 226:
                    this.SupportPane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 227:
                    this.SettingsPane = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 228:
                    this.SettingsActionStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 229:
                    this.SettingsPlaybackGroup = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 230:
                    this.SettingsLibraryGroup = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 231:
                    this.SettingsDownloadsGroup = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 232:
                    this.SettingsNoticesGroup = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 233:
                    this.SettingsSystemGroup = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 234:
                    this.SettingsDeviceIdentity = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 235:
                    this.SettingsDeviceLocality = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 236:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsCheckDeviceLocation;
                    break;
                case 237:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsCheckUpdates;
                    break;
                case 238:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsAbout;
                    break;
                case 239:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsOpenSupport;
                    break;
                case 240:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsOpenParty;
                    break;
                case 241:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsDiagnostics;
                    break;
                case 242:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SignOut;
                    break;
                case 243:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsOpenNotifications;
                    break;
                case 244:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.ChooseDownloadFolder;
                    break;
                case 245:
                    this.DownloadStoragePath = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 246:
                    this.DownloadStorageFree = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 247:
                    this.SettingsDownloadProgress = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 248:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CancelVodFileDownload;
                    break;
                case 249:
                    this.SettingsDownloadList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SettingsDownloadList).ItemClick += this.DownloadedItemClicked;
                    break;
                case 251:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PlayDownloadedItem;
                    break;
                case 252:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.RemoveDownloadedItem;
                    break;
                case 253:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsSwitchProfile;
                    break;
                case 254:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsClearContinue;
                    break;
                case 255:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsClearRecent;
                    break;
                case 256:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsClearFavorites;
                    break;
                case 257:
                    this.SettingsSmartAdClose = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.SettingsSmartAdClose.Toggled += this.SettingsAdCloseToggled;
                    break;
                case 258:
                    this.SettingsTrailerSound = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.SettingsTrailerSound.Toggled += this.SettingsSoundToggled;
                    break;
                case 259:
                    this.SettingsTrailerPreviews = target.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>();
                    this.SettingsTrailerPreviews.Toggled += this.SettingsPreviewToggled;
                    break;
                case 260:
                    this.SettingsActiveProfile = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 261:
                    this.SettingsGroupPlaybackButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsGroupPlaybackButton).Click += this.ChangeSettingsGroup;
                    break;
                case 262:
                    this.SettingsGroupLibraryButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsGroupLibraryButton).Click += this.ChangeSettingsGroup;
                    break;
                case 263:
                    this.SettingsGroupDownloadsButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsGroupDownloadsButton).Click += this.ChangeSettingsGroup;
                    break;
                case 264:
                    this.SettingsGroupNoticesButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsGroupNoticesButton).Click += this.ChangeSettingsGroup;
                    break;
                case 265:
                    this.SettingsGroupSystemButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsGroupSystemButton).Click += this.ChangeSettingsGroup;
                    break;
                case 266:
                    this.SupportStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 267:
                    this.SupportFeedback = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 268:
                    this.SupportCode = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 269:
                    this.SupportSessionState = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 270:
                    this.SupportBusyRing = target.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>();
                    break;
                case 271:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SupportCloseClick;
                    break;
                case 272:
                    this.SupportStartButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SupportStartButton).Click += this.SupportStartClick;
                    break;
                case 273:
                    this.SupportApproveButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SupportApproveButton).Click += this.SupportApproveClick;
                    break;
                case 274:
                    this.SupportDenyButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SupportDenyButton).Click += this.SupportDenyClick;
                    break;
                case 275:
                    this.SupportEndButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SupportEndButton).Click += this.SupportEndClick;
                    break;
                case 276:
                    this.NoticeList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    break;
                case 278:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.ReloadNotifications;
                    break;
                case 279:
                    this.SavedStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 280:
                    this.SavedDownloadSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 281:
                    this.SavedFeatureSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 282:
                    this.SavedLiveSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 283:
                    this.SavedChannelHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 284:
                    this.SavedChannelList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SavedChannelList).ItemClick += this.SavedLiveClick;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SavedChannelList).SelectionChanged += this.SavedChannelSelected;
                    break;
                case 286:
                    this.SavedSeriesShelf = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.SavedSeriesShelf).PointerWheelChanged += this.CatalogShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.SavedSeriesShelf).KeyDown += this.CatalogShelfKeyDown;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SavedSeriesShelf).ItemClick += this.SavedShelfItemClick;
                    break;
                case 288:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 289:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 290:
                    this.SavedMovieShelf = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.SavedMovieShelf).PointerWheelChanged += this.CatalogShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.SavedMovieShelf).KeyDown += this.CatalogShelfKeyDown;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SavedMovieShelf).ItemClick += this.SavedShelfItemClick;
                    break;
                case 292:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 293:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 294:
                    this.SavedContinueShelf = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.SavedContinueShelf).PointerWheelChanged += this.CatalogShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.SavedContinueShelf).KeyDown += this.CatalogShelfKeyDown;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SavedContinueShelf).ItemClick += this.SavedShelfItemClick;
                    break;
                case 296:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 297:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 298:
                    this.SavedList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.SavedList).PointerWheelChanged += this.CatalogShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.SavedList).KeyDown += this.CatalogShelfKeyDown;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SavedList).ItemClick += this.SavedTitleClick;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SavedList).SelectionChanged += this.SavedSelected;
                    break;
                case 300:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 301:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 302:
                    this.SavedDownloadList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SavedDownloadList).ItemClick += this.DownloadedItemClicked;
                    break;
                case 304:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PlayDownloadedItem;
                    break;
                case 305:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.RemoveDownloadedItem;
                    break;
                case 306:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.OpenDownloadsSettings;
                    break;
                case 307:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SavedTabClick;
                    break;
                case 308:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SavedTabClick;
                    break;
                case 309:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SavedTabClick;
                    break;
                case 310:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SavedTabClick;
                    break;
                case 311:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SavedTabClick;
                    break;
                case 312:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SavedTabClick;
                    break;
                case 313:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SavedTabClick;
                    break;
                case 314:
                    this.SavedContinueCount = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 315:
                    this.SavedLiveCount = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 316:
                    this.SavedSeriesCount = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 317:
                    this.SavedMovieCount = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 318:
                    this.PartyState = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 319:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SyncParty;
                    break;
                case 320:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.LeaveParty;
                    break;
                case 321:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CreateParty;
                    break;
                case 322:
                    this.InviteEntry = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    break;
                case 323:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.JoinParty;
                    break;
                case 324:
                    this.SearchVodList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.SearchVodList).PointerWheelChanged += this.CatalogShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.SearchVodList).KeyDown += this.CatalogShelfKeyDown;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SearchVodList).ItemClick += this.SearchTitleClick;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SearchVodList).SelectionChanged += this.UnifiedVodSelected;
                    break;
                case 325:
                    this.SearchChannelList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SearchChannelList).SelectionChanged += this.UnifiedChannelSelected;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SearchChannelList).ItemClick += this.SearchChannelClick;
                    break;
                case 328:
                    this.SearchResultsLabel = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 329:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 330:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 331:
                    this.SearchFeedbackText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 332:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.UnifiedScopeClick;
                    break;
                case 333:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.UnifiedScopeClick;
                    break;
                case 334:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.UnifiedScopeClick;
                    break;
                case 335:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.UnifiedScopeClick;
                    break;
                case 336:
                    this.UnifiedSearchBox = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.UnifiedSearchBox).KeyDown += this.UnifiedSearchKey;
                    this.UnifiedSearchBox.TextChanged += this.UnifiedSearchChanged;
                    break;
                case 337:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.UnifiedSearchClick;
                    break;
                case 338:
                    this.BotCatalogFilter = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    this.BotCatalogFilter.TextChanged += this.BotCatalogFilterChanged;
                    break;
                case 339:
                    this.BotCatalogList = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.BotCatalogList).SelectionChanged += this.BotCatalogChosen;
                    break;
                case 340:
                    this.BotLandingStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 342:
                    this.SportsTickerBar = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 343:
                    this.SportsScoresView = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 344:
                    this.SportsBotView = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 345:
                    this.SportsReplayView = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 346:
                    this.SportsMatchupButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsMatchupButton).Click += this.SportsMatchupClick;
                    break;
                case 347:
                    this.SportsPlayBestButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsPlayBestButton).Click += this.SportsPlayBestClick;
                    break;
                case 348:
                    this.SportsWatchButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsWatchButton).Click += this.SportsWatchClick;
                    break;
                case 349:
                    this.SportsReplayAction = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsReplayAction).Click += this.SportsSelectedReplayClick;
                    break;
                case 350:
                    this.SportsSelectedMatchup = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 351:
                    this.SportsSelectedStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 352:
                    this.SportsFooterAwayLogo = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 353:
                    this.SportsFooterHomeLogo = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 354:
                    this.SportsReplayStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 355:
                    this.SportsReplayList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SportsReplayList).ItemClick += this.SportsReplayChosen;
                    break;
                case 357:
                    this.SportsReplaySearch = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    this.SportsReplaySearch.TextChanged += this.SportsReplaySearchChanged;
                    break;
                case 358:
                    this.SportsReplaySport = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SportsReplaySport).SelectionChanged += this.SportsReplayFilterChanged;
                    break;
                case 359:
                    this.SportsReplayType = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SportsReplayType).SelectionChanged += this.SportsReplayFilterChanged;
                    break;
                case 360:
                    this.SportsBotStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 361:
                    this.SportsBotSourceList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SportsBotSourceList).ItemClick += this.SportsSourceChosen;
                    break;
                case 363:
                    this.SportsBotLeaguePicker = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SportsBotLeaguePicker).SelectionChanged += this.SportsBotLeagueChanged;
                    break;
                case 364:
                    this.SportsBotSearch = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    this.SportsBotSearch.TextChanged += this.SportsBotSearchChanged;
                    break;
                case 365:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SportsShowM3uClick;
                    break;
                case 366:
                    this.SportsGamesList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.SportsGamesList).ItemClick += this.SportsGameClicked;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SportsGamesList).SelectionChanged += this.SportsGameSelected;
                    break;
                case 368:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SportsRowWatchClicked;
                    break;
                case 369:
                    this.SportsGamesCount = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 370:
                    this.SportsFilterLive = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsFilterLive).Click += this.SportsLiveClick;
                    break;
                case 371:
                    this.SportsFilterUpcoming = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsFilterUpcoming).Click += this.SportsUpcomingClick;
                    break;
                case 372:
                    this.SportsFilterFinal = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsFilterFinal).Click += this.SportsFinalClick;
                    break;
                case 373:
                    this.SportsScoresFilters = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 374:
                    this.SportsLiveTicker = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 375:
                    this.SportsTickerCount = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 376:
                    this.SportsHubScoresButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsHubScoresButton).Click += this.SportsShowScoresClick;
                    break;
                case 377:
                    this.SportsHubBotButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsHubBotButton).Click += this.SportsShowBotClick;
                    break;
                case 378:
                    this.SportsHubReplayButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SportsHubReplayButton).Click += this.SportsShowReplaysClick;
                    break;
                case 379:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SportsOpenGuideClick;
                    break;
                case 380:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SportsRefreshClick;
                    break;
                case 381:
                    this.SportsHubStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 382:
                    this.CatalogVerticalScroll = target.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>();
                    break;
                case 383:
                    this.CatalogPageHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 384:
                    this.CatalogFeaturedSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 385:
                    this.CatalogRecentSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 386:
                    this.CatalogBrowseSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 387:
                    this.CatalogMoreSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 388:
                    this.CatalogFourthSection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 389:
                    this.CatalogHistorySection = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 390:
                    this.VodStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 391:
                    this.CatalogFeaturedArt = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 392:
                    this.CatalogFeatureLabel = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 393:
                    this.CatalogFeaturedTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 394:
                    this.CatalogFeaturedMeta = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 395:
                    this.CatalogFeaturedSynopsis = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 396:
                    this.VodSearchBox = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    break;
                case 397:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.VodSearchClick;
                    break;
                case 398:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.VodReload;
                    break;
                case 399:
                    this.CatalogHistoryShelf = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.CatalogHistoryShelf).SelectionChanged += this.CatalogShelfSelectionChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.CatalogHistoryShelf).ItemClick += this.CatalogShelfItemClick;
                    ((global::Microsoft.UI.Xaml.UIElement)this.CatalogHistoryShelf).PointerWheelChanged += this.CatalogShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.CatalogHistoryShelf).KeyDown += this.CatalogShelfKeyDown;
                    break;
                case 400:
                    ((global::Microsoft.UI.Xaml.UIElement)(target.As<global::Microsoft.UI.Xaml.Controls.Grid>())).PointerEntered += this.CatalogPosterPointerEntered;
                    break;
                case 401:
                    this.CatalogHistoryHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 402:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 403:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 404:
                    this.CatalogFourthShelf = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.CatalogFourthShelf).SelectionChanged += this.CatalogShelfSelectionChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.CatalogFourthShelf).ItemClick += this.CatalogShelfItemClick;
                    ((global::Microsoft.UI.Xaml.UIElement)this.CatalogFourthShelf).PointerWheelChanged += this.CatalogShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.CatalogFourthShelf).KeyDown += this.CatalogShelfKeyDown;
                    break;
                case 405:
                    ((global::Microsoft.UI.Xaml.UIElement)(target.As<global::Microsoft.UI.Xaml.Controls.Grid>())).PointerEntered += this.CatalogPosterPointerEntered;
                    break;
                case 406:
                    this.CatalogFourthHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 407:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 408:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 409:
                    this.CatalogMoreShelf = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.CatalogMoreShelf).SelectionChanged += this.CatalogShelfSelectionChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.CatalogMoreShelf).ItemClick += this.CatalogShelfItemClick;
                    ((global::Microsoft.UI.Xaml.UIElement)this.CatalogMoreShelf).PointerWheelChanged += this.CatalogShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.CatalogMoreShelf).KeyDown += this.CatalogShelfKeyDown;
                    break;
                case 410:
                    ((global::Microsoft.UI.Xaml.UIElement)(target.As<global::Microsoft.UI.Xaml.Controls.Grid>())).PointerEntered += this.CatalogPosterPointerEntered;
                    break;
                case 411:
                    this.CatalogMoreHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 412:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 413:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 414:
                    this.CatalogBrowseShelf = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.CatalogBrowseShelf).SelectionChanged += this.CatalogShelfSelectionChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.CatalogBrowseShelf).ItemClick += this.CatalogShelfItemClick;
                    ((global::Microsoft.UI.Xaml.UIElement)this.CatalogBrowseShelf).PointerWheelChanged += this.CatalogShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.CatalogBrowseShelf).KeyDown += this.CatalogShelfKeyDown;
                    break;
                case 415:
                    ((global::Microsoft.UI.Xaml.UIElement)(target.As<global::Microsoft.UI.Xaml.Controls.Grid>())).PointerEntered += this.CatalogPosterPointerEntered;
                    break;
                case 416:
                    this.CatalogBrowseHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 417:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 418:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 419:
                    this.CatalogRecentShelf = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.CatalogRecentShelf).SelectionChanged += this.CatalogShelfSelectionChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.CatalogRecentShelf).ItemClick += this.CatalogShelfItemClick;
                    ((global::Microsoft.UI.Xaml.UIElement)this.CatalogRecentShelf).PointerWheelChanged += this.CatalogShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.CatalogRecentShelf).KeyDown += this.CatalogShelfKeyDown;
                    break;
                case 420:
                    ((global::Microsoft.UI.Xaml.UIElement)(target.As<global::Microsoft.UI.Xaml.Controls.Grid>())).PointerEntered += this.CatalogPosterPointerEntered;
                    break;
                case 421:
                    this.CatalogRecentHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 422:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 423:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 424:
                    this.CatalogGridHeading = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 425:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 426:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogShelfArrowClick;
                    break;
                case 427:
                    this.CatalogMovieGenreFilter = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 428:
                    this.CatalogSeriesYearFilter = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 429:
                    this.CatalogFilterTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 430:
                    this.CatalogAllYears = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CatalogAllYears).Click += this.CatalogYearClick;
                    break;
                case 431:
                    this.CatalogYears = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>();
                    break;
                case 432:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogYearClick;
                    break;
                case 433:
                    this.CatalogGenreTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 434:
                    this.CatalogAllGenres = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CatalogAllGenres).Click += this.CatalogGenreClick;
                    break;
                case 435:
                    this.CatalogGenres = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>();
                    break;
                case 436:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.CatalogGenreClick;
                    break;
                case 437:
                    this.VodList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.VodList).ItemClick += this.CatalogItemClick;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.VodList).SelectionChanged += this.VodSelected;
                    break;
                case 438:
                    ((global::Microsoft.UI.Xaml.UIElement)(target.As<global::Microsoft.UI.Xaml.Controls.Grid>())).PointerEntered += this.CatalogPosterPointerEntered;
                    break;
                case 439:
                    this.CatalogBackdropImage = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 440:
                    this.CatalogTrailerHost = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 441:
                    this.GuideScopeButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.GuideScopeButton).Click += this.GuideCategoriesClick;
                    break;
                case 442:
                    this.ChannelList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ChannelList).SelectionChanged += this.ChannelSelected;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.ChannelList).ItemClick += this.GuideChannelInvoked;
                    ((global::Microsoft.UI.Xaml.UIElement)this.ChannelList).GotFocus += this.GuideItemFocused;
                    break;
                case 443:
                    this.ChannelSearch = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    this.ChannelSearch.TextChanged += this.ChannelSearchChanged;
                    break;
                case 444:
                    this.GuideActions = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 445:
                    this.GuideWatchButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.GuideWatchButton).Click += this.WatchCurrentChannelClick;
                    break;
                case 446:
                    this.GuideFavoriteButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.GuideFavoriteButton).Click += this.FavoriteCurrentChannel;
                    break;
                case 447:
                    this.GuideReminderButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.GuideReminderButton).Click += this.LiveReminderClick;
                    break;
                case 448:
                    this.GuideSelectedChannel = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 449:
                    this.GuideNowTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 450:
                    this.GuideNextTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 451:
                    this.GuideNowProgress = target.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>();
                    break;
                case 452:
                    this.GuideSelectedLogo = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 454:
                    this.LiveGuideStatusText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 455:
                    this.GuideTicksCanvas = target.As<global::Microsoft.UI.Xaml.Controls.Canvas>();
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.GuideTicksCanvas).SizeChanged += this.GuideTicksResized;
                    break;
                case 456:
                    this.GuideSlot0 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 457:
                    this.GuideSlot1 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 458:
                    this.GuideSlot2 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 459:
                    this.GuideSlot3 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 460:
                    this.GuideSlot4 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 461:
                    this.GuideNowLine = target.As<global::Microsoft.UI.Xaml.Shapes.Rectangle>();
                    break;
                case 462:
                    this.GuideNowBadge = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 463:
                    this.GuideNowBadgeText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 464:
                    this.GuideScopeTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 465:
                    this.GuideTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 466:
                    this.GuideCurrentStamp = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 467:
                    this.HomeServiceBanner = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 468:
                    this.HomeHero = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 469:
                    this.HomeContinueShelf = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                    break;
                case 470:
                    this.HomeRecommendedList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.HomeRecommendedList).SelectionChanged += this.HomePosterSelectionChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.HomeRecommendedList).ItemClick += this.HomeRecommendedInvoked;
                    ((global::Microsoft.UI.Xaml.UIElement)this.HomeRecommendedList).PointerWheelChanged += this.HomeShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.HomeRecommendedList).KeyDown += this.HomeShelfKeyDown;
                    ((global::Microsoft.UI.Xaml.UIElement)this.HomeRecommendedList).GotFocus += this.HomeShelfGotFocus;
                    break;
                case 471:
                    this.HomeChannelList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.HomeChannelList).SelectionChanged += this.HomeChannelFocusChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.HomeChannelList).ItemClick += this.HomeChannelInvoked;
                    ((global::Microsoft.UI.Xaml.UIElement)this.HomeChannelList).PointerWheelChanged += this.HomeShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.HomeChannelList).KeyDown += this.HomeShelfKeyDown;
                    ((global::Microsoft.UI.Xaml.UIElement)this.HomeChannelList).GotFocus += this.HomeShelfGotFocus;
                    break;
                case 473:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.HomeShelfArrowClick;
                    break;
                case 474:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.HomeShelfArrowClick;
                    break;
                case 475:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.Navigate;
                    break;
                case 476:
                    ((global::Microsoft.UI.Xaml.UIElement)(target.As<global::Microsoft.UI.Xaml.Controls.Grid>())).PointerEntered += this.HomePosterPointerEntered;
                    break;
                case 477:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.HomeShelfArrowClick;
                    break;
                case 478:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.HomeShelfArrowClick;
                    break;
                case 479:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.Navigate;
                    break;
                case 480:
                    this.ContinueList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ContinueList).SelectionChanged += this.HomeContinueFocusChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.ContinueList).ItemClick += this.HomeContinueInvoked;
                    ((global::Microsoft.UI.Xaml.UIElement)this.ContinueList).PointerWheelChanged += this.HomeShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.ContinueList).KeyDown += this.HomeShelfKeyDown;
                    ((global::Microsoft.UI.Xaml.UIElement)this.ContinueList).GotFocus += this.HomeShelfGotFocus;
                    break;
                case 481:
                    ((global::Microsoft.UI.Xaml.UIElement)(target.As<global::Microsoft.UI.Xaml.Controls.Border>())).PointerEntered += this.HomePosterPointerEntered;
                    break;
                case 482:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.HomeShelfArrowClick;
                    break;
                case 483:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.HomeShelfArrowClick;
                    break;
                case 484:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.Navigate;
                    break;
                case 485:
                    this.HomeVodList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.HomeVodList).SelectionChanged += this.HomePosterSelectionChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.HomeVodList).ItemClick += this.HomeVodInvoked;
                    ((global::Microsoft.UI.Xaml.UIElement)this.HomeVodList).PointerWheelChanged += this.HomeShelfWheel;
                    ((global::Microsoft.UI.Xaml.UIElement)this.HomeVodList).KeyDown += this.HomeShelfKeyDown;
                    ((global::Microsoft.UI.Xaml.UIElement)this.HomeVodList).GotFocus += this.HomeShelfGotFocus;
                    break;
                case 486:
                    ((global::Microsoft.UI.Xaml.UIElement)(target.As<global::Microsoft.UI.Xaml.Controls.Grid>())).PointerEntered += this.HomePosterPointerEntered;
                    break;
                case 487:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.HomeShelfArrowClick;
                    break;
                case 488:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.HomeShelfArrowClick;
                    break;
                case 489:
                    this.HomeTrailerHost = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 490:
                    this.HomePreviewArt = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 491:
                    this.HomeFeaturedYear = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 492:
                    this.HomeFeaturedSynopsis = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 493:
                    this.HomeWatchNowButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.HomeWatchNowButton).Click += this.PlayFeaturedClick;
                    break;
                case 494:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.OpenFeaturedDetails;
                    break;
                case 495:
                    this.HomeFeaturedTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 496:
                    this.HomeFeaturedLogo = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    this.HomeFeaturedLogo.ImageOpened += this.HomeFeaturedLogoOpened;
                    this.HomeFeaturedLogo.ImageFailed += this.HomeFeaturedLogoFailed;
                    break;
                case 497:
                    this.PrivateBrowserProgress = target.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>();
                    break;
                case 498:
                    this.PrivateBrowserSiteLabel = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 499:
                    this.PrivateBrowserStatus = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 500:
                    this.PrivateBrowserDownloadsPanel = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 501:
                    this.PrivateBrowserHistoryPanel = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 502:
                    this.PrivateBrowserHistoryList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.PrivateBrowserHistoryList).ItemClick += this.PrivateBrowserHistoryItemClick;
                    break;
                case 503:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PrivateBrowserClearHistory;
                    break;
                case 504:
                    this.PrivateBrowserDownloadsList = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                    break;
                case 505:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PrivateBrowserClearDownloads;
                    break;
                case 506:
                    this.PrivateBrowserDownloadCount = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 507:
                    this.PrivateBrowserErrorPanel = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                    break;
                case 508:
                    this.PrivateBrowserTabs = target.As<global::Microsoft.UI.Xaml.Controls.TabView>();
                    this.PrivateBrowserTabs.AddTabButtonClick += this.PrivateBrowserAddTab;
                    this.PrivateBrowserTabs.TabCloseRequested += this.PrivateBrowserCloseTab;
                    this.PrivateBrowserTabs.SelectionChanged += this.PrivateBrowserTabSelectionChanged;
                    break;
                case 509:
                    this.PrivateBrowserViewport = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 510:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PrivateBrowserRetry;
                    break;
                case 511:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PrivateBrowserHome;
                    break;
                case 512:
                    this.PrivateBrowserErrorTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 513:
                    this.PrivateBrowserErrorDetails = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 514:
                    this.PrivateBrowserBackButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PrivateBrowserBackButton).Click += this.PrivateBrowserBack;
                    break;
                case 515:
                    this.PrivateBrowserForwardButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PrivateBrowserForwardButton).Click += this.PrivateBrowserForward;
                    break;
                case 516:
                    this.PrivateBrowserReloadButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PrivateBrowserReloadButton).Click += this.PrivateBrowserReload;
                    break;
                case 517:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PrivateBrowserHome;
                    break;
                case 518:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PrivateBrowserGo;
                    break;
                case 519:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PrivateBrowserShowDownloads;
                    break;
                case 520:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PrivateBrowserShowHistory;
                    break;
                case 521:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.PrivateBrowserClearAll;
                    break;
                case 522:
                    this.PrivateBrowserAddress = target.As<global::Microsoft.UI.Xaml.Controls.TextBox>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.PrivateBrowserAddress).KeyDown += this.PrivateBrowserAddressKeyDown;
                    break;
                case 523:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.Navigate;
                    break;
                case 524:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.Navigate;
                    break;
                case 525:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SwitchViewerClick;
                    break;
                case 526:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.Navigate;
                    break;
                case 527:
                    this.HeaderProfileAvatar = target.As<global::Microsoft.UI.Xaml.Media.ImageBrush>();
                    break;
                case 528:
                    this.HeaderClock = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 529:
                    this.HeaderDate = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 530:
                    this.PageTitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 531:
                    this.PageSubtitle = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 532:
                    this.HomeBackdropArtworkLayer = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                    break;
                case 533:
                    this.HomeFeaturedArt = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 534:
                    this.HomePosterFallbackArt = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 535:
                    this.OperatorLogo = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                    break;
                case 536:
                    this.OperatorName = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 537:
                    this.PlanText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 538:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<global::Microsoft.UI.Xaml.Controls.Button>())).Click += this.SettingsAbout;
                    break;
                case 539:
                    this.NavHome = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavHome).GotFocus += this.NavFocused;
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavHome).LostFocus += this.NavBlurred;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavHome).Click += this.Navigate;
                    break;
                case 540:
                    this.NavLive = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavLive).GotFocus += this.NavFocused;
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavLive).LostFocus += this.NavBlurred;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavLive).Click += this.Navigate;
                    break;
                case 541:
                    this.NavMovies = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavMovies).GotFocus += this.NavFocused;
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavMovies).LostFocus += this.NavBlurred;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavMovies).Click += this.Navigate;
                    break;
                case 542:
                    this.NavSeries = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavSeries).GotFocus += this.NavFocused;
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavSeries).LostFocus += this.NavBlurred;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavSeries).Click += this.Navigate;
                    break;
                case 543:
                    this.NavSports = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavSports).GotFocus += this.NavFocused;
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavSports).LostFocus += this.NavBlurred;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavSports).Click += this.Navigate;
                    break;
                case 544:
                    this.NavParty = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavParty).GotFocus += this.NavFocused;
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavParty).LostFocus += this.NavBlurred;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavParty).Click += this.Navigate;
                    break;
                case 545:
                    this.NavSaved = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavSaved).GotFocus += this.NavFocused;
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavSaved).LostFocus += this.NavBlurred;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavSaved).Click += this.Navigate;
                    break;
                case 546:
                    this.NavSearch = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavSearch).GotFocus += this.NavFocused;
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavSearch).LostFocus += this.NavBlurred;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavSearch).Click += this.Navigate;
                    break;
                case 547:
                    this.NavSettings = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavSettings).GotFocus += this.NavFocused;
                    ((global::Microsoft.UI.Xaml.UIElement)this.NavSettings).LostFocus += this.NavBlurred;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavSettings).Click += this.Navigate;
                    break;
                case 548:
                    this.NavPrivateBrowser = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavPrivateBrowser).Click += this.Navigate;
                    break;
                case 549:
                    this.NavTor = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.NavTor).Click += this.TorToggleClicked;
                    break;
                case 550:
                    this.NavTorIcon = target.As<global::Microsoft.UI.Xaml.Controls.FontIcon>();
                    break;
                case 551:
                    this.NavTorLabel = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
            }
            this._contentLoaded = true;
        }
    }
}

/*
 * Small nested helper classes that hold the state MainWindow's dialogs, WebView2 tabs and filters
 * need, so their event handlers and predicates can be attached as instance methods. Every
 * reference field starts as null! or empty, so a dialog helper's Owner, Dialog, lists and controls
 * must be filled in before its handlers are subscribed. The handlers write back into MainWindow's
 * private state, such as _guideScope, _privateBrowserHistory and _privateBrowserErrors. The
 * private browser handlers compare their Generation with _privateBrowserGeneration so events from
 * an earlier browser session are ignored. The matcher classes hold a value or snapshot and expose
 * bool methods used as filters.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Windows.System;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// State shared by the guide category dialog and its buttons. Buttons and Categories are read
    /// with the same index, so a button's position is also its category's position. CategoryChosen
    /// is set only when a category button, not the back key, closes the dialog.
    /// </summary>
    private sealed class GuideCategoryPicker
    {
        public MainWindow Owner = null!;
        public bool CategoryChosen;
        public ContentDialog Dialog = null!;
        public List<Button> Buttons = null!;
        public List<(string Scope, string Title)> Categories = null!;

        internal void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // FindIndex returns -1 when the current scope is not in the list, and Math.Max turns
            // that into 0 so focus falls back to the first button. Buttons must therefore hold at
            // least one entry.
            int index = Math.Max(0, Categories.FindIndex(c => c.Scope == Owner._guideScope));
            Buttons[index].Focus(FocusState.Programmatic);
            Buttons[index].StartBringIntoView();
        }
    }

    /// <summary>
    /// Per-button handler state for the category dialog. ItemIndex is the button's position in
    /// Picker.Buttons and drives the wraparound arrow navigation.
    /// </summary>
    private sealed class GuideCategoryButton
    {
        public Button Button = null!;
        public (string Scope, string Title) Category;
        public int ItemIndex;
        public GuideCategoryPicker Picker = null!;

        /// <summary>
        /// Both the background and the border brush are swapped, so the highlight follows keyboard
        /// focus through OnGotFocus and OnLostFocus rather than pointer hover.
        /// </summary>
        internal void SetFocused(bool focused)
        {
            Button.Background = focused ? GuideBrush(255, 139, 14, 235) : GuideBrush(255, 36, 47, 82);
            Button.BorderBrush = focused ? GuideBrush(255, 228, 183, 255) : GuideBrush(210, 155, 164, 202);
        }

        internal void OnGotFocus(object sender, RoutedEventArgs e)
        {
            SetFocused(true);
        }

        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            SetFocused(false);
        }

        /// <summary>
        /// The order matters. _guideScope and the header text change first, then ApplyChannelFilter
        /// reruns with the new scope. CategoryChosen is already true by the time Hide ends the
        /// dialog.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            Picker.Owner._guideScope = Category.Scope;
            Picker.Owner.GuideScopeTitle.Text = Category.Title;
            Picker.Owner.ApplyChannelFilter();
            Picker.CategoryChosen = true;
            Picker.Dialog.Hide();
        }

        internal void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            VirtualKey arrow = GuideArrow(e.Key);
            if (arrow is VirtualKey.Up or VirtualKey.Down)
            {
                int step = arrow == VirtualKey.Down ? 1 : -1;
                // Adding Count before the modulo keeps the index non-negative. With 5 buttons, Up
                // on index 0 gives (0 - 1 + 5) % 5 = 4, the last button, and Down on index 4 gives
                // (4 + 1 + 5) % 5 = 0, the first.
                Button next = Picker.Buttons[(ItemIndex + step + Picker.Buttons.Count) % Picker.Buttons.Count];
                next.Focus(FocusState.Programmatic);
                next.StartBringIntoView();
                // Marking the key handled stops it routing further, so focus is moved only by the
                // programmatic call above.
                e.Handled = true;
                return;
            }
            // The back key closes the dialog without setting CategoryChosen, so the scope and
            // filter stay as they were.
            if (IsGuideBackKey(e.Key))
            {
                Picker.Dialog.Hide();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Keeps programmes that overlap the span from Now to four hours later. For Now = 20:00, a
    /// 19:30–20:30 show passes. A show ending exactly at 20:00 is dropped, and so is one starting
    /// exactly at 24:00, because both bounds are strict.
    /// </summary>
    private sealed class GuideWindowFilter
    {
        public DateTimeOffset Now;

        internal bool IsInWindow(EpgEntry p)
        {
            return p.End > Now && p.Start < Now.AddHours(4);
        }
    }

    /// <summary>
    /// State for the Watch Party invite-code dialog. Every edit path, whether typed text or keypad
    /// button, goes through SetCode, so the field holds at most nine ASCII digits.
    /// </summary>
    private sealed class WatchPartyInviteDialog
    {
        public MainWindow Owner = null!;
        public TextBox Field = null!;
        public ContentDialog Dialog = null!;
        public TextBlock Error = null!;
        public Grid Keypad = null!;

        /// <summary>
        /// Any input is reduced to ASCII digits and cut to nine, so pasting "12a34 567890" yields
        /// "123456789". Text is written back only when it changed, which ends the loop with
        /// OnTextChanged after one pass, and the caret moves to the end. Join is enabled only at
        /// exactly nine digits, and each edit clears the previous error.
        /// </summary>
        internal void SetCode(string value)
        {
            string code = new(value.Where(char.IsAsciiDigit).Take(9).ToArray());
            if (Field.Text != code)
            {
                Field.Text = code;
                Field.SelectionStart = code.Length;
            }
            Dialog.IsPrimaryButtonEnabled = code.Length == 9;
            Error.Text = "";
        }

        internal void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            SetCode(Field.Text);
        }

        /// <summary>
        /// Builds one keypad button in the given grid cell, styled with the GCAction resource, and
        /// wires its click to the supplied action.
        /// </summary>
        internal void AddKey(string label, int row, int col, Action action)
        {
            Button button = new()
            {
                Content = label,
                MinHeight = 46,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Style = (Style)Application.Current.Resources["GCAction"]
            };
            button.Click += (_, _) => action();
            Grid.SetRow(button, row);
            Grid.SetColumn(button, col);
            Keypad.Children.Add(button);
        }

        internal void Backspace()
        {
            // An empty field stays empty instead of calling Substring with a length of -1.
            SetCode(Field.Text.Length <= 0 ? "" : Field.Text.Substring(0, Field.Text.Length - 1));
        }

        internal void AppendZero()
        {
            // As with the digit keys, a tenth digit is dropped by SetCode's nine-digit limit.
            SetCode(Field.Text + "0");
        }

        internal void Clear()
        {
            SetCode("");
        }

        /// <summary>
        /// The deferral keeps the dialog open while JoinPartyByInviteAsync runs. A non-null result
        /// is a message to show, so Cancel keeps the dialog open with it; a null result lets the
        /// dialog close. Exceptions are caught here because an async void method would otherwise
        /// raise them on the dispatcher.
        /// </summary>
        internal async void OnJoinClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                // Disabling Join stops repeat requests while the lookup is pending.
                Dialog.IsPrimaryButtonEnabled = false;
                Error.Text = Ui("Finding your party…");
                string? failure = await Owner.JoinPartyByInviteAsync(Field.Text);
                if (failure != null)
                {
                    args.Cancel = true;
                    Error.Text = failure;
                }
            }
            catch (Exception ex)
            {
                args.Cancel = true;
                Error.Text = Ui("Unable to join Watch Party: ") + SafeError(ex);
            }
            finally
            {
                // Join is re-enabled only if the field still holds nine digits. The deferral is
                // always completed so the dialog is never left waiting.
                Dialog.IsPrimaryButtonEnabled = Field.Text.Length == 9;
                deferral.Complete();
            }
        }
    }

    /// <summary>
    /// Handler state for one keypad digit. Number is appended through SetCode, so the nine-digit
    /// cap and the Join enable rule still apply.
    /// </summary>
    private sealed class WatchPartyInviteDigit
    {
        public string Number = "";
        public WatchPartyInviteDialog Invite = null!;

        internal void Append()
        {
            Invite.SetCode(Invite.Field.Text + Number);
        }
    }

    private sealed class VodCreditMatch
    {
        public bool IsSeries;
        public VodPersonFilmCredit Credit = null!;
        public ClientSession Session = null!;

        /// <summary>
        /// The kind (series or not) must equal IsSeries. Because &amp;&amp; binds tighter than ||,
        /// there are then two alternatives: ExternalId parses to the credit's Id, or the session is
        /// in DirectBrilaVan mode and the item's own Id equals it. A non-numeric ExternalId leaves
        /// only the direct-mode test.
        /// </summary>
        internal bool MatchesId(VodItem title)
        {
            return MainWindow.IsSeries(title) == IsSeries && (long.TryParse(title.ExternalId, out long id) && id == Credit.Id || Session.Mode == AccountMode.DirectBrilaVan && title.Id == Credit.Id);
        }

        internal bool MatchesTitle(VodItem title)
        {
            // Name-based match: the kind must agree and the title must equal the credit's title
            // ignoring case. The year must also be equal, unless the credit's year is blank, in
            // which case any year matches.
            return MainWindow.IsSeries(title) == IsSeries && title.Title.Equals(Credit.Title, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(Credit.Year) || title.Year == Credit.Year);
        }
    }

    /// <summary>
    /// Event handlers for one WebView2 tab. Generation records which private-browser session
    /// created the tab; a tab whose generation no longer equals Owner._privateBrowserGeneration
    /// stops updating shared state in most handlers.
    /// </summary>
    private sealed class PrivateBrowserTab
    {
        public MainWindow Owner = null!;
        public int Generation;
        public WebView2 Web = null!;
        public TabViewItem Tab = null!;

        /// <summary>
        /// Every navigation is checked against PrivateBrowserAllowed. When that is false, the
        /// navigation is cancelled and a shutdown is scheduled for this tab's generation. Otherwise
        /// this tab's stored error is removed, and the shared status area is updated only when this
        /// tab is the one on screen.
        /// </summary>
        internal void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (!Owner.PrivateBrowserAllowed)
            {
                args.Cancel = true;
                Owner.SchedulePrivateBrowserShutdown(Generation);
                return;
            }
            Owner._privateBrowserErrors.Remove(Web);
            if (ReferenceEquals(Owner.CurrentPrivateBrowser, Web))
            {
                Owner.RefreshPrivateBrowserError();
                Owner.SetPrivateBrowserLoading(true);
                Owner.SetPrivateBrowserStatus("Loading through VPN...");
            }
        }

        internal void OnSourceChanged(CoreWebView2 sender, CoreWebView2SourceChangedEventArgs args)
        {
            if (Owner._privateBrowserStarted && Generation == Owner._privateBrowserGeneration && ReferenceEquals(Owner.CurrentPrivateBrowser, Web))
            {
                Owner.RefreshPrivateBrowserLocation();
            }
        }

        /// <summary>
        /// The started flag and generation are checked both before and inside the queued callback,
        /// because the session can end between the failure event and the callback running. The
        /// message includes the ProcessFailedKind name.
        /// </summary>
        internal void OnProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs args)
        {
            if (!Owner._privateBrowserStarted || Generation != Owner._privateBrowserGeneration)
            {
                return;
            }
            Owner.DispatcherQueue.TryEnqueue(() =>
            {
                if (Owner._privateBrowserStarted && Generation == Owner._privateBrowserGeneration && ReferenceEquals(Owner.CurrentPrivateBrowser, Web))
                {
                    Owner.SetPrivateBrowserError("Browser process stopped", args.ProcessFailedKind.ToString() + ". Retry the tab after checking your VPN connection.");
                }
            });
        }

        internal void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Handled is set first, so WebView2 never opens its own popup window. An accepted web
            // address is opened as a new tab through the dispatcher, and anything else is dropped.
            // The checks are repeated inside the callback because the browser may have been
            // stopped or disallowed by then.
            args.Handled = true;
            string requested = args.Uri;
            if (Owner._privateBrowserStarted && Generation == Owner._privateBrowserGeneration && Owner.PrivateBrowserAllowed && IsPrivateBrowserWebAddress(requested))
            {
                Owner.DispatcherQueue.TryEnqueue(() =>
                {
                    if (Owner._privateBrowserStarted && Generation == Owner._privateBrowserGeneration && Owner.PrivateBrowserAllowed)
                    {
                        Owner.AddPrivateBrowserTabAsync(requested);
                    }
                });
            }
        }

        internal void OnDownloadStarting(CoreWebView2 sender, CoreWebView2DownloadStartingEventArgs args)
        {
            Owner.StartPrivateBrowserDownload(args);
        }
    }

    /// <summary>
    /// Page-level handlers that need the tab's CoreWebView2 as well as its PrivateBrowserTab.
    /// </summary>
    private sealed class PrivateBrowserPage
    {
        public CoreWebView2 Core = null!;
        public PrivateBrowserTab Browser = null!;

        internal void OnDocumentTitleChanged(CoreWebView2 sender, object args)
        {
            if (!Browser.Owner._privateBrowserStarted || Browser.Generation != Browser.Owner._privateBrowserGeneration)
            {
                return;
            }
            string title = Core.DocumentTitle;
            // Headers are capped at 29 characters, so a 40-character title keeps only its first
            // 29. A blank or whitespace title shows "New tab".
            Browser.Tab.Header = string.IsNullOrWhiteSpace(title) ? "New tab" : title.Substring(0, Math.Min(29, title.Length));
        }

        /// <summary>
        /// Stale-generation events are ignored, and a disallowed browser schedules a shutdown. A
        /// successful load clears this tab's error and may add to history. A cancelled navigation
        /// leaves no error. Any other failure stores a message for this WebView in
        /// _privateBrowserErrors, and it is shown only if this tab is current.
        /// </summary>
        internal void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            MainWindow owner = Browser.Owner;
            if (!owner._privateBrowserStarted || Browser.Generation != owner._privateBrowserGeneration)
            {
                return;
            }
            if (!owner.PrivateBrowserAllowed)
            {
                owner.SchedulePrivateBrowserShutdown(Browser.Generation);
                return;
            }
            string source = Core.Source;
            if (args.IsSuccess)
            {
                owner._privateBrowserErrors.Remove(Browser.Web);
                if (IsPrivateBrowserWebAddress(source))
                {
                    // New entries go to the front, and only a repeat of the newest entry is
                    // skipped. Visiting A, B, A gives [A, B, A], while reloading A gives [A].
                    // Removing index 200 after an insert keeps the list at 200 entries.
                    if (owner._privateBrowserHistory.Count == 0 || owner._privateBrowserHistory[0] != source)
                    {
                        owner._privateBrowserHistory.Insert(0, source);
                        if (owner._privateBrowserHistory.Count > 200)
                        {
                            owner._privateBrowserHistory.RemoveAt(200);
                        }
                        owner.RefreshPrivateBrowserHistory();
                    }
                }
                if (ReferenceEquals(owner.CurrentPrivateBrowser, Browser.Web))
                {
                    owner.SetPrivateBrowserLoading(false);
                    // new Uri(source) is built only after IsPrivateBrowserWebAddress accepted
                    // source; any other source shows "New tab".
                    owner.SetPrivateBrowserStatus("Page loaded through VPN · " + (IsPrivateBrowserWebAddress(source) ? new Uri(source).Host : "New tab"));
                    owner.RefreshPrivateBrowserError();
                    owner.RefreshPrivateBrowserLocation();
                }
                return;
            }
            if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                return;
            }
            string status = args.WebErrorStatus.ToString();
            string message = $"WebView2: {status}. VPN proxy 127.0.0.1:{owner._privateBrowserProxyPort}. " + "Some websites block VPN exit nodes. Try another website or check the VPN connection; direct access is never used.";
            owner._privateBrowserErrors[Browser.Web] = message;
            if (ReferenceEquals(owner.CurrentPrivateBrowser, Browser.Web))
            {
                owner.SetPrivateBrowserLoading(false);
                owner.SetPrivateBrowserError("This page couldn't open", message);
                owner.RefreshPrivateBrowserLocation();
            }
        }
    }

    private sealed class ReminderScopeMatch
    {
        public string Scope = "";

        /// <summary>
        /// Scope comparison uses string ==, so it is exact and case-sensitive.
        /// </summary>
        internal bool Matches(WindowsReminder r)
        {
            return r.Scope == Scope;
        }
    }

    private sealed class NoticeIdMatch
    {
        public long Id;

        /// <summary>
        /// Matches the notice with exactly this Id.
        /// </summary>
        internal bool Matches(Notice n)
        {
            return n.Id == Id;
        }
    }

    private sealed class SportsHubOptionQuery
    {
        public SportsHubGame? Game;
        public IReadOnlyList<SportsHubSource> Sources = [];
        public string Term = "";
        public Channel[] Channels = [];
        public string League = "";

        /// <summary>
        /// Hub sources come first in the list, then channels. With a Game, the sources are narrowed
        /// by SportsHubService.ForGame before the term filter; without one, all Sources are
        /// filtered. Sources are labelled "League · Title" and channels show their name plus " ·
        /// Group" when a group is set. Each option carries either the source or the channel, with
        /// the other left null.
        /// </summary>
        internal List<SportsSourceOption> Build()
        {
            List<SportsSourceOption> options = (Game is null ? Sources : SportsHubService.ForGame(Game, Sources)).Where(MatchesSource).Select(x => new SportsSourceOption($"{x.League} · {x.Title}", x, null)).ToList();
            if (Channels.Length > 0)
            {
                IEnumerable<SportsSourceOption> matches = Channels.Where(MatchesChannel).Select(c => new SportsSourceOption(c.Name + (string.IsNullOrWhiteSpace(c.Group) ? "" : " · " + c.Group), null, c));
                options.AddRange(matches);
            }
            return options;
        }

        internal bool MatchesSource(SportsHubSource x)
        {
            // An empty Term accepts every source. Otherwise the term may appear in Title or
            // MatchText, ignoring case.
            return Term.Length == 0 || x.Title.Contains(Term, StringComparison.OrdinalIgnoreCase) || x.MatchText.Contains(Term, StringComparison.OrdinalIgnoreCase);
        }

        internal bool MatchesChannel(Channel c)
        {
            // A channel needs a non-blank StreamUrl. With a search term, it matches on Name, Group
            // or TvgName. With no term, League is matched against Name or Group instead. An empty
            // League then matches every playable channel, since Contains("") is true.
            return !string.IsNullOrWhiteSpace(c.StreamUrl) && (Term.Length > 0 ? c.Name.Contains(Term, StringComparison.OrdinalIgnoreCase) || c.Group.Contains(Term, StringComparison.OrdinalIgnoreCase) || c.TvgName.Contains(Term, StringComparison.OrdinalIgnoreCase) : c.Name.Contains(League, StringComparison.OrdinalIgnoreCase) || c.Group.Contains(League, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Matches guide entries, guide keys and channels against one game. A title counts only when it
    /// mentions both teams, by full or short name, after SportsHubService normalisation.
    /// </summary>
    private sealed class SportsGameMatch
    {
        public SportsHubGame Game = null!;
        public DateTimeOffset Now;
        public Dictionary<string, bool> GuideNow = [];

        internal bool MatchesTitle(string title)
        {
            string normalized = SportsHubService.NormalizeForNameMatch(title);
            return SportsHubService.MentionsName(normalized, Game.Home, Game.HomeShort) && SportsHubService.MentionsName(normalized, Game.Away, Game.AwayShort);
        }

        internal bool IsLiveEntry(EpgEntry x)
        {
            // Start at or before Now and End after Now: at the End instant itself, the entry is no
            // longer live.
            return x.Start <= Now && x.End > Now && MatchesTitle(x.Title);
        }

        internal bool IsGuideNowKey(string key)
        {
            // Keys are normalised the same way as titles before the lookup, so GuideNow must be
            // keyed by normalised names. Blank keys never match.
            return !string.IsNullOrWhiteSpace(key) && GuideNow.ContainsKey(SportsHubService.NormalizeForNameMatch(key));
        }

        internal bool MatchesChannel(Channel c)
        {
            // Name and TvgName are joined with a space so that each team can be named in a
            // different field.
            return !string.IsNullOrWhiteSpace(c.StreamUrl) && MatchesTitle(c.Name + " " + c.TvgName);
        }
    }

    /// <summary>
    /// State for the profile PIN dialog. After it closes, Verified reports whether the PIN was
    /// accepted, and Revoked holds any session-revoked exception caught during the check.
    /// </summary>
    private sealed class ProfilePinPrompt
    {
        public PasswordBox Entry = null!;
        public string[] Labels = [];
        public TextBlock Error = null!;
        public ContentDialog Dialog = null!;
        public ClientSession Session = null!;
        public MainWindow Owner = null!;
        public bool Verified;
        public Profile Profile = null!;
        public BrilaVanSessionRevokedException? Revoked;

        internal void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            Error.Text = "";
            // Any edit clears the error. The primary button is enabled only while the entry is
            // enabled and the text passes IsProfilePin with the bounds 4 and 8.
            Dialog.IsPrimaryButtonEnabled = Entry.IsEnabled && IsProfilePin(Entry.Password, 4, 8);
        }

        internal void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            Entry.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// If the active session changed before the check or while it ran, the dialog closes
        /// without verifying. Cancel is set to true early, so the early return for an invalid PIN
        /// and a general error both keep the dialog open. Local-profile sessions check against the
        /// stored record, and other sessions ask the API. A revoked session closes the dialog with
        /// Revoked set.
        /// </summary>
        internal async void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                if (!ReferenceEquals(Session, Owner._session))
                {
                    return;
                }
                args.Cancel = true;
                if (!IsProfilePin(Entry.Password, 4, 8))
                {
                    return;
                }
                Entry.IsEnabled = false;
                Dialog.IsPrimaryButtonEnabled = false;
                if (UsesLocalProfiles(Session))
                {
                    // A null _managedProfiles, or no record with this Profile.Id, counts as a
                    // wrong PIN rather than an error.
                    ManagedProfileRecord? record = Owner._managedProfiles?.Profiles.FirstOrDefault(MatchesProfile);
                    Verified = record != null && VerifyLocalPin(record, Entry.Password);
                }
                else
                {
                    Verified = await Owner._api.VerifyDirectProfilePin(Session, Profile.Id, Entry.Password, default);
                }
                if (!ReferenceEquals(Session, Owner._session))
                {
                    args.Cancel = false;
                    return;
                }
                args.Cancel = !Verified;
                if (!Verified)
                {
                    Entry.Password = "";
                    Error.Text = Ui("Incorrect profile PIN.");
                }
            }
            catch (BrilaVanSessionRevokedException ex)
            {
                Revoked = ex;
                args.Cancel = false;
            }
            catch (Exception ex)
            {
                Error.Text = Ui("PIN verification failed: {0}", SafeError(ex));
            }
            finally
            {
                // The entry is always re-enabled. Focus returns to it only when the dialog stays
                // open.
                Entry.IsEnabled = true;
                Dialog.IsPrimaryButtonEnabled = IsProfilePin(Entry.Password, 4, 8);
                if (args.Cancel)
                {
                    Entry.Focus(FocusState.Programmatic);
                }
                deferral.Complete();
            }
        }

        internal bool MatchesProfile(ManagedProfileRecord p)
        {
            return p.Id == Profile.Id;
        }
    }

    /// <summary>
    /// Keypad button handler. Key is a layout index: 0–8 take their text from Labels, 9 deletes the
    /// last character, 10 types "0", and 11 clears the entry. Clicks are ignored while verification
    /// has the entry disabled.
    /// </summary>
    private sealed class ProfilePinKey
    {
        public int Key;
        public ProfilePinPrompt Prompt = null!;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            if (!Prompt.Entry.IsEnabled)
            {
                return;
            }
            if (Key == 11)
            {
                Prompt.Entry.Password = "";
                return;
            }
            if (Key == 9)
            {
                if (Prompt.Entry.Password.Length > 0)
                {
                    string password = Prompt.Entry.Password;
                    Prompt.Entry.Password = password.Substring(0, password.Length - 1);
                }
            }
            else if (Prompt.Entry.Password.Length < Prompt.Entry.MaxLength)
            {
                // Typing stops at the PasswordBox MaxLength, so extra key presses are ignored.
                Prompt.Entry.Password += Key == 10 ? "0" : Prompt.Labels[Key];
            }
        }
    }

    private sealed partial class AvatarPicker
    {
        public NumberBox Avatar = null!;
        public List<Button> Buttons = [];
    }
}

/*
 * Runs the window's private browser, the VPN toggle and health checks, and device-local reminders.
 * Downloads are redirected into the Windows Downloads folder and tracked per browser session. A
 * generation counter ties each download callback to its session, and closing the browser bumps
 * that counter so stale callbacks stop updating the UI. The VPN state drives the toolbar label and
 * shuts the browser down once browsing is no longer allowed. Reminders are keyed to a hashed
 * profile scope, saved after every change, and fired by CheckDueReminders, which can tune live TV.
 */
using System.Security.Cryptography;
using System.Text;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace BrilaVan.Windows;

public sealed partial class MainWindow
{
    /// <summary>
    /// Takes over a WebView2 download: it picks a safe file name and a unique path in Downloads,
    /// records the operation, and wires progress events to the downloads panel.
    /// </summary>
    private void StartPrivateBrowserDownload(CoreWebView2DownloadStartingEventArgs args)
    {
        // Downloads are refused outright unless the browser is both allowed and running.
        if (!PrivateBrowserAllowed || !_privateBrowserStarted)
        {
            args.Cancel = true;
            return;
        }

        try
        {
            // The name comes from WebView2's suggested path, then from the URL's path, then falls
            // back to "download".
            var rawFileName = Path.GetFileName(args.ResultFilePath);
            if (string.IsNullOrWhiteSpace(rawFileName) &&
                Uri.TryCreate(args.DownloadOperation.Uri, UriKind.Absolute, out var sourceUri))
            {
                rawFileName = Path.GetFileName(sourceUri.AbsolutePath);
            }
            if (string.IsNullOrWhiteSpace(rawFileName))
                rawFileName = "download";
            // Each character Windows forbids in file names becomes '_', so "a:b?.pdf" becomes
            // "a_b_.pdf".
            foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
                rawFileName = rawFileName.Replace(invalidCharacter, '_');
            // Names are capped at 100 characters; shorter names are kept whole.
            var fileName = rawFileName[..Math.Min(100, rawFileName.Length)];
            // Transfer to the ordinary Windows Downloads folder. A unique name
            // never overwrites an existing file.
            var downloadFolder = GetPrivateBrowserDownloadFolder();
            var destination = GetUniquePrivateBrowserDownloadPath(downloadFolder, fileName);
            args.ResultFilePath = destination;
            // Handled = true suppresses WebView2's own download UI; the panel below shows progress
            // instead.
            args.Handled = true;

            var operation = args.DownloadOperation;
            // The generation is captured now so callbacks can tell whether the browser session
            // that started this download is still the current one.
            var downloadGeneration = _privateBrowserGeneration;
            // Destination paths, in-progress operations and listed operations are tracked in
            // separate collections; ClearPrivateBrowserDownloadTracking empties all three
            // together.
            _privateBrowserDownloads.Add(destination);
            _privateBrowserActiveDownloads.Add(operation);
            _privateBrowserDownloadOperations.Add(operation);
            // State changes update the in-progress set before the session check, so a download
            // finishing after the browser closed still leaves that set.
            operation.StateChanged += (_, _) =>
            {
                if (operation.State != CoreWebView2DownloadState.InProgress)
                    _privateBrowserActiveDownloads.Remove(operation);
                // The session check runs twice: once here, and again inside the queued work,
                // because the browser may close between the two.
                if (!_privateBrowserStarted || downloadGeneration != _privateBrowserGeneration)
                    return;
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (_privateBrowserStarted && downloadGeneration == _privateBrowserGeneration)
                        RefreshPrivateBrowserDownloads();
                });
            };
            // Byte-count changes only refresh the list while the downloads panel is visible, which
            // keeps frequent progress events from rebuilding a hidden list.
            operation.BytesReceivedChanged += (_, _) =>
            {
                if (!_privateBrowserStarted || downloadGeneration != _privateBrowserGeneration)
                    return;
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (!_privateBrowserStarted ||
                        downloadGeneration != _privateBrowserGeneration ||
                        PrivateBrowserDownloadsPanel.Visibility != Visibility.Visible)
                        return;
                    RefreshPrivateBrowserDownloads();
                });
            };
            RefreshPrivateBrowserDownloads();
            SetPrivateBrowserStatus($"Downloading to Windows Downloads via VPN: {fileName}");
        }
        catch (Exception exception)
        {
            // Any failure while choosing the path cancels the download, so WebView2 never saves to
            // an unchecked location.
            args.Cancel = true;
            SetPrivateBrowserError("Download could not start", exception.Message);
        }
    }


    /// <summary>
    /// Rebuilds the panel text from every listed operation, with sizes in MiB. For example,
    /// 5,242,880 of 10,485,760 bytes shows "5.0/10.0 MB".
    /// </summary>
    private void RefreshPrivateBrowserDownloads()
    {
        var items = new List<string>();
        foreach (var operation in _privateBrowserDownloadOperations)
        {
            var name = Path.GetFileName(operation.ResultFilePath);
            var received = operation.BytesReceived / 1024d / 1024d;
            var total = operation.TotalBytesToReceive;
            // When the total is unknown (zero or less), only the received amount is shown.
            var size = total > 0
                ? $"{received:0.0}/{total / 1024d / 1024d:0.0} MB"
                : $"{received:0.0} MB";
            // Every state other than Interrupted or Completed is displayed as "Downloading".
            var state = operation.State switch
            {
                CoreWebView2DownloadState.Interrupted => "Interrupted",
                CoreWebView2DownloadState.Completed => "Complete",
                _ => "Downloading"
            };
            items.Add($"{name}\n{state} · {size}");
        }
        // A placeholder line keeps the list from appearing blank; the counter still shows 0.
        if (items.Count == 0)
            items.Add("No downloads listed. Saved files remain in Windows Downloads.");
        PrivateBrowserDownloadsList.ItemsSource = items;
        PrivateBrowserDownloadCount.Text = _privateBrowserDownloadOperations.Count.ToString();
    }

    /// <summary>
    /// The history list gets a copy of the entries, or a single placeholder line when the history
    /// is empty.
    /// </summary>
    private void RefreshPrivateBrowserHistory()
    {
        PrivateBrowserHistoryList.ItemsSource = _privateBrowserHistory.Count == 0
            ? new List<string> { "No browsing history in this session." }
            : _privateBrowserHistory.ToList();
    }

    private void PrivateBrowserAddTab(TabView sender, object args)
    {
        if (!PrivateBrowserAllowed) return;
        _ = AddPrivateBrowserTabAsync(null);
    }

    /// <summary>
    /// Removes the tab's browser before dropping the tab item, then shows whichever tab is now
    /// selected.
    /// </summary>
    private void PrivateBrowserCloseTab(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        if (args.Tab is TabViewItem item) RemovePrivateBrowserTab(item);
        sender.TabItems.Remove(args.Tab);
        ShowSelectedPrivateBrowserTab();
        // Closing the last tab opens a fresh one while browsing is allowed, so the browser never
        // sits with no tabs.
        if (sender.TabItems.Count == 0 && PrivateBrowserAllowed) _ = AddPrivateBrowserTabAsync(null);
        else RefreshPrivateBrowserLocation();
    }

    private void PrivateBrowserTabSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        ShowSelectedPrivateBrowserTab();
        RefreshPrivateBrowserLocation();
    }

    private void PrivateBrowserAddressKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
    {
        if (args.Key != global::Windows.System.VirtualKey.Enter) return;
        args.Handled = true;
        PrivateBrowserNavigate();
    }

    private void PrivateBrowserGo(object sender, RoutedEventArgs args)
    {
        PrivateBrowserNavigate();
    }

    /// <summary>
    /// Turns the address bar text into a URL and opens it in the current tab; empty input does
    /// nothing.
    /// </summary>
    private void PrivateBrowserNavigate()
    {
        if (!PrivateBrowserAllowed) return;
        var raw = PrivateBrowserAddress.Text.Trim();
        if (raw.Length == 0) return;
        var target = raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                     raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? raw
            : raw.Contains(' ') || !raw.Contains('.') || raw.Contains("://")
                ? BrowserSearchUrl + Uri.EscapeDataString(raw)
                : "https://" + raw;
        // Whatever IsPrivateBrowserWebAddress rejects falls back to a search on the original text.
        if (!IsPrivateBrowserWebAddress(target))
            target = BrowserSearchUrl + Uri.EscapeDataString(raw);
        CurrentPrivateBrowser?.CoreWebView2?.Navigate(target);
    }

    private void PrivateBrowserBack(object sender, RoutedEventArgs args)
    {
        if (!PrivateBrowserAllowed) return;
        var core = CurrentPrivateBrowser?.CoreWebView2;
        if (core is not null && core.CanGoBack) core.GoBack();
    }

    private void PrivateBrowserForward(object sender, RoutedEventArgs args)
    {
        if (!PrivateBrowserAllowed) return;
        var core = CurrentPrivateBrowser?.CoreWebView2;
        if (core is not null && core.CanGoForward) core.GoForward();
    }

    /// <summary>
    /// Acts as stop while a page is loading, and as reload otherwise.
    /// </summary>
    private void PrivateBrowserReload(object sender, RoutedEventArgs args)
    {
        if (!PrivateBrowserAllowed) return;
        var core = CurrentPrivateBrowser?.CoreWebView2;
        // With no browser yet, it starts one instead.
        if (core is null)
        {
            _ = EnsurePrivateBrowserAsync();
            return;
        }
        if (PrivateBrowserProgress.IsActive) core.Stop();
        else if (IsPrivateBrowserWebAddress(core.Source)) core.Reload();
        else core.NavigateToString(BrowserHomeHtml);
    }

    private void PrivateBrowserHome(object sender, RoutedEventArgs args)
    {
        NavigatePrivateBrowserHome();
    }

    /// <summary>
    /// Goes home in the current tab. Without a tab it opens one if the environment exists, and
    /// otherwise starts the whole browser.
    /// </summary>
    private void NavigatePrivateBrowserHome()
    {
        if (!PrivateBrowserAllowed) return;
        if (CurrentPrivateBrowser?.CoreWebView2 is { } core)
            core.NavigateToString(BrowserHomeHtml);
        else if (_privateBrowserEnvironment is not null)
            _ = AddPrivateBrowserTabAsync(null);
        else
            _ = EnsurePrivateBrowserAsync();
    }

    /// <summary>
    /// The error panel's retry uses the wider CanOpenPrivateBrowser gate, then restarts the
    /// browser, reloads the tab, or opens a new tab, depending on how far startup got.
    /// </summary>
    private void PrivateBrowserRetry(object sender, RoutedEventArgs args)
    {
        if (!CanOpenPrivateBrowser) return;
        if (!_privateBrowserStarted || _privateBrowserEnvironment is null)
        {
            _ = EnsurePrivateBrowserAsync();
            return;
        }
        if (CurrentPrivateBrowser?.CoreWebView2 is { } core)
        {
            PrivateBrowserErrorPanel.Visibility = Visibility.Collapsed;
            if (IsPrivateBrowserWebAddress(core.Source)) core.Reload();
            else core.NavigateToString(BrowserHomeHtml);
        }
        else
        {
            _ = AddPrivateBrowserTabAsync(null);
        }
    }

    /// <summary>
    /// The downloads and history panels are mutually exclusive: opening one always collapses the
    /// other, and a panel is only rebuilt when it becomes visible.
    /// </summary>
    private void PrivateBrowserShowDownloads(object sender, RoutedEventArgs args)
    {
        var willShow = PrivateBrowserDownloadsPanel.Visibility != Visibility.Visible;
        PrivateBrowserDownloadsPanel.Visibility = willShow ? Visibility.Visible : Visibility.Collapsed;
        PrivateBrowserHistoryPanel.Visibility = Visibility.Collapsed;
        if (willShow) RefreshPrivateBrowserDownloads();
    }

    private void PrivateBrowserShowHistory(object sender, RoutedEventArgs args)
    {
        var willShow = PrivateBrowserHistoryPanel.Visibility != Visibility.Visible;
        PrivateBrowserHistoryPanel.Visibility = willShow ? Visibility.Visible : Visibility.Collapsed;
        PrivateBrowserDownloadsPanel.Visibility = Visibility.Collapsed;
        if (willShow) RefreshPrivateBrowserHistory();
    }

    private void PrivateBrowserHistoryItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs args)
    {
        // Only string items that still pass the web-address check are navigated.
        if (args.ClickedItem is not string address || !PrivateBrowserAllowed) return;
        if (!IsPrivateBrowserWebAddress(address)) return;
        PrivateBrowserHistoryPanel.Visibility = Visibility.Collapsed;
        CurrentPrivateBrowser?.CoreWebView2?.Navigate(address);
    }

    /// <summary>
    /// Only finished or interrupted entries leave the list; in-progress downloads stay and files on
    /// disk are untouched.
    /// </summary>
    private void PrivateBrowserClearDownloads(object sender, RoutedEventArgs args)
    {
        _privateBrowserDownloadOperations.RemoveAll(
            item => item.State != CoreWebView2DownloadState.InProgress);
        RefreshPrivateBrowserDownloads();
        SetPrivateBrowserStatus("Completed entries removed from list. Files remain in Windows Downloads.");
    }

    /// <summary>
    /// Empties all three download collections and shows the empty-list placeholder.
    /// </summary>
    private void ClearPrivateBrowserDownloadTracking()
    {
        _privateBrowserActiveDownloads.Clear();
        _privateBrowserDownloadOperations.Clear();
        _privateBrowserDownloads.Clear();
        RefreshPrivateBrowserDownloads();
    }

    private void PrivateBrowserClearHistory(object sender, RoutedEventArgs args)
    {
        _privateBrowserHistory.Clear();
        RefreshPrivateBrowserHistory();
        SetPrivateBrowserStatus("Session history list cleared.");
    }

    private async void PrivateBrowserClearAll(object sender, RoutedEventArgs args)
    {
        await ClearPrivateBrowserDataAsync();
    }


    /// <summary>
    /// Tears down the running browser session and deletes its session directory; hidePane controls
    /// whether the pane is also hidden.
    /// </summary>
    private void ClosePrivateBrowserNow(bool hidePane = true)
    {
        // When no session is running, the only work is hiding the pane.
        if (!_privateBrowserStarted)
        {
            if (hidePane) PrivateBrowserPane.Visibility = Visibility.Collapsed;
            return;
        }
        // The flag is cleared and the generation bumped first, so download callbacks already
        // queued see a stale session and skip their refresh.
        _privateBrowserStarted = false;
        _privateBrowserGeneration++;
        RemoveAllPrivateBrowserTabs();
        _privateBrowserEnvironment = null;
        _privateBrowserProxyPort = 0;
        _privateBrowserErrors.Clear();
        _privateBrowserHistory.Clear();
        ClearPrivateBrowserDownloadTracking();
        RefreshPrivateBrowserHistory();
        PrivateBrowserAddress.Text = "";
        PrivateBrowserSiteLabel.Text = Ui("New tab");
        PrivateBrowserErrorPanel.Visibility = Visibility.Collapsed;
        PrivateBrowserDownloadsPanel.Visibility = Visibility.Collapsed;
        PrivateBrowserHistoryPanel.Visibility = Visibility.Collapsed;
        SetPrivateBrowserLoading(false);
        if (hidePane) PrivateBrowserPane.Visibility = Visibility.Collapsed;
        // The field is cleared before deletion so nothing picks up the directory being removed.
        var oldDirectory = _privateBrowserSessionDirectory;
        _privateBrowserSessionDirectory = null;
        DeletePrivateBrowserDirectory(oldDirectory);
    }

    /// <summary>
    /// Updates the VPN toolbar item and tooltip, and stores message as the last message unless it
    /// is null.
    /// </summary>
    private void RefreshTorControls(string? message)
    {
        if (message != null) _torLastMessage = message;
        // Precedence is busy, then ready, then enabled. Enabled but not ready shows "VPN BLOCKED".
        var label = _torBusy ? "VPN CONNECTING" : TorConnection.Ready ? "VPN ON" : TorConnection.Enabled ? "VPN BLOCKED" : "VPN OFF";
        NavTorLabel.Text = Ui(label);
        NavTorIcon.Glyph = TorConnection.Enabled ? "\uE72E" : "\uE785";
        ToolTipService.SetToolTip(NavTor, string.IsNullOrEmpty(_torLastMessage) ? TorConnection.Status : _torLastMessage + "\n" + TorConnection.Status);
        NavPrivateBrowser.Visibility = CanOpenPrivateBrowser ? Visibility.Visible : Visibility.Collapsed;
        // If a running browser is no longer allowed, for example after the VPN drops, its shutdown
        // is scheduled for the current session generation.
        if (_privateBrowserStarted && !PrivateBrowserAllowed) SchedulePrivateBrowserShutdown(_privateBrowserGeneration);
    }

    private async void TorToggleClicked(object sender, RoutedEventArgs e)
    {
        // While connecting or switched on, the toggle cancels any connection attempt and turns the
        // VPN off; otherwise it connects and reports failures to the user.
        if (_torBusy || TorConnection.PreferenceEnabled)
        {
            // Turning the VPN off (or stopping a connection attempt) goes back to the direct network.
            _torConnectCts?.Cancel();
            TorConnection.TurnOff();
            RefreshTorControls("VPN off · direct network.");
            return;
        }
        await ConnectTorAsync(tellUser: true);
    }

    /// <summary>
    /// Performs one connection attempt, marking the VPN busy for its duration. tellUser decides
    /// whether a failure message is shown in a dialog.
    /// </summary>
    private async Task ConnectTorAsync(bool tellUser)
    {
        _torBusy = true;
        // The previous attempt's token source is disposed and replaced; the local cancel keeps
        // this attempt's checks tied to its own token.
        _torConnectCts?.Dispose();
        var cancel = _torConnectCts = new CancellationTokenSource();
        RefreshTorControls("Connecting the VPN…");
        try
        {
            var (ok, message) = await TorConnection.EnableAsync(TorConnection.ExtraPorts, AppContext.BaseDirectory, cancel.Token);
            _torHealthMisses = 0;
            _torBusy = false;
            RefreshTorControls(message);
            // No dialog is shown when the attempt was cancelled, for example by the toggle.
            if (!ok && tellUser && !cancel.IsCancellationRequested) await ShowTorMessageAsync(message);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception ex) { _torLastMessage = "VPN: " + SafeError(ex); }
        finally { _torBusy = false; RefreshTorControls(null); }
    }

    /// <summary>
    /// Each timer tick reverifies the VPN circuit and schedules a reconnect when it is lost.
    /// </summary>
    private void StartTorHealthMonitor()
    {
        _torHealthTimer.Tick += async (_, _) =>
        {
            // Nothing is checked while connecting or switched off, and the miss count restarts.
            if (_torBusy || !TorConnection.Enabled) { _torHealthMisses = 0; return; }
            if (TorConnection.Port != 0)
            {
                // Busy and enabled are checked again after the await because the user may have
                // toggled the VPN during verification.
                if (await TorConnection.ReverifyCurrentAsync() || _torBusy || !TorConnection.Enabled) { _torHealthMisses = 0; return; }
                // One failed check may be a slow circuit; the second blocks traffic until a socket is verified again.
                if (++_torHealthMisses < 2) return;
                TorConnection.InvalidateCurrentSocket();
                RefreshTorControls("The VPN circuit was lost. Traffic is blocked until it is verified again.");
            }
            // A reconnect is attempted at most once every three minutes, and silently; with no
            // port, the tick comes straight here.
            if (_torBusy || !TorConnection.Enabled || DateTime.UtcNow < _torNextRecoveryUtc) return;
            _torNextRecoveryUtc = DateTime.UtcNow.AddMinutes(3);
            await ConnectTorAsync(tellUser: false);
        };
        _torHealthTimer.Start();
    }

    /// <summary>
    /// Cancels any connection attempt and marks the profile as not ready for the VPN.
    /// </summary>
    private void RevokeVpnAccess()
    {
        _torConnectCts?.Cancel();
        TorConnection.SetProfileReady(false);
        _torHealthMisses = 0;
        RefreshTorControls(null);
    }

    /// <summary>
    /// Builds the key that ties reminders to one account and viewing profile. An empty result means
    /// reminders are unavailable.
    /// </summary>
    private string ReminderProfileScope()
    {
        var session = _session;
        if (session is null || !ViewingProfileReady() || string.IsNullOrWhiteSpace(_verifiedProfileId)) return "";
        // Direct accounts are identified by license id and other modes by account key.
        var account = session.Mode == AccountMode.DirectBrilaVan ? session.LicenseId : session.AccountKey;
        if (string.IsNullOrWhiteSpace(account)) return "";
        // The SHA-256 of the mode, account and profile id is hex-encoded, so scopes are always 64
        // characters and never store the raw identifiers.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"brilavan:windows:reminders:{session.Mode}:{account}:{_verifiedProfileId}")));
    }

    /// <summary>
    /// Finds an unfired reminder with the same scope, kind, target and start time; this match is
    /// how the toggles decide between adding and removing.
    /// </summary>
    private WindowsReminder? ExistingReminder(string kind, string target, DateTimeOffset starts)
    {
        var scope = ReminderProfileScope();
        if (scope.Length == 0) return null;
        return _scheduledReminders.FirstOrDefault(r => !r.Fired && r.Scope == scope &&
            r.Kind == kind && r.TargetId == target && r.StartsAt == starts);
    }

    /// <summary>
    /// Prunes fired reminders whose trigger time is more than 90 days old, then saves the full
    /// list.
    /// </summary>
    private void PersistReminders()
    {
        var old = DateTimeOffset.UtcNow.AddDays(-90);
        _scheduledReminders.RemoveAll(r => r.Fired && r.TriggerAt < old);
        _local.SaveReminders(_scheduledReminders);
    }

    /// <summary>
    /// Updates the guide's reminder button; the button is disabled when there is no upcoming
    /// program or no profile scope.
    /// </summary>
    private void UpdateLiveReminderButton()
    {
        if (GuideReminderButton is null) return;
        var program = _guideSelectedProgram;
        var channel = _guideSelectedChannel;
        // If the selected program has already started, or none is selected, the first guide entry
        // starting after now is used instead.
        if (channel is not null && (program is null || program.Start <= DateTimeOffset.Now))
            program = GetChannelGuideEntries(channel).FirstOrDefault(p => p.Start > DateTimeOffset.Now);
        var reminderable = program is not null && channel is not null && program.Start > DateTimeOffset.Now;
        GuideReminderButton.IsEnabled = reminderable && ReminderProfileScope().Length > 0;
        GuideReminderButton.Content = Ui(reminderable && ExistingReminder("LIVE", ChannelId(channel!), program!.Start) is not null
            ? "REMOVE REMINDER" : "REMINDER");
    }

    /// <summary>
    /// Adds or removes a live TV reminder for the selected or next upcoming program on the selected
    /// channel.
    /// </summary>
    private void LiveReminderClick(object sender, RoutedEventArgs e)
    {
        var scope = ReminderProfileScope();
        if (scope.Length == 0) { Footer.Text = "Select and unlock a viewing profile first."; return; }
        var channel = _guideSelectedChannel; if (channel is null) { Footer.Text = "Choose a channel first."; return; }
        var now = DateTimeOffset.Now;
        var program = _guideSelectedProgram;
        if (program is null || program.Start <= now)
            program = GetChannelGuideEntries(channel).FirstOrDefault(p => p.Start > now);
        if (program is null || program.Start <= now) { Footer.Text = "No upcoming program is available for a reminder on this channel."; return; }
        var target = ChannelId(channel);
        var existing = ExistingReminder("LIVE", target, program.Start);
        if (existing is not null)
        {
            _scheduledReminders.Remove(existing);
            Footer.Text = $"Removed reminder for {program.Title}";
        }
        else
        {
            // The reminder triggers one minute before the start, so a program at 20:00 triggers at
            // 19:59.
            _scheduledReminders.Add(new WindowsReminder {
                Scope = scope, Kind = "LIVE", TargetId = target,
                Title = $"{channel.Name} · {program.Title}", StartsAt = program.Start,
                TriggerAt = program.Start.AddMinutes(-1) });
            Footer.Text = $"Reminder set: {program.Title} at {program.Start.ToLocalTime():h:mm tt} (Windows device).";
        }
        // The program is kept as the selection so the button reflects the reminder just changed.
        _guideSelectedProgram = program;
        PersistReminders();
        UpdateLiveReminderButton();
    }

    /// <summary>
    /// Adds or removes a reminder for the details item's future release date; past or missing dates
    /// and a missing scope do nothing.
    /// </summary>
    private void ToggleReleaseReminder(object sender, RoutedEventArgs e)
    {
        var scope = ReminderProfileScope();
        if (scope.Length == 0 || _detailsItem is null || _detailsReleaseDate is null) return;
        var starts = _detailsReleaseDate.Value;
        if (starts <= DateTimeOffset.Now) return;
        // The target combines media type, id and external id, and UpdateReleaseReminderButton must
        // build it the same way to find the reminder.
        var targetId = $"{_detailsItem.MediaType}:{_detailsItem.Id}:{_detailsItem.ExternalId}";
        var existing = ExistingReminder("RELEASE", targetId, starts);
        if (existing is not null) { _scheduledReminders.Remove(existing); DetailsMetadataStatus.Text = "Release reminder removed."; }
        else
        {
            // Release reminders trigger exactly at the release time.
            _scheduledReminders.Add(new WindowsReminder { Scope = scope, Kind = "RELEASE", TargetId = targetId,
                Title = _detailsItem.Title, StartsAt = starts, TriggerAt = starts });
            DetailsMetadataStatus.Text = "Release reminder saved on this Windows device.";
        }
        PersistReminders();
        UpdateReleaseReminderButton();
    }

    /// <summary>
    /// Shows the release button only for a future date with a profile scope, and labels it with the
    /// date or the remove action.
    /// </summary>
    private void UpdateReleaseReminderButton()
    {
        if (DetailsReleaseReminderButton is null) return;
        var item = _detailsItem; var release = _detailsReleaseDate;
        var reminderable = item is not null && release is not null && release.Value > DateTimeOffset.Now && ReminderProfileScope().Length > 0;
        DetailsReleaseReminderButton.Visibility = reminderable ? Visibility.Visible : Visibility.Collapsed;
        if (!reminderable) return;
        var targetId = $"{item!.MediaType}:{item.Id}:{item.ExternalId}";
        DetailsReleaseReminderButton.Content = ExistingReminder("RELEASE", targetId, release!.Value) is null
            ? "REMIND ME · " + release.Value.ToString("MMM d, yyyy") : "REMOVE RELEASE REMINDER";
    }

    /// <summary>
    /// Adds notices for this scope's 100 reminders with the latest start times, skipping any
    /// already shown.
    /// </summary>
    private void AddLocalReminderNotices()
    {
        var scope = ReminderProfileScope(); if (scope.Length == 0) return;
        foreach (var reminder in _scheduledReminders.Where(r => r.Scope == scope)
            .OrderByDescending(r => r.StartsAt).Take(100).ToArray())
        {
            // The notice id is the first 8 bytes of the SHA-256 of the reminder id, so the same
            // reminder always maps to the same notice and is not added twice.
            var id = BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(reminder.Id)), 0);
            if (_notices.Any(n => n.Id == id)) continue;
            var source = reminder.Kind == "LIVE" ? "Live TV reminder" : "Release reminder";
            var state = reminder.Fired ? "Reminder fired" : "Scheduled";
            _notices.Add(new Notice(id, source,
                $"{reminder.Title} · {reminder.StartsAt.LocalDateTime:g} · {state} (Windows device)"));
        }
    }

    /// <summary>
    /// Handles every unfired reminder in this scope whose trigger time has passed, then saves and
    /// refreshes the buttons and notices.
    /// </summary>
    private void CheckDueReminders()
    {
        // The flag stops a nested call while due reminders are being processed, for example from
        // tuning a channel.
        if (_checkingReminders) return;
        var scope = ReminderProfileScope(); if (scope.Length == 0) return;
        var now = DateTimeOffset.Now;
        var due = _scheduledReminders.Where(r => r.Scope == scope && !r.Fired && r.TriggerAt <= now).ToList();
        if (due.Count == 0) return;
        _checkingReminders = true;
        try
        {
            foreach (var reminder in due)
            {
                // Each reminder is marked fired before it is acted on, so the save below records
                // it and it is not processed again.
                reminder.Fired = true;
                // Live reminders tune the channel for up to 10 minutes after the start: a 20:00
                // program checked at 20:08 tunes, while at 20:15 it reports a missed reminder.
                if (reminder.Kind == "LIVE" && now <= reminder.StartsAt.AddMinutes(10))
                {
                    var channel = _channels.FirstOrDefault(c => ChannelId(c) == reminder.TargetId);
                    // Tuning is skipped for missing or kids-blocked channels and when there is no
                    // session.
                    if (channel is not null && !KidsBlocked(channel) && _session is not null)
                    {
                        _guideSelectedChannel = channel; _guideSelectedProgram = null;
                        WatchCurrentChannelClick(null, new RoutedEventArgs());
                        Footer.Text = "Live reminder: tuned to " + channel.Name;
                    }
                    else Footer.Text = "Reminder due, but channel isn't available: " + reminder.Title;
                }
                else Footer.Text = (reminder.Kind == "RELEASE" ? "Release reminder: " : "Missed live reminder: ") + reminder.Title;
            }
            PersistReminders();
            AddLocalReminderNotices();
            UpdateLiveReminderButton();
            UpdateReleaseReminderButton();
        }
        finally { _checkingReminders = false; }
    }

    /// <summary>
    /// Subscribes the remote-support poll to the timer's ticks and draws the panel; the timer is
    /// not started here.
    /// </summary>
    private void InitializeRemoteAssistance()
    {
        _remoteSupportTimer.Tick += async (_, _) => await PollRemoteSupportAsync();
        RefreshRemoteSupportPanel();
    }
}

/*
 * Supports the main window with helpers for avatar selection, profile deletion, automatic
 * programme-guide loading, catalog shelf filtering and focus restoration. Work that awaits a
 * dialog, a network call or a background fetch compares the captured session (and, for the guide,
 * the captured playlist) with the window's current fields before touching state, so results
 * belonging to a replaced session or playlist are dropped. Guide results are marshalled through
 * DispatcherQueue, where _epg, the status texts and the loading flags are updated. Shelf building
 * shares a set of poster keys so one title is shown once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Color = Windows.UI.Color;

namespace BrilaVan.Windows;

    public sealed partial class MainWindow : Window
    {
        static void HighlightSelectedAvatar(NumberBox avatar, List<Button> buttons)
        {
            foreach (var button in buttons)
            {
                // A button is selected only when its Tag is a boxed int equal to the NumberBox
                // value cast to int; buttons without an int tag always get the unselected colours.
                bool selected = button.Tag is int tag && tag == (int)avatar.Value;
                button.BorderBrush = new SolidColorBrush(selected ? Color.FromArgb(255, 218, 155, 255) : Color.FromArgb(255, 69, 82, 116));
                button.Background  = new SolidColorBrush(selected ? Color.FromArgb(255, 71, 19, 160) : Color.FromArgb(220, 15, 27, 47));
            }
        }

        static void SelectAvatar(NumberBox avatar, List<Button> buttons, int index)
        {
            // The value is set first so the highlight pass compares against the new index.
            avatar.Value = index;
            HighlightSelectedAvatar(avatar, buttons);
        }

        async Task DeleteProfileAsync(ClientSession session, Profile profile)
        {
            // Deleting is refused while only one profile exists, before any PIN prompt is shown.
            if (_profiles.Count <= 1)
            {
                ProfileStatus.Text = Ui("At least one profile is required.");
                return;
            }
            if (!await VerifyProfilePinAsync(session, profile)) return;

            var dialog = new ContentDialog
            {
                XamlRoot          = ProfilePane.XamlRoot,
                Title             = Ui("Delete {0}?", profile.Name),
                Content           = Ui("This removes this profile's saved titles and viewing history."),
                PrimaryButtonText = Ui("DELETE"),
                CloseButtonText   = Ui("CANCEL"),
                DefaultButton     = ContentDialogButton.Close
            };
            // Cancelling, closing, or a session switch while the dialog was open all end without
            // deleting anything.
            if (await ShowBrilaVanDialogAsync(dialog) != ContentDialogResult.Primary || !ReferenceEquals(session, _session)) return;

            if (UsesLocalProfiles(session))
            {
                var current = _managedProfiles;
                // Checked again on the managed list itself, which may be null or smaller than
                // _profiles.
                if (current == null || current.Profiles.Count <= 1) return;
                // _managedProfiles is assigned only after SaveManagedProfiles returns, so if
                // saving throws the field keeps its previous list.
                var updated = CopyManagedProfiles(current);
                updated.Profiles.RemoveAll(p => p.Id == profile.Id);
                // When the deleted profile was active, the first remaining profile becomes the
                // active one.
                if (updated.ActiveProfileId == profile.Id) updated.ActiveProfileId = updated.Profiles[0].Id;
                _local.SaveManagedProfiles(session, updated);
                _managedProfiles = updated;
            }
            else
            {
                await RequestCloudProfileAsync(() => _api.DeleteDirectProfile(session, profile.Id));
            }

            // The session may have been replaced during the save or cloud request, so local
            // cleanup and reloading are skipped then.
            if (!ReferenceEquals(session, _session)) return;
            RemoveProfilePositions(session, profile.Id);
            // An empty string clears a last-viewer id that pointed at the deleted profile.
            if (_lastViewerId == profile.Id) _lastViewerId = "";
            await LoadProfiles(true);
        }

        /// <summary>
        /// Only name and media type are compared, both ignoring case.
        /// </summary>
        static bool IsSameVodServer(BrilaVanApi.VodServer p, BrilaVanApi.VodServer preferred) =>
            p.Name.Equals(preferred.Name, StringComparison.OrdinalIgnoreCase) &&
            p.MediaType.Equals(preferred.MediaType, StringComparison.OrdinalIgnoreCase);

        static bool PathEndsWith(Uri parsed, string ext) =>
            parsed.AbsolutePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase);

        async Task RunAutoEpgAsync(ClientSession session, List<Channel> playlist, IReadOnlyList<string> xmltvUrls,
            bool isScheduledRefresh, CancellationToken ct)
        {
            // Cancellation requested through ct is caught silently and leaves _epgLoadCompleted
            // and _publicEpgRefreshRunning unchanged, apart from the scheduled-refresh reset in
            // finally.
            try
            {
                // The callback receives intermediate snapshots; it checks only cancellation itself
                // and posts all UI and field updates to the dispatcher.
                var results = await AutoEpgPipeline.Fetch(_api, session, playlist, xmltvUrls,
                    (snapshot, source) =>
                    {
                        if (ct.IsCancellationRequested) return;
                        DispatcherQueue.TryEnqueue(async () =>
                        {
                            // Checked again inside the queued work because cancellation, a session
                            // change or a new playlist can happen between enqueueing and running;
                            // _channels is compared by reference.
                            if (ct.IsCancellationRequested || !ReferenceEquals(_session, session) || _channels != playlist) return;
                            // Empty snapshots are ignored so an early empty result does not wipe
                            // guide data already shown.
                            if (snapshot.Count == 0) return;
                            SetEpgEntries(snapshot);
                            _liveSourceStatus = $"{playlist.Count} channels loaded · {_epg.Count} EPG programs";
                            LiveGuideStatusText.Text = $"Auto EPG: {_epg.Select(e => e.ChannelId).Distinct(StringComparer.OrdinalIgnoreCase).Count()} channels matched";
                            UpdateGuideNowNext();
                            await PaintAutoEpgRows(session, playlist);
                        });
                    }, ct).ConfigureAwait(false);

                // With ConfigureAwait(false) this continuation need not run on the UI thread, so
                // the final update is queued.
                DispatcherQueue.TryEnqueue(async () =>
                {
                    if (!ReferenceEquals(_session, session) || _channels != playlist) return;
                    _epgLoadCompleted = true;
                    _publicEpgRefreshRunning = false;
                    // An empty final result only changes the status text when no guide entries
                    // exist; entries from earlier snapshots or loads are kept.
                    if (results.Count > 0)
                    {
                        SetEpgEntries(results);
                        LiveGuideStatusText.Text = $"Auto EPG: {_epg.Select(e => e.ChannelId).Distinct(StringComparer.OrdinalIgnoreCase).Count()} channels matched";
                        _liveSourceStatus = $"{playlist.Count} channels loaded · {_epg.Count} EPG programs";
                        UpdateGuideNowNext();
                        await PaintAutoEpgRows(session, playlist);
                    }
                    else if (_epg.Count == 0)
                    {
                        LiveGuideStatusText.Text = "Auto EPG found no matching programme information. Guide will retry automatically.";
                        _liveSourceStatus = $"{playlist.Count} channels loaded · EPG unavailable";
                    }
                });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // Any other failure still marks loading complete and clears the running flag, but
                // the failure message appears only when the guide is empty.
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (!ReferenceEquals(_session, session) || _channels != playlist) return;
                    _epgLoadCompleted = true;
                    _publicEpgRefreshRunning = false;
                    if (_epg.Count == 0)
                        LiveGuideStatusText.Text = "Auto EPG update failed. Guide will retry automatically.";
                });
            }
            finally
            {
                // For scheduled refreshes the running flag is cleared on every outcome,
                // cancellation included, still only for the same session and playlist.
                if (isScheduledRefresh)
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        if (ReferenceEquals(_session, session) && _channels == playlist)
                            _publicEpgRefreshRunning = false;
                    });
                }
            }
        }

        /// <summary>
        /// In series view the filter is by year, where "all" passes every item; in other views it
        /// is by genre via HasGenre.
        /// </summary>
        bool MatchesCatalogFilter(VodItem x) =>
            _vodView == "series" ? _catalogYear == "all" || x.Year == _catalogYear : HasGenre(x, _catalogGenre);

        static void AddToShelf(ObservableCollection<VodItem> shelf, IEnumerable<VodItem> items, HashSet<string> displayed)
        {
            foreach (var item in items)
            {
                // HashSet.Add returns false for a key already present, so items repeated across
                // shelves sharing the set are skipped; blank titles are dropped without using up a
                // key.
                if (!string.IsNullOrWhiteSpace(item.Title) && displayed.Add(VodPosterKey(item)))
                    shelf.Add(item);
            }
        }

        static bool InCategories(VodItem x, string[] categoryNames) => categoryNames.Contains(x.CatalogCategory);

        /// <summary>
        /// i must be a valid index into categoryNames.
        /// </summary>
        static bool InCategory(VodItem x, string[] categoryNames, int i) => x.CatalogCategory == categoryNames[i];

        void RestoreDetailFocus(int generation, string section, (Control Control, VodItem Item, string Section)? origin)
        {
            // Nothing is focused if another detail was opened since (generation changed), the
            // section changed, no profile is ready, or an overlay or the player covers the window.
            if (generation != _detailGeneration || section != _activeSection || !ViewingProfileReady() ||
                ActivationOverlay.Visibility == Visibility.Visible || PlayerPanel.Visibility == Visibility.Visible ||
                BotSearchOverlay.Visibility == Visibility.Visible || WindowsUpdateOverlay.Visibility == Visibility.Visible)
                return;

            if (origin is { } o && o.Section == section)
            {
                // Item focus is attempted only on a loaded, visible list with nonzero height,
                // where a container can be realized.
                if (o.Control is ListViewBase list && list.IsLoaded && list.Visibility == Visibility.Visible && list.ActualHeight > 0d)
                {
                    int index = list.Items.IndexOf(o.Item);
                    string posterKey = VodPosterKey(o.Item);
                    // When the original instance is no longer in Items, an item with the same
                    // poster key is used instead, which covers a list reloaded with new objects.
                    object? target = index >= 0
                        ? list.Items[index]
                        : list.Items.OfType<VodItem>().FirstOrDefault(item => VodPosterKey(item) == posterKey);
                    if (target != null)
                    {
                        list.ScrollIntoView(target);
                        // Layout is forced after scrolling so ContainerFromItem can return the
                        // newly realized container.
                        list.UpdateLayout();
                        if (list.ContainerFromItem(target) is Control container && container.Focus(FocusState.Programmatic))
                            return;
                    }
                }
                // Falls back to focusing the originating control itself.
                if (o.Control.Focus(FocusState.Programmatic)) return;
            }

            // Last resort is the navigation button for the section; unknown sections leave focus
            // where it is.
            Button? nav = section switch
            {
                "home"   => NavHome,
                "vod"    => NavMovies,
                "series" => NavSeries,
                "search" => NavSearch,
                "saved"  => NavSaved,
                _        => null
            };
            if (nav == null) return;
            nav.Focus(FocusState.Programmatic);
        }
    }

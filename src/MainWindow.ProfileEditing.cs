/*
 * Keeps per-profile viewing state and runs the profile dialogs for the main window: recording
 * recent channels, syncing recent channels and watch progress to the cloud, checking profile PINs,
 * and creating, editing and loading profiles. Each profile change goes one of two ways: accounts
 * with local profiles read and write a ManagedProfilesDocument through _local, while other
 * accounts call _api through RequestCloudProfileAsync. The shared state is _session,
 * _verifiedProfileId, _profiles, _managedProfiles, _recentChannelIds and _cloudProgressSent. After
 * each await, the code checks ReferenceEquals(session, _session) again, so a session that was
 * replaced during a dialog or request cannot write data or update the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Graphics;
using Windows.System;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Puts the channel at the front of the viewing profile's recent list, which holds at most 30
    /// entries, then saves it locally or starts a cloud sync. Nothing happens when there is no
    /// session, no verified viewing profile, or the channel is blocked by KidsBlocked.
    /// </summary>
    private void RecordProfileRecentChannel(Channel channel)
    {
        var session = _session;
        if (session is null || !ViewingProfileReady() || KidsBlocked(channel)) return;
        var id = ChannelId(channel);
        // Removing the id before inserting it keeps each id in the list once. For example, [A,B,C]
        // after watching B becomes [B,A,C].
        _recentChannelIds.Remove(id);
        _recentChannelIds.Insert(0, id);
        // With 31 entries, this removes only the one at index 30.
        if (_recentChannelIds.Count > 30)
            _recentChannelIds.RemoveRange(30, _recentChannelIds.Count - 30);
        if (UsesLocalProfiles(session)) SaveManagedShelves();
        else if (CanWriteCloudProfile()) _ = SyncCloudRecentChannel(session, _verifiedProfileId, channel);
        RefreshHomeChannels();
        UpdateSavedTitles();
    }

    /// <summary>
    /// Updates the cached cloud profile's recent list at once, with the same dedupe and 30-entry
    /// cap, but only while that profile is still being viewed. It then sends the entry to the
    /// server.
    /// </summary>
    private async Task SyncCloudRecentChannel(ClientSession session, string profileId, Channel channel)
    {
        // watchedAt is in Unix milliseconds, UTC.
        var entry = new Dictionary<string, object?> { ["channel"] = AndroidChannelPayload(channel), ["watchedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        var profile = _cloudProfiles.FirstOrDefault(profile => profile.Identity.Id == profileId);
        // The JsonNode form is what RecentChannels holds, and the cache is only touched when
        // serialization gives a node.
        if (IsViewingProfile(session, profileId) && profile is not null && JsonSerializer.SerializeToNode(entry) is { } optimistic)
        {
            profile.RecentChannels.RemoveAll(saved => SameAndroidChannel(channel, saved));
            profile.RecentChannels.Insert(0, optimistic);
            if (profile.RecentChannels.Count > 30) profile.RecentChannels.RemoveRange(30, profile.RecentChannels.Count - 30);
        }
        try { await RequestCloudProfileAsync(() => _api.SetDirectRecentChannel(session, profileId, entry)); }
        catch (Exception exception) { if (IsViewingProfile(session, profileId)) ProfileStatus.Text = Ui("Recent channel could not sync: {0}", SafeError(exception)); }
    }

    /// <summary>
    /// Throttles sends for each progressKey. An unforced call within 30 seconds of the last
    /// recorded send is dropped. The timestamp is recorded before the request, so calls made while
    /// it is in flight are throttled too.
    /// </summary>
    private async Task SyncCloudProgress(ClientSession session, string profileId, VodItem movie,
        int season, int episode, long position, long duration, bool completed, string progressKey, bool force)
    {
        var now = DateTimeOffset.UtcNow;
        // For example, a send at t=0s followed by an unforced call at t=20s returns here; a call
        // at t=31s is sent.
        if (!force && _cloudProgressSent.TryGetValue(progressKey, out var last) && now - last < TimeSpan.FromSeconds(30)) return;
        _cloudProgressSent[progressKey] = now;
        try
        {
            // The season is clamped to 0 or more only when there is an episode number; a movie
            // (episode 0) sends season 1, episode 1. The duration is never negative.
            await RequestCloudProfileAsync(() => _api.SetDirectContinueWatching(session, profileId, new Dictionary<string, object?>
            {
                ["movie"] = AndroidMoviePayload(movie), ["seasonNumber"] = episode > 0 ? Math.Max(0, season) : 1,
                ["episodeNumber"] = Math.Max(1, episode), ["positionMs"] = position,
                ["durationMs"] = Math.Max(0, duration), ["updatedAt"] = now.ToUnixTimeMilliseconds()
            }, completed));
        }
        catch (Exception exception)
        {
            // Clears the throttle mark only if it still holds this attempt's time, so a newer send
            // is not erased. Clearing it lets the next update retry at once instead of waiting 30
            // seconds.
            if (_cloudProgressSent.TryGetValue(progressKey, out var sent) && sent == now) _cloudProgressSent.Remove(progressKey);
            if (IsViewingProfile(session, profileId)) ProfileStatus.Text = Ui("Continue Watching has not synced: {0}", SafeError(exception));
        }
    }

    /// <summary>
    /// Both length bounds are inclusive, and only ASCII '0' to '9' count. With minimum 4, "123" and
    /// "12a4" both fail.
    /// </summary>
    private static bool IsProfilePin(string pin, int minimum, int maximum) =>
        pin.Length >= minimum && pin.Length <= maximum && pin.All(character => character is >= '0' and <= '9');

    /// <summary>
    /// A profile without a PIN passes with no dialog, as long as the session is still current.
    /// Otherwise the PIN is checked inside PrimaryButtonClick, so a wrong PIN keeps the dialog
    /// open.
    /// </summary>
    private async Task<bool> VerifyProfilePinAsync(ClientSession session, Profile profile)
    {
        if (!profile.HasPin) return ReferenceEquals(session, _session);
        var entry = new PasswordBox { Header = Ui("Profile PIN"), MaxLength = 8 };
        var status = new TextBlock { Text = Ui("Enter your profile PIN."), TextWrapping = TextWrapping.Wrap };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF,0xFF,0x9F,0xB0)) };
        var keypad = new Grid { ColumnSpacing=8, RowSpacing=8, XYFocusKeyboardNavigation=XYFocusKeyboardNavigationMode.Enabled };
        for (var column=0; column<3; column++)
            keypad.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1,GridUnitType.Star) });
        for (var row=0; row<4; row++) keypad.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
        // Index 9 deletes one digit and index 11 clears; the other keys append. Key k goes to
        // column k%3 and row k/3, so "0" (key 10) lands at column 1, row 3.
        var digits = new[]{"1","2","3","4","5","6","7","8","9","⌫","0",Ui("CLEAR")};
        for (var key=0; key<digits.Length; key++)
        {
            var button=new Button { Content=digits[key], HorizontalAlignment=HorizontalAlignment.Stretch,
                MinHeight=38, Style=(Style)Application.Current.Resources["GCSecondaryAction"] };
            // Copying key keeps each handler on its own index, because the for-loop variable is
            // shared across iterations. Appending stops at MaxLength, which is 8.
            var localKey=key; button.Click += (_,_)=>{ if(localKey==9) {if(entry.Password.Length>0)entry.Password=entry.Password[..^1];}
                else if(localKey==11) entry.Password=""; else if(entry.Password.Length<entry.MaxLength) entry.Password+=digits[localKey]; entry.Focus(FocusState.Programmatic); };
            Grid.SetColumn(button,key%3); Grid.SetRow(button,key/3); keypad.Children.Add(button);
        }
        var dialog=new ContentDialog { XamlRoot=ProfilePane.XamlRoot, Title=profile.Name,
            Content=new StackPanel { MinWidth=280, Spacing=10, Children={status,entry,keypad,error} },
            PrimaryButtonText=Ui("UNLOCK"), CloseButtonText=Ui("CANCEL"), DefaultButton=ContentDialogButton.Primary,
            IsPrimaryButtonEnabled=false };
        entry.PasswordChanged += (_,_)=>
        {
            // UNLOCK is enabled only for 4 to 8 digits.
            dialog.IsPrimaryButtonEnabled = IsProfilePin(entry.Password, 4, 8);
            error.Text="";
        };
        dialog.Opened += (_,_)=>entry.Focus(FocusState.Programmatic);
        var verified=false; Exception? revoked=null;
        dialog.PrimaryButtonClick += (_,eventArgs)=>
        {
            try
            {
                // Setting Cancel on a wrong PIN keeps the dialog open for another try.
                verified=CheckProfilePin(session,profile.Id,entry.Password); eventArgs.Cancel=!verified; error.Text=verified?"":Ui("Incorrect PIN.");
            }
            catch(ApiException exception) when(exception.StatusCode==HttpStatusCode.Forbidden)
            {
                // A 403 lets the dialog close and is kept, then thrown again once the dialog has
                // closed.
                revoked=exception; verified=true;
            }
            catch(Exception exception)
            {
                eventArgs.Cancel=true; verified=false;
                // An InvalidOperationException is shown as a wrong PIN; other errors show their
                // message.
                error.Text=exception is InvalidOperationException?Ui("Incorrect PIN."):SafeError(exception);
            }
        };
        // The typed PIN is cleared from the box once the dialog closes.
        var result=await ShowBrilaVanDialogAsync(dialog); entry.Password="";
        if (revoked is not null) throw revoked;
        return result==ContentDialogResult.Primary && verified && ReferenceEquals(session,_session);
    }

    /// <summary>
    /// Validates the license first. If it fails and the session is still current, access is
    /// blocked; otherwise it updates the account labels and reloads profiles with true.
    /// </summary>
    private async void RefreshProfilesClick(object sender, RoutedEventArgs e)=>await RunProfileActionAsync(async session=>
    { if (!await _api.Validate(session)) { if(ReferenceEquals(session,_session)) { BlockRevoked(Ui("Your license is no longer active.")); } return; } if (!ReferenceEquals(session,_session)) return; UpdateAccountLabels(); await LoadProfiles(true); });

    /// <summary>
    /// Builds a 2-by-4 grid of icon buttons. Clicking one writes its index into the NumberBox, and
    /// the NumberBox is the only place the choice is stored.
    /// </summary>
    private static StackPanel BuildProfileAvatarSelector(NumberBox avatar)
    {
        var names=new[] { "Astro", "Robot", "Fox", "Panda", "Cat", "Owl", "Alien", "Gamer" };
        var rows = new StackPanel { Spacing = 8 };
        rows.Children.Add(new TextBlock { Text = "CHOOSE PROFILE ICON", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF,0xC4,0xAB,0xF7)) });
        var buttons = new List<Button>();
        void UpdateSelection()
        {
            for(var button=0;button<buttons.Count;button++)
            {
                // The selected button gets a pink border and one extra pixel of padding; the
                // others get a faint border.
                buttons[button].BorderBrush=new SolidColorBrush(button==(int)avatar.Value
                    ?Microsoft.UI.ColorHelper.FromArgb(0xFF,0xED,0x4E,0xA0)
                    :Microsoft.UI.ColorHelper.FromArgb(0x66,0x6A,0x59,0x9C));
                buttons[button].Padding=new Thickness(button==(int)avatar.Value?4:3);
            }
        }
        for (var row = 0; row < 2; row++)
        {
            var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            for (var column = 0; column < 4; column++)
            {
                // Indexes 0 to 7 match the names array and the NumberBox range, so row 1, column 2
                // gives index 6 ("Alien").
                var index = row * 4 + column;
                var content = new StackPanel { Spacing=4,HorizontalAlignment=HorizontalAlignment.Center,
                    Children={ new Ellipse { Width=56,Height=56,StrokeThickness=1.5,
                        Stroke=new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF,0x6A,0x59,0x9C)),
                        Fill=new ImageBrush { ImageSource=new BitmapImage(new Uri($"ms-appx:///Assets/gc-profile-{names[index].ToLowerInvariant()}.png")),
                            Stretch=Stretch.UniformToFill } },
                        new TextBlock { Text=names[index],FontSize=10,TextAlignment=TextAlignment.Center,
                            Foreground=new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF,0xF4,0xF3,0xFF)) } } };
                var button = new Button { Content=content,Width=82,Height=94,Padding=new Thickness(3),
                    CornerRadius=new CornerRadius(10),BorderThickness=new Thickness(2),Tag=index };
                button.Click += (_,_)=>{avatar.Value=(int)button.Tag; UpdateSelection();};
                buttons.Add(button);
                strip.Children.Add(button);
            }
            rows.Children.Add(strip);
        }
        // Highlights the starting value before the panel is shown.
        UpdateSelection();
        return rows;
    }
    private async void CreateProfileClick(object sender, RoutedEventArgs e)=>await RunProfileActionAsync(session=>EditViewingProfileAsync(session,null));
    private async void EditProfileClick(object sender, RoutedEventArgs e)
    { if (ProfileList.SelectedItem is Profile profile) await RunProfileActionAsync(session=>EditViewingProfileAsync(session,profile),profile.Id); }
    /// <summary>
    /// A null profile means create, limited by MaxProfiles. An existing profile must pass its PIN
    /// check first. After the dialog, the profile is saved locally or to the cloud, then the list
    /// is reloaded.
    /// </summary>
    private async Task EditViewingProfileAsync(ClientSession session, Profile? profile)
    {
        if (profile is null && _profiles.Count>=MaxProfiles) { ProfileStatus.Text=Ui("BrilaVan allows a maximum of five profiles."); return; }
        if(profile is not null && !await VerifyProfilePinAsync(session,profile)) return;
        if (!ReferenceEquals(session,_session)) return;
        var name=new TextBox { Header=Ui("Profile name"),Text=profile?.Name ?? "",MaxLength=64 };
        var avatar=new NumberBox { Minimum=0,Maximum=7,Value=profile?.AvatarIndex ?? 0 };
        var kids=new CheckBox { Content=Ui("Kids"),IsChecked=profile?.KidsMode ?? false };
        var pin=new PasswordBox { Header=Ui(profile?.HasPin??false?"New 4-digit PIN (leave blank to keep current)":"Optional 4-digit PIN"),
            MaxLength=4 };
        var removePin=new CheckBox { Content=Ui("Remove current PIN"),Visibility=(profile?.HasPin??false)?Visibility.Visible:Visibility.Collapsed };
        // Typing a PIN unchecks Remove, and checking Remove clears the PIN, so only one of the two
        // can be chosen.
        pin.PasswordChanged+=(_,_)=>{ if(pin.Password.Length>0) removePin.IsChecked=false; };
        removePin.Checked+=(_,_)=>pin.Password="";
        var error=new TextBlock { TextWrapping=TextWrapping.Wrap };
        var dialog=new ContentDialog
        {
            XamlRoot=ProfilePane.XamlRoot,
            Title=profile is null ? Ui("Add Profile") : Ui("Edit Profile"),
            Content=new StackPanel { Spacing=11,XYFocusKeyboardNavigation=XYFocusKeyboardNavigationMode.Enabled,Children=
                {
                    name,
                    BuildProfileAvatarSelector(avatar),
                    kids,
                    pin,
                    removePin,
                    error
                } },
            PrimaryButtonText=Ui("SAVE"),
            CloseButtonText=Ui("CANCEL"),
            DefaultButton=ContentDialogButton.Primary
        };
        dialog.Opened+=(_,_)=>name.Focus(FocusState.Programmatic);
        dialog.PrimaryButtonClick+=(_,args)=>
        {
            // Cancel is only reached for a blank name or a PIN that is not exactly four digits;
            // valid input returns first.
            if(string.IsNullOrWhiteSpace(name.Text)) error.Text=Ui("Enter a profile name.");
            else if(pin.Password.Length>0 && !IsProfilePin(pin.Password,4,4)) error.Text=Ui("PIN must be four numbers.");
            else { error.Text=""; return; } args.Cancel=true;
        };
        if (await ShowBrilaVanDialogAsync(dialog)!=ContentDialogResult.Primary || !ReferenceEquals(session,_session)) return;
        // The secret is copied and the box cleared before any saving.
        var secret=pin.Password; pin.Password="";
        // REMOVE takes priority over a typed PIN. A blank PIN with Remove unchecked gives KEEP.
        var action=removePin.IsChecked==true?"REMOVE":secret.Length>0?"SET":"KEEP";
        if (UsesLocalProfiles(session))
        {
            // ToList makes a new list, so adding or replacing records leaves _managedProfiles
            // unchanged until the save.
            var doc=CopyManagedProfiles(_managedProfiles ?? throw new InvalidOperationException(Ui("Profiles are still loading.")));
            var index=doc.Profiles.FindIndex(item=>item.Id==profile?.Id);
            // If the edited profile is no longer in the document, nothing is saved.
            if(profile is not null && index<0) return;
            var current=index>=0?doc.Profiles[index]:new ManagedProfileRecord();
            // Builds a new record. Name, avatar and kids flag come from the dialog; the id, PIN
            // fields and lists carry over from the existing record, or from a fresh one for a new
            // profile.
            var record=new ManagedProfileRecord { Id=current.Id,Name=name.Text.Trim(),AvatarIndex=(int)avatar.Value,
                KidsMode=kids.IsChecked==true,PinSalt=current.PinSalt,
                PinHash=current.PinHash,FavoriteMovies=current.FavoriteMovies,FavoriteChannels=current.FavoriteChannels,
                RecentChannels=current.RecentChannels,WatchPositions=current.WatchPositions,
                FavoriteTitles=current.FavoriteTitles,ContinueTitles=current.ContinueTitles };
            UpdatePin(record,secret,action);
            if(index>=0)
            {
                doc.Profiles[index]=record;
            }
            else
            {
                doc.Profiles.Add(record);
            }
            // The document is cached only after SaveManagedProfiles returns.
            _local.SaveManagedProfiles(session,doc); _managedProfiles=doc;
        }
        else
        {
            // A new profile goes at the end; an existing one keeps its index, and -1 is clamped to
            // 0.
            var order=profile is null ? _profiles.Count : Math.Max(0,_profiles.IndexOf(profile));
            // The PIN is sent only for SET; KEEP and REMOVE send null.
            await RequestCloudProfileAsync(() => _api.SaveDirectProfile(session,profile?.Id,name.Text.Trim(),(int)avatar.Value,kids.IsChecked==true,action=="SET"?secret:null,action,order));
        }
        if (!ReferenceEquals(session,_session)) return;
        await LoadProfiles(true);
    }
    private async void DeleteProfileClick(object sender, RoutedEventArgs e)
    { if (ProfileList.SelectedItem is Profile profile) await RunProfileActionAsync(session => DeleteProfileAsync(session, profile), profile.Id); }

    /// <summary>
    /// A shallow copy: the list is new, but its records are the same objects.
    /// </summary>
    private static ManagedProfilesDocument CopyManagedProfiles(ManagedProfilesDocument source)=>new()
    { ActiveProfileId=source.ActiveProfileId,Profiles=source.Profiles.ToList() };

    private void LoadManagedAccountProfiles(ClientSession session)
    {
        var doc=_local.LoadManagedProfiles(session);
        // An empty document gets one default profile, which is made active and saved at once.
        if(doc.Profiles.Count==0) { var initial=new ManagedProfileRecord(); doc.Profiles.Add(initial);doc.ActiveProfileId=initial.Id;_local.SaveManagedProfiles(session,doc); }
        _managedProfiles=doc; _profiles.Clear();
        // Only the first MaxProfiles records are shown. HasPin is true when PinHash is not empty.
        foreach (var item in doc.Profiles.Take(MaxProfiles)) _profiles.Add(new Profile(item.Id,item.Name,item.AvatarIndex,item.KidsMode,item.PinHash.Length>0));
        // If the verified profile no longer exists, the viewer is locked and sent back to the
        // profiles page.
        if(ViewingProfileReady() && !_profiles.Any(profile=>profile.Id==_verifiedProfileId)) { _verifiedProfileId=""; LockViewingProfile(); NavigateTo("profiles"); }
        if (!ViewingProfileReady())
        {
            // With no earlier viewer, the document's active profile becomes the default choice.
            if(_lastViewerId.Length==0) _lastViewerId=doc.ActiveProfileId;
            ProfileStatus.Text=Ui("Select a profile");
        }
        else RefreshProfileChannelViews();
    }
}

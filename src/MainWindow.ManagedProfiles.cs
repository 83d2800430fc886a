/*
 * Keeps a library for each locally managed profile (favorites, recent channels, VOD shelves and
 * watch positions) and also holds the profile PIN hashing, a repaint of guide timeline rows, and a
 * player controls dialog. SaveManagedShelves copies the in-memory shelves into the verified
 * profile's record and saves the whole document. ApplyManagedProfile does the reverse: it marks a
 * profile active, clears the shelves and refills them from that profile's record. Both cap recent
 * lists at 30, blank PlaybackUrl on stored titles, and use a per-profile key prefix to pick watch
 * positions. The async methods capture the session and player state before awaiting and drop their
 * work if that state has changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using LibVLCSharp.Shared;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sharpcaster;
using Sharpcaster.Channels;
using Sharpcaster.Models;
using Sharpcaster.Models.Media;
using Windows.Graphics;
using Windows.System;

namespace BrilaVan.Windows
{
 public sealed partial class MainWindow : Window
 {
  /// <summary>
  /// True while either the LAN or the Google cast target reports casting.
  /// </summary>
  bool IsCasting=>_lanCast.IsCasting||_googleCast.IsCasting;
  bool SaveManagedShelves()
  {
   ClientSession? session=_session;
   // Saving needs a session that uses local profiles, a ready viewing profile and a loaded
   // profiles document; otherwise nothing is written.
   if(session==null||!UsesLocalProfiles(session)||!ViewingProfileReady()||_managedProfiles==null)return false;
   ManagedProfileRecord? record=_managedProfiles.Profiles.FirstOrDefault(p=>p.Id==_verifiedProfileId);
   if(record==null)return false;
   record.FavoriteMovies=new(_favorites);record.FavoriteChannels=new(_channelFavorites);
   // Only the first 30 recent channels and continue-watching titles are stored.
   record.RecentChannels=_recentChannelIds.Take(30).ToList();
   // The record's with-expression stores copies whose PlaybackUrl is empty, so the in-memory shelf
   // items keep their URLs.
   record.FavoriteTitles=_profileFavoriteVod.Select(item=>item with{PlaybackUrl=""}).ToList();
   record.ContinueTitles=_profileContinueVod.Take(30).Select(item=>item with{PlaybackUrl=""}).ToList();
   string prefix=ProfileProgressPrefix(session,record.Id);
   // The position map holds keys for many profiles, and only keys that begin with this profile's
   // prefix (compared ordinally) go into the record.
   record.WatchPositions=_watchPositions.Where(pair=>pair.Key.StartsWith(prefix,StringComparison.Ordinal)).ToDictionary(pair=>pair.Key,pair=>pair.Value);
   // If the save throws, the record has already been changed in memory; the error is shown in
   // ProfileStatus and the method returns false.
   try{_local.SaveManagedProfiles(session,_managedProfiles);return true;}catch(Exception exception){ProfileStatus.Text=Ui("Could not save this profile's library: {0}",SafeError(exception));return false;}
  }

  void ApplyManagedProfile(ClientSession session,Profile identity)
  {
   if(_managedProfiles==null)return;
   // An unknown profile id leaves the current shelves and document untouched.
   if(_managedProfiles.Profiles.FirstOrDefault(p=>p.Id==identity.Id)is not{} record)return;
   // The copy is saved before it replaces _managedProfiles, so a throwing save leaves the field as
   // it was, and the exception propagates from here.
   ManagedProfilesDocument updated=CopyManagedProfiles(_managedProfiles);updated.ActiveProfileId=identity.Id;
   _local.SaveManagedProfiles(session,updated);_managedProfiles=updated;
   // The previous profile's shelves are cleared first so the union and add calls below do not mix
   // two profiles' entries.
   ClearProfileShelves();
   _favorites.UnionWith(record.FavoriteMovies);_channelFavorites.UnionWith(record.FavoriteChannels);
   _recentChannelIds.AddRange(record.RecentChannels.Take(30));
   _profileFavoriteVod.AddRange(record.FavoriteTitles.Select(item=>item with{PlaybackUrl=""}));
   _profileContinueVod.AddRange(record.ContinueTitles.Select(item=>item with{PlaybackUrl=""}));
   // Existing positions for this profile are removed first, so stale in-memory entries do not
   // survive the restore.
   RemoveProfilePositions(session,identity.Id);
   string prefix=ProfileProgressPrefix(session,identity.Id);
   foreach(KeyValuePair<string,long> pair in record.WatchPositions)if(pair.Key.StartsWith(prefix,StringComparison.Ordinal))_watchPositions[pair.Key]=pair.Value;
   // The profile is activated only after its shelves and positions are in place.
   ActivateViewingProfile(session,identity);
  }

  static void UpdatePin(ManagedProfileRecord profile,string pin,string action)
  {
   // The action string picks the change: "REMOVE" clears both fields, "SET" stores a new hash, and
   // any other value changes nothing.
   if(action=="REMOVE"){profile.PinSalt="";profile.PinHash="";return;}
   if(action!="SET")return;
   // A fresh 16-byte salt per SET yields a different stored hash even for the same PIN; the hash
   // is PBKDF2 with SHA-256, 100000 iterations and 32 bytes.
   byte[]salt=RandomNumberGenerator.GetBytes(16);
   byte[]hash=Rfc2898DeriveBytes.Pbkdf2(pin,salt,100000,HashAlgorithmName.SHA256,32);
   profile.PinSalt=Convert.ToBase64String(salt);profile.PinHash=Convert.ToBase64String(hash);
  }

  static bool VerifyLocalPin(ManagedProfileRecord profile,string pin)
  {
   // An empty hash means the profile has no PIN, so any entered value passes.
   if(profile.PinHash.Length==0)return true;
   try
   {
    byte[]salt=Convert.FromBase64String(profile.PinSalt);byte[]expected=Convert.FromBase64String(profile.PinHash);
    byte[]actual=Rfc2898DeriveBytes.Pbkdf2(pin,salt,100000,HashAlgorithmName.SHA256,32);
    // The byte comparison does not stop at the first differing byte; malformed Base64 in either
    // stored field is treated as a failed check.
    return CryptographicOperations.FixedTimeEquals(expected,actual);
   }catch(FormatException){return false;}
  }

  void StartAutoEpgLoad(ClientSession session,List<Channel> playlist,IReadOnlyList<string> xmltvUrls,CancellationToken ct,bool isScheduledRefresh)
  {
   // The cached guide is read before the first await: start the load off the UI thread.
   _ = Task.Run(()=>RunAutoEpgAsync(session,playlist,xmltvUrls,isScheduledRefresh,ct));
  }

  async Task PaintAutoEpgRows(ClientSession session,List<Channel> playlist)
  {
   if(LivePane.Visibility!=Visibility.Visible||PlayerPanel.Visibility==Visibility.Visible)return;
   // Each call takes a new revision, so a loop still running from an earlier call stops at its
   // next condition check.
   int revision=++_autoEpgPaintRevision;
   LiveGuideRow[] rows=_liveGuideRows.ToArray();
   // The loop also stops once the session or channel list object is replaced, the live pane is
   // hidden, or the player panel appears.
   for(int i=0;i<rows.Length&&revision==_autoEpgPaintRevision&&(object)_session==session&&(object)_channels==playlist&&LivePane.Visibility==Visibility.Visible&&PlayerPanel.Visibility!=Visibility.Visible;i++)
   {
    RenderGuideTimeline(rows[i],rows[i].Timeline.Width);
    // Yields after every 32 rows (i = 31, 63, …) so long guides do not block the UI thread in one
    // pass.
    if(i%32==31)await Task.Yield();
   }
  }

  async void OpenBotProtocolPanel(object sender,RoutedEventArgs e)
  {
   if(PlayerPanel.Visibility!=Visibility.Visible||_playerSettingsOpen||WindowsUpdateOverlay.Visibility==Visibility.Visible)return;
   // This state is captured so the result can be dropped if playback moves on while the dialog is
   // open.
   ClientSession?session=_session;LibVLCSharp.Shared.Media?media=_currentMedia;VodItem?item=_currentVod;
   RevealPlayerControls(null,null);
   var content=new StackPanel{Spacing=12,Width=440};
   content.Children.Add(new TextBlock{Text=Ui("BOT PROGRESSIVE STREAMING PROTOCOL"),FontSize=19,FontWeight=Microsoft.UI.Text.FontWeights.Bold,TextWrapping=TextWrapping.Wrap});
   // The first matching case wins: an offline file, then a bot stream URL, then the visible web
   // player, else a native stream.
   string source=_offlineNowPlaying!=null?"Downloaded file (local storage)":_botStreamUrl!=null?"Streaming Bot / Deep Search":WebPlayer.Visibility==Visibility.Visible?"VOD browser":"Native VOD stream";
   content.Children.Add(new TextBlock{Text=Ui("Source: ")+source,TextWrapping=TextWrapping.Wrap});
   content.Children.Add(new TextBlock{Text="Quality: Auto — the source controls the available resolutions.",TextWrapping=TextWrapping.Wrap});
   var speed=new ComboBox{Header=Ui("PLAYBACK SPEED"),HorizontalAlignment=HorizontalAlignment.Stretch};
   // Index 2 is the 1.0× entry, matching the rate table applied below.
   foreach(string value in new[]{"0.5×","0.75×","1.0×","1.25×","1.5×","2.0×"})speed.Items.Add(value);speed.SelectedIndex=2;content.Children.Add(speed);
   var audio=new ComboBox{Header=Ui("AUDIO TRACK"),HorizontalAlignment=HorizontalAlignment.Stretch};
   foreach(object value in AudioPicker.Items)audio.Items.Add(value);audio.SelectedItem=AudioPicker.SelectedItem;content.Children.Add(audio);
   var subs=new ComboBox{Header=Ui("SUBTITLES"),HorizontalAlignment=HorizontalAlignment.Stretch};
   foreach(object value in SubtitlePicker.Items)subs.Items.Add(value);subs.SelectedItem=SubtitlePicker.SelectedItem;content.Children.Add(subs);
   var telemetry=new TextBlock{
    Text=Ui("Playback: ")+PlayerTime(_player?.Time??0)+" / "+PlayerTime(_player?.Length??0)+"\nSeek: "+((_player?.IsSeekable??false)?"Available":"Not available")+"\nVideo output: "+(_videoOutputCount>0?"Active":"Waiting"),TextWrapping=TextWrapping.Wrap};
   content.Children.Add(telemetry);
   content.Children.Add(new TextBlock{Text="Download uses Settings → My VOD Downloads storage. Protected or unsupported streams are not converted.",TextWrapping=TextWrapping.Wrap});
   var dialog=new ContentDialog{XamlRoot=((FrameworkElement)Content).XamlRoot,Title=Ui("BOT PLAYER CONTROLS"),Content=content,PrimaryButtonText="APPLY",SecondaryButtonText=Ui("DOWNLOAD"),CloseButtonText=Ui("CLOSE"),DefaultButton=ContentDialogButton.Primary};
   // While set, this flag makes further calls return early; the finally block clears it whatever
   // the dialog's outcome.
   _playerSettingsOpen=true;
   try
   {
    ContentDialogResult result=await ShowBrilaVanDialogAsync(dialog);
    // If the player closed or the session, media or VOD item changed during the dialog, the
    // selections are discarded.
    if(PlayerPanel.Visibility!=Visibility.Visible||(object)session!=_session||(object)media!=_currentMedia||item!=_currentVod)return;
    if(result==ContentDialogResult.Secondary){SaveCurrentVodOffline(sender,e);return;}
    if(result!=ContentDialogResult.Primary)return;
    // The selected index maps onto the rate table; for example, index 4 sets a rate of 1.5.
    if(_player!=null&&speed.SelectedIndex is>=0 and<6)_player.SetRate(new float[]{.5f,.75f,1,1.25f,1.5f,2}[speed.SelectedIndex]);
    if(audio.SelectedItem!=null)AudioPicker.SelectedItem=audio.SelectedItem;
    if(subs.SelectedItem!=null)SubtitlePicker.SelectedItem=subs.SelectedItem;
    PlayerStatus.Text=Ui("Bot player controls updated.");
   }catch(Exception exception){PlayerStatus.Text="Player controls: "+SafeError(exception);}
   finally
   {
    _playerSettingsOpen=false;
    if(PlayerPanel.Visibility==Visibility.Visible&&(object)session==_session&&WindowsUpdateOverlay.Visibility!=Visibility.Visible)
    {
     RevealPlayerControls(null,null);
     // When opened from the remote focus target, focus is restored after the dialog closes by
     // queuing it on the dispatcher.
     if(sender==LiveRemoteFocusTarget)DispatcherQueue.TryEnqueue(UpdateVodPlayerFocus);
    }
   }
  }
  static void OpenWindowsWirelessDisplayPicker()
  {
   // Sends Windows down, K down, K up, Windows up, which is the Win+K shortcut that opens the
   // Windows wireless display picker.
   keybd_event(VkLeftWindows,0,0,UIntPtr.Zero);keybd_event(VkK,0,0,UIntPtr.Zero);
   keybd_event(VkK,0,KeyUp,UIntPtr.Zero);keybd_event(VkLeftWindows,0,KeyUp,UIntPtr.Zero);
  }
 }
}

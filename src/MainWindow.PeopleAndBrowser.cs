/*
 * Runs two features of the main window: a person page for a cast or crew member, and a tabbed
 * private browser. Clicking a credit fills the person overlay from the card at once, then loads a
 * profile and sorts its credits into four shelves. A click on a shelf title finds a matching
 * catalog item, or builds one, and opens its detail view. The person code tags each load with
 * _personPageGeneration so that replies for a page the user has left are dropped. The browser code
 * keeps one WebView2 per tab in _privateBrowserViews, tracks errors per view, and moves downloaded
 * files to the user's download folder before it deletes session storage.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using MonoTorrent;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    async Task ShowPartyInviteDialogAsync(PartyInfo party)
    {
        // Without a XamlRoot the dialog has nowhere to show, so no dialog opens.
        if (Root.XamlRoot == null) return;
        var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=Ui("BrilaVan Watch Party")};
        var panel=new StackPanel{Spacing=12};
        // The host is asked to share the code, while a guest only sees that they are connected.
        panel.Children.Add(new TextBlock{Text=party.IsHost?"Share this nine-digit code with your friends:":"Connected to Watch Party:",TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromArgb(255,238,235,255))});
        panel.Children.Add(new TextBlock{Text=party.InviteCode,FontSize=34,FontWeight=Microsoft.UI.Text.FontWeights.Bold,HorizontalAlignment=HorizontalAlignment.Center,Foreground=new SolidColorBrush(Colors.White)});
        dialog.Content=panel;dialog.PrimaryButtonText="COPY INVITE CODE";dialog.CloseButtonText=Ui("DONE");
        dialog.Background=new SolidColorBrush(Color.FromArgb(255,18,26,56));dialog.Foreground=new SolidColorBrush(Colors.White);
        // Only the primary button copies the invite code to the clipboard; closing the dialog
        // leaves the clipboard as it was.
        if(await ShowBrilaVanDialogAsync(dialog)==ContentDialogResult.Primary)
        {
            var data=new DataPackage();data.SetText(party.InviteCode);Clipboard.SetContent(data);
        }
    }
    async void PersonCardClicked(object sender,ItemClickEventArgs e)
    {
        // A click counts only when a session exists, the VOD detail overlay is open and the item
        // is a VodCredit with a name.
        if(_session==null||VodDetailOverlay.Visibility!=Visibility.Visible||e.ClickedItem is not VodCredit credit||string.IsNullOrWhiteSpace(credit.Name))return;
        // Each open takes a new generation number. If person A loads as generation 5 and person B
        // is opened as 6, A's reply compares 5 with 6 and is dropped.
        var generation=++_personPageGeneration;
        _personFullBiography=false;
        PersonBioToggle.Visibility=Visibility.Collapsed;
        PersonBiography.Text="";
        // The card's portrait, name and role show straight away, and the fetched profile replaces
        // them when it arrives.
        PersonPortrait.Source=Artwork(credit.PortraitUrl);
        PersonName.Text=credit.Name;PersonDepartment.Text=credit.Role;PersonFacts.Text="";
        PersonStatus.Text=Ui("Loading cast & crew credits…");
        // The shelves are cleared first so that the last person's credits never show under the new
        // name.
        ResetPersonShelves();
        PersonDetailOverlay.Visibility=Visibility.Visible;
        // Scrolls back to the top with the animation turned off, so a new page never opens partway
        // down.
        PersonScroller.ChangeView(null,0,null,true);
        try
        {
            var profile=await _api.GetVodPersonProfile(credit,VodMetadataLanguage);
            // Re-checked after the await because the user may have opened another person, closed
            // the overlay or lost the session while the request ran.
            if(generation!=_personPageGeneration||PersonDetailOverlay.Visibility!=Visibility.Visible||_session==null)return;
            PersonStatus.Text="";
            PersonName.Text=profile.Name;PersonDepartment.Text=profile.Department.ToUpperInvariant();
            PersonPortrait.Source=Artwork(profile.PortraitUrl);
            // Blank values are left out, so a profile with only a place of birth shows it with no
            // separator.
            var facts=new[]{profile.Birthday,profile.PlaceOfBirth}.Where(value=>!string.IsNullOrWhiteSpace(value));
            PersonFacts.Text=string.Join("  •  ",facts);
            PersonBiography.Text=profile.Biography.Trim();
            // The toggle appears only when the biography is longer than 280 characters; shorter
            // ones fit within the six-line clamp set next.
            PersonBioToggle.Visibility=profile.Biography.Length>280?Visibility.Visible:Visibility.Collapsed;
            PersonBiography.MaxLines=6;PersonBioToggle.Content=Ui("READ FULL BIOGRAPHY");
            // Media types are matched exactly against "movie" and "tv". A credit of any other type
            // goes on none of the four shelves.
            var actingMovies=profile.Acting.Where(item=>item.MediaType=="movie").ToList();
            var actingShows=profile.Acting.Where(item=>item.MediaType=="tv").ToList();
            var crewMovies=profile.Crew.Where(item=>item.MediaType=="movie").ToList();
            var crewShows=profile.Crew.Where(item=>item.MediaType=="tv").ToList();
            BindPersonShelf(PersonActingMovies,PersonActingMoviesSection,PersonActingMoviesTitle,"MOVIES — ACTING",actingMovies);
            BindPersonShelf(PersonActingTelevision,PersonActingTelevisionSection,PersonActingTelevisionTitle,"TELEVISION — ACTING",actingShows);
            BindPersonShelf(PersonCrewMovies,PersonCrewMoviesSection,PersonCrewMoviesTitle,"MOVIES — CREW",crewMovies);
            BindPersonShelf(PersonCrewTelevision,PersonCrewTelevisionSection,PersonCrewTelevisionTitle,"TELEVISION — CREW",crewShows);
            // This message appears only when both credit lists are empty.
            if(profile.Acting.Count==0&&profile.Crew.Count==0)PersonStatus.Text=Ui("No film or television credits were returned.");
        }
        catch(Exception exception)
        {
            // A failure is reported only if this load is still the page on screen.
            if(generation==_personPageGeneration&&PersonDetailOverlay.Visibility==Visibility.Visible)
                PersonStatus.Text="Credits unavailable: "+SafeError(exception);
        }
    }
    void BindPersonShelf(GridView list,StackPanel section,TextBlock title,string heading,IReadOnlyList<VodPersonFilmCredit> entries)
    {
        list.ItemsSource=entries;
        // An empty shelf hides its whole section. A filled one shows its count in the heading,
        // such as "MOVIES — ACTING  ·  12".
        section.Visibility=entries.Count==0?Visibility.Collapsed:Visibility.Visible;
        title.Text=heading+"  ·  "+entries.Count;
    }
    void ResetPersonShelves()
    {
        PersonActingMovies.ItemsSource=null;PersonActingTelevision.ItemsSource=null;PersonCrewMovies.ItemsSource=null;PersonCrewTelevision.ItemsSource=null;
        PersonActingMoviesSection.Visibility=Visibility.Collapsed;PersonActingTelevisionSection.Visibility=Visibility.Collapsed;
        PersonCrewMoviesSection.Visibility=Visibility.Collapsed;PersonCrewTelevisionSection.Visibility=Visibility.Collapsed;
    }
    void PersonBioToggleClick(object sender,RoutedEventArgs e)
    {
        _personFullBiography=!_personFullBiography;
        // A MaxLines of 0 lifts the line limit, so the full biography is shown.
        PersonBiography.MaxLines=_personFullBiography?0:6;
        PersonBioToggle.Content=_personFullBiography?"SHOW LESS":"READ FULL BIOGRAPHY";
    }
    void PersonBackClick(object sender,RoutedEventArgs e)=>HidePersonDetails();
    /// <summary>
    /// Raising the generation makes any person load still in flight drop its result when it
    /// returns.
    /// </summary>
    void HidePersonDetails(){_personPageGeneration++;PersonDetailOverlay.Visibility=Visibility.Collapsed;}
    async void PersonTitleClicked(object sender,ItemClickEventArgs e)
    {
        if(_session==null||e.ClickedItem is not VodPersonFilmCredit credit)return;
        // The session and generation are captured without incrementing, so the catalog lookup
        // below is abandoned if the page changes while it waits.
        var observedSession=_session;
        var generation=_personPageGeneration;
        var isSeries=credit.MediaType.Equals("tv",StringComparison.OrdinalIgnoreCase);
        // The first choice is a match on series kind and on the credit id as an invariant-culture
        // string against ExternalId.
        bool matches(VodItem item)=>IsSeries(item)==isSeries&&item.ExternalId==credit.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var known=_vod.Concat(_directFilterCache.Values.SelectMany(items=>items)).ToList();
        // The search covers loaded items plus every cached filter result; a match by id is
        // preferred, then a case-insensitive title match of the same kind.
        var found=known.FirstOrDefault(matches)??known.FirstOrDefault(item=>IsSeries(item)==isSeries&&item.Title.Equals(credit.Title,StringComparison.OrdinalIgnoreCase));
        // The remote catalog is searched by title only for a managed operator session that allows
        // VOD and search.
        if(found==null&&observedSession.Mode==AccountMode.ManagedOperator&&observedSession.VodAllowed&&observedSession.Allows("search"))
        {
            PersonStatus.Text="Checking the authorized catalog…";
            try
            {
                var response=await _api.GetVod(observedSession,credit.Title);
                if(_session!=observedSession||generation!=_personPageGeneration||PersonDetailOverlay.Visibility!=Visibility.Visible)return;
                found=response.items.FirstOrDefault(matches)??response.items.FirstOrDefault(item=>IsSeries(item)==isSeries&&item.Title.Equals(credit.Title,StringComparison.OrdinalIgnoreCase));
            }
            catch(Exception){}
        }
        if(_session!=observedSession||generation!=_personPageGeneration||PersonDetailOverlay.Visibility!=Visibility.Visible)return;
        // With no match, a placeholder VodItem is built from the credit's id, title, poster and
        // year, typed as "series" or "movie".
        var item=found??new VodItem(credit.Id,credit.Title,"",credit.PosterUrl,"",isSeries?"series":"movie",credit.Year,credit.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        HidePersonDetails();
        ShowVodDetails(item);
    }
    /// <summary>
    /// This is null when no tab is selected or when the selected tab has no registered view.
    /// </summary>
    WebView2 CurrentPrivateBrowser=>PrivateBrowserTabs.SelectedItem is TabViewItem tab&&_privateBrowserViews.TryGetValue(tab,out var browser)?browser:null;
    void ShowSelectedPrivateBrowserTab()
    {
        var selected=PrivateBrowserTabs.SelectedItem as TabViewItem;
        // Every view stays in the viewport, and only the selected tab's view is visible.
        foreach(var pair in _privateBrowserViews)pair.Value.Visibility=ReferenceEquals(pair.Key,selected)?Visibility.Visible:Visibility.Collapsed;
    }
    void RemovePrivateBrowserTab(TabViewItem tab)
    {
        // A tab that is not registered is ignored, so removing the same tab twice does nothing.
        if(!_privateBrowserViews.Remove(tab,out var web))return;
        _privateBrowserErrors.Remove(web);
        PrivateBrowserViewport.Children.Remove(web);
        // Stop and Close each sit in their own try, so a failure in one still lets the other run.
        try{web.CoreWebView2?.Stop();}catch{}
        try{web.Close();}catch{}
    }
    void RemoveAllPrivateBrowserTabs()
    {
        // The keys are copied first because RemovePrivateBrowserTab changes the dictionary during
        // the loop.
        foreach(var tab in _privateBrowserViews.Keys.ToArray())RemovePrivateBrowserTab(tab);
        PrivateBrowserTabs.TabItems.Clear();
        PrivateBrowserViewport.Children.Clear();
    }
    // The private browser goes only through a verified VPN socket, for an unlocked viewing profile.
    bool CanOpenPrivateBrowser=>ViewingProfileReady()&&TorConnection.Ready;
    /// <summary>
    /// Browsing is allowed only when the proxy port the browser was set up with equals the
    /// connection's current port. A reconnect on a new port therefore blocks the browser.
    /// </summary>
    bool PrivateBrowserAllowed=>CanOpenPrivateBrowser&&_privateBrowserProxyPort==TorConnection.Port;
    static string GetPrivateBrowserDownloadFolder()
    {
        var downloads=new Guid("374DE290-123F-4565-9164-39C4925E467B");
        IntPtr path=IntPtr.Zero;
        try
        {
            // The buffer from SHGetKnownFolderPath is freed in finally, whether the call succeeded
            // or not.
            if(SHGetKnownFolderPath(ref downloads,0,IntPtr.Zero,out path)==0&&path!=IntPtr.Zero)
            {
                var folder=Marshal.PtrToStringUni(path);
                if(!string.IsNullOrWhiteSpace(folder)){Directory.CreateDirectory(folder);return folder;}
            }
        }
        catch(Exception){}
        finally{if(path!=IntPtr.Zero)Marshal.FreeCoTaskMem(path);}
        // If the known-folder lookup fails or returns a blank path, the Downloads folder under the
        // user profile is used and created if missing.
        var fallback=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");
        Directory.CreateDirectory(fallback);
        return fallback;
    }
    string GetUniquePrivateBrowserDownloadPath(string folder,string filename)
    {
        var name=Path.GetFileNameWithoutExtension(filename);
        var extension=Path.GetExtension(filename);
        var destination=Path.Combine(folder,filename);
        // A name is skipped if a file with it exists or an active download already claims it. If
        // "a.mp4" is taken, "a (1).mp4" is tried next, then "a (2).mp4".
        for(int number=1;File.Exists(destination)||_privateBrowserDownloads.Contains(destination,StringComparer.OrdinalIgnoreCase);number++)
            destination=Path.Combine(folder,$"{name} ({number}){extension}");
        return destination;
    }
    void SchedulePrivateBrowserShutdown(int generation)
    {
        // Shutdown is deferred to the dispatcher and goes ahead only if the browser is still the
        // same generation and no longer allowed, so a stale request cannot close a newer session.
        DispatcherQueue.TryEnqueue(()=>
        {
            if(_privateBrowserStarted&&_privateBrowserGeneration==generation&&!PrivateBrowserAllowed)ClosePrivateBrowserNow(true);
        });
    }
    static void DeletePrivateBrowserDirectory(string? folder)
    {
        if(string.IsNullOrWhiteSpace(folder)||!Directory.Exists(folder))return;
        var downloads=Path.Combine(folder,"Downloads");
        if(Directory.Exists(downloads))
        {
            // Preserve every completed file before removing the remaining browsing storage.
            try
            {
                var saveFolder=GetPrivateBrowserDownloadFolder();
                // Files from every subfolder are moved into one flat download folder and given
                // numbered names when they collide.
                foreach(var file in Directory.EnumerateFiles(downloads,"*",SearchOption.AllDirectories))
                {
                    var name=Path.GetFileName(file);
                    var plainName=Path.GetFileNameWithoutExtension(name);
                    var extension=Path.GetExtension(name);
                    var destination=Path.Combine(saveFolder,name);
                    for(int number=1;File.Exists(destination);number++)
                        destination=Path.Combine(saveFolder,$"{plainName} ({number}){extension}");
                    File.Move(file,destination);
                }
            }
            catch(Exception){return;}
        }
        try
        {
            // Deletion errors are ignored. A leftover folder is not the current session, so a
            // later CleanOrphanedPrivateBrowserSessions call tries it again.
            Directory.Delete(folder,true);
        }
        catch(IOException){}
        catch(UnauthorizedAccessException){}
    }
    void CleanOrphanedPrivateBrowserSessions()
    {
        var root=Path.Combine(_local.DataPath,"PrivateBrowserSessions");
        if(!Directory.Exists(root))return;
        foreach(var directory in Directory.GetDirectories(root))
        {
            // Only the active session's folder is skipped, compared case-insensitively; every
            // other folder has its downloads moved out and is then deleted.
            if(!string.Equals(directory,_privateBrowserSessionDirectory,StringComparison.OrdinalIgnoreCase))
                DeletePrivateBrowserDirectory(directory);
        }
    }
    void SetPrivateBrowserStatus(string message){PrivateBrowserStatus.Text=message;}
    /// <summary>
    /// An error stops the progress ring, resets the button to Reload and copies the message into
    /// the status line.
    /// </summary>
    void SetPrivateBrowserError(string title,string details)
    {
        PrivateBrowserErrorTitle.Text=title;
        PrivateBrowserErrorDetails.Text=details;
        PrivateBrowserErrorPanel.Visibility=Visibility.Visible;
        PrivateBrowserProgress.IsActive=false;PrivateBrowserProgress.Visibility=Visibility.Collapsed;
        PrivateBrowserReloadButton.Content=Ui("Reload");
        SetPrivateBrowserStatus($"{title} · {details}");
    }
    void RefreshPrivateBrowserError()
    {
        // Errors are stored per view, so switching tabs shows each tab's own error or hides the
        // panel.
        if(CurrentPrivateBrowser!=null&&_privateBrowserErrors.TryGetValue(CurrentPrivateBrowser,out var details))
        {
            PrivateBrowserErrorTitle.Text="This page couldn't open";
            PrivateBrowserErrorDetails.Text=details;
            PrivateBrowserErrorPanel.Visibility=Visibility.Visible;
        }
        else PrivateBrowserErrorPanel.Visibility=Visibility.Collapsed;
    }
    void SetPrivateBrowserLoading(bool loading)
    {
        PrivateBrowserProgress.IsActive=loading;
        PrivateBrowserProgress.Visibility=loading?Visibility.Visible:Visibility.Collapsed;
        // While a page loads, the reload button acts as a stop button.
        PrivateBrowserReloadButton.Content=loading?"Stop":"Reload";
    }
    static async Task WaitForPrivateBrowserViewLoadedAsync(WebView2 web)
    {
        if(web.IsLoaded)return;
        var loaded=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        RoutedEventHandler handler=(_,_)=>loaded.TrySetResult(true);
        // The handler is attached before IsLoaded is checked again, so a Loaded event fired
        // between the first check and the wait is still caught.
        web.Loaded+=handler;
        try
        {
            // Waits up to 10 seconds for the Loaded event. If the timer finishes first, an error
            // is thrown, and the handler is removed in either case.
            if(!web.IsLoaded&&await Task.WhenAny(loaded.Task,Task.Delay(10000))!=loaded.Task)
                throw new InvalidOperationException("The browser page did not enter the visible window within 10 seconds. Check the browser viewport layout, not the VPN connection.");
        }
        finally{web.Loaded-=handler;}
    }
    /// <summary>
    /// Only absolute http and https addresses pass. Sources such as about:blank show as a new tab.
    /// </summary>
    static bool IsPrivateBrowserWebAddress(string? value)=>Uri.TryCreate(value,UriKind.Absolute,out var uri)&&(uri.Scheme=="https"||uri.Scheme=="http");
    void RefreshPrivateBrowserLocation()
    {
        var source=CurrentPrivateBrowser?.CoreWebView2?.Source;
        if(IsPrivateBrowserWebAddress(source))
        {
            PrivateBrowserAddress.Text=source;PrivateBrowserSiteLabel.Text=new Uri(source).Host;
        }
        else
        {
            PrivateBrowserAddress.Text="";PrivateBrowserSiteLabel.Text=Ui("New tab");
        }
        var core=CurrentPrivateBrowser?.CoreWebView2;
        // With no CoreWebView2, the "== true" checks give false, so both navigation buttons stay
        // disabled until browsing is allowed.
        PrivateBrowserBackButton.IsEnabled=PrivateBrowserAllowed&&core?.CanGoBack==true;
        PrivateBrowserForwardButton.IsEnabled=PrivateBrowserAllowed&&core?.CanGoForward==true;
        RefreshPrivateBrowserError();
    }
}

/*
 * Defines the data shapes for account sessions, viewer profiles and their saved lists, plus
 * helpers that read loosely typed JSON. Profile and CloudProfile are immutable records for display
 * and sync, while ManagedProfileRecord and ManagedProfilesDocument are mutable containers with
 * defaults for every property. ClientSession decides feature access in Allows, re-checking trial
 * expiry against the current UTC clock on each call. JsonRead turns missing keys, nulls and
 * unparsable values into empty strings, false, zero or empty sequences instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Media.Imaging;

namespace BrilaVan.Windows.Models;

public sealed record Notice(long Id, string Title, string Message)
{
    public override string ToString() => $"{Title} — {Message}";
}

public sealed record Profile(string Id, string Name, int AvatarIndex = 0, bool KidsMode = false, bool HasPin = false)
{
    /// <summary>
    /// AvatarIndex is clamped to 0..7, so out-of-range values map to the first or last asset: -3
    /// gives index 0 and 12 gives 7. A new BitmapImage is built on every read.
    /// </summary>
    public BitmapImage Avatar => new(new Uri($"ms-appx:///Assets/gc-profile-{new[] { "astro", "robot", "fox", "panda", "cat", "owl", "alien", "gamer" }[Math.Clamp(AvatarIndex, 0, 7)]}.png"));

    /// <summary>
    /// With both flags set this yields "KIDS • PIN"; with neither it yields an empty string.
    /// </summary>
    public string Badges => (KidsMode ? "KIDS " : "") + (HasPin ? "• PIN" : "");

    /// <summary>
    /// The match ignores case, so a profile named "default" also gets the crown.
    /// </summary>
    public string Crown => Name.Equals("Default", StringComparison.OrdinalIgnoreCase) ? "♛" : "";

    public override string ToString() => Name;
}

public sealed record CloudProfile(
    Profile Identity,
    List<JsonNode> FavoriteMovies,
    List<JsonNode> FavoriteChannels,
    List<JsonNode> ContinueWatching,
    List<JsonNode> RecentChannels,
    List<string> HiddenCategories);

public sealed class ManagedProfileRecord
{
    /// <summary>
    /// Each new record gets a fresh random GUID unless a caller or deserializer overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Default";
    public int AvatarIndex { get; set; }
    public bool KidsMode { get; set; }
    public string PinSalt { get; set; } = "";
    public string PinHash { get; set; } = "";
    public HashSet<string> FavoriteMovies { get; set; } = new();
    public List<VodItem> FavoriteTitles { get; set; } = new();
    public List<VodItem> ContinueTitles { get; set; } = new();
    public HashSet<string> FavoriteChannels { get; set; } = new();
    public List<string> RecentChannels { get; set; } = new();
    public Dictionary<string, long> WatchPositions { get; set; } = new();
}

public sealed class ManagedProfilesDocument
{
    public string ActiveProfileId { get; set; } = "";
    public List<ManagedProfileRecord> Profiles { get; set; } = new();
}

public sealed record PartyInfo(string RoomId, string InviteCode, bool IsHost, string Phase);

public sealed class ClientSession
{
    public AccountMode Mode { get; set; }
    public bool IsTrial { get; set; }
    public long TrialStartedAtMs { get; set; }
    public long ExpiresAtMs { get; set; }
    public int DevicesUsed { get; set; }
    public int MaxDevices { get; set; }
    public bool VodAllowed { get; set; }

    /// <summary>
    /// A trial session never passes this check even when VodAllowed is set, although Allows("vod")
    /// can still return true for an unexpired trial.
    /// </summary>
    internal bool CanPlayVod => VodAllowed && !IsTrial;

    public bool Allows(string feature)
    {
        // Trials ignore Mode and Features. Only the seven listed feature names pass, and only
        // while ExpiresAtMs, in Unix milliseconds, is still in the future. An ExpiresAtMs of 0
        // fails every check.
        if (IsTrial)
        {
            return ExpiresAtMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                && feature is "liveTv" or "search" or "myList" or "profiles" or "cast" or "vod" or "notifications";
        }
        // DirectBrilaVan accounts get every feature. Other modes need an explicit true entry in
        // Features, and a missing key counts as disabled.
        return Mode == AccountMode.DirectBrilaVan || (Features.TryGetValue(feature, out var enabled) && enabled);
    }

    public string ServiceCode { get; set; } = "";
    public string AccountKey { get; set; } = "";
    public string LicenseId { get; set; } = "";
    public string TrialId { get; set; } = "";
    public string SessionToken { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string AppName { get; set; } = "BrilaVan OTT";
    public string AccentColor { get; set; } = "#9CCAF1";
    public string LogoUrl { get; set; } = "";
    public string BannerUrl { get; set; } = "";
    public ServiceVodPreferences VodPreferences { get; set; } = new();
    public string Plan { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerPaidUntil { get; set; } = "";
    public string OperatorPaidUntil { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public List<string> M3uUrls { get; set; } = new();
    public List<string> EpgUrls { get; set; } = new();
    public Dictionary<string, bool> Features { get; set; } = new();
}

public static class JsonRead
{
    /// <summary>
    /// A null node, missing key or null value all give "".
    /// </summary>
    public static string Str(this JsonNode node, string key) => node?[key]?.ToString() ?? "";

    /// <summary>
    /// Only text that parses as a boolean counts, so "True" returns true while "1" or "yes" returns
    /// false.
    /// </summary>
    public static bool Bool(this JsonNode node, string key) => bool.TryParse(node.Str(key), out var value) && value;

    /// <summary>
    /// Non-integer or out-of-range text gives 0; for example, "12.5" returns 0.
    /// </summary>
    public static long Long(this JsonNode node, string key) => long.TryParse(node.Str(key), out var value) ? value : 0L;

    public static IEnumerable<JsonNode> Items(this JsonNode node, string key)
    {
        // A missing key, or a value that is not an array, yields an empty sequence. Null elements
        // are dropped.
        var array = node?[key] as JsonArray ?? new JsonArray();
        return array.Where(n => n != null).Select(n => n!);
    }

    /// <summary>
    /// Each element keeps its text form, and blank entries are removed.
    /// </summary>
    public static List<string> Strings(this JsonNode node, string key) =>
        node.Items(key).Select(n => n.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
}

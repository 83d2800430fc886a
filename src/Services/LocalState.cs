/*
 * Stores per-user client state under the local application data folder. Most files are sealed with
 * DPAPI for the current Windows user, while favourites, VOD provider choices and channel lists are
 * plain JSON. The constructor creates the folder, and each Load/Save pair then reads or overwrites
 * one file; most loaders return an empty or default value when the file is missing or unreadable.
 * Two device identities exist: a random one kept in a sealed file, and a trial one hashed from the
 * registry MachineGuid. MatchesStoredTrialDevice accepts either of them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using BrilaVan.Windows.Models;
using Microsoft.Win32;

namespace BrilaVan.Windows.Services;

/// <summary>Windows-owned, per-user storage.</summary>
public sealed class LocalState
{
    public string DataPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaVanOTT", "Windows");

    /// <summary>Current BrilaVan authenticated API.</summary>
    public string DirectApi { get; } = "https://ott.example/brilavan/api/index.php";

    /// <summary>Legacy platform-code API.</summary>
    public string PlatformApi { get; } = "https://ott.example/platform/api.php";

    /// <summary>
    /// Creating the folder up front lets every save write straight into it; CreateDirectory does
    /// nothing if the folder already exists.
    /// </summary>
    public LocalState() => Directory.CreateDirectory(DataPath);

    /// <summary>All Windows-owned state uses DPAPI for the current signed-in Windows user.</summary>
    private static byte[] Seal(byte[] source) => ProtectedData.Protect(source, null, DataProtectionScope.CurrentUser);
    /// <summary>
    /// Unprotect only succeeds for data sealed under the same Windows user and otherwise throws
    /// CryptographicException, which each caller either catches or translates.
    /// </summary>
    private static byte[] Open(byte[] source) => ProtectedData.Unprotect(source, null, DataProtectionScope.CurrentUser);

    private string SessionPath => Path.Combine(DataPath, "session.dat");
    private string DevicePath => Path.Combine(DataPath, "device.dat");

    /// <summary>
    /// Returns the stored id when the sealed file decrypts to 64 uppercase hex characters;
    /// otherwise it makes a new id and overwrites the file, so a file that decrypts but fails the
    /// pattern is replaced.
    /// </summary>
    public string GetDeviceId()
    {
        try
        {
            if (File.Exists(DevicePath))
            {
                var existing = Encoding.UTF8.GetString(Open(File.ReadAllBytes(DevicePath)));
                if (Regex.IsMatch(existing, "^[A-F0-9]{64}$")) return existing;
            }
        }
        catch (CryptographicException)
        {
            // A decryption failure is not treated like a missing file: the method throws instead
            // of writing a new id over the stored binding. Only CryptographicException is
            // translated, so I/O errors propagate unchanged.
            throw new InvalidOperationException("Cannot read this Windows device binding. Activation is not safe to reuse.");
        }
        // 32 random bytes become 64 uppercase hex digits through Convert.ToHexString, which
        // matches the pattern checked above, so the value reads back on later calls.
        var value = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        File.WriteAllBytes(DevicePath, Seal(Encoding.UTF8.GetBytes(value)));
        return value;
    }

    /// <summary>A machine binding that cannot be cleared by deleting ordinary files.
    /// Windows uses the Cryptography MachineGuid as the device root and salts it for BrilaVan.</summary>
    public string GetTrialDeviceId()
    {
        // Opening the 64-bit view means a 32-bit process reads the native key rather than a
        // redirected copy.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing key or value, a non-string value, an unparsable Guid and an all-zero Guid all
        // end in the same exception.
        if (!Guid.TryParse(key?.GetValue("MachineGuid") as string, out var machineId) || machineId == Guid.Empty)
            throw new InvalidOperationException("Windows device identity is unavailable. A trial cannot be started or reset on this device.");
        // The "D" format gives the hyphenated lowercase Guid text, so the hashed input does not
        // depend on how the registry spells it. The SHA-256 result is 64 uppercase hex characters.
        var raw = Encoding.UTF8.GetBytes("brilavan:windows:trial-device:v1|" + machineId.ToString("D"));
        return Convert.ToHexString(SHA256.HashData(raw));
    }

    /// <summary>Allows accounts to match an existing stored device binding;
    /// it never creates a new legacy binding.</summary>
    public bool MatchesStoredTrialDevice(string deviceId)
    {
        // A blank id cannot match either binding.
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        // Case is ignored because both stored ids are uppercase hex. GetTrialDeviceId can throw
        // here, and this call sits outside the try below.
        if (string.Equals(deviceId, GetTrialDeviceId(), StringComparison.OrdinalIgnoreCase)) return true;
        // Checking for the file first keeps GetDeviceId from creating a new random binding when
        // none was stored before.
        if (!File.Exists(DevicePath)) return false;
        // Read failures count as no match rather than propagating.
        try { return string.Equals(deviceId, GetDeviceId(), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is CryptographicException || ex is InvalidOperationException || ex is IOException) { return false; }
    }

    /// <summary>
    /// Overwrites the previous session file in place with sealed UTF-8 JSON.
    /// </summary>
    public void Save(ClientSession session) => File.WriteAllBytes(SessionPath, Seal(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(session))));

    public ClientSession? Load()
    {
        if (!File.Exists(SessionPath)) return null;
        // An undecryptable, unreadable or malformed file gives null, the same result as having no
        // session at all.
        try { return JsonSerializer.Deserialize<ClientSession>(Encoding.UTF8.GetString(Open(File.ReadAllBytes(SessionPath)))); }
        catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is IOException) { return null; }
    }

    public void ClearSession()
    {
        if (File.Exists(SessionPath)) File.Delete(SessionPath);
    }

    public sealed class PlaybackSettings
    {
        public bool TrailerSound { get; set; }
        /// <summary>
        /// These initialisers apply both when no file exists and when a stored JSON object lacks
        /// the property.
        /// </summary>
        public bool TrailerPreviews { get; set; } = true;
        public bool SmartVodAdClose { get; set; } = true;
    }

    private string PlaybackSettingsPath => Path.Combine(DataPath, "playback-settings.dat");
    public PlaybackSettings LoadPlaybackSettings()
    {
        // The ?? new() covers a file whose JSON is the literal null.
        try { if (File.Exists(PlaybackSettingsPath)) return JsonSerializer.Deserialize<PlaybackSettings>(Encoding.UTF8.GetString(Open(File.ReadAllBytes(PlaybackSettingsPath)))) ?? new(); }
        catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is IOException) { }
        return new();
    }
    public void SavePlaybackSettings(PlaybackSettings settings) => File.WriteAllBytes(PlaybackSettingsPath, Seal(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(settings))));
    /// <summary>Bundled metadata key read from the assembly's embedded resources.</summary>
    public string TmdbKey => BundledMetadataKey.Value;
    /// <summary>
    /// Lazy reads the embedded resource once per process, on the first TmdbKey access. A missing
    /// resource returns an empty string rather than throwing.
    /// </summary>
    private static readonly Lazy<string> BundledMetadataKey = new(() =>
    {
        using var stream = typeof(LocalState).Assembly.GetManifestResourceStream("BrilaVan.Windows.Assets.vod-metadata.key");
        if (stream is null) return "";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Trim();
    });
    private string ManagedProfilePath(ClientSession session)
    {
        // Only operator-managed and trial sessions have a profile file; any other session throws
        // before a path is built.
        if (session.Mode != AccountMode.ManagedOperator && !session.IsTrial) throw new InvalidOperationException("Local profiles require an operator or trial account.");
        // Trial accounts are keyed by a hash of the trial id and device id, so each trial on each
        // device gets its own file. Other accounts use AccountKey as given.
        var accountId = session.IsTrial ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("brilavan:trial:" + session.TrialId + ":" + session.DeviceId))) : session.AccountKey;
        // Trial hashes always pass this check, so the fallback only affects non-trial keys that
        // are not 64 uppercase hex characters; it derives a fixed-length hex name from service
        // code and device id.
        if (!Regex.IsMatch(accountId, "^[A-F0-9]{64}$"))
            accountId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("brilavan:legacy-managed:" + session.ServiceCode + ":" + session.DeviceId)));
        return Path.Combine(DataPath, "managed-profiles-" + accountId + ".dat");
    }
    public ManagedProfilesDocument LoadManagedProfiles(ClientSession session)
    {
        var path = ManagedProfilePath(session);
        // A missing file gives an empty document. Unlike the other loaders, decryption and parse
        // errors propagate to the caller.
        if (!File.Exists(path)) return new ManagedProfilesDocument();
        var encrypted = File.ReadAllBytes(path);
        // The decrypted bytes are parsed directly as UTF-8 JSON, and a null result is turned into
        // an exception.
        return JsonSerializer.Deserialize<ManagedProfilesDocument>(Open(encrypted)) ?? throw new InvalidOperationException("The saved profiles could not be read.");
    }
    public void SaveManagedProfiles(ClientSession session, ManagedProfilesDocument doc)
    {
        var path = ManagedProfilePath(session);
        // A unique temporary name per call keeps concurrent saves from writing into the same
        // temporary file.
        var replacement = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally removes the temporary file only when writing or moving failed; after a
        // successful Move it no longer exists.
        try
        {
            File.WriteAllBytes(replacement, Seal(JsonSerializer.SerializeToUtf8Bytes(doc)));
            // Move with overwrite set to true replaces the existing profile file.
            File.Move(replacement, path, true); // only the complete replacement ever becomes visible
        }
        finally { if (File.Exists(replacement)) File.Delete(replacement); }
    }

    // ---- Live-TV program reminders, encrypted at rest like the other Windows state files.
    private string RemindersPath => Path.Combine(DataPath, "reminders.dat");

    /// <summary>
    /// A missing, undecryptable or malformed file gives an empty list.
    /// </summary>
    public List<WindowsReminder> LoadReminders()
    {
        try
        {
            if (!File.Exists(RemindersPath)) return [];
            return JsonSerializer.Deserialize<List<WindowsReminder>>(Encoding.UTF8.GetString(Open(File.ReadAllBytes(RemindersPath)))) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or CryptographicException) { return []; }
    }

    /// <summary>
    /// The sequence is enumerated once during serialisation and overwrites the previous file.
    /// </summary>
    public void SaveReminders(IEnumerable<WindowsReminder> reminders) => File.WriteAllBytes(RemindersPath, Seal(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reminders))));

    public string FavoritesPath => Path.Combine(DataPath, "favorites.json");
    /// <summary>
    /// Favourites are stored as unencrypted JSON, and any failure, including a missing file, gives
    /// an empty set.
    /// </summary>
    public HashSet<string> LoadFavorites()
    {
        try { return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(FavoritesPath)) ?? new(); }
        catch { return new(); }
    }
    public void SaveFavorites(HashSet<string> favorites)
    {
        File.WriteAllText(FavoritesPath, JsonSerializer.Serialize(favorites));
    }

    // Resume positions, encrypted at rest like the session.
    private string WatchProgressPath => Path.Combine(DataPath, "watch-progress.dat");

    /// <summary>
    /// Maps a string key to a long position. This catch takes every exception type, unlike the
    /// filtered catches elsewhere.
    /// </summary>
    public Dictionary<string, long> LoadWatchProgress()
    {
        try { return File.Exists(WatchProgressPath)
            ? JsonSerializer.Deserialize<Dictionary<string, long>>(Encoding.UTF8.GetString(Open(File.ReadAllBytes(WatchProgressPath)))) ?? new()
            : new(); }
        catch (Exception) { return new(); }
    }

    public void SaveWatchProgress(Dictionary<string, long> values)
    {
        File.WriteAllBytes(WatchProgressPath, Seal(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(values))));
    }

    // ---- Series stepper: last watched episode per series ---------
    private string SeriesCursorsPath => Path.Combine(DataPath, "series-cursors.dat");
    /// <summary>
    /// Maps a series key to a string cursor. The same missing-file and bad-file rules apply as for
    /// watch progress.
    /// </summary>
    public Dictionary<string, string> LoadSeriesCursors()
    {
        try
        {
            return File.Exists(SeriesCursorsPath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(Open(File.ReadAllBytes(SeriesCursorsPath)))) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or CryptographicException)
        {
            return new();
        }
    }
    public void SaveSeriesCursors(Dictionary<string, string> cursors)
    {
        File.WriteAllBytes(SeriesCursorsPath, Seal(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cursors))));
    }

    // ---- VOD provider preference: which lane a duplicate title plays ---------
    private string VodProviderPath => Path.Combine(DataPath, "vod-provider-preferences.json");
    /// <summary>
    /// Stored as plain JSON; a missing file or any error gives an empty map.
    /// </summary>
    public Dictionary<string, string> LoadVodProviders()
    {
        try { return File.Exists(VodProviderPath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(VodProviderPath)) ?? new() : new(); }
        catch { return new(); }
    }
    public void SaveVodProviders(Dictionary<string, string> choices)
    {
        File.WriteAllText(VodProviderPath, JsonSerializer.Serialize(choices));
    }

    // ---- Live TV: favourites and recently viewed channels -------
    private string ChannelFavoritesPath => Path.Combine(DataPath, "channel-favorites.json");
    private string ChannelRecentPath => Path.Combine(DataPath, "channel-recent.json");
    public HashSet<string> LoadChannelFavorites() => LoadStringSet(ChannelFavoritesPath);
    /// <summary>
    /// Unlike SaveRecentChannels, the whole set is written without a limit.
    /// </summary>
    public void SaveChannelFavorites(HashSet<string> values) => File.WriteAllText(ChannelFavoritesPath, JsonSerializer.Serialize(values));
    public List<string> LoadRecentChannels()
    {
        try { return File.Exists(ChannelRecentPath) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ChannelRecentPath)) ?? new() : new(); }
        catch (Exception) { return new(); }
    }
    /// <summary>
    /// Only the first 30 entries in the caller's order are kept, so the caller's ordering decides
    /// which channels survive.
    /// </summary>
    public void SaveRecentChannels(IEnumerable<string> values) => File.WriteAllText(ChannelRecentPath, JsonSerializer.Serialize(values.Take(30).ToList()));

    /// <summary>
    /// A missing file raises FileNotFoundException, which is caught here and gives an empty set.
    /// </summary>
    private static HashSet<string> LoadStringSet(string path)
    { try { return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(path)) ?? new(); } catch (Exception) { return new(); } }
}

/// <summary>A sports-replay entry to play with the normal VOD engine.</summary>
public sealed record SportsReplayEntry(string Title, string Sport, string Provider, string Url, string Kind, string Access)
{
    /// <summary>
    /// Caption uses wide bullet separators and leaves out Sport, while Subtitle includes Sport
    /// between Provider and Kind.
    /// </summary>
    public string Caption => $"{Title}   •   {Provider}   •   {Kind}   •   {Access}";
    public string Subtitle => $"{Provider} · {Sport} · {Kind} · {Access}";
}

/*
 * Keeps a per-user index of downloaded videos and the chosen download folder, each stored under
 * the data path as a file protected with ProtectedData in CurrentUser scope. The constructor loads
 * both, falling back to a folder under the user's Videos folder and an empty index when reading or
 * decrypting fails. One lock guards the in-memory list and folder. Every Add or Remove rewrites
 * the whole index through a temporary file, and Allocate picks a non-colliding path for a new
 * download.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace BrilaVan.Windows.Services;

public sealed class OfflineVideo
{
    /// <summary>
    /// Defaults to a new GUID in "N" form, 32 hex digits. Add replaces any entry with the same Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Account { get; set; } = "";
    public string Profile { get; set; } = "";
    public long ItemId { get; set; }
    public string Title { get; set; } = "";
    public string PosterUrl { get; set; } = "";
    public string MediaType { get; set; } = "movie";
    public int Season { get; set; }
    public int Episode { get; set; }
    public string LocalPath { get; set; } = "";
    public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// For example, Title "Show" with season 2, episode 5 and type "tv" gives "Show · S02E05";
    /// movies show the title alone.
    /// </summary>
    public string DisplayTitle => MediaType.Equals("tv", StringComparison.OrdinalIgnoreCase) || MediaType.Equals("series", StringComparison.OrdinalIgnoreCase)
        ? $"{Title} · S{Season:00}E{Episode:00}" : Title;
    public string Detail => SavedAt.ToLocalTime().ToString("MMM d, yyyy") + " · " + (LocalPath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ? "Segmented video" : "Video file");
}

public sealed class OfflineDownloadLibrary
{
    private readonly string _index, _settings;
    private readonly object _lock = new();
    private List<OfflineVideo> _entries = new();
    private string _folder;

    public OfflineDownloadLibrary(string dataPath)
    {
        _index = Path.Combine(dataPath, "downloads-index.dat");
        _settings = Path.Combine(dataPath, "downloads-folder.dat");
        _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "BrilaVan");
        try
        {
            if (File.Exists(_settings))
            {
                var value = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_settings), null, DataProtectionScope.CurrentUser));
                // A stored value that is not a fully qualified path leaves the default folder in
                // place.
                if (Path.IsPathFullyQualified(value)) _folder = value;
            }
        }
        catch (Exception error) when (error is IOException or CryptographicException or UnauthorizedAccessException) { }
        try
        {
            // A JSON null document also falls back to an empty list.
            if (File.Exists(_index)) _entries = JsonSerializer.Deserialize<List<OfflineVideo>>(ProtectedData.Unprotect(File.ReadAllBytes(_index), null, DataProtectionScope.CurrentUser)) ?? new();
        }
        catch (Exception error) when (error is IOException or CryptographicException or JsonException or UnauthorizedAccessException) { _entries = new(); }
    }

    public string Folder { get { lock (_lock) return _folder; } }
    public void SetFolder(string folder)
    {
        // Validation happens outside the lock. The settings file is written before _folder
        // changes, so a failed write leaves the current folder as it was.
        if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder)) throw new DirectoryNotFoundException("Choose an existing Windows storage folder.");
        lock (_lock)
        {
            File.WriteAllBytes(_settings, ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(folder)), null, DataProtectionScope.CurrentUser));
            _folder = Path.GetFullPath(folder);
        }
    }

    public IReadOnlyList<OfflineVideo> Get(string account, string profile)
    {
        // Entries whose file no longer exists are hidden but stay in the index. The result is
        // newest first and copied to an array, so callers never see the live list.
        lock (_lock) return _entries.Where(x => x.Account == account && x.Profile == profile && File.Exists(x.LocalPath)).OrderByDescending(x => x.SavedAt).ToArray();
    }

    public void Add(OfflineVideo entry)
    {
        lock (_lock)
        {
            _entries.RemoveAll(x => x.Id == entry.Id);
            _entries.Add(entry);
            Save();
        }
    }

    public void Remove(string id, string account, string profile)
    {
        lock (_lock)
        {
            // Account and profile must also match, so an id from another profile does nothing.
            var entry = _entries.FirstOrDefault(x => x.Id == id && x.Account == account && x.Profile == profile);
            if (entry is null) return;
            _entries.Remove(entry);
            Save();
        }
    }

    private void Save()
    {
        // Callers hold the lock. Writing to ".new" and then moving it over the index means a
        // failed write leaves the previous index intact.
        var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(_entries), null, DataProtectionScope.CurrentUser);
        var temporary = _index + ".new";
        File.WriteAllBytes(temporary, data);
        File.Move(temporary, _index, true);
    }

    public string Allocate(string sourceName)
    {
        // Backslashes become slashes so GetFileName drops directory parts in either style; for
        // example, "a\b/c.mp4" becomes "c.mp4".
        string name = Path.GetFileName(sourceName.Replace('\\', '/'));
        name = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        if (string.IsNullOrWhiteSpace(name)) name = "BrilaVan-video.mp4";
        lock (_lock)
        {
            Directory.CreateDirectory(_folder);
            string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name), target = Path.Combine(_folder, name);
            // Tries the plain name, then "stem (1)", "stem (2)" and so on. A name is skipped if it
            // is taken by a file, a ".part" file or a directory. For example, an existing clip.mp4
            // gives clip (1).mp4.
            for (int n = 1; File.Exists(target) || File.Exists(target + ".part") || Directory.Exists(target); n++)
                target = Path.Combine(_folder, $"{stem} ({n}){ext}");
            return target;
        }
    }
}

namespace BrilaVan.Windows.Services;

/// <summary>What a cast receiver is told about a stream: its MIME type, whether it is an
/// HLS/DASH playlist, and whether Chromecast's default receiver can play its container.</summary>
internal static class CastMediaInfo
{
    /// <summary>
    /// Keys carry the leading dot, and lookups ignore case, so ".MP4" and ".mp4" map to the same
    /// type.
    /// </summary>
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp4"] = "video/mp4", [".m4v"] = "video/mp4", [".mov"] = "video/quicktime",
        [".webm"] = "video/webm", [".mkv"] = "video/x-matroska", [".avi"] = "video/x-msvideo",
        [".wmv"] = "video/x-ms-wmv", [".flv"] = "video/x-flv", [".mpg"] = "video/mpeg", [".mpeg"] = "video/mpeg",
        [".ts"] = "video/mp2t", [".m2ts"] = "video/mp2t", [".m3u8"] = "application/vnd.apple.mpegurl",
        [".m3u"] = "application/vnd.apple.mpegurl", [".mpd"] = "application/dash+xml",
        [".mp3"] = "audio/mpeg", [".aac"] = "audio/aac",
    };

    // Containers the Default Media Receiver cannot demux (it plays MP4/WebM/MP2T and HLS/DASH).
    private static readonly HashSet<string> NotForGoogleCast = new(StringComparer.OrdinalIgnoreCase)
        { ".mkv", ".avi", ".wmv", ".flv", ".mpg", ".mpeg", ".mov" };

    /// <summary>
    /// An explicit extension wins over the URL path, so a stream whose URL has no extension can
    /// still be typed. It is trimmed but not lowercased, because both sets compare
    /// case-insensitively.
    /// </summary>
    private static string Extension(Uri uri, string? extension) =>
        string.IsNullOrWhiteSpace(extension) ? Path.GetExtension(uri.AbsolutePath) : extension.Trim();

    public static bool GoogleCastUnsupported(Uri uri, string? extension) =>
        NotForGoogleCast.Contains(Extension(uri, extension));

    /// <summary>
    /// Only the URL path decides this; the caller's extension is ignored.
    /// </summary>
    public static bool IsPlaylist(Uri uri) =>
        Path.GetExtension(uri.AbsolutePath).ToLowerInvariant() is ".m3u8" or ".m3u" or ".mpd";

    /// <summary>
    /// Unknown or missing extensions fall back to "video/mp4". For example, ".xyz" or a bare path
    /// gives "video/mp4".
    /// </summary>
    public static string MimeType(Uri uri, string? extension) =>
        Types.GetValueOrDefault(Extension(uri, extension), "video/mp4");

    /// <summary>The extension itself when it is a known media type, else "", so nothing
    /// else can reach the relay's route.</summary>
    public static string SafeExtension(string? extension) =>
        extension is not null && Types.ContainsKey(extension) ? extension.ToLowerInvariant() : "";
}

namespace BrilaVan.Windows.Services;

// SKELETON (issue "Casting"): signatures from the callers; the bodies are still to be written.
internal static class CastMediaInfo
{
    public static bool GoogleCastUnsupported(Uri uri, string? extension) => throw new NotImplementedException();
    public static bool IsPlaylist(Uri uri) => throw new NotImplementedException();
    public static string MimeType(Uri uri, string? extension) => throw new NotImplementedException();
    public static string SafeExtension(string? extension) => throw new NotImplementedException();
}

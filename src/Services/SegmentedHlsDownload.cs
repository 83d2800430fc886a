/*
 * Saves a finished HLS video-on-demand stream as local files plus a rewritten playlist that points
 * at them. It fetches the playlist, follows up to three levels of master playlists by picking the
 * lowest-bandwidth variant, and refuses encrypted, byte-range, partial or live media playlists. It
 * then downloads initialization maps and segments one after another in playlist order. Each URI
 * line is replaced with a local file name, and the new playlist is written as name.m3u8 in the
 * folder, whose path is returned.
 */
using System.Text.RegularExpressions;

namespace BrilaVan.Windows.Services;

public static class SegmentedHlsDownload
{
    /// <summary>
    /// Captures the quoted URI attribute of a tag; Replace uses it to swap in the local file name.
    /// </summary>
    private static readonly Regex MapUri = new(@"URI=""(?<uri>[^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// progress receives (segments saved, total segments) after each media segment; initialization
    /// maps are not counted.
    /// </summary>
    public static async Task<string> SaveAsync(HttpClient client, Uri source, string folder,
        string name, Action<int, int> progress, CancellationToken token)
    {
        using var first = await client.GetAsync(source, token);
        first.EnsureSuccessStatusCode();
        var playlist = await first.Content.ReadAsStringAsync(token);
        if (!playlist.TrimStart().StartsWith("#EXTM3U", StringComparison.Ordinal))
            throw new InvalidDataException("Not an HLS playlist.");
        // Each variant is resolved against the current source, so relative URIs in nested master
        // playlists chain correctly.
        for (var depth = 0; depth < 3 && playlist.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase); depth++)
        {
            var lines = playlist.Replace("\r", "").Split('\n');
            var candidates = new List<(long Bandwidth, Uri Uri)>();
            for (var i = 0; i < lines.Length - 1; i++)
            {
                if (!lines[i].StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase)) continue;
                var bandwidth = Regex.Match(lines[i], @"BANDWIDTH=(\d+)");
                // The variant's URI is the first later line that is neither blank nor a comment.
                var next = lines.Skip(i + 1).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s) && !s.StartsWith('#'));
                if (next != null && Uri.TryCreate(source, next.Trim(), out var variant))
                    candidates.Add((bandwidth.Success ? long.Parse(bandwidth.Groups[1].Value) : long.MaxValue, variant));
            }
            if (candidates.Count == 0)
                throw new InvalidDataException("No downloadable HLS media variant.");
            // E.g. variants at 800000 and 2500000 lead to the 800000 one.
            source = candidates.OrderBy(x => x.Bandwidth).First().Uri;
            playlist = await client.GetStringAsync(source, token);
        }
        // Because && binds tighter than ||, a media sequence tag causes rejection only when
        // #EXT-X-ENDLIST is absent, as in a live playlist.
        if (!playlist.Contains("#EXTINF", StringComparison.OrdinalIgnoreCase) ||
            playlist.Contains("#EXT-X-KEY", StringComparison.OrdinalIgnoreCase) ||
            playlist.Contains("#EXT-X-SESSION-KEY", StringComparison.OrdinalIgnoreCase) ||
            playlist.Contains("#EXT-X-BYTERANGE", StringComparison.OrdinalIgnoreCase) ||
            playlist.Contains("#EXT-X-PART", StringComparison.OrdinalIgnoreCase) ||
            playlist.Contains("#EXT-X-MEDIA-SEQUENCE:", StringComparison.OrdinalIgnoreCase) &&
            !playlist.Contains("#EXT-X-ENDLIST", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("This HLS stream requires encryption, byte ranges or live/partial segment support.");
        var rows = playlist.Replace("\r", "").Split('\n');
        // The segment count is taken before downloading so progress has a total and oversized
        // playlists fail before any file is written.
        var segments = rows.Count(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith('#'));
        if (segments == 0 || segments > 50_000) throw new InvalidDataException("No valid video segments.");
        Directory.CreateDirectory(folder);
        var output = new List<string>();
        var seq = 0;
        foreach (var row in rows)
        {
            token.ThrowIfCancellationRequested();
            if (row.StartsWith("#EXT-X-MAP:", StringComparison.OrdinalIgnoreCase))
            {
                var m = MapUri.Match(row);
                if (!m.Success || row.Contains("BYTERANGE", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("Unsupported HLS initialization map.");
                var initUri = new Uri(source, m.Groups["uri"].Value);
                // Init files are numbered by segments saved so far; e.g. a map before any segment
                // becomes init-00000 plus the URI's extension, or .mp4 if it has none.
                var filename = "init-" + seq.ToString("D5") + Path.GetExtension(initUri.AbsolutePath);
                if (Path.GetExtension(filename).Length == 0) filename += ".mp4";
                await DownloadPiece(client, initUri, Path.Combine(folder, filename), token);
                output.Add(MapUri.Replace(row, @"URI=""" + filename + @""""));
                continue;
            }
            if (string.IsNullOrWhiteSpace(row) || row.StartsWith('#')) { output.Add(row); continue; }
            var segment = new Uri(source, row.Trim());
            var extension = Path.GetExtension(segment.AbsolutePath);
            // Any other extension is replaced with .m4s so local names stay predictable.
            if (extension is not (".ts" or ".m4s" or ".mp4" or ".aac" or ".vtt")) extension = ".m4s";
            var localSegment = "segment-" + seq.ToString("D6") + extension;
            await DownloadPiece(client, segment, Path.Combine(folder, localSegment), token);
            output.Add(localSegment);
            // seq rises only after a segment is written, so it also names the next file.
            progress(++seq, segments);
        }
        var path = Path.Combine(folder, name + ".m3u8");
        await File.WriteAllTextAsync(path, string.Join("\n", output), token);
        return path;
    }

    /// <summary>
    /// Streams one resource straight to disk. FileMode.CreateNew throws if the file already exists,
    /// so saving into a folder that already holds these names fails.
    /// </summary>
    private static async Task DownloadPiece(HttpClient client, Uri source, string destination, CancellationToken token)
    {
        using var response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true);
        await using var input = await response.Content.ReadAsStreamAsync(token);
        await input.CopyToAsync(output, token);
        // A response with an empty body counts as a failed download and stops the whole save.
        if (output.Length == 0) throw new IOException("Empty HLS segment.");
    }
}

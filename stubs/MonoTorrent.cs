// Stand-in for the MonoTorrent and ReusableTasks packages (a BitTorrent engine), which no registry
// serves here. A BitTorrent engine would outgrow its callers, so this one is plain: it holds the
// namespaces that BrilaVan's `using` lines name and only the members that BotStreamService calls.
// Its torrents find no peers, as offline: the metadata never arrives, so a torrent lists no files
// and has nothing to stream.
namespace MonoTorrent
{
    public sealed class MagnetLink
    {
        private MagnetLink() { }

        public static MagnetLink Parse(string uri) =>
            uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase) && uri.Contains("xt=urn:btih:", StringComparison.OrdinalIgnoreCase)
                ? new MagnetLink()
                : throw new FormatException("Not a BitTorrent magnet link.");
    }

    public interface ITorrentManagerFile
    {
        string Path { get; }
        long Length { get; }
    }

    public enum Priority { DoNotDownload, Normal }
}

namespace MonoTorrent.Client
{
    public enum RemoveMode { CacheDataAndDownloadedData }

    public sealed class ClientEngine : IDisposable
    {
        public Task<TorrentManager> AddStreamingAsync(MagnetLink magnetLink, string saveDirectory) => Task.FromResult(new TorrentManager());
        public Task RemoveAsync(TorrentManager manager, RemoveMode mode) => Task.CompletedTask;
        public void Dispose() { }
    }

    public sealed class TorrentManager
    {
        /// <summary>Empty until the metadata arrives, which it never does here.</summary>
        public IList<ITorrentManagerFile> Files { get; } = [];
        public StreamProvider StreamProvider { get; } = new();
        public Task StartAsync() => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
        public Task WaitForMetadataAsync(CancellationToken token) => Task.Delay(Timeout.Infinite, token);
        public Task SetFilePriorityAsync(ITorrentManagerFile file, Priority priority) => Task.CompletedTask;
    }

    public sealed class StreamProvider
    {
        public Task<Stream> CreateStreamAsync(ITorrentManagerFile file, bool prebuffer, CancellationToken token) =>
            throw new InvalidOperationException("The torrent's metadata has not arrived.");
    }
}

namespace MonoTorrent.BEncoding { public static class BEncodingNamespace { } }
namespace MonoTorrent.PiecePicking { public static class PiecePickingNamespace { } }
namespace MonoTorrent.Connections { public static class ConnectionsNamespace { } }
namespace MonoTorrent.Connections.Dht { public static class DhtNamespace { } }
namespace ReusableTasks { public static class ReusableTasksNamespace { } }

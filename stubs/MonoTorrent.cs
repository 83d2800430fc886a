// Stand-in for the MonoTorrent and ReusableTasks packages (a BitTorrent engine), which no registry
// serves here. A BitTorrent engine would outgrow its callers: this holds only the namespaces that
// BrilaVan's `using` lines name and the members that BotStreamService calls.
namespace MonoTorrent { public static class TorrentNamespace { } }
namespace MonoTorrent.Client { public static class ClientNamespace { } }
namespace MonoTorrent.BEncoding { public static class BEncodingNamespace { } }
namespace MonoTorrent.PiecePicking { public static class PiecePickingNamespace { } }
namespace MonoTorrent.Connections { public static class ConnectionsNamespace { } }
namespace MonoTorrent.Connections.Dht { public static class DhtNamespace { } }
namespace ReusableTasks { public static class ReusableTasksNamespace { } }

// Stand-in for the Sharpcaster package (a Chromecast client), which no registry serves here.
// A Chromecast is a device: discovery finds no receiver, and connecting fails as an unreachable
// device does. Only the members that BrilaVan calls are here.
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Sharpcaster.Channels;
using Sharpcaster.Models;
using Sharpcaster.Models.Media;

namespace Sharpcaster
{
    public sealed class ChromecastLocator(ILogger? logger = null)
    {
        /// <summary>
        /// Returns an empty list at once and ignores both intervals, unlike Sharpcaster, which
        /// browses the local network for receivers.
        /// </summary>
        public Task<IEnumerable<ChromecastReceiver>> FindReceiversAsync(TimeSpan? timeout = null, TimeSpan? scanInterval = null)
        {
            logger?.LogDebug("Chromecast discovery is not available in this build.");
            return Task.FromResult<IEnumerable<ChromecastReceiver>>([]);
        }
    }

    public class ChromecastClient
    {
        public MediaChannel MediaChannel { get; } = new();

        /// <summary>
        /// Throws before any network traffic, unlike Sharpcaster, which opens a TLS connection to
        /// the receiver.
        /// </summary>
        public Task ConnectChromecast(ChromecastReceiver receiver) =>
            throw new SocketException((int)SocketError.HostUnreachable);

        public Task LaunchApplicationAsync(string applicationId, bool joinExisting = true) =>
            throw new InvalidOperationException("Not connected to a Chromecast receiver.");
    }
}

namespace Sharpcaster.Channels
{
    public sealed class MediaChannel
    {
#pragma warning disable CS0067 // a receiver that never connects never reports a status
        public event EventHandler<MediaStatus>? StatusChanged;
#pragma warning restore CS0067

        private static Task<MediaStatus> NotConnected() =>
            throw new InvalidOperationException("Not connected to a Chromecast receiver.");

        public Task<MediaStatus> LoadAsync(Media media, bool autoPlay = true, params int[]? activeTrackIds) => NotConnected();
        public Task<MediaStatus> PlayAsync() => NotConnected();
        public Task<MediaStatus> PauseAsync() => NotConnected();
        public Task<MediaStatus> SeekAsync(double seconds) => NotConnected();
        public Task<MediaStatus> StopAsync() => NotConnected();
    }
}

namespace Sharpcaster.Extensions
{
    public static class ChromecastExtensions { }
}

namespace Sharpcaster.Services
{
    public static class ChromecastServices { }
}

namespace Sharpcaster.Models
{
    public class ChromecastReceiver
    {
        public string Name { get; set; } = "";
        public Uri DeviceUri { get; set; } = new("http://127.0.0.1");
        public int Port { get; set; } = 8009;
    }
}

namespace Sharpcaster.Models.ChromecastStatus
{
    public class ChromecastStatus { }
}

namespace Sharpcaster.Models.Media
{
    public class Media
    {
        public string ContentUrl { get; set; } = "";
        public string ContentType { get; set; } = "";
        public MediaMetadata? Metadata { get; set; }
    }

    public class MediaMetadata
    {
        public string Title { get; set; } = "";
    }

    public class MediaStatus
    {
        public double CurrentTime { get; set; }
        public string PlayerState { get; set; } = "";
    }
}

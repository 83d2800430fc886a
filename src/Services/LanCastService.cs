/*
 * Finds DLNA media renderers on the local network and plays an HTTP stream on one of them.
 * Discovery multicasts SSDP searches, gathers LOCATION headers for three seconds and fetches every
 * device description in parallel to pull out its AVTransport control URL, caching each hit in
 * _found. StartAsync needs a same-subnet local IPv4 address for the TV, searches the TV directly
 * if it was never described, may put a LocalVideoRelay in front of the stream, then sends
 * SetAVTransportURI and Play. Position, seek, pause and stop all go through SoapAsync against
 * _renderer, which is non-null only while a cast is running.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace BrilaVan.Windows.Services;

/// <summary>DLNA / UPnP casting: finds media renderers with SSDP and drives the chosen one
/// through its AVTransport service.</summary>
public sealed class LanCastService : IAsyncDisposable
{
    /// <summary>
    /// Port 1900 serves both the multicast group search and the unicast search sent straight to one
    /// TV.
    /// </summary>
    private const int SsdpPort = 1900;
    private static readonly IPEndPoint SsdpGroup = new(IPAddress.Parse("239.255.255.250"), SsdpPort);
    /// <summary>
    /// Each target goes out as its own M-SEARCH, so a TV may answer twice; replies are merged by
    /// LOCATION below.
    /// </summary>
    private static readonly string[] SearchTargets =
        ["urn:schemas-upnp-org:device:MediaRenderer:1", "urn:schemas-upnp-org:service:AVTransport:1"];
    private static readonly XNamespace DeviceNs = "urn:schemas-upnp-org:device-1-0";

    /// <summary>
    /// Control is the absolute control URL; Service is the exact serviceType text, reused as the
    /// SOAP action namespace and as the prefix of the SOAPAction header.
    /// </summary>
    private sealed record Renderer(Uri Control, string Service);

    // TVs are on the LAN: their control traffic never goes through Tor.
    private readonly HttpClient _http = TorConnection.CreateHttpClient(TimeSpan.FromSeconds(10), false, true);
    /// <summary>
    /// Keyed by record equality of LanCastDevice (name and address), so a device the caller
    /// rebuilds with the same values finds its entry; later searches overwrite entries and nothing
    /// removes them.
    /// </summary>
    private readonly Dictionary<LanCastDevice, Renderer> _found = [];
    /// <summary>
    /// Set only once a start has fully succeeded; IsCasting and every control call read it.
    /// </summary>
    private Renderer? _renderer;
    /// <summary>
    /// Owned here: disposed by StopAsync or when a start fails.
    /// </summary>
    private LocalVideoRelay? _relay;
    private string _name = "";
    /// <summary>
    /// Reflects only what TogglePauseAsync last sent; a new start resets it to playing.
    /// </summary>
    private bool _paused;

    public bool IsCasting => _renderer != null;
    public bool IsPaused => _paused;
    public string ActiveDeviceName => _name;

    public async Task<IReadOnlyList<LanCastDevice>> DiscoverAsync(CancellationToken token) =>
        await SearchAsync(SsdpGroup, token);

    /// <summary>Sends M-SEARCH to <paramref name="target"/> (the SSDP group, or one TV), then
    /// reads each answering description for its name and AVTransport control URL.</summary>
    private async Task<IReadOnlyList<LanCastDevice>> SearchAsync(IPEndPoint target, CancellationToken token)
    {
        // Port 0 takes an ephemeral port; SSDP replies come back by unicast to this socket.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        // MX: 2 lets devices delay their answer up to two seconds, which the three-second
        // listening window below covers.
        foreach (var st in SearchTargets)
            await udp.SendAsync(Encoding.ASCII.GetBytes(
                $"M-SEARCH * HTTP/1.1\r\nHOST: {target}\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: {st}\r\n\r\n"), target, token);
        // Keyed by description URI, so a TV answering both search targets is described once;
        // TryAdd keeps the first sender's address.
        Dictionary<Uri, IPAddress> locations = [];
        using (var listen = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // The linked source ends listening after three seconds; the catch swallows that expiry
            // but rethrows when the caller's own token cancelled.
            listen.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                while (true)
                {
                    var reply = await udp.ReceiveAsync(listen.Token);
                    // Takes the first LOCATION header and drops its nine characters of
                    // "LOCATION:"; a reply without one yields null, which TryCreate rejects.
                    var location = Encoding.ASCII.GetString(reply.Buffer).Split("\r\n")
                        .Where(h => h.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                        .Select(h => h[9..].Trim()).FirstOrDefault();
                    // Only absolute http description URLs are kept.
                    if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.Scheme == "http")
                        locations.TryAdd(uri, reply.RemoteEndPoint.Address);
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        }
        // All descriptions are fetched concurrently, each under its own four-second limit.
        var described = await Task.WhenAll(locations.Select(l => DescribeAsync(l.Key, l.Value, token)));
        // OfType keeps only the non-null results, so devices that failed or lack AVTransport drop
        // out here.
        var renderers = described.OfType<(LanCastDevice Device, Renderer Renderer)>().ToArray();
        foreach (var (device, renderer) in renderers)
            _found[device] = renderer;
        // Distinct merges equal devices produced by different description URLs of one TV.
        return renderers.Select(r => r.Device).Distinct().ToArray();
    }

    /// <summary>
    /// Returns null when the fetch fails, times out, is not XML, or has no AVTransport service with
    /// a control URL; only the caller's cancellation escapes.
    /// </summary>
    private async Task<(LanCastDevice, Renderer)?> DescribeAsync(Uri location, IPAddress address, CancellationToken token)
    {
        // A slow TV must not hold up the others past the caller's timeout.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            var root = XDocument.Parse(await _http.GetStringAsync(location, limit.Token)).Root!;
            // Any AVTransport version matches by prefix, skipping other services such as
            // RenderingControl.
            var service = root.Descendants(DeviceNs + "service").FirstOrDefault(s =>
                ((string?)s.Element(DeviceNs + "serviceType"))?.StartsWith("urn:schemas-upnp-org:service:AVTransport:") == true);
            var control = (string?)service?.Element(DeviceNs + "controlURL");
            if (service is null || string.IsNullOrWhiteSpace(control))
                return null;
            // A relative controlURL resolves against URLBase when that is absolute, else against
            // the description's own URL; for example "/upnp/av" under a description at port 5000
            // becomes that host's port 5000 path /upnp/av.
            var baseUri = Uri.TryCreate((string?)root.Element(DeviceNs + "URLBase"), UriKind.Absolute, out var b) ? b : location;
            // Goes service, serviceList, device to read the friendlyName of the device that owns
            // the service; an empty name falls back to the IP text.
            var name = ((string?)service.Parent?.Parent?.Element(DeviceNs + "friendlyName"))?.Trim();
            return (new LanCastDevice(string.IsNullOrEmpty(name) ? address.ToString() : name, address),
                new Renderer(new Uri(baseUri, control.Trim()), ((string)service.Element(DeviceNs + "serviceType")!).Trim()));
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts a cast; the order matters, since the previous cast is stopped before the TV is looked
    /// up, so a later failure leaves nothing casting.
    /// </summary>
    public async Task StartAsync(LanCastDevice device, string url, string title, string? fileExtension, CancellationToken token)
    {
        // Only absolute http or https URLs are accepted.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var contentUri)
            || contentUri.Scheme is not "http" and not "https")
            throw new InvalidOperationException("Casting requires a playable HTTP stream.");
        // Checked before StopAsync, so a TV off this subnet leaves the current cast running.
        var localAddr = SelectLocalAddress(device.Address)
            ?? throw new InvalidOperationException("The TV is not on this computer's local network.");
        await StopAsync();
        // A TV this service has not described yet is asked directly (unicast M-SEARCH).
        if (!_found.ContainsKey(device))
            await SearchAsync(new IPEndPoint(device.Address, SsdpPort), token);
        // Still missing after the direct search means the TV did not describe an AVTransport
        // service.
        var renderer = _found.GetValueOrDefault(device)
            ?? throw new InvalidOperationException($"{device.Name} did not answer as a DLNA TV.");
        // The caller's extension wins over the URL path; unknown types default to video/mp4.
        var mimeType = CastMediaInfo.MimeType(contentUri, fileExtension);
        try
        {
            // The TV fetches the video itself: anything but this PC's LAN address goes through the relay.
            if (!CastMediaInfo.IsPlaylist(contentUri)
                && !(IPAddress.TryParse(contentUri.Host, out var host) && host.Equals(localAddr)))
            {
                _relay = new LocalVideoRelay(localAddr, device.Address, contentUri, mimeType, fileExtension);
                // The relay's URL on the local address replaces the original for everything sent
                // to the TV.
                contentUri = _relay.Start();
            }
            XNamespace didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/",
                dc = "http://purl.org/dc/elements/1.1/", upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";
            // XElement escapes the title, so text such as "Film & Co" reaches the TV intact inside
            // the DIDL-Lite item.
            var metadata = new XElement(didl + "DIDL-Lite",
                new XAttribute("xmlns", didl.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "dc", dc), new XAttribute(XNamespace.Xmlns + "upnp", upnp),
                new XElement(didl + "item", new XAttribute("id", "0"), new XAttribute("parentID", "-1"), new XAttribute("restricted", "1"),
                    new XElement(dc + "title", title),
                    new XElement(upnp + "class", "object.item.videoItem"),
                    new XElement(didl + "res", new XAttribute("protocolInfo", $"http-get:*:{mimeType}:*"), contentUri.AbsoluteUri)));
            // The metadata is serialised on one line and then escaped again as the text of the
            // CurrentURIMetaData argument.
            await SoapAsync(renderer, "SetAVTransportURI", token,
                ("CurrentURI", contentUri.AbsoluteUri), ("CurrentURIMetaData", metadata.ToString(SaveOptions.DisableFormatting)));
            await SoapAsync(renderer, "Play", token, ("Speed", "1"));
            // Returns only after the TV has actually requested the relayed video; unrelayed
            // streams skip this wait.
            if (_relay != null)
                await _relay.WaitForVideoRequestAsync(token);
            // State is set last, so IsCasting stays false whenever any step above throws.
            _renderer = renderer;
            _name = device.Name;
            _paused = false;
        }
        catch
        {
            // StopAsync already cleared _renderer, so disposing the relay is the only cleanup a
            // failed start needs.
            if (_relay != null)
            {
                await _relay.DisposeAsync();
                _relay = null;
            }
            throw;
        }
    }

    public async Task<long?> GetPositionMsAsync(CancellationToken token)
    {
        // Null when not casting, without contacting the TV.
        if (_renderer is not { } renderer)
            return null;
        // RelTime is looked up with no namespace, matching the unqualified argument elements
        // inside the reply.
        var relTime = (string?)(await SoapAsync(renderer, "GetPositionInfo", token)).Descendants("RelTime").FirstOrDefault();
        var parts = relTime?.Split(':');
        // Needs exactly three colon-separated parts: "1:01:02" gives (3600 + 60) * 1000 + 2000 =
        // 3,662,000; any other shape, such as a text value, gives null.
        return parts is { Length: 3 }
            && long.TryParse(parts[0], out var h) && long.TryParse(parts[1], out var m)
            && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
            ? (h * 3600 + m * 60) * 1000 + (long)(s * 1000)
            : null;
    }

    public async Task SeekAsync(long ms, CancellationToken token)
    {
        // Negative positions clamp to zero.
        var target = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        // Hours are unbounded, minutes and seconds two digits, milliseconds dropped: 3,723,400 ms
        // becomes "1:02:03".
        await SoapAsync(_renderer ?? throw new InvalidOperationException("Not casting."), "Seek", token,
            ("Unit", "REL_TIME"), ("Target", $"{(long)target.TotalHours}:{target.Minutes:00}:{target.Seconds:00}"));
    }

    public async Task TogglePauseAsync(CancellationToken token)
    {
        var renderer = _renderer ?? throw new InvalidOperationException("Not casting.");
        if (_paused)
            await SoapAsync(renderer, "Play", token, ("Speed", "1"));
        else
            await SoapAsync(renderer, "Pause", token);
        // Flipped only after the SOAP call succeeded, so a refused call leaves the state
        // unchanged.
        _paused = !_paused;
    }

    public async Task StopAsync()
    {
        // State is cleared first, so the service reads as not casting even if the TV never answers
        // Stop.
        var old = _renderer;
        _renderer = null;
        _name = "";
        if (old != null)
        {
            try
            {
                // Stop gets its own three-second timeout and its errors are swallowed, so relay
                // cleanup below always runs.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await SoapAsync(old, "Stop", timeout.Token);
            }
            catch { }
        }
        // The relay goes after Stop, so the TV is told to stop before its source disappears.
        if (_relay != null)
        {
            await _relay.DisposeAsync();
            _relay = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        // The client is disposed last because StopAsync still needs it to send Stop.
        _http.Dispose();
    }

    /// <summary>Calls one AVTransport action (instance 0) and returns the SOAP reply.</summary>
    private async Task<XElement> SoapAsync(Renderer renderer, string action, CancellationToken token, params (string Name, string Value)[] args)
    {
        // The action element takes the renderer's serviceType as its namespace, bound to the u
        // prefix.
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", service = renderer.Service;
        // InstanceID 0 comes first, then the arguments in the given order, all unqualified.
        var envelope = new XElement(soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", soap),
            new XAttribute(soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(soap + "Body", new XElement(service + action,
                new XAttribute(XNamespace.Xmlns + "u", service),
                new XElement("InstanceID", "0"),
                args.Select(a => new XElement(a.Name, a.Value)))));
        using var request = new HttpRequestMessage(HttpMethod.Post, renderer.Control)
        {
            Content = new StringContent("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
        };
        // The header value is quoted "serviceType#action"; TryAddWithoutValidation accepts it as
        // written.
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{renderer.Service}#{action}\"");
        using var response = await _http.SendAsync(request, token);
        var body = await response.Content.ReadAsStringAsync(token);
        XElement? reply = null;
        // A body that is not XML leaves reply null instead of throwing.
        try { reply = XDocument.Parse(body).Root; } catch (System.Xml.XmlException) { }
        // A 2xx status with an unreadable body also counts as a refusal.
        if (!response.IsSuccessStatusCode || reply is null)
        {
            // Uses the first UPnP errorDescription anywhere in the fault, else the status code: a
            // 500 fault reading "Illegal MIME-type" becomes "The TV refused SetAVTransportURI:
            // Illegal MIME-type".
            var error = reply?.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorDescription")?.Value;
            throw new InvalidOperationException(
                $"The TV refused {action}: {(string.IsNullOrWhiteSpace(error) ? $"HTTP {(int)response.StatusCode}" : error)}");
        }
        return reply;
    }

    /// <summary>This PC's IPv4 address on the same subnet as <paramref name="remote"/>, or null.</summary>
    public static IPAddress? SelectLocalAddress(IPAddress remote)
    {
        // IPv4-mapped IPv6 addresses are unwrapped so they can be compared as IPv4.
        if (remote.IsIPv4MappedToIPv6)
            remote = remote.MapToIPv4();
        // Any other IPv6 remote gives null.
        if (remote.AddressFamily != AddressFamily.InterNetwork)
            return null;
        var target = remote.GetAddressBytes();
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces reporting Unknown status are still tried.
            if (network.OperationalStatus is not (OperationalStatus.Up or OperationalStatus.Unknown))
                continue;
            foreach (var unicast in network.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                var local = unicast.Address.GetAddressBytes();
                var mask = unicast.IPv4Mask.GetAddressBytes();
                if (Enumerable.Range(0, 4).All(i => (local[i] & mask[i]) == (target[i] & mask[i])))
                    return unicast.Address;
            }
        }
        // The first matching interface wins; with none, casting is refused.
        return null;
    }
}

/*
 * Holds process-wide Tor routing state behind one lock: the user preference, a profile-ready gate
 * set by callers, and the verified SOCKS5 port, where 0 means none. Enabled needs both flags.
 * EnableAsync fills Port by scanning loopback ports or launching tor.exe on 9159, and accepts a
 * listener only after a SOCKS5 greeting and a check that the exit reports Tor. TorRoutingHandler
 * reads Enabled and Port on every request, so clients from CreateHttpClient go direct, use the
 * verified port, or throw. _connectionGeneration lets TurnOff or profile loss discard a pending
 * EnableAsync result, and Configure must run first so preferences can be saved and tor launched.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using System.Globalization;
using System.Text.Json;
using System.Net.NetworkInformation;

namespace BrilaVan.Windows.Services;

/// <summary>
/// Process-wide, fail-closed Tor network gate. Disabled means direct network access; enabled without a
/// verified Tor SOCKS5 listener means traffic blocked until the preference is changed or a listener is verified.
/// </summary>
public static class TorConnection
{
    private static readonly object Sync = new();
    private static int _port;
    private static bool _enabled;
    private static string _path = "";
    private static bool _profileReady;
    private static string _extraPorts = "";
    /// <summary>
    /// Bumped by EnableAsync, TurnOff and profile loss. An EnableAsync call whose captured value no
    /// longer matches does not commit its port.
    /// </summary>
    private static int _connectionGeneration;
    /// <summary>
    /// The tor process this class launched. It is killed, with its process tree, when Tor is turned
    /// off or the profile becomes unready.
    /// </summary>
    private static Process? _ownedTor;

    /// <summary>True only after explicit opt-in and successful Tor verification.</summary>
    public static bool Enabled { get { lock (Sync) return _enabled && _profileReady; } }
    /// <summary>The user preference. Use <see cref="Enabled"/> for runtime policy.</summary>
    public static bool PreferenceEnabled { get { lock (Sync) return _enabled; } }
    public static bool ProfileReady { get { lock (Sync) return _profileReady; } }
    /// <summary>
    /// Setting true does not enable Tor. Setting false also clears the preference and port, saves,
    /// and stops the owned tor process.
    /// </summary>
    public static void SetProfileReady(bool ready)
    {
        lock (Sync)
        {
            _profileReady = ready;
            if (!ready) { _connectionGeneration++; _port = 0; _enabled = false; Save(); StopOwnedTor(); }
        }
    }
    public static int Port { get { lock (Sync) return _port; } }
    /// <summary>Users can prefer a known Tor listener without needing installer support.</summary>
    public static string ExtraPorts { get { lock (Sync) return _extraPorts; } }
    public static bool Ready => Enabled && Port != 0;

    /// <summary>
    /// Returns at once when disabled. Otherwise it polls Port every 250 ms up to 120 times, about
    /// 30 seconds, and throws if no socket was verified.
    /// </summary>
    public static async Task WaitUntilReadyAsync(CancellationToken ct = default)
    {
        if (!Enabled) return;
        for (var attempt = 0; attempt < 120 && Port == 0; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(250, ct);
        }
        if (Port == 0) throw new HttpRequestException("Tor is enabled but no verified SOCKS5 socket is available.");
    }

    /// <summary>
    /// Maps the unset port 0 to 1.
    /// </summary>
    public static int EffectivePort => Port is >= 1 and <= 65535 ? Port : 1;

    public static string Status => Enabled ? Port == 0 ? "ON · No verified Tor socket (network blocked)" : $"ON · Verified Tor SOCKS5 127.0.0.1:{Port}" : "OFF · Direct network";

    /// <summary>
    /// The preference always loads as off; only ExtraPorts is read back from the file, so Tor has
    /// to be enabled again each session.
    /// </summary>
    public static void Configure(LocalState state)
    {
        lock (Sync)
        {
            _path = Path.Combine(state.DataPath, "tor-preferences.json");
            try { _enabled = false; _extraPorts = JsonSerializer.Deserialize<Prefs>(File.ReadAllText(_path))?.ExtraPorts ?? ""; }
            catch { _enabled = false; }
            _port = 0;
            _profileReady = false;
        }
    }

    private sealed class Prefs { public bool Enabled { get; set; } public string ExtraPorts { get; set; } = ""; }

    /// <summary>
    /// Without a configured path nothing is written. IO and access errors are ignored; other
    /// exceptions propagate to the caller.
    /// </summary>
    private static void Save()
    {
        if (_path.Length == 0) return;
        try { File.WriteAllText(_path, JsonSerializer.Serialize(new Prefs { Enabled = _enabled, ExtraPorts = _extraPorts })); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static void TurnOff() { lock (Sync) { _connectionGeneration++; _enabled = false; _port = 0; Save(); StopOwnedTor(); } }

    /// <summary>
    /// Callers shown here hold Sync while calling this.
    /// </summary>
    private static void StopOwnedTor()
    {
        var owned = _ownedTor;
        _ownedTor = null;
        try { owned?.Kill(true); } catch { }
        owned?.Dispose();
    }

    /// <summary>Checks known SOCKS ports, including CLI/bundled Tor (9050) and Tor Browser (9150).</summary>
    public static async Task<IReadOnlyList<(int Port, long Ms)>> ScanAsync(string extraPorts, CancellationToken ct = default)
    {
        // These default ports are always probed. Extra ports outside 1 to 65535 or not numeric are
        // ignored, and the set removes duplicates.
        var ports = new HashSet<int> { 9050, 9150, 9052, 9152, 9159, 9250 };
        foreach (var text in extraPorts.Split([',', ';', ' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(text, out var port) && port is >= 1 and <= 65535) ports.Add(port);
        try
        {
            // Every loopback TCP listener at port 1024 or above is added as a candidate.
            // Enumeration failures just leave the list as it is.
            foreach (var listener in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if (IPAddress.IsLoopback(listener.Address) && listener.Port >= 1024) ports.Add(listener.Port);
        }
        catch { }
        // Ports 9050, 9150 and 9159 sort first. OrderBy is stable, so the rest keep set order, and
        // at most 48 are probed.
        var candidates = ports.OrderBy(port => port is 9050 or 9150 or 9159 ? 0 : 1).Take(48).ToArray();
        using var scanDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The whole scan has 12 seconds, with at most 12 probes in flight.
        scanDeadline.CancelAfter(TimeSpan.FromSeconds(12));
        using var gate = new SemaphoreSlim(12);
        var results = await Task.WhenAll(candidates.Select(async port =>
        {
            try { await gate.WaitAsync(scanDeadline.Token); try { return await ProbeAsync(port, scanDeadline.Token); } finally { gate.Release(); } }
            catch (OperationCanceledException) { return ((int Port, long Ms)?)null; }
        }));
        // Verified listeners are returned fastest first.
        return results.Where(x => x.HasValue).Select(x => x!.Value).OrderBy(x => x.Ms).ToArray();
    }

    /// <summary>Socks5 no-auth greeting, then a token-free public check-IP request through the socket.</summary>
    private static async Task<(int Port, long Ms)?> ProbeAsync(int port, CancellationToken ct)
    {
        // Connect and the SOCKS5 greeting share a 700 ms limit. Version 5 with one method, no
        // authentication, must be answered with 05 00.
        try
        {
            using var handshakeLimit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            handshakeLimit.CancelAfter(TimeSpan.FromMilliseconds(700));
            using var socket = new TcpClient();
            await socket.ConnectAsync(IPAddress.Loopback, port, handshakeLimit.Token);
            using (var stream = socket.GetStream())
            {
                await stream.WriteAsync(new byte[] { 0x05, 0x01, 0x00 }, handshakeLimit.Token);
                var answer = new byte[2];
                await stream.ReadExactlyAsync(answer, handshakeLimit.Token);
                if (answer[0] != 0x05 || answer[1] != 0x00) return null;
            }

            // Latency is measured only over the HTTP check, which has a 5-second timeout and
            // refuses redirects.
            var watch = Stopwatch.StartNew();
            using var handler = new HttpClientHandler { UseProxy = true, Proxy = new WebProxy($"socks5://127.0.0.1:{port}"), AllowAutoRedirect = false };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await http.GetAsync("https://check.torproject.org/api/ip", ct);
            if (!response.IsSuccessStatusCode) return null;
            using var value = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // A port counts only if the JSON has IsTor set to true. Other failures give null, but
            // once ct is cancelled the exception propagates.
            return value.RootElement.TryGetProperty("IsTor", out var flag) && flag.ValueKind == JsonValueKind.True
                ? (port, watch.ElapsedMilliseconds) : null;
        } catch when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// Probes the current port again without changing it. A failed check leaves Port set.
    /// </summary>
    public static async Task<bool> ReverifyCurrentAsync(CancellationToken ct = default)
    {
        if (!Enabled) return false;
        var current = Port;
        if (current == 0) return false;
        return await ProbeAsync(current, ct) != null;
    }


    /// <summary>
    /// Enabled stays true, so Tor-routed requests throw until a port is verified again.
    /// </summary>
    public static void InvalidateCurrentSocket() { lock (Sync) _port = 0; }

    /// <summary>
    /// Sets the preference and clears the port before scanning, so Tor-routed traffic is blocked
    /// until a listener is verified.
    /// </summary>
    public static async Task<(bool Ok, string Message)> EnableAsync(string extraPorts, string installFolder, CancellationToken ct = default)
    {
        int generation;
        lock (Sync)
        {
            // Without a ready profile, nothing changes and the caller gets the message.
            if (!_profileReady) return (false, "VPN requires an unlocked profile on a paid account.");
            generation = ++_connectionGeneration;
            _enabled = true;
            _port = 0;
            _extraPorts = extraPorts;
            Save();
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Scanning, launching and waiting share a 45-second limit.
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        IReadOnlyList<(int Port, long Ms)> available;
        try
        {
            available = await ScanAsync(extraPorts, deadline.Token);
            var launched = false;
            if (available.Count == 0)
            {
                lock (Sync)
                {
                    if (generation != _connectionGeneration) return (false, "VPN access changed during connection.");
                    deadline.Token.ThrowIfCancellationRequested();
                    // Launching runs under the lock, so the generation check and the launch cannot
                    // interleave with TurnOff.
                    launched = TryLaunchBundledOrInstalledTor(installFolder);
                }
                if (launched)
                {
                    // Up to 9 waits of 1.8 seconds, about 16 seconds, for the launched tor on port
                    // 9159, stopping early if the process exits.
                    for (var attempt = 0; attempt < 9 && available.Count == 0; attempt++)
                    {
                        await Task.Delay(1800, deadline.Token);
                        if (_ownedTor is { HasExited: true }) break;
                        if (await ProbeAsync(9159, deadline.Token) is { } owned) available = [owned];
                    }
                }
            }
            // On failure the preference stays on with port 0, so traffic remains blocked.
            if (available.Count == 0)
                return (false, launched
                    ? "VPN started but a verified circuit was not available. Check firewall/connectivity and retry. Traffic stays blocked."
                    : "No verified VPN client found. The installer must include the official Tor Expert Bundle. Traffic stays blocked.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal deadline ends up here. Cancellation by the caller propagates.
            return (false, "VPN connection timed out. Retry when the network is available. Traffic stays blocked.");
        }
        lock (Sync)
        {
            // A TurnOff or profile change during the scan discards the result.
            if (generation != _connectionGeneration) return (false, "VPN access changed during connection.");
            // The fastest verified listener is chosen.
            _port = available[0].Port;
            Save();
        }
        return (true, $"Connected via verified Tor socket 127.0.0.1:{available[0].Port} ({available[0].Ms} ms). Found {available.Count} verified listener(s).");
    }

    /// <summary>Starts an installer-bundled or user-installed Tor client only after explicit VPN opt-in.</summary>
    private static bool TryLaunchBundledOrInstalledTor(string folder)
    {
        // A launched tor that is still running is reused.
        if (_ownedTor is { HasExited: false }) return true;
        // The first existing path wins: the install folder's copies, then Program Files, then the
        // per-user location.
        var tor = new[] {
            Path.Combine(folder, "Tor", "tor.exe"),
            Path.Combine(folder, "Tor", "Tor", "tor.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tor", "tor.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tor", "Tor", "tor.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tor Browser", "Browser", "TorBrowser", "Tor", "tor.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tor Browser", "Browser", "TorBrowser", "Tor", "tor.exe")
        }.FirstOrDefault(File.Exists);
        // Without Configure there is no data folder, so nothing is launched.
        if (tor == null || _path.Length == 0) return false;
        try
        {
            var data = Path.Combine(Path.GetDirectoryName(_path)!, "tor-data");
            Directory.CreateDirectory(data);
            var torrc = Path.Combine(Path.GetDirectoryName(_path)!, "brilavan-torrc");
            // Backslashes become forward slashes so the quoted torrc values contain none.
            var safeData = data.Replace('\\', '/');
            var geoDir = Path.Combine(folder, "Tor", "Data");
            var geoip = Path.Combine(geoDir, "geoip");
            var geoip6 = Path.Combine(geoDir, "geoip6");
            var geoLines = (File.Exists(geoip) ? $"GeoIPFile \"{geoip.Replace('\\', '/')}\"\n" : "") +
                           (File.Exists(geoip6) ? $"GeoIPv6File \"{geoip6.Replace('\\', '/')}\"\n" : "");
            // SocksPort is fixed at 9159, the port EnableAsync polls after launching.
            File.WriteAllText(torrc, $"DataDirectory \"{safeData}\"\nSocksPort 127.0.0.1:9159\nAvoidDiskWrites 1\n{geoLines}");
            _ownedTor = Process.Start(new ProcessStartInfo(tor, $"-f \"{torrc}\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            if (_ownedTor == null) return false;
            // Empty handlers plus asynchronous reads drain the redirected output and error
            // streams, so the child's pipes do not fill up.
            _ownedTor.OutputDataReceived += (_, _) => { };
            _ownedTor.ErrorDataReceived += (_, _) => { };
            _ownedTor.BeginOutputReadLine();
            _ownedTor.BeginErrorReadLine();
            return true;
        } catch { return false; }
    }

    /// <summary>Creates an HttpClient without retaining a socket mode.</summary>
    public static HttpClient CreateHttpClient(TimeSpan timeout, bool allowRedirect = false, bool direct = false) =>
        new(new TorRoutingHandler(allowRedirect, direct)) { Timeout = timeout };

    /// <summary>
    /// Keeps one direct invoker and one SOCKS invoker per port seen. A port change creates a new
    /// entry, and older ones stay cached until disposal.
    /// </summary>
    private sealed class TorRoutingHandler(bool redirect, bool direct) : HttpMessageHandler
    {
        // Tor mode is sampled once per request so a concurrent toggle can never mix routes.
        private readonly HttpMessageInvoker _direct = new(new HttpClientHandler { AllowAutoRedirect = redirect, UseProxy = false });
        private readonly bool _forceDirect = direct;
        private readonly bool _redirect = redirect;
        private readonly ConcurrentDictionary<int, HttpMessageInvoker> _socks = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var useTor = TorConnection.Enabled;
            if (_forceDirect || !useTor) return _direct.SendAsync(request, cancellationToken);
            var current = TorConnection.Port;
            // Tor is enabled with no verified port, so the request fails instead of going direct.
            if (current == 0) throw new HttpRequestException("Tor connection is unavailable. Direct-network fallback is disabled.");
            return _socks.GetOrAdd(current, port => new HttpMessageInvoker(new HttpClientHandler
            {
                AllowAutoRedirect = _redirect, UseProxy = true, Proxy = new WebProxy($"socks5://127.0.0.1:{port}")
            })).SendAsync(request, cancellationToken);
        }
        protected override void Dispose(bool disposing)
        {
            // Disposes the direct invoker and every cached SOCKS invoker.
            if (disposing) { _direct.Dispose(); foreach (var h in _socks.Values) h.Dispose(); }
            base.Dispose(disposing);
        }
    }
}


/// <summary>Exposes Windows' clock rules as explicit device metadata.</summary>
internal static class WindowsDeviceEnvironment
{
    /// <summary>
    /// Clears cached time zone data so later reads of TimeZoneInfo.Local reflect system changes.
    /// </summary>
    public static void Refresh() => TimeZoneInfo.ClearCachedData();
    public static TimeZoneInfo TimeZone => TimeZoneInfo.Local;
    public static DateTimeOffset Now => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZone);
    /// <summary>
    /// When the current region cannot be resolved, "Unspecified" is shown.
    /// </summary>
    public static string Region { get { try { return RegionInfo.CurrentRegion.EnglishName; } catch (ArgumentException) { return "Unspecified"; } } }
    public static string TimeZoneLabel => TimeZone.Id;
    /// <summary>
    /// For an offset of -3:30, the sign is "-", 210 minutes / 60 floors to 3, and the minutes are
    /// 30, giving "UTC-03:30".
    /// </summary>
    public static string UtcOffset { get { var offset=Now.Offset; var sign=offset<TimeSpan.Zero?"-":"+"; return $"UTC{sign}{(int)Math.Floor(Math.Abs(offset.TotalMinutes)/60):00}:{Math.Abs(offset.Minutes):00}"; } }
    public static string Display => $"{Region} (Windows region) • {TimeZoneLabel} ({UtcOffset}) • {Now:ddd, MMM d, h:mm tt}";
}

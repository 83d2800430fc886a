using System.Net.Http.Json;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using BrilaVan.Windows.Models;

namespace BrilaVan.Windows.Services;

public sealed class BrilaVanApi : IDisposable
{
    public sealed record VodServer(string Name, string MediaType, string Template);

    private readonly LocalState _state;
    private readonly HttpClient _http = TorConnection.CreateHttpClient(timeout: TimeSpan.FromSeconds(25));
    private readonly HttpClient _activationHttp =
        TorConnection.CreateHttpClient(timeout: TimeSpan.FromSeconds(25), direct: true);
    private readonly HttpClient _mediaHttp = TorConnection.CreateHttpClient(timeout: TimeSpan.FromSeconds(120));

    public BrilaVanApi(LocalState state) => _state = state;

    private async Task<System.Text.Json.Nodes.JsonNode> Post(string endpoint, object payload, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        { Content = JsonContent.Create(payload) };
        HttpResponseMessage response;
        try
        {
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
            var isActivation = endpoint.Contains("rpc=gc_activate_license", StringComparison.OrdinalIgnoreCase) ||
                               endpoint.Contains("rpc=gc_validate_license", StringComparison.OrdinalIgnoreCase);
            var payloadText = System.Text.Json.JsonSerializer.Serialize(payload);
            if (!isActivation && (payloadText.Contains("\"action\":\"activate\"", StringComparison.OrdinalIgnoreCase) ||
                                  payloadText.Contains("\"action\":\"validate\"", StringComparison.OrdinalIgnoreCase)))
            {
                isActivation = true;
            }
            response = await (isActivation && !TorConnection.ProfileReady ? _activationHttp : _http).SendAsync(request, ct);
            try
            {
                var text = await response.Content.ReadAsStringAsync(ct);
                System.Text.Json.Nodes.JsonNode? parsed;
                try
                {
                    parsed = System.Text.Json.Nodes.JsonNode.Parse(text);
                }
                catch (System.Text.Json.JsonException)
                {
                    throw new InvalidOperationException(
                        $"Server returned invalid JSON (HTTP {(int)response.StatusCode}).");
                }
                var ok = endpoint.Contains("/platform/")
                    ? JsonRead.Bool(parsed, "ok")
                    : JsonRead.Bool(parsed, "active");
                if (!response.IsSuccessStatusCode || !ok)
                {
                    var reason = JsonRead.Str(parsed, "error");
                    if (string.IsNullOrWhiteSpace(reason))
                    {
                        reason = JsonRead.Str(parsed, "reason");
                    }
                    var normalized = reason.Trim().ToUpperInvariant();
                    if (normalized is "LICENSE_DISABLED" or "DEVICE_SUSPENDED" or "OPERATOR_EXPIRED" or
                        "CUSTOMER_EXPIRED" or "LICENSE_EXPIRED" or "LICENSE_REVOKED" or "INVALID_SESSION" or
                        "DEVICE_REVOKED" or "DEVICE_REMOVED" or "DEVICE_DELETED" or "OPERATOR_SUSPENDED" or
                        "OPERATOR_ARCHIVED" or "INVALID_SERVICE_CODE")
                    {
                        throw new BrilaVanSessionRevokedException(normalized);
                    }
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(reason)
                        ? $"Server request failed (HTTP {(int)response.StatusCode})."
                        : reason);
                }

                return parsed ?? throw new InvalidOperationException("Empty server response.");
            }
            finally { response.Dispose(); }
        }
        finally { request.Dispose(); }
    }


    public async Task<List<EpgEntry>> GetAutomaticEpg(ClientSession session, IReadOnlyList<Channel> channels,
    CancellationToken ct = default, Action<IReadOnlyList<EpgEntry>>? onBatch = null)
    {
        if (session.IsTrial || channels.Count == 0) { return new(); }

        var endpoint = _state.PlatformApi.Replace("/api.php", "/auto_epg.php", StringComparison.Ordinal);
        if (!endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            !endpoint.EndsWith("/platform/auto_epg.php", StringComparison.Ordinal)) { return new(); }

        var result = new List<EpgEntry>();
        foreach (var batch in channels.Take(4000).Chunk(500))
        {
            ct.ThrowIfCancellationRequested();
            var payload = new Dictionary<string, object?>
            {
                ["mode"] = session.Mode == AccountMode.ManagedOperator ? "operator" : "direct",
                ["sessionToken"] = session.SessionToken,
                ["deviceId"] = session.DeviceId,
                ["channels"] = batch.Select(c => new
                {
                    id = string.IsNullOrWhiteSpace(c.EpgId) ? c.Name : c.EpgId,
                    chno = string.IsNullOrWhiteSpace(c.EpgId) ? c.Name : c.EpgId,
                    name = c.Name,
                    tvgName = string.IsNullOrWhiteSpace(c.TvgName) ? c.Name : c.TvgName,
                    group = c.Group
                }).ToArray()
            };
            if (session.Mode == AccountMode.ManagedOperator) payload["serviceCode"] = session.ServiceCode;
            else payload["licenseId"] = session.LicenseId;
            System.Text.Json.Nodes.JsonNode response;
            try { response = await Post(endpoint, payload, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (BrilaVanSessionRevokedException) { throw; }
            catch { continue; }
            var rows = new List<EpgEntry>();
            var index = new EpgNameMatcher.ChannelIndex(batch);
            foreach (var program in JsonRead.Items(response, "programs"))
            {
                if (!TryAutoDate(JsonRead.Str(program, "start"), out var start) ||
                    !TryAutoDate(JsonRead.Str(program, "stop"), out var stop) ||
                    stop <= start || stop < DateTimeOffset.UtcNow.AddHours(-1)) { continue; }
                var sourceChannel = JsonRead.Str(program, "channel");
                var guideChannel = JsonRead.Str(program, "channelName");
                var title = JsonRead.Str(program, "title");
                if (string.IsNullOrWhiteSpace(title)) { continue; }
                var channel = index.Find(sourceChannel, guideChannel);
                if (channel is not null)
                {
                    rows.Add(new EpgEntry(EpgNameMatcher.Key(channel), start, stop, title,
                        JsonRead.Str(program, "description")));
                }
            }
            if (rows.Count > 0)
            {
                var rowEntries = rows.DistinctBy(x => (x.ChannelId, x.Start, x.End, x.Title)).ToList();
                result.AddRange(rowEntries);
                onBatch?.Invoke(rowEntries);
            }
        }
        return result.DistinctBy(x => (x.ChannelId, x.Start, x.End, x.Title)).OrderBy(x => x.Start).ToList();
    }

    private static bool TryAutoDate(string raw, out DateTimeOffset date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(raw)) { return false; }
        raw = raw.Trim();
        if (long.TryParse(raw, out var epoch) && raw.Length is 10 or 13)
        {
            try
            {
                date = DateTimeOffset.FromUnixTimeMilliseconds(raw.Length == 10 ? epoch * 1000L : epoch);
                return true;
            }
            catch (ArgumentOutOfRangeException) { return false; }
        }

        var xmltvMatch = Regex.Match(raw, @"^(\d{12,14})(?:\s*([+-]\d{2}:?\d{2}|Z|UTC))?$",
            RegexOptions.IgnoreCase);
        if (xmltvMatch.Success)
        {
            const string xmltvFormat = "yyyyMMddHHmmss";
            if (!DateTime.TryParseExact(xmltvMatch.Groups[1].Value.PadRight(14, '0'), xmltvFormat,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var wallTime))
            {
                return false;
            }

            var zone = xmltvMatch.Groups[2].Value;
            if (zone.Length == 0)
            {
                return TryDeviceLocalWallTime(wallTime, out date);
            }
            if (zone.Equals("Z", StringComparison.OrdinalIgnoreCase) ||
                zone.Equals("UTC", StringComparison.OrdinalIgnoreCase))
            {
                date = new DateTimeOffset(wallTime, TimeSpan.Zero);
                return true;
            }

            var normalizedZone = zone.Replace(":", "");
            if (normalizedZone.Length != 5 ||
                !int.TryParse(normalizedZone[1..3], out var offsetHours) ||
                !int.TryParse(normalizedZone[3..5], out var offsetMinutes) ||
                offsetHours > 14 || offsetMinutes >= 60 || (offsetHours == 14 && offsetMinutes != 0))
            {
                return false;
            }
            try
            {
                date = new DateTimeOffset(wallTime,
                    new TimeSpan(offsetHours, offsetMinutes, 0) * (normalizedZone[0] == '-' ? -1 : 1));
                return true;
            }
            catch (ArgumentException) { return false; }
        }

        if (!Regex.IsMatch(raw, @"(?:Z|[+-]\d{2}:?\d{2})$", RegexOptions.IgnoreCase))
        {
            return DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var localWall) &&
                TryDeviceLocalWallTime(localWall, out date);
        }
        return DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out date);
    }

    private static bool TryDeviceLocalWallTime(DateTime localWall, out DateTimeOffset instant)
    {
        instant = default;
        localWall = DateTime.SpecifyKind(localWall, DateTimeKind.Unspecified);
        var timeZone = WindowsDeviceEnvironment.TimeZone;
        if (timeZone.IsInvalidTime(localWall))
        {
            return false;
        }

        try
        {
            instant = new DateTimeOffset(localWall, timeZone.GetUtcOffset(localWall));
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    // Trial calls target the Master Panel directly because the desktop trial
    // has no tenant platform endpoint.
    private async Task<System.Text.Json.Nodes.JsonNode> TrialRpc(
        string rpc, Dictionary<string, object?> args, CancellationToken ct = default)
    {
        var endpoint = _state.DirectApi + "?rpc=" + Uri.EscapeDataString(rpc);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(args)
        };
        request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
        using var response = await (TorConnection.ProfileReady ? _http : _activationHttp)
            .SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        System.Text.Json.Nodes.JsonNode? parsed;
        try { parsed = System.Text.Json.Nodes.JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException)
        {
            throw new InvalidOperationException(
                $"Trial server returned invalid JSON (HTTP {(int)response.StatusCode}).");
        }
        if (!response.IsSuccessStatusCode || parsed is null)
        {
            var reason = parsed is null ? null : JsonRead.Str(parsed, "message");
            throw new InvalidOperationException(
                string.IsNullOrEmpty(reason)
                    ? $"Trial server returned HTTP {(int)response.StatusCode}."
                    : reason);
        }
        return parsed;
    }

    private static string WindowsSigningCertificateHash()
    {
        try
        {
            var path = Environment.ProcessPath
                ?? throw new InvalidOperationException("Windows executable path unavailable.");
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return Convert.ToHexString(SHA256.HashData(certificate.RawData));
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or
            InvalidOperationException or ArgumentException)
        {
            return new string('0', 64);
        }
    }

    private static string WindowsTrialSecurityFlags()
    {
        var flags = new List<string>();
        try
        {
            if (System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Any(network =>
                    network.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    network.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel &&
                    network.GetIPProperties().UnicastAddresses.Any(address =>
                        !System.Net.IPAddress.IsLoopback(address.Address) &&
                        !address.Address.IsIPv6LinkLocal)))
            {
                flags.Add("VPN");
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // No network evidence is not an unverified risk flag.
        }

        try
        {
            using var hkcr = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var bios = hkcr.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS");
            var manufacturer = (bios?.GetValue("SystemManufacturer") as string ?? "").ToLowerInvariant();
            var product = (bios?.GetValue("SystemProductName") as string ?? "").ToLowerInvariant();
            var firmwareIdentity = manufacturer + "|" + product;
            if (new[] { "vmware", "virtualbox", "qemu", "kvm", "xen", "parallels", "bochs" }
                    .Any(firmwareIdentity.Contains) ||
                (manufacturer.Contains("microsoft") && product.Contains("virtual machine")))
            {
                flags.Add("EMULATOR");
            }
        }
        catch (System.Security.SecurityException)
        {
            // The detector could not be executed; do not claim virtualization.
        }
        catch (UnauthorizedAccessException)
        {
            // The detector could not be executed; do not claim virtualization.
        }

        if (IsDebugBuild())
        {
            flags.Add("DEBUG");
            return string.Join(",", flags);
        }
        if (flags.Contains("VPN"))
        {
            throw new InvalidOperationException("Disable the VPN to use the BrilaVan trial.");
        }
        if (flags.Contains("EMULATOR"))
        {
            throw new InvalidOperationException("The BrilaVan trial is unavailable on a virtual machine.");
        }
        return string.Empty;
    }

    private Dictionary<string, object?> WindowsTrialBody(string deviceId)
    {
        var certificateHash = WindowsSigningCertificateHash();
        var securityFlags = WindowsTrialSecurityFlags();
        var trialDeviceId = _state.GetTrialDeviceId();
        // The reserved brand preserves an existing Windows trial. Other Windows sessions use
        // an individual mutable machine fingerprint instead of sharing the fleet brand.
        var brand = string.Equals(deviceId, trialDeviceId, StringComparison.OrdinalIgnoreCase)
            ? $"brilavan:windows:trial-brand:v1|{trialDeviceId}"
            : $"windows|{Environment.MachineName.ToLowerInvariant()}|{Environment.OSVersion.Version}|{certificateHash}";
        var brandHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(brand)));
        return new()
        {
            ["p_device_id"] = deviceId,
            ["p_device_brand_hash"] = brandHash,
            ["p_signing_cert_hash"] = certificateHash,
            ["p_device_name"] = DeviceIdentity.Name,
            ["p_device_platform"] = "windows",
            ["p_device_type"] = "pc",
            ["p_device_model"] = DeviceIdentity.Model,
            ["p_security_flags"] = securityFlags,
            ["p_debug_build"] = IsDebugBuild(),
            ["p_app_version_code"] = BrilaVanVersion.Code,
            ["p_app_version_name"] = BrilaVanVersion.Display
        };
    }

    private static bool IsDebugBuild()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }

    private static string TrialReason(System.Text.Json.Nodes.JsonNode result, string fallback) =>
        JsonRead.Str(result, "message") is { Length: > 0 } message ? message
        : JsonRead.Str(result, "reason") is { Length: > 0 } reason ? reason : fallback;

    public async Task<ClientSession> StartOrResumeTrial(string deviceId, CancellationToken ct = default)
    {
        if (!string.Equals(deviceId, _state.GetTrialDeviceId(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("A new trial requires the permanent Windows device identity.");
        }
        var identity = WindowsTrialBody(deviceId);
        var check = await TrialRpc("gc_check_trial_device", identity, ct);
        if (JsonRead.Bool(check, "hardBlock") || (!JsonRead.Bool(check, "eligible") && !JsonRead.Bool(check, "active")))
        {
            throw new InvalidOperationException(TrialReason(check, "A trial is not available for this device."));
        }

        var start = await TrialRpc("gc_start_trial", identity, ct);
        if (!JsonRead.Bool(start, "active") || JsonRead.Bool(start, "hardBlock"))
        {
            throw new InvalidOperationException(TrialReason(start, "Unable to start your trial."));
        }

        var session = new ClientSession
        {
            Mode = AccountMode.DirectBrilaVan,
            IsTrial = true,
            TrialId = JsonRead.Str(start, "trialId"),
            SessionToken = JsonRead.Str(start, "sessionToken"),
            TrialStartedAtMs = JsonRead.Long(start, "startedAtMs"),
            ExpiresAtMs = JsonRead.Long(start, "expiresAtMs"),
            DeviceId = deviceId,
            AppName = "BrilaVan OTT",
            Plan = "3-DAY TRIAL",
            VodAllowed = true
        };
        if (session.TrialId.Length == 0 || session.SessionToken.Length == 0 ||
            session.TrialStartedAtMs <= 0 || session.ExpiresAtMs <= 0)
        {
            throw new InvalidOperationException("Master returned an incomplete trial authorization.");
        }
        ApplyTrialPlaylist(session, start);
        ApplyAccount(session, start);
        if (session.M3uUrls.Count == 0)
        {
            throw new InvalidOperationException("Master did not authorize a trial playlist.");
        }
        return session;
    }

    private static void ApplyTrialPlaylist(ClientSession session, System.Text.Json.Nodes.JsonNode response)
    {
        var playlist = response["playlist"];
        if (playlist is not null)
        {
            session.M3uUrls = SafeUrls([JsonRead.Str(playlist, "m3uUrl")]);
            session.EpgUrls = SafeUrls(JsonRead.Strings(playlist, "epgUrls"));
        }
        var expiresAtMs = JsonRead.Long(response, "expiresAtMs");
        if (expiresAtMs > 0)
        {
            session.ExpiresAtMs = expiresAtMs;
        }
        if (session.TrialStartedAtMs > 0)
        {
            session.ExpiresAtMs = Math.Min(session.ExpiresAtMs,
                session.TrialStartedAtMs +
                (long)TimeSpan.FromDays(3).TotalMilliseconds);
        }
    }

    private async Task<bool> ValidateTrial(ClientSession s, CancellationToken ct)
    {
        if (s.TrialId.Length == 0 || s.SessionToken.Length == 0) { return false; }
        var identity = WindowsTrialBody(s.DeviceId);
        identity["p_trial_id"] = s.TrialId;
        identity["p_session_token"] = s.SessionToken;
        var result = await TrialRpc("gc_validate_trial", identity, ct);
        if (!JsonRead.Bool(result, "active") || JsonRead.Bool(result, "hardBlock")) { return false; }
        var trialId = JsonRead.Str(result, "trialId");
        if (trialId.Length > 0 && !string.Equals(trialId, s.TrialId, StringComparison.Ordinal)) { return false; }
        var startedAtMs = JsonRead.Long(result, "startedAtMs");
        if (startedAtMs > 0 && startedAtMs != s.TrialStartedAtMs) { return false; }
        if (JsonRead.Long(result, "remainingSeconds") == 0 && result["remainingSeconds"] is not null)
        {
            return false;
        }
        ApplyTrialPlaylist(s, result);
        ApplyAccount(s, result);
        if (s.ExpiresAtMs <= 0 || s.ExpiresAtMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            return false;
        }
        if (s.M3uUrls.Count == 0)
        {
            return false;
        }
        s.VodAllowed = true;
        return true;
    }

    private Task<System.Text.Json.Nodes.JsonNode> Platform(object fields, CancellationToken ct = default) =>
        Post(_state.PlatformApi, fields, ct);

    private Task<System.Text.Json.Nodes.JsonNode> Direct(string rpc, object fields, CancellationToken ct = default) =>
        Post(_state.DirectApi + "?rpc=" + Uri.EscapeDataString(rpc), fields, ct);

    private static Dictionary<string, object?> ManagedBody(ClientSession session, string action) => new()
    {
        ["action"] = action, ["serviceCode"] = session.ServiceCode, ["sessionToken"] = session.SessionToken,
        ["deviceId"] = session.DeviceId
    };

    public Task<System.Text.Json.Nodes.JsonNode> ManagedCall(ClientSession s, string action,
        Dictionary<string, object?>? extras = null, CancellationToken ct = default)
    {
        if (s.Mode != AccountMode.ManagedOperator) { throw new InvalidOperationException("Operator session required."); }
        var body = ManagedBody(s, action);
        body["devicePlatform"] = "windows";
        body["deviceType"] = "pc";
        body["deviceModel"] = DeviceIdentity.Model;
        if (extras is not null) { foreach (var kv in extras) { body[kv.Key] = kv.Value; } }
        return Platform(body, ct);
    }

    private static Dictionary<string, object?> DirectBody(ClientSession s) => new()
    {
        ["p_license_id"] = s.LicenseId, ["p_session_token"] = s.SessionToken, ["p_device_id"] = s.DeviceId,
        ["p_device_name"] = DeviceIdentity.Name, ["p_device_platform"] = "windows", ["p_device_type"] = "pc",
        ["p_device_model"] = DeviceIdentity.Model, ["p_app_version_code"] = BrilaVanVersion.Code,
        ["p_app_version_name"] = BrilaVanVersion.Display
    };

    public Task<System.Text.Json.Nodes.JsonNode> DirectCall(ClientSession s, string rpc,
        Dictionary<string, object?>? extras = null, CancellationToken ct = default)
    {
        if (s.Mode != AccountMode.DirectBrilaVan || s.IsTrial)
        {
            throw new InvalidOperationException("A paid BrilaVan license is required for this master service.");
        }
        var body = DirectBody(s);
        if (extras is not null) foreach (var kv in extras) body[kv.Key] = kv.Value;
        return Direct(rpc, body, ct);
    }

    public async Task<ClientSession> ActivateManaged(string service, string user, string deviceId, CancellationToken ct = default)
    {
        service = service.Trim().Replace(" ", "").ToUpperInvariant();
        user = user.Trim().Replace(" ", "").ToUpperInvariant();
        if (service.Length is < 6 or > 32 || user.Length is < 1 or > 80)
        {
            throw new InvalidOperationException("Enter valid service and user codes.");
        }
        var result = await Platform(new
        {
            action = "activate", channel = "web", serviceCode = service, customerCode = user, deviceId,
            devicePlatform = "windows", deviceType = "pc", deviceModel = DeviceIdentity.Model
        }, ct);
        var returnedDeviceId = JsonRead.Str(result, "deviceId");
        var linkedSessionToken = JsonRead.Str(result, "sessionToken");
        if (!returnedDeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(linkedSessionToken, "^[a-f0-9]{64}$"))
        {
            throw new InvalidOperationException("Device activation proof was invalid.");
        }
        var accountKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("brilavan:operator:" + service + ":" + user)));
        var session = new ClientSession { Mode = AccountMode.ManagedOperator, ServiceCode = service, AccountKey = accountKey, DeviceId = deviceId,
            SessionToken = JsonRead.Str(result, "sessionToken") };
        ApplyPolicy(session, result);
        return session;
    }

    public async Task<ClientSession> ActivateDirect(string code, string deviceId, CancellationToken ct = default)
    {
        code = code.Trim().Replace(" ", "").ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Enter your BrilaVan customer code.");
        var result = await Direct("gc_activate_license", new Dictionary<string, object?>
        {
            ["p_code"] = code, ["p_device_id"] = deviceId, ["p_device_name"] = DeviceIdentity.Name,
            ["p_device_platform"] = "windows", ["p_device_type"] = "pc", ["p_device_model"] = DeviceIdentity.Model,
            ["p_app_version_code"] = BrilaVanVersion.Code, ["p_app_version_name"] = BrilaVanVersion.Display
        }, ct);
        var session = new ClientSession { Mode = AccountMode.DirectBrilaVan, DeviceId = deviceId, LicenseId = JsonRead.Str(result, "licenseId"),
            SessionToken = JsonRead.Str(result, "sessionToken"), Plan = JsonRead.Str(result, "plan"), AppName = "BrilaVan OTT" };
        if (session.LicenseId.Length == 0 || session.SessionToken.Length == 0) throw new InvalidOperationException("Missing license session from master.");
        ApplyDirectPlaylist(session, result);
        ApplyAccount(session, result);
        return session;
    }

    public async Task<bool> Validate(ClientSession s, CancellationToken ct = default)
    {
        if (s.IsTrial)
        {
            return await ValidateTrial(s, ct);
        }
        if (s.Mode == AccountMode.ManagedOperator)
        {
            var data = await ManagedCall(s, "validate", ct: ct);
            if (!JsonRead.Bool(data, "active")) return false;
            ApplyPolicy(s, data);
            return true;
        }
        var resp = await DirectCall(s, "gc_validate_license", ct: ct);
        if (!JsonRead.Bool(resp, "active")) return false;
        ApplyDirectPlaylist(s, resp);
        ApplyAccount(s, resp);
        return true;
    }

    private static void ApplyDirectPlaylist(ClientSession s, System.Text.Json.Nodes.JsonNode data)
    {
        s.Plan = JsonRead.Str(data, "plan");
        var playlist = data["playlist"];
        if (playlist is not null)
        {
            var m3u = JsonRead.Str(playlist, "m3uUrl");
            s.M3uUrls = SafeUrls([m3u]);
            s.EpgUrls = SafeUrls(JsonRead.Strings(playlist, "epgUrls"));
        }
    }

    private static void ApplyPolicy(ClientSession s, System.Text.Json.Nodes.JsonNode data)
    {
        var branding = data["branding"];
        s.AppName = JsonRead.Str(branding, "appName");
        if (string.IsNullOrWhiteSpace(s.AppName)) s.AppName = "BrilaVan OTT";
        s.LogoUrl = JsonRead.Str(branding, "logoUrl"); s.AccentColor = JsonRead.Str(branding, "accentColor");
        s.BannerUrl = JsonRead.Str(branding, "bannerUrl");
        s.VodPreferences = ServiceVodPreferences.Read(branding?["vodPreferences"]);

        var entitlements = data["entitlements"];
        s.Plan = JsonRead.Str(entitlements, "plan");
        s.Features = new Dictionary<string, bool>();
        if (entitlements?["features"] is System.Text.Json.Nodes.JsonObject features)
        {
            foreach (var kv in features) { s.Features[kv.Key] = JsonRead.Bool(features, kv.Key); }
        }
        s.VodAllowed = JsonRead.Bool(data, "vodEnabled") && s.Allows("vod");
        ApplyAccount(s, data);
    }

    private static void ApplyAccount(ClientSession s, System.Text.Json.Nodes.JsonNode data)
    {
        if ((s.Mode == AccountMode.DirectBrilaVan && !s.IsTrial) || data is System.Text.Json.Nodes.JsonObject raw &&
            raw.ContainsKey("vodPreferences")) { s.VodPreferences = ServiceVodPreferences.Read(data["vodPreferences"]); }
        if (data["serviceBannerUrl"] is not null)
        {
            s.BannerUrl = JsonRead.Str(data, "serviceBannerUrl");
        }
        if (data["customerName"] is not null) { s.CustomerName = JsonRead.Str(data, "customerName"); }
        if (data["customerPaidUntil"] is not null)
        {
            s.CustomerPaidUntil = JsonRead.Str(data, "customerPaidUntil");
        }
        if (data["operatorPaidUntil"] is not null)
        {
            s.OperatorPaidUntil = JsonRead.Str(data, "operatorPaidUntil");
        }
        if (data["expiresAtMs"] is not null) { s.ExpiresAtMs = JsonRead.Long(data, "expiresAtMs"); }
        if (data["devicesUsed"] is not null) { s.DevicesUsed = (int)JsonRead.Long(data, "devicesUsed"); }
        if (data["maxDevices"] is not null) { s.MaxDevices = (int)JsonRead.Long(data, "maxDevices"); }
    }

    public static List<string> SafeUrls(IEnumerable<string> urls) => urls.Where(u =>
        Uri.TryCreate(u, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http") &&
        uri.UserInfo.Length == 0).Distinct().ToList();

    public async Task RefreshSources(ClientSession s, CancellationToken ct = default)
    {
        if (s.Mode == AccountMode.DirectBrilaVan) { return; }
        if (!s.Allows("liveTv"))
        {
            s.M3uUrls.Clear();
            s.EpgUrls.Clear();
            return;
        }

        var data = await ManagedCall(s, "sources", ct: ct);
        var m3uUrls = JsonRead.Strings(data, "m3uUrls");
        if (m3uUrls.Count == 0) { m3uUrls.Add(JsonRead.Str(data, "m3uUrl")); }
        s.M3uUrls = SafeUrls(m3uUrls);
        s.EpgUrls = SafeUrls(JsonRead.Strings(data, "epgUrls"));
    }

    public async Task<(List<VodItem> items, List<VodServer> servers)> GetVod(ClientSession s, string query = "", CancellationToken ct = default)
    {
        if (s.Mode == AccountMode.DirectBrilaVan) return await GetDirectVod(s, query, ct);
        if (!s.VodAllowed)
        {
            return ([], []);
        }
        var action = string.IsNullOrWhiteSpace(query) ? "vod" : "vod_search";
        if (action == "vod_search" && !s.Allows("search"))
        {
            return ([], []);
        }
        var data = await ManagedCall(s, action, action == "vod_search"
            ? new Dictionary<string, object?> { ["query"] = query.Trim()[..Math.Min(100, query.Trim().Length)] }
            : null, ct);
        var servers = JsonRead.Items(data, "vodServerTemplates").Select(x => new VodServer(JsonRead.Str(x, "name"), JsonRead.Str(x, "mediaType"), JsonRead.Str(x, "template")))
            .Where(x => x.Template.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).ToList();
        var preferences = s.VodPreferences;
        var rows = JsonRead.Items(data, "items");
        var items = rows.Select(ReadManagedVodItem).ToList();
        if (preferences.Regions.Count > 0)
        {
            var authorized = (await GetMasterAuthorizedMetadata(preferences, servers, query, ct)).items;
            if (authorized.Count > 0)
            {
                var managed = items.Where(item => MetadataId(item) > 0).ToLookup(VodMetadataKey);
                return (authorized.Select(item => ApplyManagedMetadata(item,
                    managed[VodMetadataKey(item)].FirstOrDefault())).ToList(), servers);
            }
            items = rows.Where(row => JsonRead.Strings(row, "origin_country").Any(code =>
                preferences.Regions.Contains(code, StringComparer.OrdinalIgnoreCase))).Where(row =>
                    preferences.Allows(row, JsonRead.Str(row, "media_type"))).Select(ReadManagedVodItem).ToList();
        }
        else if (preferences.HasRestrictions && !string.IsNullOrWhiteSpace(_state.TmdbKey))
        {
            var filtered = (await GetMasterAuthorizedMetadata(preferences, servers, query, ct)).items;
            items.AddRange(filtered);
        }
        else if (items.Count == 0 && !string.IsNullOrWhiteSpace(_state.TmdbKey))
        {
            return await GetMasterAuthorizedMetadata(preferences, servers, query, ct);
        }
        return (items.Where(preferences.Allows).DistinctBy(x => $"{x.MediaType}:{x.Id}").ToList(), servers);
    }

    private static VodItem ReadManagedVodItem(System.Text.Json.Nodes.JsonNode x) => new(
        JsonRead.Long(x, "id"), JsonRead.Str(x, "title"), JsonRead.Str(x, "synopsis"),
        JsonRead.Str(x, "poster_url"), JsonRead.Str(x, "playback_url"), JsonRead.Str(x, "media_type"),
        JsonRead.Str(x, "release_year"), JsonRead.Str(x, "external_id")) {
        GenreIds = string.Join(",", JsonRead.Items(x, "genre_ids").Select(n => n.ToString())),
        Genres = string.IsNullOrWhiteSpace(JsonRead.Str(x, "genre")) ? JsonRead.Str(x, "genres") : JsonRead.Str(x, "genre") };

    private static (bool series, int id) VodMetadataKey(VodItem item) =>
        (item.MediaType is "tv" or "series" or "show", MetadataId(item));

    private static VodItem ApplyManagedMetadata(VodItem metadata, VodItem? authorized) => authorized is null
        ? metadata
        : authorized with
        {
            Title = metadata.Title,
            Description = metadata.Description.Length > 0 ? metadata.Description : authorized.Description,
            PosterUrl = metadata.PosterUrl.Length > 0 ? metadata.PosterUrl : authorized.PosterUrl,
            Year = metadata.Year.Length > 0 ? metadata.Year : authorized.Year,
            GenreIds = metadata.GenreIds.Length > 0 ? metadata.GenreIds : authorized.GenreIds,
            CatalogCategory = metadata.CatalogCategory
        };

    public async Task<(List<VodItem> items, List<VodServer> servers)> GetDirectVod(ClientSession s, string query = "", CancellationToken ct = default)
    {
        if (s.Mode != AccountMode.DirectBrilaVan) throw new InvalidOperationException("Direct license required.");
        List<VodServer> servers;
        if (s.IsTrial)
        {
            if (!s.Allows("vod") || !s.VodAllowed)
            {
                return ([], []);
            }
            servers = [];
        }
        else
        {
            var data = await DirectCall(s, "gc_vod_servers", ct: ct);
            servers = JsonRead.Items(data, "servers").Select(x => new VodServer(JsonRead.Str(x, "name"), JsonRead.Str(x, "mediaType"), JsonRead.Str(x, "template")))
                .Where(x => x.Template.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).ToList();
            if (servers.Count == 0)
            {
                s.VodAllowed = false;
                return ([], []);
            }
            s.VodAllowed = true;
        }

        return await GetMasterAuthorizedMetadata(s.VodPreferences, servers, query, ct);
    }

    private async Task<(List<VodItem> items, List<VodServer> servers)> GetMasterAuthorizedMetadata(
        ServiceVodPreferences preferences, List<VodServer> servers, string query, CancellationToken ct)
    {
        var apiKey = _state.TmdbKey;
        if (string.IsNullOrWhiteSpace(apiKey)) { return ([], servers); }
        var paths = string.IsNullOrWhiteSpace(query)
            ? new[]
              {
                  ("trending/movie/week", "Trending Movies", "movie"), ("movie/popular", "Popular Movies", "movie"),
                  ("movie/top_rated", "Top Rated Movies", "movie"), ("movie/now_playing", "Latest Movies", "movie"),
                  ("trending/tv/week", "Trending Series", "series"), ("tv/popular", "Popular Series", "series"),
                  ("tv/top_rated", "Top Rated Series", "series"), ("tv/on_the_air", "On The Air", "series"),
                  ("discover/movie?sort_by=popularity.desc&primary_release_date.gte=1950-01-01&primary_release_date.lte=1979-12-31", "Across the Years", "movie"),
                  ("discover/movie?sort_by=popularity.desc&primary_release_date.gte=1980-01-01&primary_release_date.lte=1989-12-31", "Across the Years", "movie"),
                  ("discover/movie?sort_by=popularity.desc&primary_release_date.gte=1990-01-01&primary_release_date.lte=1999-12-31", "Across the Years", "movie"),
                  ("discover/movie?sort_by=popularity.desc&primary_release_date.gte=2000-01-01&primary_release_date.lte=2009-12-31", "Across the Years", "movie"),
                  ("discover/movie?sort_by=popularity.desc&primary_release_date.gte=2010-01-01&primary_release_date.lte=2019-12-31", "Across the Years", "movie"),
                  ("discover/movie?sort_by=popularity.desc&primary_release_date.gte=2020-01-01&primary_release_date.lte=2024-12-31", "Across the Years", "movie"),
                  ("discover/tv?sort_by=popularity.desc&first_air_date.gte=1950-01-01&first_air_date.lte=1979-12-31", "Across the Years", "series"),
                  ("discover/tv?sort_by=popularity.desc&first_air_date.gte=1980-01-01&first_air_date.lte=1989-12-31", "Across the Years", "series"),
                  ("discover/tv?sort_by=popularity.desc&first_air_date.gte=1990-01-01&first_air_date.lte=1999-12-31", "Across the Years", "series"),
                  ("discover/tv?sort_by=popularity.desc&first_air_date.gte=2000-01-01&first_air_date.lte=2009-12-31", "Across the Years", "series"),
                  ("discover/tv?sort_by=popularity.desc&first_air_date.gte=2010-01-01&first_air_date.lte=2019-12-31", "Across the Years", "series"),
                  ("discover/tv?sort_by=popularity.desc&first_air_date.gte=2020-01-01&first_air_date.lte=2024-12-31", "Across the Years", "series")
              }
            : new[] { ("search/multi?query=" + Uri.EscapeDataString(query.Trim()[..Math.Min(100, query.Trim().Length)]), "Search Results", "all") };
        if (preferences.HasRestrictions && string.IsNullOrWhiteSpace(query))
        {
            var categories = new List<(string, string, string)>();
            if (preferences.IncludeMovie)
            {
                categories.Add((preferences.DiscoverRoute("movie"), "Your Movies", "movie"));
            }
            if (preferences.IncludeSeries)
            {
                categories.Add((preferences.DiscoverRoute("series"), "Your Series", "series"));
            }
            paths = [.. categories];
        }
        var segments = new List<List<VodItem>>();
        foreach (var batch in paths.Chunk(8))
        {
            var results = await Task.WhenAll(batch.Select(async route =>
            {
                var (routePath, category, kind) = route;
                var pages = category == "Your Movies" || category == "Your Series"
                    ? 4 : routePath switch {
                        "trending/movie/week" => 4,
                        "movie/popular" or "movie/top_rated" => 6,
                        "movie/now_playing" => 4, _ => 1 };
                var items = new List<VodItem>();
                for (var page = 1; page <= pages; page++)
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    try
                    {
                        var separator = routePath.Contains('?') ? '&' : '?';
                        var pagedRoute = routePath + separator + "page=" + page.ToString();
                        if (pagedRoute.StartsWith("search/", StringComparison.Ordinal))
                        {
                            pagedRoute += preferences.IncludeAdult ? "&include_adult=true" : "&include_adult=false";
                        }
                        using var response = await _http.GetAsync(TmdbUrl(pagedRoute, apiKey, preferences.MetadataLanguage), timeout.Token);
                        response.EnsureSuccessStatusCode();
                        var payload = System.Text.Json.Nodes.JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
                        items.AddRange(JsonRead.Items(payload, "results").Where(x => preferences.Allows(x, kind == "all" ? JsonRead.Str(x, "media_type") : kind)).Select(x =>
                        {
                            var resultKind = kind == "all" ? JsonRead.Str(x, "media_type") switch {
                                "movie" => "movie", "tv" => "series", _ => "" } : kind;
                            var date = JsonRead.Str(x, resultKind == "series" ? "first_air_date" : "release_date");
                            var poster = JsonRead.Str(x, "poster_path");
                            return new VodItem(JsonRead.Long(x, "id"), JsonRead.Str(x, "title").Length > 0 ? JsonRead.Str(x, "title") : JsonRead.Str(x, "name"), JsonRead.Str(x, "overview"),
                                poster.StartsWith('/') ? "https://image.tmdb.org/t/p/w342" + poster : "", "", resultKind, date.Length >= 4 ? date[..4] : "", JsonRead.Str(x, "id"))
                            { GenreIds = string.Join(",", JsonRead.Items(x, "genre_ids").Select(n => n.ToString())), CatalogCategory = category };
                        }).Where(x => x.Id > 0 && x.MediaType.Length > 0 && x.Title.Length > 0));
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (HttpRequestException) { break; }
                    catch (OperationCanceledException) { break; }
                    catch (System.Text.Json.JsonException) { break; }
                }
                return items.DistinctBy(x => $"{x.MediaType}:{x.Id}").ToList();
            }));
            segments.AddRange(results);
        }
        return (segments.SelectMany(x => x).Where(preferences.Allows).ToList(), servers);
    }

    public async Task<List<VodItem>> GetDirectFilteredMetadata(ClientSession session, string movieGenre,
        string seriesYear, CancellationToken ct = default)
    {
        if (session.Mode != AccountMode.DirectBrilaVan || !session.VodAllowed) return new();
        var movie = int.TryParse(movieGenre, out var genreId) && genreId > 0;
        var show = int.TryParse(seriesYear, out var year) && year is >= 1900 and <= 2100;
        if (!movie && !show) return new();
        var apiKey = _state.TmdbKey;
        if (string.IsNullOrWhiteSpace(apiKey)) return new();
        var preferences = session.VodPreferences;
        var type = movie ? "movie" : "series";
        var route = movie ? $"discover/movie?with_genres={genreId}" : $"discover/tv?first_air_date_year={year}";
        var pageCount = movie ? 4 : 6;
        var results = from page in Enumerable.Range(1, pageCount)
            select FilteredPage(page);
        async Task<List<VodItem>> FilteredPage(int page)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                var filteredRoute = preferences.HasRestrictions
                    ? preferences.DiscoverRoute(type == "movie" ? "movie" : "series") : route;
                if (preferences.HasRestrictions)
                {
                    filteredRoute += movie ? $"&with_genres={genreId}" : $"&first_air_date_year={year}";
                }
                var separator = filteredRoute.Contains('?') ? "&" : "?";
                var requestUrl = TmdbUrl($"{filteredRoute}{separator}page={page}", apiKey, preferences.MetadataLanguage);
                using var response = await _http.GetAsync(requestUrl, timeout.Token);
                response.EnsureSuccessStatusCode();
                var data = System.Text.Json.Nodes.JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
                return JsonRead.Items(data, "results").Where(item => preferences.Allows(item, type)).Select(item =>
                {
                    var poster = JsonRead.Str(item, "poster_path");
                    var date = JsonRead.Str(item, movie ? "release_date" : "first_air_date");
                    return new VodItem(JsonRead.Long(item, "id"), JsonRead.Str(item, movie ? "title" : "name"),
                        JsonRead.Str(item, "overview"), poster.StartsWith('/') ? "https://image.tmdb.org/t/p/w342" + poster : "",
                        "", type, date.Length >= 4 ? date[..4] : "", JsonRead.Str(item, "id"))
                    { GenreIds = string.Join(",", JsonRead.Items(item, "genre_ids").Select(n => n.ToString())),
                      CatalogCategory = movie ? "Selected Genre" : "Selected Year" };
                }).Where(item => item.Id > 0 && item.Title.Length > 0 && item.PosterUrl.Length > 0 &&
                    (!show || item.Year == seriesYear)).ToList();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (HttpRequestException) { return []; }
            catch (OperationCanceledException) { return []; }
            catch (System.Text.Json.JsonException) { return []; }
        }
        var pages = await Task.WhenAll(results);
        return pages.SelectMany(p => p).Where(preferences.Allows).DistinctBy(item => $"{item.MediaType}:{item.Id}")
            .Take(movie ? 60 : 80).ToList();
    }

    public static string ResolveVodStream(VodItem item, IEnumerable<VodServer> servers)
    {
        if (Regex.IsMatch(item.ExternalId, "^[0-9]{1,12}$"))
        {
            foreach (var server in servers)
            {
                var isSeries = item.MediaType is "series" or "tv";
                if (server.MediaType != "all" &&
                    !string.Equals(server.MediaType, isSeries ? "tv" : "movie", StringComparison.OrdinalIgnoreCase) &&
                    !(isSeries && server.MediaType == "series")) continue;
                var resolved = server.Template
                    .Replace("{id}", item.ExternalId).Replace("{tmdb_id}", item.ExternalId)
                    .Replace("{tmdb}", item.ExternalId).Replace("{tmdbId}", item.ExternalId).Replace("${mi}", item.ExternalId)
                    .Replace("{type}", isSeries ? "tv" : "movie");
                if (Uri.TryCreate(resolved, UriKind.Absolute, out var uri) && uri.Scheme == "https" && !resolved.Contains('{'))
                {
                    return resolved;
                }
            }
        }
        if (Uri.TryCreate(item.PlaybackUrl, UriKind.Absolute, out var playback) && playback.Scheme == "https")
        {
            return item.PlaybackUrl;
        }
        return "";
    }

    /// <summary>The title's IMDb id from TMDB's external ids, or "" when there is no key, no TMDB id or no answer.</summary>
    internal async Task<string> FindImdbIdAsync(VodItem item, bool series, CancellationToken ct)
    {
        var id = MetadataId(item);
        if (id <= 0) { return ""; }

        var imdb = "";
        if (!string.IsNullOrWhiteSpace(_state.TmdbKey))
        {
            try
            {
                var tmdbType = series ? "tv" : "movie";
                var externalIds = await ReadDeepLinkJson(new Uri(
                    $"https://api.themoviedb.org/3/{tmdbType}/{id}/external_ids?api_key={Uri.EscapeDataString(_state.TmdbKey)}"), ct);
                imdb = JsonRead.Str(externalIds, "imdb_id");
                if (!Regex.IsMatch(imdb, "^tt[0-9]{5,12}$")) imdb = "";
            }
            catch (Exception ex) when (IsDeepLinkLookupFailure(ex, ct)) { }
        }
        return imdb;
    }

    public sealed record DeepLinkSource(string Provider, string Label, Uri Url, long Size)
    {
        public string SizeLabel => BotStreamService.FormatSize(Size);
    }

    internal async Task<DeepLinkSource[]> GetDeepLinkSources(
        VodItem item, bool series, int season, int episode, CancellationToken ct)
    {
        var id = MetadataId(item);
        if (id <= 0) { return []; }

        var imdb = await FindImdbIdAsync(item, series, ct);

        var results = new List<DeepLinkSource>();
        foreach (var (providerName, stream) in await GetDeepLinkStreams(series, imdb, id, season, episode, ct))
        {
            if (!TryDeepLinkUrl(JsonRead.Str(stream, "url"), out var streamUrl)) continue;
            var rawLabel = JsonRead.Str(stream, "title");
            if (string.IsNullOrWhiteSpace(rawLabel)) rawLabel = JsonRead.Str(stream, "name");
            if (string.IsNullOrWhiteSpace(rawLabel)) rawLabel = "Direct stream";
            var size = DeepLinkStreamSize(stream, $"{rawLabel} {JsonRead.Str(stream, "description")}");
            results.Add(new DeepLinkSource(providerName, rawLabel[..Math.Min(140, rawLabel.Length)], streamUrl, size));
        }

        return results
            .DistinctBy(source => source.Url.AbsoluteUri)
            .OrderBy(source => source.Size > 0 ? source.Size : long.MaxValue)
            .ThenBy(source => source.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(source => source.Label, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>The stream entries (Stremio: <c>url</c>, or <c>infoHash</c> with <c>sources</c>) that each enabled add-on
    /// of the account's provider list gives for the title, by its IMDb id (or <c>tmdb:{id}</c> where an add-on takes
    /// those and <paramref name="tmdbId"/> is known), a series episode as <c>id:season:episode</c>; with the provider's
    /// name. An add-on that fails gives none.</summary>
    internal async Task<(string Provider, System.Text.Json.Nodes.JsonObject Stream)[]> GetDeepLinkStreams(
        bool series, string imdb, int tmdbId, int season, int episode, CancellationToken ct)
    {
        var type = series ? "series" : "movie";
        var config = await ReadDeepLinkJson(new Uri(new Uri(_state.DirectApi), "../deeplink/providers.php"), ct);
        var resolved = await Task.WhenAll(JsonRead.Items(config, "providers").OfType<System.Text.Json.Nodes.JsonObject>()
                .Where(provider => JsonRead.Bool(provider, "enabled"))
                .Select(async provider =>
                {
                    try
                    {
                        if (!TryDeepLinkUrl(JsonRead.Str(provider, "manifest"), out var manifest) ||
                            !manifest.AbsolutePath.EndsWith("/manifest.json", StringComparison.OrdinalIgnoreCase)) return [];
                        var document = await ReadDeepLinkJson(manifest, ct);
                        var declaredTypes = DeepLinkStrings(document["types"]);
                        if (declaredTypes.Length > 0 && !declaredTypes.Contains(type)) return [];
                        var providerName = JsonRead.Str(provider, "name");
                        if (string.IsNullOrWhiteSpace(providerName)) providerName = JsonRead.Str(document, "name");
                        if (string.IsNullOrWhiteSpace(providerName)) providerName = "Add-on";
                        providerName = providerName[..Math.Min(80, providerName.Length)];

                        var resources = document["resources"] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray();
                        foreach (var resource in resources)
                        {
                            var r = resource as System.Text.Json.Nodes.JsonObject;
                            if (r is null ? resource?.ToString() != "stream" : JsonRead.Str(r, "name") != "stream") continue;
                            var resourceTypes = DeepLinkStrings(r?["types"]);
                            if (resourceTypes.Length > 0 && !resourceTypes.Contains(type)) continue;
                            var prefixes = DeepLinkStrings(r?["idPrefixes"] ?? document["idPrefixes"]);
                            var tmdb = $"tmdb:{tmdbId}";
                            var streamId = imdb.Length > 0 && (prefixes.Length == 0 || prefixes.Any(p => imdb.StartsWith(p, StringComparison.Ordinal)))
                                    ? imdb
                                    : tmdbId > 0 && prefixes.Any(p => tmdb.StartsWith(p, StringComparison.Ordinal)) ? tmdb : "";
                            if (streamId.Length == 0) continue;
                            var stremioId = series ? $"{streamId}:{season}:{episode}" : streamId;
                            // Stremio's manifest.json lives at the resource base URL.
                            var streams = await ReadDeepLinkJson(new Uri(manifest,
                                $"stream/{type}/{stremioId}.json"), ct);
                            return JsonRead.Items(streams, "streams").OfType<System.Text.Json.Nodes.JsonObject>()
                                .Select(stream => (providerName, stream)).ToArray();
                        }
                        return [];
                    }
                    catch (Exception ex) when (IsDeepLinkLookupFailure(ex, ct))
                    {
                        return Array.Empty<(string, System.Text.Json.Nodes.JsonObject)>();
                    }
                }));
        return resolved.SelectMany(streams => streams).ToArray();
    }

    /// <summary>A stream entry's size: its own byte count, the add-on's <c>behaviorHints.videoSize</c>, or the size its
    /// <paramref name="text"/> names ("1.4 GB"); 0 when none.</summary>
    internal static long DeepLinkStreamSize(System.Text.Json.Nodes.JsonObject stream, string text)
    {
        var size = new[] { "sizeBytes", "size_bytes", "contentLength", "content_length", "size" }
            .Select(key => DeepLinkSize(stream[key]?.ToString())).FirstOrDefault(value => value > 0);
        if (size == 0 && stream["behaviorHints"] is System.Text.Json.Nodes.JsonObject behavior)
        {
            size = DeepLinkSize(behavior["videoSize"]?.ToString());
        }
        return size == 0 ? DeepLinkSize(text) : size;
    }

    private static long DeepLinkSize(string? text)
    {
        if (long.TryParse(text, out var numeric) && numeric > 0) return numeric;
        var match = Regex.Match(text ?? "", @"([0-9]+(?:\.[0-9]+)?)\s*(TB|GB|MB|KB|B)\b", RegexOptions.IgnoreCase);
        if (!match.Success || !double.TryParse(match.Groups[1].Value,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var value)) return 0;
        var power = match.Groups[2].Value.ToUpperInvariant() switch
        {
            "TB" => 4, "GB" => 3, "MB" => 2, "KB" => 1, _ => 0
        };
        var bytes = value * Math.Pow(1024, power);
        return bytes is > 0 and < long.MaxValue ? (long)bytes : 0;
    }

    private static string[] DeepLinkStrings(System.Text.Json.Nodes.JsonNode? node) =>
        node is not System.Text.Json.Nodes.JsonArray array ? []
        : array.OfType<System.Text.Json.Nodes.JsonValue>().Select(value => value.ToString()).Where(value => value.Length > 0).ToArray();

    private static bool TryDeepLinkUrl(string value, out Uri uri)
    {
        if (Uri.TryCreate(value.Trim(), UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps &&
            parsed.UserInfo.Length == 0 && parsed.HostNameType == UriHostNameType.Dns &&
            parsed.IdnHost.TrimEnd('.').Contains('.') &&
            new[] { ".local", ".internal", ".localhost", ".lan", ".home.arpa" }
                .All(suffix => !parsed.IdnHost.TrimEnd('.').EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
        {
            uri = parsed;
            return true;
        }
        uri = null!; return false;
    }

    private async Task<System.Text.Json.Nodes.JsonObject> ReadDeepLinkJson(Uri url, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > 512 * 1024)
        {
            throw new System.Text.Json.JsonException("Deep Link response too large.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var body = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (body.Length + read > 512 * 1024)
            {
                throw new System.Text.Json.JsonException("Deep Link response too large.");
            }
            body.Write(buffer, 0, read);
        }
        body.Position = 0;
        return await System.Text.Json.Nodes.JsonNode.ParseAsync(body, cancellationToken: ct)
            as System.Text.Json.Nodes.JsonObject
            ?? throw new System.Text.Json.JsonException("Expected a Deep Link JSON object.");
    }

    private static bool IsDeepLinkLookupFailure(Exception ex, CancellationToken ct) => !ct.IsCancellationRequested && ex is
        HttpRequestException or System.Text.Json.JsonException or InvalidOperationException or IOException or OperationCanceledException;

    private static string TmdbUrl(string path, string apiKey, string language) =>
        $"https://api.themoviedb.org/3/{path}{(path.Contains('?') ? "&" : "?")}api_key={Uri.EscapeDataString(apiKey)}&language={Uri.EscapeDataString(language)}";

    public async Task<VodDetailMetadata> GetVodDetailMetadata(VodItem item, string language,
        CancellationToken ct = default)
    {
        var id = MetadataId(item);
        if (id <= 0) { throw new InvalidOperationException("No linked metadata ID for this title."); }
        var apiKey = _state.TmdbKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("TMDB metadata is not configured.");
        }
        var kind = item.MediaType is "series" or "tv" or "show" ? "tv" : "movie";
        var url = TmdbUrl($"{kind}/{id}?append_to_response=credits%2Cvideos%2Crecommendations",
            apiKey, language);
        using var response = await _http.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"TMDB details unavailable (HTTP {(int)response.StatusCode}).");
        }
        var payload = System.Text.Json.Nodes.JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))
            ?? throw new InvalidOperationException("Empty TMDB details response.");
        return VodDetailMetadata.FromTmdb(payload, kind == "tv");
    }

    public async Task<VodPersonProfile> GetVodPersonProfile(VodCredit credit, string language,
        CancellationToken ct = default)
    {
        var key = _state.TmdbKey;
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException("TMDB metadata is not configured.");
        }

        async Task<System.Text.Json.Nodes.JsonNode> RequestNode(string path)
        {
            using var response = await _http.GetAsync(TmdbUrl(path, key, language), ct);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Person information unavailable (HTTP {(int)response.StatusCode}).");
            }
            return System.Text.Json.Nodes.JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))
                ?? throw new InvalidOperationException("Empty TMDB person response.");
        }

        var personId = credit.PersonId;
        if (personId <= 0)
        {
            var results = JsonRead.Items(await RequestNode(
                    "search/person?query=" + Uri.EscapeDataString(credit.Name)), "results")
                .Where(x => JsonRead.Long(x, "id") > 0).ToArray();
            var exact = results.FirstOrDefault(x =>
                JsonRead.Str(x, "name").Equals(credit.Name, StringComparison.OrdinalIgnoreCase));
            personId = exact is null
                ? results.FirstOrDefault() is { } first ? JsonRead.Long(first, "id") : 0
                : JsonRead.Long(exact, "id");
        }
        if (personId <= 0)
        {
            throw new InvalidOperationException("Person not found.");
        }

        var info = await RequestNode("person/" +
            personId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var credits = await RequestNode("person/" +
            personId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/combined_credits");
        static List<VodPersonFilmCredit> Normalize(System.Text.Json.Nodes.JsonNode data, string section) =>
            JsonRead.Items(data, section)
                .Where(x => JsonRead.Long(x, "id") > 0 && !JsonRead.Bool(x, "adult"))
                .Select(x =>
                {
                    var id = JsonRead.Long(x, "id");
                    var type = JsonRead.Str(x, "media_type").Equals("tv", StringComparison.OrdinalIgnoreCase) ||
                        (string.IsNullOrWhiteSpace(JsonRead.Str(x, "title")) &&
                         !string.IsNullOrWhiteSpace(JsonRead.Str(x, "name"))) ? "tv" : "movie";
                    var title = string.IsNullOrWhiteSpace(JsonRead.Str(x, "title"))
                        ? JsonRead.Str(x, "name") : JsonRead.Str(x, "title");
                    var date = JsonRead.Str(x, "release_date").Length > 0
                        ? JsonRead.Str(x, "release_date") : JsonRead.Str(x, "first_air_date");
                    var poster = JsonRead.Str(x, "poster_path");
                    return new VodPersonFilmCredit(id, type, title, date,
                        poster is { Length: > 1 } &&
                            poster.StartsWith('/') && !poster.Contains("..", StringComparison.Ordinal)
                        ? "https://image.tmdb.org/t/p/w342" + poster : "");
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.Title))
                .DistinctBy(x => (x.MediaType, x.Id))
                .OrderByDescending(x => x.ReleaseDate)
                .ToList();

        var profile = JsonRead.Str(info, "profile_path");
        var resolvedName = JsonRead.Str(info, "name");
        return new VodPersonProfile(
            resolvedName is { Length: > 0 } ? resolvedName : credit.Name,
            JsonRead.Str(info, "known_for_department"),
            JsonRead.Str(info, "birthday"),
            JsonRead.Str(info, "place_of_birth"),
            JsonRead.Str(info, "biography"),
            profile.StartsWith('/') && !profile.Contains("..", StringComparison.Ordinal)
                ? "https://image.tmdb.org/t/p/w342" + profile : credit.PortraitUrl,
            Normalize(credits, "cast"),
            Normalize(credits, "crew"));
    }

    private async Task<IReadOnlyList<string>> GetHomeTrailerUrlsForKind(
        int metadataId, string kind, string key, CancellationToken ct)
    {
        var url = $"https://api.themoviedb.org/3/{kind}/{metadataId}/videos?" +
                  $"api_key={Uri.EscapeDataString(key)}&language=en-US";
        using var response = await _http.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode) { return Array.Empty<string>(); }
        var payload = System.Text.Json.Nodes.JsonNode.Parse(
            await response.Content.ReadAsStringAsync(ct));
        return VodDetailMetadata.SelectPreviewUrls(payload?["results"]);
    }

    // Categories know whether their row is movie or TV, while generic Search can
    // mix both types. Trust the stored kind first, then fall back only for a
    // mismatched identifier.
    public async Task<IReadOnlyList<string>> GetHomeTrailerUrls(
        VodItem item, CancellationToken ct = default)
    {
        var metadataId = MetadataId(item);
        var key = _state.TmdbKey;
        if (metadataId <= 0 || string.IsNullOrWhiteSpace(key)) { return Array.Empty<string>(); }
        var kind = item.MediaType is "series" or "tv" or "show" ? "tv" : "movie";
        try
        {
            var urls = await GetHomeTrailerUrlsForKind(metadataId, kind, key, ct);
            return urls.Count > 0 ? urls
                : await GetHomeTrailerUrlsForKind(metadataId, kind == "tv" ? "movie" : "tv", key, ct);
        }
        // Home prefetch intentionally cancels off-screen work. User cancellation remains fatal.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (HttpRequestException) { return Array.Empty<string>(); }
        catch (System.Text.Json.JsonException) { return Array.Empty<string>(); }
        catch (TaskCanceledException) { return Array.Empty<string>(); }
    }

    public async Task<string> GetHomeTitleLogo(VodItem item, string metadataLanguage,
        CancellationToken ct = default)
    {
        var metadataId = MetadataId(item);
        var key = _state.TmdbKey;
        if (metadataId <= 0 || string.IsNullOrWhiteSpace(key)) { return ""; }
        var kind = item.MediaType is "series" or "tv" or "show" ? "tv" : "movie";
        // Prefer the synchronized UI language, but always retain English and
        // language-neutral artwork as fallbacks.
        var language = metadataLanguage.Split('-', 2)[0];
        var includeImageLanguage = language == "en" ? "en,null" : $"{language},en,null";
        var url = $"https://api.themoviedb.org/3/{kind}/{metadataId}/images?" +
                  $"api_key={Uri.EscapeDataString(key)}&include_image_language={Uri.EscapeDataString(includeImageLanguage)}";
        try
        {
            using var response = await _http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode) { return ""; }
            var payload = System.Text.Json.Nodes.JsonNode.Parse(
                await response.Content.ReadAsStringAsync(ct));
            var logo = JsonRead.Items(payload, "logos")
                .Where(node => JsonRead.Str(node, "iso_639_1") == language ||
                    JsonRead.Str(node, "iso_639_1") is "en" or "" or "null")
                .OrderByDescending(node => JsonRead.Str(node, "iso_639_1") == language)
                .ThenByDescending(node => JsonRead.Str(node, "iso_639_1") == "en")
                .ThenByDescending(node => JsonRead.Long(node, "width"))
                .Select(node => JsonRead.Str(node, "file_path"))
                .FirstOrDefault(value => value.StartsWith('/') && !value.Contains("..", StringComparison.Ordinal));
            return logo is null ? "" : $"https://image.tmdb.org/t/p/w500{logo}";
        }
        // Logo lookup is a cancelable Home preparation; propagate only user cancellation.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (HttpRequestException) { return ""; }
        catch (System.Text.Json.JsonException) { return ""; }
        catch (TaskCanceledException) { return ""; }
    }

    public async Task<IReadOnlyList<string>> GetAlternateVodTrailerUrls(
        VodItem item, CancellationToken ct = default)
    {
        var metadataId = MetadataId(item);
        if (metadataId <= 0 || string.IsNullOrWhiteSpace(_state.TmdbKey)) { return Array.Empty<string>(); }
        var kind = item.MediaType is "series" or "tv" or "show" ? "movie" : "tv";
        var url = $"https://api.themoviedb.org/3/{kind}/{metadataId}/videos?" +
                  $"api_key={Uri.EscapeDataString(_state.TmdbKey)}&language=en-US";
        using var response = await _http.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode) { return Array.Empty<string>(); }
        var payload = System.Text.Json.Nodes.JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        // Only the opposite-media fallback is looked up here.
        return VodDetailMetadata.SelectPreviewUrls(payload?["results"]);
    }

    private async Task<System.Text.Json.Nodes.JsonNode> SeriesMetadata(int metadataId, int? season, string language,
        CancellationToken ct)
    {
        if (metadataId <= 0) throw new InvalidOperationException("This title has no valid series metadata ID.");
        var key = _state.TmdbKey;
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Series metadata is not configured on this device.");
        var path = $"tv/{metadataId}{(season.HasValue ? $"/season/{season.Value}" : "")}";
        using var response = await _http.GetAsync(TmdbUrl(path, key, language), ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Series metadata unavailable (HTTP {(int)response.StatusCode}).");
        var payload = await response.Content.ReadAsStringAsync(ct);
        return System.Text.Json.Nodes.JsonNode.Parse(payload) ?? throw new InvalidOperationException("Empty series metadata response.");
    }

    private static int MetadataId(VodItem item) => Regex.IsMatch(item.ExternalId, "^[0-9]{1,12}$") &&
        int.TryParse(item.ExternalId, out var id) && id > 0 ? id : 0;

    public async Task<List<SeriesSeason>> GetSeriesSeasons(VodItem item, string language, CancellationToken ct = default)
    {
        var data = await SeriesMetadata(MetadataId(item), null, language, ct);
        return JsonRead.Items(data, "seasons").Where(x => JsonRead.Long(x, "season_number") is >= 0 and <= 99)
            .Select(x => new SeriesSeason((int)JsonRead.Long(x, "season_number"), JsonRead.Str(x, "name"), (int)Math.Clamp(JsonRead.Long(x, "episode_count"), 0, 500)))
            .DistinctBy(x => x.Number).OrderBy(x => x.Number).ToList();
    }

    public async Task<List<SeriesEpisode>> GetSeriesEpisodes(VodItem item, int season, string language, CancellationToken ct = default)
    {
        if (season is < 0 or > 99) throw new InvalidOperationException("Invalid season.");
        var data = await SeriesMetadata(MetadataId(item), season, language, ct);
        return JsonRead.Items(data, "episodes").Where(x => JsonRead.Long(x, "episode_number") is > 0 and <= 500)
            .Select(x =>
            {
                var poster = JsonRead.Str(x, "still_path");
                return new SeriesEpisode(season, (int)JsonRead.Long(x, "episode_number"), JsonRead.Str(x, "name"), JsonRead.Str(x, "overview"),
                    poster.StartsWith('/') ? "https://image.tmdb.org/t/p/w500" + poster : item.PosterUrl,
                    JsonRead.Str(x, "air_date"), (int)Math.Clamp(JsonRead.Long(x, "runtime"), 0, 1000));
            }).DistinctBy(x => x.Number).OrderBy(x => x.Number).ToList();
    }

    public static string ResolveVodEpisodeStream(VodItem item, IEnumerable<VodServer> servers, int season, int episode)
    {
        if (season is < 0 or > 99 || episode is < 1 or > 500 || MetadataId(item) == 0 ||
            item.MediaType is not ("tv" or "series" or "show")) return "";
        foreach (var candidate in servers.Where(s => s.MediaType.Equals("all", StringComparison.OrdinalIgnoreCase) ||
            s.MediaType.Equals("tv", StringComparison.OrdinalIgnoreCase) || s.MediaType.Equals("series", StringComparison.OrdinalIgnoreCase)).Select(s => s.Template)
            .Append(item.PlaybackUrl))
        {
            if (string.IsNullOrWhiteSpace(candidate) || !new[] { "{season}", "{season_number}", "${si}", "${season}" }.Any(candidate.Contains) ||
                !new[] { "{episode}", "{episode_number}", "${ei}", "${episode}" }.Any(candidate.Contains)) { continue; }
            var key = item.ExternalId;
            var resolved = candidate
                .Replace("{id}", key).Replace("{tmdb_id}", key).Replace("{tmdbId}", key).Replace("{tmdb}", key).Replace("${mi}", key)
                .Replace("{type}", "tv").Replace("{mediaType}", "tv").Replace("{media_type}", "tv").Replace("${mt}", "tv")
                .Replace("{season}", season.ToString()).Replace("{season_number}", season.ToString()).Replace("${si}", season.ToString()).Replace("${season}", season.ToString())
                .Replace("{episode}", episode.ToString()).Replace("{episode_number}", episode.ToString()).Replace("${ei}", episode.ToString()).Replace("${episode}", episode.ToString());
            if (Uri.TryCreate(resolved, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
                uri.UserInfo.Length == 0 && !resolved.Contains('{') && !resolved.Contains('}'))
            {
                return resolved;
            }
        }
        return "";
    }

    public async Task<List<Notice>> GetUniversalNotices(CancellationToken ct = default)
    {
        var data = await Platform(new { action = "universal_notices" }, ct);
        return JsonRead.Items(data, "notices").Select(n => new Notice(JsonRead.Long(n, "id"), JsonRead.Str(n, "title"), JsonRead.Str(n, "message")))
            .Where(n => n.Id > 0 && !string.IsNullOrWhiteSpace(n.Title) && !string.IsNullOrWhiteSpace(n.Message)).DistinctBy(n => n.Id).ToList();
    }

    public async Task<List<Notice>> GetNotices(ClientSession? s, CancellationToken ct = default)
    {
        var data = s?.Mode == AccountMode.ManagedOperator
            ? await ManagedCall(s, "notifications", ct: ct)
            : await Platform(new { action = "universal_notices" }, ct);
        return JsonRead.Items(data, "notices").Where(n => JsonRead.Str(n, "audience") != "universal" || s?.Mode != AccountMode.ManagedOperator)
            .Select(n => new Notice(JsonRead.Long(n, "id"), JsonRead.Str(n, "title"), JsonRead.Str(n, "message"))).ToList();
    }

    private Task<System.Text.Json.Nodes.JsonNode> DirectProfileCall(ClientSession session, string rpc,
        Dictionary<string, object?>? fields = null, CancellationToken ct = default)
    {
        if (session.Mode != AccountMode.DirectBrilaVan || session.IsTrial) { throw new InvalidOperationException("A paid BrilaVan license is required for cloud profiles."); }
        var body = new Dictionary<string, object?> { ["p_license_id"] = session.LicenseId, ["p_session_token"] = session.SessionToken, ["p_device_id"] = session.DeviceId };
        if (fields is not null) foreach (var kv in fields) body.Add(kv.Key, kv.Value);
        return Direct(rpc, body, ct);
    }

    public async Task<List<CloudProfile>> GetDirectProfiles(ClientSession s, CancellationToken ct = default)
    {
        var result = await DirectProfileCall(s, "gc_profiles_get_snapshot", null, ct);
        // Do not collapse an invalid shape or a profile without an identifier
        // into an empty array: callers may legitimately apply an authoritative
        // empty snapshot after deleting the user's final profile.
        if (result["profiles"] is not System.Text.Json.Nodes.JsonArray)
        {
            throw new InvalidOperationException("The master did not return a profile list.");
        }
        return JsonRead.Items(result, "profiles").Where(x => JsonRead.Str(x, "id").Length > 0).Select(x => new CloudProfile(
            new Profile(JsonRead.Str(x, "id"), JsonRead.Str(x, "name"), (int)JsonRead.Long(x, "avatarIndex"), JsonRead.Bool(x, "kidsMode"), JsonRead.Bool(x, "hasPin")),
            ProfileJson(x, "favoriteMovies"), ProfileJson(x, "favoriteChannels"), ProfileJson(x, "continueWatching"), ProfileJson(x, "recentChannels"), JsonRead.Strings(x, "hiddenCategories"))).DistinctBy(p => p.Identity.Id).ToList();
    }

    public Task<System.Text.Json.Nodes.JsonNode> SaveDirectProfile(ClientSession s, string profileId, string name, int avatarIndex, bool kidsMode, string pin, string pinAction, int sortOrder, CancellationToken ct = default) =>
        DirectProfileCall(s, "gc_profile_save", new() { ["p_profile_id"] = profileId, ["p_name"] = name, ["p_avatar_index"] = avatarIndex, ["p_kids_mode"] = kidsMode, ["p_pin"] = pin, ["p_pin_action"] = pinAction, ["p_sort_order"] = sortOrder }, ct);

    public async Task<bool> VerifyDirectProfilePin(ClientSession s, string profileId, string pin, CancellationToken ct = default)
    {
        var r = await DirectProfileCall(s, "gc_profile_verify_pin", new() { ["p_profile_id"] = profileId, ["p_pin"] = pin }, ct);
        return JsonRead.Bool(r, "valid");
    }

    public Task<System.Text.Json.Nodes.JsonNode> DeleteDirectProfile(ClientSession s, string profileId, CancellationToken ct = default) =>
        DirectProfileCall(s, "gc_profile_delete", new() { ["p_profile_id"] = profileId }, ct);

    public Task<System.Text.Json.Nodes.JsonNode> SetDirectFavorite(ClientSession s, string profileId, string itemType, object payload, bool favorite, CancellationToken ct = default) =>
        DirectProfileCall(s, "gc_profile_set_favorite", new() { ["p_profile_id"] = profileId, ["p_item_type"] = itemType, ["p_payload"] = payload, ["p_favorite"] = favorite }, ct);

    public Task<System.Text.Json.Nodes.JsonNode> SetDirectContinueWatching(ClientSession s, string profileId, object payload, bool remove, CancellationToken ct = default) =>
        DirectProfileCall(s, "gc_profile_set_continue_watching", new() { ["p_profile_id"] = profileId, ["p_payload"] = payload, ["p_remove"] = remove }, ct);

    public Task<System.Text.Json.Nodes.JsonNode> ClearDirectProfileSection(ClientSession s, string profileId, string section, CancellationToken ct = default) =>
        DirectProfileCall(s, "gc_profile_clear_section", new() { ["p_profile_id"] = profileId, ["p_section"] = section }, ct);

    public Task<System.Text.Json.Nodes.JsonNode> SetDirectRecentChannel(ClientSession s, string profileId, object payload, CancellationToken ct = default) =>
        DirectProfileCall(s, "gc_profile_set_recent_channel", new() { ["p_profile_id"] = profileId, ["p_payload"] = payload }, ct);

    private static List<System.Text.Json.Nodes.JsonNode> ProfileJson(System.Text.Json.Nodes.JsonNode node, string key) =>
        JsonRead.Items(node, key).Select(n => n.DeepClone()).ToList();

    public async Task<System.Text.Json.Nodes.JsonNode> Party(ClientSession s, string action, Dictionary<string, object?> fields, CancellationToken ct = default)
    {
        if (s.IsTrial)
        {
            throw new InvalidOperationException("Watch Party is unavailable during the 3-day trial.");
        }
        if (s.Mode == AccountMode.ManagedOperator)
        {
            if (!s.Allows("watchParty"))
            {
                throw new InvalidOperationException("Watch Party not included in this operator's plan.");
            }
            return await ManagedCall(s, "party_" + action.ToLowerInvariant(), fields, ct);
        }
        var body = new Dictionary<string, object?>(fields) { ["p_action"] = action.ToUpperInvariant(), ["p_profile_id"] = s.ProfileId };
        // Direct master watch-party uses the local license session like all direct playlist APIs.
        return await DirectCall(s, "gc_watch_party", body, ct);
    }

    public Task<System.Text.Json.Nodes.JsonNode> RemoteSupportAction(ClientSession s, string action, string? sessionId = null, string? customerSecret = null, long lastRevision = 0, string? frame = null, string view = "", CancellationToken ct = default)
    {
        action = action.ToUpperInvariant();
        if (action == "FRAME")
        {
            if (sessionId is null || customerSecret is null || string.IsNullOrEmpty(frame)) throw new InvalidOperationException("Approved support frame is incomplete.");
            if (frame.Length > 645000) { throw new InvalidOperationException("Support frame exceeds 480 KB JPEG limit."); }
            if (s.Mode == AccountMode.ManagedOperator)
            {
                if (!s.Allows("remoteAssist")) { throw new InvalidOperationException("Remote assistance is disabled for this service."); }
                var body = ManagedBody(s, "push_frame");
                body["supportSessionId"] = sessionId;
                body["customerSecret"] = customerSecret;
                body["lastSeq"] = lastRevision;
                body["thumbnail"] = frame;
                return Post(new Uri(new Uri(_state.PlatformApi), "support_relay.php").ToString(), body, ct);
            }
            if (s.Mode != AccountMode.DirectBrilaVan || s.IsTrial) { throw new InvalidOperationException("Paid BrilaVan license required for support."); }
            var screen = new Dictionary<string, object?> { ["section"] = view.Length > 32 ? view[..32] : view, ["view"] = view.Length > 32 ? view[..32] : view, ["device"] = "Windows BrilaVan", ["version"] = BrilaVanVersion.Display, ["network"] = "Connected", ["diagnostics"] = "Customer approved support", ["thumbnail"] = frame };
            var frameBody = new Dictionary<string, object?> { ["p_action"] = "CUSTOMER_FRAME", ["p_license_id"] = s.LicenseId, ["p_device_id"] = s.DeviceId, ["p_session_id"] = sessionId, ["p_customer_token"] = customerSecret, ["p_ack_revision"] = lastRevision, ["p_screen_state"] = screen };
            var relayBase = new Uri(_state.DirectApi);
            var relay = new Uri(relayBase.GetLeftPart(UriPartial.Authority) + "/api/support_relay.php");
            return Post(relay.ToString(), frameBody, ct);
        }
        if (s.Mode == AccountMode.ManagedOperator)
        {
            if (!s.Allows("remoteAssist") && action is not "END" and not "DENY") { throw new InvalidOperationException("Remote assistance is disabled for this service."); }
            var managedAction = action switch { "CREATE" => "web_support_start", "POLL" => "web_support_poll", "APPROVE" => "web_support_approve", "DENY" => "web_support_deny", "END" => "web_support_end", "FRAME" => "web_support_frame", _ => throw new InvalidOperationException("Invalid remote support action.") };
            var managedFields = new Dictionary<string, object?>();
            if (sessionId is not null) { managedFields["supportSessionId"] = sessionId; }
            if (customerSecret is not null) { managedFields["customerSecret"] = customerSecret; }
            if (lastRevision > 0) { managedFields["lastSeq"] = lastRevision; }
            if (action == "FRAME" && frame is not null) { managedFields["thumbnail"] = frame; }
            return ManagedCall(s, managedAction, managedFields, ct);
        }
        var directBody = new Dictionary<string, object?> { ["p_action"] = action switch { "CREATE" => "CREATE", "POLL" => "CUSTOMER_POLL", "FRAME" => "CUSTOMER_UPDATE", "APPROVE" => "APPROVE", "DENY" => "DENY", "END" => "CUSTOMER_END", _ => throw new InvalidOperationException("Invalid remote support action.") } };
        if (action == "CREATE") { directBody["p_license_session_token"] = s.SessionToken; }
        if (sessionId is not null) { directBody["p_session_id"] = sessionId; }
        if (customerSecret is not null) { directBody["p_customer_token"] = customerSecret; }
        if (action == "FRAME") { directBody["p_ack_revision"] = lastRevision; directBody["p_screen_state"] = new Dictionary<string, object?> { ["section"] = view.Length > 32 ? view[..32] : view, ["view"] = view.Length > 32 ? view[..32] : view, ["device"] = "Windows BrilaVan", ["version"] = BrilaVanVersion.Display, ["network"] = "Connected", ["diagnostics"] = "Customer approved support", ["thumbnail"] = frame ?? "" }; }
        return DirectCall(s, "gc_rs_support", directBody, ct);
    }

    public Task<System.Text.Json.Nodes.JsonNode> StartSupport(ClientSession s, CancellationToken ct = default) =>
        RemoteSupportAction(s, "CREATE", ct: ct);

    public void Dispose()
    {
        _http.Dispose();
        _activationHttp.Dispose();
        _mediaHttp.Dispose();
    }

    // Redirect targets are re-validated before every hop.
    private async Task<HttpResponseMessage> FetchMedia(string url, string label, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var current) ||
            current.Scheme is not ("https" or "http") || current.UserInfo.Length != 0)
        {
            throw new InvalidOperationException("Invalid " + label + " URL.");
        }
        for (var hops = 0; hops <= 5; hops++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
            request.Headers.TryAddWithoutValidation("User-Agent", "okhttp/4.12.0");
            request.Headers.TryAddWithoutValidation("Accept", "*/*");
            var response = await _mediaHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            var statusCode = (int)response.StatusCode;
            if (statusCode is 301 or 302 or 303 or 307 or 308)
            {
                var location = response.Headers.Location;
                response.Dispose();
                if (location is null)
                {
                    throw new InvalidOperationException(label + " returned a redirect without a destination.");
                }
                var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                if (next.Scheme is not ("https" or "http") || next.UserInfo.Length != 0 ||
                    (current.Scheme == "https" && next.Scheme != "https"))
                {
                    throw new InvalidOperationException(label + " redirected to an insecure destination.");
                }
                current = next;
                continue;
            }
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                throw new InvalidOperationException($"{label} download failed (HTTP {statusCode}).");
            }
            return response;
        }
        throw new InvalidOperationException(label + " exceeded the redirect limit.");
    }

    private static async Task<byte[]> ReadBounded(HttpResponseMessage response, int maximum,
        string label, CancellationToken ct)
    {
        var length = response.Content.Headers.ContentLength;
        if (length is not null && length.Value > maximum)
        {
            throw new InvalidOperationException(label + " exceeds the supported size limit.");
        }
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[65536];
        while (true)
        {
            var read = await input.ReadAsync(buffer, ct);
            if (read == 0) { break; }
            if (output.Length + read > maximum)
            {
                throw new InvalidOperationException(label + " exceeds the supported size limit.");
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    public async Task<string> DownloadText(string url, CancellationToken ct = default)
    {
        using var response = await FetchMedia(url, "Playlist", ct);
        var bytes = await ReadBounded(response, 80_000_000, "Playlist", ct);
        // Some providers omit/misreport compression. The content itself is authoritative.
        if (bytes.Length > 2 && bytes[0] == 0x1F && bytes[1] == 0x8B)
        {
            using var compressed = new MemoryStream(bytes);
            await using var gzip = new System.IO.Compression.GZipStream(compressed,
                System.IO.Compression.CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[65536];
            int read;
            while ((read = await gzip.ReadAsync(buffer, ct)) > 0)
            {
                if (output.Length + read > 80_000_000)
                {
                    throw new InvalidOperationException("Playlist uncompressed size exceeds supported limit.");
                }
                output.Write(buffer, 0, read);
            }
            bytes = output.ToArray();
        }
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        if (!text.TrimStart().StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Playlist download did not return M3U content.");
        }
        return text;
    }

    public async Task<byte[]> DownloadBytes(string url, CancellationToken ct = default)
    {
        using var response = await FetchMedia(url, "EPG", ct);
        return await ReadBounded(response, 100_000_000, "EPG", ct);
    }

}

using System.Net;

namespace BrilaVan.Windows.Services;

// SKELETON (issue "Casting"): signatures from the callers; the bodies are still to be written.
public sealed class LanCastService : IAsyncDisposable
{
    public bool IsCasting => throw new NotImplementedException();
    public string ActiveDeviceName => throw new NotImplementedException();
    public Task<IReadOnlyList<LanCastDevice>> DiscoverAsync(CancellationToken token) => throw new NotImplementedException();
    public Task StartAsync(LanCastDevice device, string url, string title, string? fileExtension, CancellationToken token) => throw new NotImplementedException();
    public Task<long?> GetPositionMsAsync(CancellationToken token) => throw new NotImplementedException();
    public Task SeekAsync(long ms, CancellationToken token) => throw new NotImplementedException();
    public Task TogglePauseAsync(CancellationToken token) => throw new NotImplementedException();
    public Task StopAsync() => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
    public static IPAddress? SelectLocalAddress(IPAddress remote) => throw new NotImplementedException();
}

using System.Net.Http.Json;
using BrilaVan.Windows.Models;
using System.Text.Json;
using MonoTorrent;
using MonoTorrent.Client;
using ReusableTasks;

namespace BrilaVan.Windows.Services;

public sealed record BotRelease(
    string Name,
    string Hash,
    string Magnet,
    long EstimatedBytes,
    int Seeders,
    string Language,
    string Quality)
{
    public string SizeLabel => EstimatedBytes > 0
        ? $"{BotStreamService.FormatSize(EstimatedBytes)} · release estimate"
        : "Unverified size";

    public string DisplayLabel => $"{Name}  •  {SizeLabel}  •  {Language}  •  {Quality}  •  {Seeders} peers";
}

public sealed record BotVideo(int Index, string Path, long SizeBytes, string Language)
{
    public string DisplayLabel => $"{Path}  •  {BotStreamService.FormatSize(SizeBytes)}  •  {Language}";
}

// SKELETON (issue "Streaming bot"): signatures from the callers; the bodies are still to be written.
public sealed class BotStreamService : IAsyncDisposable
{
    public BotStreamService(bool isolateTorClient) => throw new NotImplementedException();
    public static string FormatSize(long bytes) => throw new NotImplementedException();
    public static Task<string?> FindImdbIdAsync(VodItem item, string tmdbKey, CancellationToken token) => throw new NotImplementedException();
    public Task<IReadOnlyList<BotRelease>> SearchAsync(string title, string year, int season, int episode, Task<string?> imdb, bool deep, CancellationToken token, IProgress<IReadOnlyList<BotRelease>>? progress = null) => throw new NotImplementedException();
    public Task<IReadOnlyList<BotVideo>> InspectAsync(BotRelease release, int season, int episode, bool deep, CancellationToken token) => throw new NotImplementedException();
    public Task<string> PrepareAsync(BotRelease release, BotVideo video, CancellationToken token) => throw new NotImplementedException();
    public Task BufferSelectedAsync(BotVideo video, string url, IProgress<int> progress, bool deep, CancellationToken token) => throw new NotImplementedException();
    public Task StopCurrentAsync() => throw new NotImplementedException();
    public Task StopAsync() => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}

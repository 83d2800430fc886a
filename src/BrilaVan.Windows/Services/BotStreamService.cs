using System.Net.Http.Json;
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

using BrilaVan.Windows.Models;

namespace BrilaVan.Windows.Services;

/// <summary>The loaded channel list, searched by channel name or group.</summary>
internal sealed class ChannelStore(IReadOnlyList<Channel> channels)
{
    /// <summary>The channels whose name or group contains the term, in any case.</summary>
    public static IEnumerable<Channel> Matching(IEnumerable<Channel> channels, string term) =>
        channels.Where(channel => channel.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
            || channel.Group.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>Up to <paramref name="limit"/> channels matching the query, in list order.</summary>
    public Task<List<Channel>> SearchChannelsAsync(string query, int limit) =>
        Task.FromResult(Matching(channels, query).Take(limit).ToList());
}

/*
 * Declares data types nested in MainWindow: records for sports-source and genre choices, and a
 * guide row pairing a channel with its display text and timeline canvas.
 */
using BrilaVan.Windows.Models;
using BrilaVan.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BrilaVan.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial record RemoteAssistSession;

    /// <summary>
    /// Imported and Backup are both nullable, so an option may carry either, both or neither.
    /// </summary>
    public sealed record SportsSourceOption(string Caption, SportsHubSource? Imported, Channel? Backup);

    public sealed record CatalogGenreChoice(string Key, string Name);

    public sealed class LiveGuideRow
    {
        public required Channel Channel { get; init; }

        public required string Number { get; init; }

        public required string ChannelName { get; init; }

        public required string Logo { get; init; }

        public required string FavoriteGlyph { get; init; }

        /// <summary>
        /// Timeline has a setter, unlike the init-only members, so a row's canvas can be replaced
        /// after the row is created.
        /// </summary>
        public required Canvas Timeline { get; set; }
    }
}

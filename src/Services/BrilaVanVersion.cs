/*
 * Reads the assembly version and exposes it as a display string and a packed integer.
 */
namespace BrilaVan.Windows.Services;

internal static class BrilaVanVersion
{
    public static Version Current =>
        typeof(BrilaVanVersion).Assembly.GetName().Version
        ?? throw new InvalidOperationException("BrilaVan version metadata is missing.");

    public static string Display =>
        $"Windows {Current.ToString(3)}";

    /// <summary>
    /// For version 1.2.3 this gives 1002003.
    /// </summary>
    public static int Code =>
        checked(Current.Major * 1_000_000 + Current.Minor * 1_000 + Current.Build);
}

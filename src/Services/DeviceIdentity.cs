/*
 * Gives this PC's machine name and a model string, read once from the BIOS registry key, with a
 * fixed fallback.
 */
using Microsoft.Win32;

namespace BrilaVan.Windows.Services;

/// <summary>This PC's name and model, as the account's server lists the device.</summary>
internal static class DeviceIdentity
{
    public static string Name => Environment.MachineName;

    public static string Model { get; } = ReadModel();

    private static string ReadModel()
    {
        try
        {
            using var bios = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS");
            // A missing key or value becomes an empty part; Trim then leaves an empty model, which
            // falls through.
            var model = $"{bios?.GetValue("SystemManufacturer")} {bios?.GetValue("SystemProductName")}".Trim();
            if (model.Length > 0) return model;
        }
        catch { }
        return "Windows PC";
    }
}

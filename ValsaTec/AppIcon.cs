#nullable enable
using System;
using Avalonia.Controls;
using Avalonia.Platform;

namespace ValsaTec;

/// <summary>
/// Sets the window icon from an embedded asset chosen by operating system.
/// </summary>
internal static class AppIcon
{
    public static Uri IconUri { get; } = new(
        OperatingSystem.IsLinux()
            ? "avares://TormeRa/Assets/sf_linux_icon.png"
            : "avares://TormeRa/Assets/sf_mac_icon.png");

    public static void ApplyTo(Window? window)
    {
        if (window is null)
        {
            return;
        }

        try
        {
            // Any failure to open or decode the asset is swallowed, so a missing icon never stops
            // the window from showing.
            using var stream = AssetLoader.Open(IconUri);
            window.Icon = new WindowIcon(stream);
        }
        catch
        {
            // If an asset path ever changes on macOS, keep startup usable for dev.
        }
    }
}

using System.Diagnostics;

namespace App.Desktop.Services;

/// <summary>Opens a route to an address in the browser's map service.</summary>
public static class MapLinks
{
    /// <summary>The route planner's address; the destination is appended, escaped.</summary>
    public const string RouteUrl = "https://www.google.com/maps/dir/?api=1&destination=";

    /// <summary>Opens the route from the current location to <paramref name="address"/>; a blank address does nothing.</summary>
    public static void OpenRoute(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return;
        Process.Start(new ProcessStartInfo(RouteUrl + Uri.EscapeDataString(address.Trim())) { UseShellExecute = true });
    }
}

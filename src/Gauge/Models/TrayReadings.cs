namespace Gauge.Models;

/// <summary>What the notification area shows: Gauge's own icon, one icon per reading, or both.</summary>
internal static class TrayReadings
{
    internal static readonly string[] Modes = ["both", "icon", "readings"];
    internal static readonly string[] Known = ["cpu", "memory", "disks", "network", "temperature"];

    /// <summary>Known ids once each, in the order given; anything else is dropped.</summary>
    internal static string[] Selection(IEnumerable<string> ids) => [.. ids.Where(Known.Contains).Distinct()];
}

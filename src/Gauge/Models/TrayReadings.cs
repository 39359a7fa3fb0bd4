namespace Gauge.Models;

/// <summary>What the notification area shows: Gauge's own icon, one icon per reading, or both.</summary>
internal static class TrayReadings
{
    internal static readonly string[] Modes = ["both", "icon", "readings"];
    internal static readonly string[] Known = ["cpu", "memory", "disks", "network", "temperature"];
    internal static readonly string[] Titles = ["CPU", "Memory", "Disks", "Network", "Temperature"];

    /// <summary>Known ids once each, in the order given; anything else is dropped.</summary>
    internal static string[] Selection(IEnumerable<string> ids) => [.. ids.Where(Known.Contains).Distinct()];

    /// <summary>The menu of the icons and the mini window.</summary>
    internal static TrayMenuEntry[] Menu(bool miniOpen, bool paused, string[] selection) =>
    [
        new("show", "Show Gauge"),
        new("mini", "Mini window", miniOpen),
        new("pause", "Pause", paused),
        new("readings", "Readings", Children: [.. Known.Select((id, i) => new TrayMenuEntry("reading:" + id, Titles[i], selection.Contains(id)))]),
        new("settings", "Settings"),
        new("quit", "Quit"),
    ];

    /// <summary>Turns a reading on or off in Settings.TrayMetrics, and saves.</summary>
    internal static void Toggle(Settings settings, string id)
    {
        settings.TrayMetrics = settings.TrayMetrics.Contains(id) ? [.. settings.TrayMetrics.Where(m => m != id)] : Selection([.. settings.TrayMetrics, id]);
        settings.Save();
    }
}

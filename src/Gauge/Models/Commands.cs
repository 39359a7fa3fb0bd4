/*
 * Builds a fixed table of application commands once, when the type is first used. Each command has
 * an id, a display title, numeric key and modifier codes, and shortcut text. Scene and span
 * entries are generated from the title arrays, whose five entries follow the same order as
 * CommandLine.Scenes and CommandLine.Spans.
 */
namespace Gauge.Models;

internal sealed record AppCommand(string Id, string Title, int Key, int Modifiers, string Shortcut);

internal static class Commands {
    internal static readonly string[] SceneTitles = ["Overview", "CPU", "Memory", "Disks", "Network"];
    internal static readonly string[] SpanTitles = ["1 min", "5 min", "1 h", "24 h", "30 d"];
    internal static readonly AppCommand[] All;

    static Commands() {
        var items = new List<AppCommand>();
        // The index i becomes both the id suffix (scene:0 to scene:4) and the offset from the base
        // key code.
        items.AddRange(SceneTitles.Select((s, i) => new AppCommand($"scene:{i}", s, 0x31 + i, 1, $"Ctrl+{i + 1}")));
        // Span commands reuse the same key codes as the scene commands and differ only by their
        // modifier value and "Ctrl+Alt" text.
        items.AddRange(SpanTitles.Select((s, i) => new AppCommand($"span:{i}", s, 0x31 + i, 3, $"Ctrl+Alt+{i + 1}")));
        items.Add(new AppCommand("table", "Show table", 0x54, 1, "Ctrl+T"));
        items.Add(new AppCommand("export", "Export CSV…", 0x45, 1, "Ctrl+E"));
        items.Add(new AppCommand("mini", "Mini window", 0x4D, 1, "Ctrl+M"));
        items.Add(new AppCommand("pause", "Pause or resume sampling", 0x50, 1, "Ctrl+P"));
        items.Add(new AppCommand("settings", "Settings", 0xBC, 1, "Ctrl+,"));
        items.Add(new AppCommand("help", "Gauge Help", 0x70, 0, "F1"));
        items.Add(new AppCommand("3d", "Show charts in 3D", 0x44, 1, "Ctrl+D"));
        items.Add(new AppCommand("quit", "Quit Gauge", 0x51, 1, "Ctrl+Q"));
        All = [.. items];
    }
}

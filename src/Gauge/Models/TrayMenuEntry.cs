namespace Gauge.Models;

/// <summary>A context-menu entry on any of the surfaces — the machine pickers, the notification-area
/// icon menus and the thin window's own menu — as plain data the tray and the WinUI renderers both consume.
/// Children is null for a leaf and present (possibly empty) for a submenu.</summary>
internal sealed record TrayMenuEntry(string Id, string Text, bool Checked = false, TrayMenuEntry[]? Children = null);

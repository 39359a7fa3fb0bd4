/*
 * Keeps a list of shown icons in step with the shell's notification area through
 * Shell_NotifyIconW. Refresh deletes every icon and adds them again from the settings, Update
 * rewrites each tooltip after a tick, and Remove deletes them all. Clicks come back as
 * CallbackMessage to the main window through a comctl32 subclass: a left-button release shows the
 * main window, and a right-button release builds a Win32 popup from the shared menu and passes the
 * chosen entry's id to MainWindow.Choose.
 */
using System.Runtime.InteropServices;
using Gauge.Models;

namespace Gauge;

/// <summary>
/// The notification-area icons (Settings.TrayMode): Gauge's own, whose tooltip lists the selected
/// readings, one for each selected reading, or both. Their messages reach the main window through
/// a subclass of it.
/// </summary>
internal sealed partial class Tray
{
    /// <summary>
    /// The shell sends this message for every icon, with the mouse message in the low word of
    /// lParam.
    /// </summary>
    private const int CallbackMessage = 0x8001; // WM_APP + 1
    /// <summary>
    /// Actions and field flags for Shell_NotifyIconW; GuidFlag marks Item as valid.
    /// </summary>
    private const int Add = 0, Modify = 1, Delete = 2, MessageFlag = 1, IconFlag = 2, TipFlag = 4, GuidFlag = 0x20;

    /// <summary>
    /// Sequential Unicode layout; Size is taken from Marshal.SizeOf for each call. The tip holds at
    /// most 128 characters including its terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public nint Window;
        public int Id, Flags, CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public int State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public int Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public int InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    private delegate nint SubclassProc(nint window, uint message, nint wParam, nint lParam, nuint id, nuint data);

    private readonly MainWindow main;
    private readonly nint window;
    private readonly Engine engine;
    /// <summary>Held alive while the window is subclassed.</summary>
    private readonly SubclassProc subclass;
    /// <summary>The icons shown: id 0 is Gauge's own, any other a reading's metric id.</summary>
    private readonly List<(int Id, string? Reading)> icons = [];

    internal Tray(MainWindow main, nint window, Engine engine)
    {
        (this.main, this.window, this.engine) = (main, window, engine);
        // Any message other than CallbackMessage passes on to the window's normal handling; icon
        // messages are consumed and return 0.
        subclass = (w, message, wParam, lParam, _, _) =>
        {
            if (message != CallbackMessage) return DefSubclassProc(w, message, wParam, lParam);
            if ((lParam & 0xFFFF) == 0x202) main.ShowMain(); // WM_LBUTTONUP
            else if ((lParam & 0xFFFF) == 0x205) ShowMenu(); // WM_RBUTTONUP
            return 0;
        };
        // Subclass id 1, with no reference data.
        SetWindowSubclass(window, subclass, 1, 0);
    }

    /// <summary>Shows the icons that the settings ask for.</summary>
    internal void Refresh()
    {
        // Deleting first keeps an icon from being added twice when the settings have not changed.
        Remove();
        var mode = engine.Settings.TrayMode;
        if (mode != "readings") icons.Add((0, null));
        if (mode != "icon")
            icons.AddRange(engine.Metrics().Where(m => engine.Settings.TrayMetrics.Contains(m.Name)).Select(m => (m.Id, (string?)m.Name)));
        foreach (var icon in icons) Notify(Add, icon);
    }

    /// <summary>Tooltips follow each tick.</summary>
    internal void Update()
    {
        foreach (var icon in icons) Notify(Modify, icon);
    }

    internal void Remove()
    {
        foreach (var icon in icons) Notify(Delete, icon);
        icons.Clear();
    }

    private void Notify(int action, (int Id, string? Reading) icon)
    {
        // The tooltip of Gauge's own icon is "Gauge" followed by one line per selected reading; a
        // reading icon shows its row's text, or nothing before the first sample. Reading icons
        // also carry a GUID from TrayIdentity.
        var data = new NotifyIconData
        {
            Size = Marshal.SizeOf<NotifyIconData>(), Window = window, Id = icon.Id, CallbackMessage = CallbackMessage,
            Flags = MessageFlag | IconFlag | TipFlag | (icon.Id == 0 ? 0 : GuidFlag),
            Icon = LoadIconW(0, 32512), // the stock application icon; Gauge has no art of its own
            Tip = icon.Reading is null ? string.Join("\n", engine.Selected().Prepend("Gauge"))
                : engine.Rows.Items.FirstOrDefault(r => r.Key == icon.Reading)?.AccessibleName ?? "",
            Item = icon.Id == 0 ? default : TrayIdentity.ForReading(icon.Id),
        };
        Shell_NotifyIconW(action, ref data);
    }

    /// <summary>The shared menu as a Win32 popup menu at the pointer.</summary>
    private void ShowMenu()
    {
        var ids = new List<string>();
        nint menu = Build(main.Menu, ids);
        // The two 32-bit halves are split by the casts below: the low half is x and the high half
        // is y.
        GetCursorPos(out long point); // POINT: x in the low half, y in the high
        MainWindow.SetForegroundWindow(window);
        // With TPM_RETURNCMD the call returns the chosen item's command id, or 0 when the menu is
        // dismissed.
        int chosen = TrackPopupMenuEx(menu, 0x100, (int)point, (int)(point >> 32), window, 0); // TPM_RETURNCMD
        DestroyMenu(menu);
        // Command ids are 1-based positions in ids, so command 3 runs ids[2].
        if (chosen > 0) main.Choose(ids[chosen - 1]);
    }

    private static nint Build(IEnumerable<TrayMenuEntry> entries, List<string> ids)
    {
        nint menu = CreatePopupMenu();
        foreach (var entry in entries)
        {
            // A submenu is appended by its handle with MF_POPUP. The recursion shares ids, so
            // numbering continues across submenus.
            if (entry.Children is { } children) AppendMenuW(menu, 0x10, Build(children, ids), entry.Text); // MF_POPUP
            else
            {
                ids.Add(entry.Id);
                // The count after adding is this entry's 1-based command id.
                AppendMenuW(menu, entry.Checked ? 8 : 0, ids.Count, entry.Text); // MF_CHECKED
            }
        }
        return menu;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(int message, ref NotifyIconData data);
    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint window, SubclassProc proc, nuint id, nuint data);
    [LibraryImport("comctl32.dll")]
    private static partial nint DefSubclassProc(nint window, uint message, nint wParam, nint lParam);
    [LibraryImport("user32.dll")]
    private static partial nint LoadIconW(nint instance, nint name);
    [LibraryImport("user32.dll")]
    private static partial int GetCursorPos(out long point);
    [LibraryImport("user32.dll")]
    private static partial nint CreatePopupMenu();
    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int AppendMenuW(nint menu, int flags, nint id, string text);
    [LibraryImport("user32.dll")]
    private static partial int TrackPopupMenuEx(nint menu, int flags, int x, int y, nint window, nint parameters);
    [LibraryImport("user32.dll")]
    private static partial int DestroyMenu(nint menu);
}

/*
 * Shows the engine's selected readings as lines of text in a small tool window that stays on top,
 * with the same menu as the tray icons. The menu is rebuilt from MainWindow.Menu each time it
 * opens, and every choice goes back through MainWindow.Choose. The position is copied into the
 * settings whenever it moves and restored when the window is made; MainWindow calls Update after
 * each tick and SetOpacity after a settings change.
 */
using System.Runtime.InteropServices;
using Gauge.Models;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace Gauge;

/// <summary>The thin window: the selected readings in a small window that stays on top.</summary>
internal sealed partial class MiniWindow : Window
{
    private readonly Engine engine;
    private readonly TextBlock text = new() { Margin = new Thickness(8) };

    internal MiniWindow(MainWindow main, Engine engine)
    {
        this.engine = engine;
        Title = "Gauge";
        var menu = new MenuFlyout();
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            // Rebuilt on each opening so the checks for pause, the mini window and the readings
            // match the current state.
            Fill(menu.Items, main.Menu, main.Choose);
        };
        Content = new Grid { Background = new SolidColorBrush(Colors.Transparent), Children = { text }, ContextFlyout = menu };
        var presenter = OverlappedPresenter.CreateForToolWindow();
        presenter.IsAlwaysOnTop = true;
        AppWindow.SetPresenter(presenter);
        AppWindow.Resize(new SizeInt32(240, 170));
        // Moved only when both saved coordinates exist; otherwise the window keeps its default
        // place.
        if (engine.Settings is { MiniX: int x, MiniY: int y }) AppWindow.Move(new PointInt32(x, y));
        AppWindow.Changed += (window, e) =>
        {
            // The settings object is updated but not saved here; a later Save persists the
            // position.
            if (e.DidPositionChange) (engine.Settings.MiniX, engine.Settings.MiniY) = (window.Position.X, window.Position.Y);
        };
        SetOpacity(engine.Settings.MiniOpacity);
        Update();
    }

    /// <summary>
    /// One line per selected reading, in the order of the engine's rows.
    /// </summary>
    internal void Update() => text.Text = string.Join("\n", engine.Selected());

    /// <summary>Opacity in percent, through a layered window.</summary>
    internal void SetOpacity(int percent)
    {
        nint window = WindowNative.GetWindowHandle(this);
        SetWindowLongW(window, -20, GetWindowLongW(window, -20) | 0x80000); // GWL_EXSTYLE, WS_EX_LAYERED
        // Percent becomes alpha: 60 gives 60 * 255 / 100 = 153, and 100 gives 255.
        SetLayeredWindowAttributes(window, 0, (byte)(percent * 255 / 100), 2); // LWA_ALPHA
    }

    /// <summary>Renders the shared menu entries as flyout items.</summary>
    private static void Fill(IList<MenuFlyoutItemBase> items, IEnumerable<TrayMenuEntry> entries, Action<string> choose)
    {
        foreach (var entry in entries)
        {
            // An entry with children becomes a submenu filled recursively. Every other entry is a
            // toggle item, so entries without a check state simply show unchecked.
            if (entry.Children is { } children)
            {
                var sub = new MenuFlyoutSubItem { Text = entry.Text };
                Fill(sub.Items, children, choose);
                items.Add(sub);
                continue;
            }
            var item = new ToggleMenuFlyoutItem { Text = entry.Text, IsChecked = entry.Checked };
            item.Click += (_, _) => choose(entry.Id);
            items.Add(item);
        }
    }

    [LibraryImport("user32.dll")]
    private static partial int GetWindowLongW(nint window, int index);
    [LibraryImport("user32.dll")]
    private static partial int SetWindowLongW(nint window, int index, int value);
    [LibraryImport("user32.dll")]
    private static partial int SetLayeredWindowAttributes(nint window, uint key, byte alpha, uint flags);
}

/*
 * Hosts the engine's native view in a WinUI window and routes every user and unattended action to
 * it. The constructor wires one accelerator and one context-menu item for each entry of
 * Commands.All, plus pointer, key, size and close handlers; all of them reach the engine field, so
 * Start must create it before any of those events fire. Start builds the engine, drives frames
 * from a dispatcher timer, creates the tray and the mini window when asked, then runs the
 * command-line automation. Engine ticks arrive on the sampling thread and are queued onto the UI
 * thread through OnTick. Run is the shared command dispatcher, and Quit tears everything down in a
 * fixed order.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Gauge.Interop;
using Gauge.Models;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Storage.Pickers;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;
using Windows.UI.Core;
using WinRT.Interop;

namespace Gauge;

/// <summary>The main window. The engine's view draws into its handle; everything else is WinUI.</summary>
internal sealed partial class MainWindow : Window
{
    private readonly CommandLine cli;
    private readonly nint hwnd;
    /// <summary>Transparent rather than empty, so that pointer input over the view reaches it.</summary>
    private readonly Grid root = new() { Background = new SolidColorBrush(Colors.Transparent) };
    /// <summary>
    /// Lists each row's AccessibleName text. It starts collapsed; ShowTable swaps it with the view.
    /// </summary>
    private readonly ListView table = new() { DisplayMemberPath = nameof(TableRow.AccessibleName), Visibility = Visibility.Collapsed };
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Completed by the first timer tick after a frame has been drawn; RunUnattended waits on it
    /// before writing the ready file.
    /// </summary>
    private readonly TaskCompletionSource firstFrame = new();
    /// <summary>
    /// Set in Start, not in the constructor, yet the handlers wired in the constructor use these
    /// fields.
    /// </summary>
    private Engine engine = null!;
    private DispatcherQueueTimer frames = null!;
    private Tray tray = null!;
    private MiniWindow? mini;
    private bool quitting;

    internal MainWindow(CommandLine cli)
    {
        this.cli = cli;
        hwnd = WindowNative.GetWindowHandle(this);
        Title = "Gauge";
        Content = root;
        root.Children.Add(table);
        var menu = new MenuFlyout();
        foreach (var command in Commands.All)
        {
            var accelerator = new KeyboardAccelerator { Key = (VirtualKey)command.Key, Modifiers = (VirtualKeyModifiers)command.Modifiers };
            // The task from Run is discarded; Run reports engine errors through its own catch.
            accelerator.Invoked += (sender, e) => { e.Handled = true; _ = Run(command.Id); };
            root.KeyboardAccelerators.Add(accelerator);
            var item = new MenuFlyoutItem { Text = command.Title, KeyboardAcceleratorTextOverride = command.Shortcut };
            item.Click += (_, _) => _ = Run(command.Id);
            menu.Items.Add(item);
        }
        root.ContextFlyout = menu;
        // The kinds 0 to 3 match PointerEvent.Kind: move, down, up, wheel.
        root.PointerMoved += (_, e) => Pointer(e, 0);
        root.PointerPressed += (_, e) => Pointer(e, 1);
        root.PointerReleased += (_, e) => Pointer(e, 2);
        root.PointerWheelChanged += (_, e) => Pointer(e, 3);
        root.KeyDown += (_, e) => Key(e, 1);
        root.KeyUp += (_, e) => Key(e, 0);
        AppWindow.Closing += (_, e) =>
        {
            // Closing is always cancelled. A tray launch or CloseToTray only hides the window;
            // otherwise Quit frees the engine before the application exits.
            e.Cancel = true;
            if (cli.Tray || engine.Settings.CloseToTray) Hide();
            else Quit();
        };
        root.SizeChanged += (_, e) =>
        {
            // The engine sizes in physical pixels: an 800 by 600 grid at a rasterization scale of
            // 1.5 becomes 1200 by 900.
            double pixels = root.XamlRoot.RasterizationScale;
            engine.Resize((uint)(e.NewSize.Width * pixels), (uint)(e.NewSize.Height * pixels), Scale);
        };
    }

    /// <summary>Starts the engine on this window, draws at the view's frame interval, and shows the
    /// window unless the launch is hidden.</summary>
    internal void Start()
    {
        AppWindow.ResizeClient(new SizeInt32(cli.Width, cli.Height));
        engine = new Engine(cli, Settings.Load());
        // The tick callback runs on the sampling thread, so it only queues OnTick on this window's
        // dispatcher.
        engine.Start(hwnd, (uint)cli.Width, (uint)cli.Height, Scale,
            Application.Current.RequestedTheme == ApplicationTheme.Dark, () => DispatcherQueue.TryEnqueue(OnTick));
        frames = DispatcherQueue.CreateTimer();
        frames.Tick += (_, _) =>
        {
            // dt is the time in seconds since the previous tick, or since clock.Start for the
            // first frame. Restarting after Frame measures the gap between successive frames.
            engine.Frame(clock.Elapsed.TotalSeconds);
            clock.Restart();
            firstFrame.TrySetResult();
            // Low power changes the interval.
            frames.Interval = TimeSpan.FromSeconds(engine.FrameInterval);
        };
        frames.Interval = TimeSpan.FromSeconds(engine.FrameInterval);
        clock.Start();
        frames.Start();
        table.ItemsSource = engine.Rows.Items;
        // ShowTable also sets the view's visibility, so a table launch starts with the view not
        // drawing.
        ShowTable(cli.Table || engine.Settings.Table);
        if (cli.Topmost) ((OverlappedPresenter)AppWindow.Presenter).IsAlwaysOnTop = true;
        // The tray reads the engine's settings and metrics, so it is made only after the engine
        // has started.
        tray = new Tray(this, hwnd, engine);
        tray.Refresh();
        if (cli.Mini || engine.Settings.MiniOpen) OpenMini();
        if (cli.Hidden || cli.BenchHidden) Hide();
        else
        {
            Activate();
            if (engine.Settings.StartMinimised) ((OverlappedPresenter)AppWindow.Presenter).Minimize();
        }
        // Async void: it returns at its first await, and it catches its own I/O and engine errors.
        RunUnattended();
    }

    /// <summary>The options of a run that nobody watches, in this order.</summary>
    private async void RunUnattended()
    {
        try
        {
            // The ready file is written only once a frame has been drawn. Automation commands then
            // run one at a time in file order; blank lines are skipped, and unknown ids are logged
            // and skipped.
            if (cli.ReadyFile is { } ready)
            {
                await firstFrame.Task;
                File.WriteAllText(ready, "");
            }
            if (cli.Automation is { } automation)
                foreach (var id in File.ReadLines(automation).Select(line => line.Trim()).Where(line => line.Length > 0))
                    if (Commands.All.Any(c => c.Id == id)) await Run(id);
                    else App.WriteLog($"Unknown automation command: {id}");
            // Waits AfterMs only when a screenshot or a quit follows. A bench run starts only when
            // --quit is absent.
            if (cli.Screenshot is not null || cli.Quit) await Task.Delay(cli.AfterMs);
            if (cli.Screenshot is { } screenshot) engine.Screenshot(screenshot);
            if (cli.Quit) Quit();
            else if (cli.BenchSeconds > 0)
            {
                await Task.Delay(cli.BenchSeconds * 1000);
                engine.WriteBench(cli.BenchOutput!);
                Quit();
            }
        }
        catch (Exception e) when (e is InvalidOperationException or IOException) { Report(e.Message); }
    }

    /// <summary>Shows, restores and brings the window to the front.</summary>
    internal void ShowMain()
    {
        AppWindow.Show();
        // The view draws only while the table is hidden, because the table takes its place.
        engine.SetVisible(table.Visibility != Visibility.Visible);
        (AppWindow.Presenter as OverlappedPresenter)?.Restore();
        Activate();
        SetForegroundWindow(hwnd);
    }

    private void Hide()
    {
        AppWindow.Hide();
        // A hidden view also releases its resources, through Engine.SetVisible.
        engine.SetVisible(false);
    }

    private void OnTick()
    {
        // Several queued ticks can find no new sample, and then the tray and the mini window stay
        // as they are.
        if (!engine.Update()) return;
        tray.Update();
        mini?.Update();
    }

    /// <summary>The menu of the icons and the mini window.</summary>
    internal TrayMenuEntry[] Menu => TrayReadings.Menu(mini is not null, engine.Paused, engine.Settings.TrayMetrics);

    /// <summary>Runs an entry of Menu.</summary>
    internal void Choose(string id)
    {
        // Entry ids come from TrayReadings.Menu: "show" here, "reading:" toggles here, and all
        // others go to Run.
        if (id == "show") ShowMain();
        else if (id.StartsWith("reading:"))
        {
            // Drops the eight characters of "reading:", so "reading:cpu" toggles "cpu".
            TrayReadings.Toggle(engine.Settings, id[8..]);
            tray.Refresh();
            mini?.Update();
        }
        else _ = Run(id);
    }

    private void OpenMini()
    {
        // The Closed handler clears the field so the next "mini" command opens a new window.
        mini = new MiniWindow(this, engine);
        mini.Closed += (_, _) =>
        {
            mini = null;
            // Quitting keeps it open for the next start.
            if (quitting) return;
            // Only a close by the user clears MiniOpen; a close during Quit leaves it set so the
            // next start reopens the mini window.
            engine.Settings.MiniOpen = false;
            engine.Settings.Save();
        };
        mini.Activate();
    }

    /// <summary>The one dispatcher of Commands.All, for the keyboard, the menus and automation.</summary>
    internal async Task Run(string id)
    {
        try
        {
            switch (id)
            {
                // Toggles the table: the new setting is the opposite of its current visibility,
                // and it is saved at once.
                case "table":
                    ShowTable(engine.Settings.Table = table.Visibility != Visibility.Visible);
                    engine.Settings.Save();
                    break;
                case "export": await Export(); break;
                case "settings": await EditSettings(); break;
                case "help":
                    await Dialog("Gauge Help", new TextBlock { Text = string.Join("\n", Commands.All.Select(c => $"{c.Title}: {c.Shortcut}")) }).ShowAsync();
                    break;
                case "mini":
                    // Closing runs the Closed handler, which clears and saves MiniOpen. Opening
                    // sets MiniOpen without saving it here.
                    if (mini is not null) mini.Close();
                    else
                    {
                        engine.Settings.MiniOpen = true;
                        OpenMini();
                    }
                    break;
                case "quit": Quit(); break;
                // Scene, span, 3D and pause go to the engine; it returns false for any other id,
                // and that result is ignored.
                default: engine.Run(id); break;
            }
        }
        catch (InvalidOperationException e) { Report(e.Message); }
    }

    private async Task Export()
    {
        var picker = new FileSavePicker { SuggestedFileName = "gauge" };
        picker.FileTypeChoices.Add("CSV", [".csv"]);
        InitializeWithWindow.Initialize(picker, hwnd);
        // A cancelled picker gives null and nothing is written; the count of rows exported is not
        // used.
        if (await picker.PickSaveFileAsync() is { } file) engine.Export(file.Path);
    }

    /// <summary>One control for each user setting; the changes apply and are saved when it closes.</summary>
    private async Task EditSettings()
    {
        var s = engine.Settings;
        // These arrays run parallel to the combo boxes' items, so a selected index maps straight
        // back to a stored value.
        int[] intervals = [1000, 2000, 5000];
        string[] units = ["bytes", "bits"], temperatures = ["celsius", "fahrenheit"];
        var interval = Choice("Sampling interval", ["1 s", "2 s", "5 s"], Array.IndexOf(intervals, s.IntervalMs));
        var unit = Choice("Network units", units, Array.IndexOf(units, s.NetworkUnits));
        var temperature = Choice("Temperature", temperatures, Array.IndexOf(temperatures, s.Temperature));
        var lowPower = new ToggleSwitch { Header = "Low power", IsOn = s.LowPower };
        var history = new ToggleSwitch { Header = "Keep history", IsOn = s.History };
        var closeToTray = new ToggleSwitch { Header = "Close to the notification area", IsOn = s.CloseToTray };
        var startMinimised = new ToggleSwitch { Header = "Start minimised", IsOn = s.StartMinimised };
        var trayMode = Choice("Notification area shows", TrayReadings.Modes, Array.IndexOf(TrayReadings.Modes, s.TrayMode));
        // One check box per reading, matched to Known and Titles by index.
        var readings = TrayReadings.Known.Select((id, i) => new CheckBox { Content = TrayReadings.Titles[i], IsChecked = s.TrayMetrics.Contains(id) }).ToArray();
        var opacity = new Slider { Header = "Mini window opacity", Minimum = 60, Maximum = 100, Value = s.MiniOpacity };
        var startup = new ToggleSwitch { Header = "Start with Windows" };
        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The switch is filled from the current startup state. The Toggled guard calls Startup.Set
        // only when the switch differs from the known state, so Show setting IsOn again does not
        // start another call.
        var state = await Startup.Read();
        void Show(StartupState shown) => (startup.IsOn, startup.IsEnabled, description.Text) = (shown.Enabled, shown.CanChange, shown.Description);
        Show(state);
        startup.Toggled += async (_, _) => { if (startup.IsOn != state.Enabled) Show(state = await Startup.Set(startup.IsOn)); };
        var panel = new StackPanel { Spacing = 8 };
        foreach (UIElement control in (UIElement[])[interval, unit, temperature, lowPower, history, closeToTray, startMinimised, trayMode, .. readings, opacity, startup, description])
            panel.Children.Add(control);
        await Dialog("Settings", panel).ShowAsync();

        // Captured before the fields are overwritten, so Apply can tell whether the monitor must
        // be made again.
        var (previousInterval, previousHistory) = (s.IntervalMs, s.History);
        s.IntervalMs = intervals[interval.SelectedIndex];
        s.NetworkUnits = units[unit.SelectedIndex];
        s.Temperature = temperatures[temperature.SelectedIndex];
        (s.LowPower, s.History, s.CloseToTray, s.StartMinimised) = (lowPower.IsOn, history.IsOn, closeToTray.IsOn, startMinimised.IsOn);
        s.TrayMode = TrayReadings.Modes[trayMode.SelectedIndex];
        s.TrayMetrics = [.. TrayReadings.Known.Where((_, i) => readings[i].IsChecked == true)];
        s.MiniOpacity = (int)opacity.Value;
        // Applied to the engine first, then saved. The tray is refreshed because the mode or the
        // selected readings may have changed.
        engine.Apply(previousInterval, previousHistory);
        s.Save();
        tray.Refresh();
        mini?.SetOpacity(s.MiniOpacity);
        mini?.Update();
    }

    private static ComboBox Choice(string header, string[] items, int selected) =>
        new() { Header = header, ItemsSource = items, SelectedIndex = selected };

    /// <summary>The table stands in place of the view, which stops drawing meanwhile.</summary>
    private void ShowTable(bool show)
    {
        table.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        engine.SetVisible(!show);
    }

    /// <summary>Saves the settings, frees the engine and exits.</summary>
    internal void Quit()
    {
        // Set first so the mini window's Closed handler keeps MiniOpen. The order matters: icons
        // are removed and the timer is stopped before the engine is freed, so no Frame reaches a
        // freed view, and settings are saved while the engine still holds them.
        quitting = true;
        tray.Remove();
        frames.Stop();
        engine.Settings.Save();
        engine.Free();
        Native.pm_shutdown();
        Application.Current.Exit();
    }

    /// <summary>An engine error, shown with the native text and written to gauge.log.</summary>
    private void Report(string text)
    {
        App.WriteLog(text);
        // The dialog is not awaited, so Report returns at once.
        _ = Dialog("Gauge", new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }).ShowAsync();
    }

    private ContentDialog Dialog(string title, object content) =>
        new() { Title = title, Content = content, CloseButtonText = "Close", XamlRoot = root.XamlRoot };

    private void Pointer(PointerRoutedEventArgs e, int kind)
    {
        // Positions are relative to root and converted to physical pixels like the view's size.
        // Buttons is a bit mask: left 1, right 2, middle 4.
        var point = e.GetCurrentPoint(root);
        var p = point.Properties;
        float pixels = (float)root.XamlRoot.RasterizationScale;
        Native.Check(Native.pm_view_pointer(engine.View, new PointerEvent
        {
            X = (float)point.Position.X * pixels, Y = (float)point.Position.Y * pixels, Kind = kind, Wheel = p.MouseWheelDelta,
            Buttons = (p.IsLeftButtonPressed ? 1 : 0) | (p.IsRightButtonPressed ? 2 : 0) | (p.IsMiddleButtonPressed ? 4 : 0),
        }));
    }

    /// <summary>Hands the view the keys that no accelerator takes, with modifiers as Commands counts them.</summary>
    private void Key(KeyRoutedEventArgs e, int down)
    {
        // Ctrl 1, Alt 2, Shift 4. A key and modifier pair that matches a command is left to the
        // accelerator, so the view never receives it.
        int modifiers = (Pressed(VirtualKey.Control) ? 1 : 0) | (Pressed(VirtualKey.Menu) ? 2 : 0) | (Pressed(VirtualKey.Shift) ? 4 : 0);
        if (Commands.All.Any(c => c.Key == (int)e.Key && c.Modifiers == modifiers)) return;
        Native.Check(Native.pm_view_key(engine.View, new KeyEvent { Key = (int)e.Key, Modifiers = modifiers, Down = down }));
    }

    private static bool Pressed(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>--scale, else the window's own.</summary>
    private float Scale => cli.Scale != 0 ? cli.Scale / 100f : GetDpiForWindow(hwnd) / 96f;

    /// <summary>
    /// Scale divides this by 96, so 144 dpi gives 1.5, the same as --scale 150.
    /// </summary>
    [LibraryImport("user32.dll")]
    private static partial uint GetDpiForWindow(nint window);

    /// <summary>
    /// Tray calls this too, before showing its popup menu.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool SetForegroundWindow(nint window);
}

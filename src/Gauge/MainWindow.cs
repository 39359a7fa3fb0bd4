using System.Diagnostics;
using System.Runtime.InteropServices;
using Gauge.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using WinRT.Interop;

namespace Gauge;

/// <summary>The main window. The engine's view draws into its handle; everything else is WinUI.</summary>
internal sealed partial class MainWindow : Window
{
    private readonly CommandLine cli;
    private readonly nint hwnd;
    private readonly Grid root = new();
    private readonly Stopwatch clock = new();
    private Engine engine = null!;
    private DispatcherQueueTimer frames = null!;

    internal MainWindow(CommandLine cli)
    {
        this.cli = cli;
        hwnd = WindowNative.GetWindowHandle(this);
        Title = "Gauge";
        Content = root;
    }

    /// <summary>Starts the engine on this window, draws at the view's frame interval, and shows the
    /// window unless the launch is hidden.</summary>
    internal void Start()
    {
        AppWindow.ResizeClient(new SizeInt32(cli.Width, cli.Height));
        engine = new Engine(cli, Settings.Load());
        engine.Start(hwnd, (uint)cli.Width, (uint)cli.Height, Scale,
            Application.Current.RequestedTheme == ApplicationTheme.Dark, () => DispatcherQueue.TryEnqueue(OnTick));
        frames = DispatcherQueue.CreateTimer();
        frames.Tick += (_, _) =>
        {
            engine.Frame(clock.Elapsed.TotalSeconds);
            clock.Restart();
            // Low power changes the interval.
            frames.Interval = TimeSpan.FromSeconds(engine.FrameInterval);
        };
        frames.Interval = TimeSpan.FromSeconds(engine.FrameInterval);
        clock.Start();
        frames.Start();
        if (cli.Hidden) Hide();
        else Activate();
    }

    /// <summary>Shows, restores and brings the window to the front.</summary>
    internal void ShowMain()
    {
        AppWindow.Show();
        engine.SetVisible(true);
        (AppWindow.Presenter as OverlappedPresenter)?.Restore();
        Activate();
        SetForegroundWindow(hwnd);
    }

    private void Hide()
    {
        AppWindow.Hide();
        engine.SetVisible(false);
    }

    private void OnTick() => engine.Update();

    /// <summary>--scale, else the window's own.</summary>
    private float Scale => cli.Scale != 0 ? cli.Scale / 100f : GetDpiForWindow(hwnd) / 96f;

    [LibraryImport("user32.dll")]
    private static partial uint GetDpiForWindow(nint window);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint window);
}

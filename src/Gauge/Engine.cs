using System.Runtime.InteropServices;
using System.Text;
using Gauge.Interop;
using Gauge.Models;

namespace Gauge;

/// <summary>
/// One engine session: the monitor, the view and the commands that act on them. It holds no WinUI
/// type, so the tests run it against the engine's stand-in.
/// </summary>
internal sealed class Engine(CommandLine cli, Settings settings)
{
    internal readonly Settings Settings = settings;
    internal readonly TableRows Rows = new();
    internal IntPtr Monitor { get; private set; }
    internal IntPtr View { get; private set; }
    /// <summary>Indexes into CommandLine.Scenes and Spans; the command line overrides the settings
    /// for this run only.</summary>
    internal int Scene { get; private set; } = Array.IndexOf(CommandLine.Scenes, cli.Scene ?? settings.Scene);
    internal int Span { get; private set; } = Array.IndexOf(CommandLine.Spans, cli.Span ?? settings.Span);
    internal bool ThreeD { get; private set; } = cli.ThreeD || settings.Map3d;
    internal bool Paused { get; private set; }

    /// <summary>The native side keeps only a function pointer, so the delegate lives here.</summary>
    private Native.TickCallback? tick;
    private uint generation;
    private (int Id, int Unit, string Name, string Label)[] metrics = [];

    /// <summary>Network bits and Fahrenheit, as pm_format_value takes them.</summary>
    internal uint Flags => (Settings.NetworkUnits == "bits" ? 1u : 0) | (Settings.Temperature == "fahrenheit" ? 2u : 0);

    /// <summary>Creates the view on the window and the monitor, then starts sampling. onTick runs on
    /// the sampling thread, so it should only queue work.</summary>
    internal void Start(nint window, uint width, uint height, float scale, bool dark, Action onTick)
    {
        View = Handle(Native.pm_view_create(new ViewDesc { Window = window, Width = width, Height = height, Scale = scale }));
        Native.Check(Native.pm_theme_builtin(dark ? 1 : 0, out var theme));
        Native.Check(Native.pm_view_set_theme(View, theme));
        ApplyScene();
        ApplyOptions();
        tick = _ => onTick();
        StartMonitor();
    }

    private void StartMonitor()
    {
        var history = Marshal.StringToCoTaskMemUTF8(cli.HistoryPath ?? Path.Combine(Settings.DataDirectory, "history"));
        var trace = cli.Trace is null ? 0 : Marshal.StringToCoTaskMemUTF8(cli.Trace);
        try
        {
            Monitor = Handle(Native.pm_monitor_create(new MonitorOptions
            {
                IntervalMs = Settings.IntervalMs, Fake = cli.Fake ? 1 : 0, History = Settings.History ? 1 : 0,
                HistoryPath = history, TracePath = trace,
            }));
        }
        finally { Marshal.FreeCoTaskMem(history); Marshal.FreeCoTaskMem(trace); }
        metrics = [];
        Native.Check(Native.pm_monitor_set_tick_callback(Monitor, tick!, 0));
        Native.Check(Native.pm_view_attach(View, Monitor));
        Native.Check(Native.pm_monitor_pause(Monitor, Paused ? 1 : 0));
        Native.Check(Native.pm_monitor_start(Monitor));
    }

    /// <summary>Takes the newest tick into Rows; false when no new sample has arrived.</summary>
    internal unsafe bool Update()
    {
        if (Native.pm_monitor_poll(Monitor, out _) <= 0) return false;
        var list = Metrics();
        var ids = list.Select(m => m.Id).ToArray();
        var samples = new Sample[ids.Length];
        fixed (int* i = ids) fixed (Sample* s = samples) Native.Check(Native.pm_monitor_read(Monitor, i, ids.Length, s));
        Rows.Update(list.Select((m, k) => (m.Name, m.Label, Native.Format(samples[k].Value, m.Unit, Flags), "")));
        return true;
    }

    /// <summary>"Label: value" for each reading that Settings.TrayMetrics selects.</summary>
    internal IEnumerable<string> Selected() =>
        Rows.Items.Where(r => Settings.TrayMetrics.Contains(r.Key)).Select(r => r.AccessibleName);

    /// <summary>The metric list, read again whenever the monitor's generation changes.</summary>
    internal unsafe (int Id, int Unit, string Name, string Label)[] Metrics()
    {
        uint now = Native.pm_monitor_generation(Monitor);
        if (metrics.Length > 0 && now == generation) return metrics;
        var buffer = new MetricDesc[64];
        int count;
        fixed (MetricDesc* p = buffer) Native.Check(count = Native.pm_monitor_metrics(Monitor, p, buffer.Length));
        generation = now;
        return metrics = [.. buffer[..count].Select(d => (d.Id, d.Unit, Native.Text(d.Name, 32), Native.Text(d.Label, 32)))];
    }

    /// <summary>Runs the commands of Commands.All that act on the engine: scene, span, 3D and pause;
    /// false for any other id.</summary>
    internal bool Run(string id)
    {
        if (id.StartsWith("scene:")) Settings.Scene = CommandLine.Scenes[Scene = int.Parse(id[6..])];
        else if (id.StartsWith("span:")) Settings.Span = CommandLine.Spans[Span = int.Parse(id[5..])];
        else if (id == "3d")
        {
            if (Native.pm_view_kind_supported(Scene, ThreeD ? 0 : 1) <= 0) return true;
            Settings.Map3d = ThreeD = !ThreeD;
        }
        else if (id == "pause")
        {
            Native.Check(Native.pm_monitor_pause(Monitor, (Paused = !Paused) ? 1 : 0));
            return true;
        }
        else return false;
        ApplyScene();
        Settings.Save();
        return true;
    }

    /// <summary>Writes every metric over the current span up to now as CSV; returns the rows written.</summary>
    internal unsafe int Export(string path)
    {
        var ids = Metrics().Select(m => m.Id).ToArray();
        long to = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        int rows;
        fixed (int* i = ids) fixed (byte* p = Utf8(path))
            Native.Check(rows = Native.pm_export(Monitor, i, ids.Length, 0, to - CommandLine.Spans[Span] * 1000L, to, 0, p));
        return rows;
    }

    /// <summary>Writes the view's picture to path as a PNG.</summary>
    internal unsafe void Screenshot(string path)
    {
        fixed (byte* p = Utf8(path)) Native.Check(Native.pm_view_screenshot(View, p));
    }

    /// <summary>Writes the view's status as two lines: the frames drawn and the mean frame time.</summary>
    internal void WriteBench(string path)
    {
        Native.Check(Native.pm_view_get_status(View, out var status));
        File.WriteAllText(path, FormattableString.Invariant($"frames {status.Frames}\nframe_ms {status.FrameMs:0.###}\n"));
    }

    /// <summary>Applies changed settings: the view's options at once, and a monitor made anew when
    /// the interval or the history setting differs from the one it was made with.</summary>
    internal void Apply(int previousIntervalMs, bool previousHistory)
    {
        ApplyOptions();
        if (previousIntervalMs == Settings.IntervalMs && previousHistory == Settings.History) return;
        Native.pm_monitor_free(Monitor);
        StartMonitor();
    }

    private void ApplyScene() =>
        Native.Check(Native.pm_view_set_scene(View, Scene, new SceneOptions { SpanSeconds = CommandLine.Spans[Span], ThreeD = ThreeD ? 1 : 0 }));

    private void ApplyOptions() =>
        Native.Check(Native.pm_view_set_options(View, new ViewOptions { LowPower = Settings.LowPower ? 1 : 0, NetworkBits = (int)(Flags & 1), Fahrenheit = (int)(Flags >> 1) }));

    internal double FrameInterval => Native.pm_view_frame_interval(View);

    internal void Frame(double dt) => Native.Check(Native.pm_view_frame(View, dt));

    internal void Resize(uint width, uint height, float scale) => Native.Check(Native.pm_view_resize(View, width, height, scale));

    /// <summary>A hidden view draws nothing and gives its resources back.</summary>
    internal void SetVisible(bool visible)
    {
        Native.Check(Native.pm_view_set_visible(View, visible ? 1 : 0));
        if (!visible) Native.Check(Native.pm_view_release_resources(View));
    }

    /// <summary>Stops sampling and frees the monitor, then the view.</summary>
    internal void Free()
    {
        Native.pm_monitor_free(Monitor);
        Native.pm_view_destroy(View);
        Monitor = View = 0;
    }

    /// <summary>A null handle is a failed call whose text pm_last_error holds.</summary>
    private static IntPtr Handle(IntPtr handle)
    {
        if (handle == 0) Native.Check(-1);
        return handle;
    }

    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + "\0");
}

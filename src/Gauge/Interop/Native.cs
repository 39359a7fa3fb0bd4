/*
 * Declares the entry points of the native pulsemap library and a few helpers around them. The
 * imports fall into groups: library setup and error text, monitors that sample metrics and keep
 * history, views that render scenes from an attached monitor, and themes. InstallResolver makes
 * the library name load a DLL from a native folder under the application directory. For it to take
 * effect, it needs to run before any import here is first resolved. Check turns a negative status
 * into an exception that carries the library's last error text, and Text decodes the UTF-8 buffers
 * the library fills.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Gauge.Interop;

internal static partial class Native
{
    /// <summary>
    /// Every import uses this name, and the resolver redirects only a request whose name equals it
    /// exactly.
    /// </summary>
    const string Library = "pulsemap";

    /// <summary>
    /// The tick callback uses the Cdecl convention. A delegate passed to native code is not kept
    /// alive by the call, so the caller must keep its own reference for as long as the callback
    /// stays registered.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void TickCallback(IntPtr context);

    [LibraryImport(Library)] internal static partial uint pm_version();
    [LibraryImport(Library)] internal static partial uint pm_abi_version();
    /// <summary>
    /// Options structs passed with in go by reference and are read-only on the managed side.
    /// </summary>
    [LibraryImport(Library)] internal static partial int pm_init(in InitOptions options);
    [LibraryImport(Library)] internal static partial void pm_shutdown();
    [LibraryImport(Library)] internal static unsafe partial int pm_last_error(byte* text, nuint capacity);
    [LibraryImport(Library)] internal static unsafe partial int pm_format_value(double value, int unit, uint flags, nint separator, byte* text, nuint capacity);

    [LibraryImport(Library)] internal static partial IntPtr pm_monitor_create(in MonitorOptions options);
    [LibraryImport(Library)] internal static partial int pm_monitor_poll(IntPtr monitor, out Tick tick);
    [LibraryImport(Library)] internal static partial int pm_monitor_start(IntPtr monitor);
    [LibraryImport(Library)] internal static partial void pm_monitor_free(IntPtr monitor);
    [LibraryImport(Library)] internal static partial int pm_monitor_pause(IntPtr monitor, int paused);
    [LibraryImport(Library)] internal static partial int pm_monitor_set_processes_enabled(IntPtr monitor, int enabled);
    /// <summary>
    /// This import takes a managed delegate, so it uses DllImport, where the runtime's built-in
    /// marshaling turns the delegate into a function pointer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int pm_monitor_set_tick_callback(IntPtr monitor, TickCallback callback, IntPtr context);
    [LibraryImport(Library)] internal static partial uint pm_monitor_generation(IntPtr monitor);
    [LibraryImport(Library)] internal static unsafe partial int pm_monitor_metrics(IntPtr monitor, MetricDesc* metrics, int capacity);
    [LibraryImport(Library)] internal static unsafe partial int pm_monitor_read(IntPtr monitor, int* ids, int count, Sample* values);
    [LibraryImport(Library)] internal static unsafe partial int pm_processes_list(IntPtr monitor, int sort, ProcessInfo* rows, int capacity);
    [LibraryImport(Library)] internal static partial int pm_history_clear(IntPtr monitor);
    [LibraryImport(Library)] internal static unsafe partial int pm_export(IntPtr monitor, int* ids, int count, int tier, long from, long to, int format, byte* path);
    /// <summary>
    /// Here points is a raw buffer that the caller provides, and capacity gives its size.
    /// </summary>
    [LibraryImport(Library)] internal static partial int pm_history_read(IntPtr monitor, int id, int tier, long from, long to, IntPtr points, int capacity);
    [LibraryImport(Library)] internal static partial int pm_history_flush(IntPtr monitor);

    [LibraryImport(Library)] internal static partial IntPtr pm_view_create(in ViewDesc desc);
    [LibraryImport(Library)] internal static partial void pm_view_destroy(IntPtr view);
    [LibraryImport(Library)] internal static partial int pm_view_attach(IntPtr view, IntPtr monitor);
    [LibraryImport(Library)] internal static partial int pm_view_kind_supported(int scene, int threeD);
    [LibraryImport(Library)] internal static partial int pm_view_set_scene(IntPtr view, int scene, in SceneOptions options);
    [LibraryImport(Library)] internal static partial int pm_view_set_options(IntPtr view, in ViewOptions options);
    [LibraryImport(Library)] internal static partial int pm_view_resize(IntPtr view, uint width, uint height, float scale);
    [LibraryImport(Library)] internal static partial int pm_view_get_status(IntPtr view, out ViewStatus status);
    [LibraryImport(Library)] internal static partial int pm_view_frame(IntPtr view, double dt);
    [LibraryImport(Library)] internal static partial double pm_view_frame_interval(IntPtr view);
    [LibraryImport(Library)] internal static partial void pm_view_invalidate(IntPtr view);
    [LibraryImport(Library)] internal static partial int pm_view_set_visible(IntPtr view, int visible);
    [LibraryImport(Library)] internal static partial int pm_view_release_resources(IntPtr view);
    [LibraryImport(Library)] internal static partial int pm_view_pointer(IntPtr view, in PointerEvent e);
    [LibraryImport(Library)] internal static partial int pm_view_key(IntPtr view, in KeyEvent e);
    [LibraryImport(Library)] internal static unsafe partial int pm_view_poll_events(IntPtr view, ViewEvent* events, int capacity);
    [LibraryImport(Library)] internal static unsafe partial int pm_view_items(IntPtr view, ViewItem* items, int capacity);
    [LibraryImport(Library)] internal static unsafe partial int pm_view_screenshot(IntPtr view, byte* path);

    [LibraryImport(Library)] internal static partial int pm_theme_builtin(int index, out Theme theme);
    [LibraryImport(Library)] internal static partial int pm_view_set_theme(IntPtr view, in Theme theme);

    internal static void InstallResolver()
    {
        // Any other library name gets IntPtr.Zero, which sends it back to the default probing.
        // NativeLibrary.Load throws if the file cannot be loaded.
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, static (name, assembly, path) =>
            name == Library ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "native", "pulsemap.dll")) : IntPtr.Zero);
    }

    /// <summary>
    /// Stops at the first NUL byte or at capacity, whichever comes first. For example, the bytes
    /// 'o','k',0 decode to "ok", and a buffer with no NUL is decoded in full.
    /// </summary>
    internal static unsafe string Text(byte* p, int capacity)
    {
        int length = 0;
        while (length < capacity && p[length] != 0) length++;
        return Encoding.UTF8.GetString(p, length);
    }

    internal static void Check(int status)
    {
        // Only negative values count as failures, so zero and any positive result pass through.
        if (status >= 0) return;
        throw new InvalidOperationException($"Gauge native error {status}: {LastError()}");
    }

    internal static unsafe string LastError()
    {
        // The status that pm_last_error returns is ignored, and the message is read back from a
        // fixed 1024-byte stack buffer.
        byte* p = stackalloc byte[1024]; pm_last_error(p, 1024);
        return Text(p, 1024);
    }

    internal static unsafe string Format(double value, int unit, uint flags = 0)
    {
        byte* p = stackalloc byte[128];
        // A separator of 0 is passed, and the status is ignored, so the result is whatever text
        // sits in the 128-byte buffer up to its first NUL.
        pm_format_value(value, unit, flags, 0, p, 128);
        return Text(p, 128);
    }
}

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace Gauge.Models;

internal sealed record StartupState(bool Enabled, bool CanChange, string Description);

/// <summary>
/// Starting with Windows, hidden: StartupTask for the packaged build, HKCU Run for the portable one.
/// Neither installs anything at install time.
/// </summary>
internal static partial class Startup
{
    internal const string TaskId = "GaugeStartup";

    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    /// <summary>Desktop-bridge containment comes from process state, not from the build's runtime identifier — a
    /// self-contained unpackaged build has the same TFM, so the result must be verified at run time.</summary>
    internal static bool Packaged
    {
        // A zero-length buffer is enough here: any result other than "no package" (such as "buffer
        // too small") means the process has a package identity.
        get { uint n = 0; return GetCurrentPackageFullName(ref n, 0) != APPMODEL_ERROR_NO_PACKAGE; }
    }

    [LibraryImport("kernel32.dll")]
    private static partial int GetCurrentPackageFullName(ref uint length, IntPtr name);

    internal static async Task<StartupState> Read()
    {
        if (!Packaged)
        {
            var on = StartupRegistration.Read(Environment.ProcessPath!, StartupRegistration.RunKey);
            return new(on, true, on
                ? "Gauge starts in the notification area at your next sign-in."
                : "Turn on to start Gauge in the notification area when you sign in.");
        }
        var task = await StartupTask.GetAsync(TaskId);
        return task.State switch
        {
            StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy => new(true,
                task.State == StartupTaskState.Enabled,
                task.State == StartupTaskState.EnabledByPolicy ? "Enabled by your organisation."
                : "Gauge starts in the notification area at your next sign-in."),
            StartupTaskState.DisabledByUser => new(false, false,
                "Disabled in Windows. You can enable Gauge in Windows Settings > Apps > Startup."),
            StartupTaskState.DisabledByPolicy => new(false, false, "Disabled by your organisation."),
            _ => new(false, true, "Gauge starts in the notification area when enabled."),
        };
    }

    internal static async Task<StartupState> Set(bool enabled)
    {
        if (!Packaged)
        {
            StartupRegistration.Set(Environment.ProcessPath!, enabled, StartupRegistration.RunKey);
            // The state is read back instead of assumed, so a registry write that did not stick
            // shows up in the result.
            return await Read();
        }
        // Windows may refuse silently — failure feedback is READING THE STATE, not the result.
        var task = await StartupTask.GetAsync(TaskId);
        // Only the plain Disabled state can be requested; the user and policy states are left
        // alone and reported by Read.
        if (enabled && task.State == StartupTaskState.Disabled) await task.RequestEnableAsync();
        else if (!enabled && task.State == StartupTaskState.Enabled) task.Disable();
        return await Read();
    }
}

/// <summary>
/// The portable build's startup registration — the user's own Run value. The command names this
/// executable and carries the startup argument, quoted as Windows requires.
/// </summary>
internal static class StartupRegistration
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ValueName = "Gauge";

    /// <summary>
    /// Quoting keeps a path that contains spaces as a single executable; the full path ties the
    /// value to this copy's location.
    /// </summary>
    internal static string Command(string exe) => "\"" + Path.GetFullPath(exe) + "\" --hidden";

    [SupportedOSPlatform("windows")]
    internal static bool Read(string exe, string keyPath = RunKey)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath);
        // The value counts as on only when it matches this executable's command; a value pointing
        // at a copy elsewhere reads as off.
        return string.Equals(key?.GetValue(ValueName) as string, Command(exe), StringComparison.OrdinalIgnoreCase);
    }

    [SupportedOSPlatform("windows")]
    internal static void Set(string exe, bool enabled, string keyPath = RunKey)
    {
        using var key = Registry.CurrentUser.CreateSubKey(keyPath);
        if (enabled) key.SetValue(ValueName, Command(exe), RegistryValueKind.String);
        else key.DeleteValue(ValueName, false);
    }
}

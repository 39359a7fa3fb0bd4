using Gauge.Interop;
using Gauge.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.Activation;

namespace Gauge;

/// <summary>Gauge's application. A second launch activates the running instance
/// instead of starting another engine.</summary>
public partial class App : Application
{
    private AppInstance instance;
    /// <summary>
    /// Written and read only on the UI thread.
    /// </summary>
    private bool pendingActivation;

    /// <summary>The single live window, shared across second-instance
    /// activations — the engine is one per process.</summary>
    internal static MainWindow Main { get; private set; }

    public App()
    {
        InitializeComponent();
        Native.InstallResolver();
        UnhandledException += (_, e) => WriteLog($"{e.Exception}");
    }

    /// <summary>Appends a timestamped line to gauge.log in the data directory;
    /// I/O failures are ignored.</summary>
    internal static void WriteLog(string text)
    {
        try
        {
            Directory.CreateDirectory(Settings.DataDirectory);
            File.AppendAllText(Path.Combine(Settings.DataDirectory, "gauge.log"),
                $"{DateTimeOffset.Now:o} {text}\n");
        }
        catch (IOException) { }
    }

    // Lets the running instance bring its window to the foreground.
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint process);

    protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // Skip(1) drops the executable path from the arguments.
        var cli = CommandLine.Parse(Environment.GetCommandLineArgs().Skip(1).ToArray());
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        // A StartupTask activation starts hidden.
        if (activation.Kind == ExtendedActivationKind.StartupTask)
        {
            // Overrides the parsed flag, so the isolation check and the window see a hidden
            // launch.
            cli = cli with { Hidden = true };
        }

        if (!LaunchPolicy.Isolated(cli))
        {
            // All non-isolated launches share this key; isolated runs skip registration and never
            // receive or redirect activations.
            instance = AppInstance.FindOrRegisterForKey("gauge");
            // Another instance already owns the key: hand this activation over
            // and quit.
            if (!instance.IsCurrent)
            {
                // Called before redirecting, so the running instance may bring its window to the
                // foreground when it handles this activation.
                AllowSetForegroundWindow(instance.ProcessId);
                await instance.RedirectActivationToAsync(activation);
                // Exits only after the redirect has completed.
                Exit();
                return;
            }
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            instance.Activated += (_, redirected) =>
            {
                // A redirected StartupTask activation does not show the window.
                if (redirected.Kind == ExtendedActivationKind.StartupTask)
                {
                    return;
                }
                // Neither does a launch that asks to stay hidden.
                if (redirected.Data is ILaunchActivatedEventArgs hint
                    && hint.Arguments.Split(' ').Contains("--hidden"))
                {
                    return;
                }
                // Main and pendingActivation are only touched on the UI thread, through this
                // queue.
                dispatcher.TryEnqueue(() =>
                {
                    if (Main is null)
                    {
                        // Arrived while the engine is still starting: the main
                        // instance's own launch finishes the show.
                        pendingActivation = true;
                    }
                    else
                    {
                        Main.ShowMain();
                    }
                });
            };
        }

        if (cli.Unattended)
        {
            // Unattended runs keep their settings and data under the working directory.
            Settings.TestDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Gauge-automation");
        }
        Directory.CreateDirectory(Settings.DataDirectory);
        var options = new InitOptions
        {
            AbiVersion = 1u,
            LogLevel = cli.Verbose ? 0 : 2,
            GfxFlags = cli.Warp ? 1u : 0,
        };
        Native.Check(Native.pm_init(options));
        // Main stays null until the engine has started, which the redirect handler checks.
        Main = new MainWindow(cli);
        Main.Start();
        if (pendingActivation)
        {
            Main.ShowMain();
        }
    }
}

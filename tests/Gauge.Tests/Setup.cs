using System.Runtime.CompilerServices;
using Gauge.Interop;
using Gauge.Models;
using Xunit;

// The stand-in keeps one engine's state for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gauge.Tests;

internal static class Setup
{
    /// <summary>Loads the stand-in through the app's own resolver and keeps settings out of the user's folder.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Native.InstallResolver();
        Native.Check(Native.pm_init(new InitOptions { AbiVersion = 1 }));
        Settings.TestDirectory = Directory.CreateTempSubdirectory("gauge-tests").FullName;
    }

    internal static Engine Started(Settings? settings = null, CommandLine? cli = null)
    {
        var engine = new Engine(cli ?? new CommandLine(), settings ?? new Settings { IntervalMs = 20 });
        engine.Start(0, 640, 480, 1, false, () => { });
        return engine;
    }

    /// <summary>Waits for the next sample and takes it in.</summary>
    internal static void NextTick(Engine engine)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!engine.Update())
        {
            Assert.True(DateTime.UtcNow < until, "no tick came");
            Thread.Sleep(5);
        }
    }
}

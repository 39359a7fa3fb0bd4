/*
 * Tests the plain models without the engine. CommandLine parsing and its rejections, Settings
 * fallbacks and unknown keys surviving a save and load, launch isolation, tray selection, the tray
 * menu and the startup command line. Settings.Save and Load use the temporary folder that
 * Setup.Init assigns.
 */
using Gauge.Models;
using Xunit;

namespace Gauge.Tests;

public class ModelTests
{
    [Fact]
    public void CommandLineTakesOptionsAndRefusesBadOnes()
    {
        var cli = CommandLine.Parse(["--fake", "--scene", "cpu", "--span", "300", "--size", "800x600", "--ready-file", "r"]);
        Assert.True(cli.Fake);
        Assert.Equal(("cpu", 300, 800, 600), (cli.Scene, cli.Span, cli.Width, cli.Height));
        Assert.True(cli.Unattended);
        // Unknown flags, upper-case values, the 'X' size separator and the listed numbers are each
        // rejected with ArgumentException.
        string[][] bad = [["--nope"], ["--scene", "CPU"], ["--span", "7"], ["--size", "800X600"], ["--scale", "50"], ["--bench-self", "10"], ["--trace"]];
        foreach (var args in bad) Assert.Throws<ArgumentException>(() => CommandLine.Parse(args));
    }

    [Fact]
    public void SettingsFallBackOnBadValuesAndKeepUnknownKeys()
    {
        var settings = Settings.Parse("""{"intervalMs": 2000, "scene": "nope", "miniOpacity": 30, "trayMode": "x", "extra": 7}""");
        // Invalid values fall back per field: the scene becomes "overview", opacity 30 becomes 60
        // and the tray mode becomes "both", while a valid intervalMs of 2000 is kept.
        Assert.Equal((2000, "overview", 60, "both"), (settings.IntervalMs, settings.Scene, settings.MiniOpacity, settings.TrayMode));
        settings.Span = 3600;
        settings.Save();
        var loaded = Settings.Load();
        Assert.Equal(3600, loaded.Span);
        // The unrecognised "extra" key survives Save and Load and appears in the serialized text.
        Assert.Contains("\"extra\": 7", loaded.Serialize());
    }

    [Fact]
    public void UnattendedRunsAreIsolated()
    {
        Assert.True(LaunchPolicy.Isolated(CommandLine.Parse(["--screenshot", "s.png"])));
        Assert.False(LaunchPolicy.Isolated(CommandLine.Parse(["--hidden"])));
    }

    [Fact]
    public void TraySelectionKeepsKnownIdsOnceInOrder() =>
        Assert.Equal(["network", "cpu"], TrayReadings.Selection(["network", "gpu", "cpu", "network"]));

    [Fact]
    public void StartupCommandQuotesThePathAndStartsHidden()
    {
        // The relative path is resolved against the current folder and quoted because it contains
        // a space.
        var exe = Path.GetFullPath("my apps/Gauge.exe");
        Assert.Equal($"\"{exe}\" --hidden", StartupRegistration.Command("my apps/Gauge.exe"));
    }

    [Fact]
    public void TrayMenuFollowsPauseAndSelectionAndTogglesSaveTheSelection()
    {
        var menu = TrayReadings.Menu(false, true, ["memory"]);
        Assert.Equal(["show", "mini", "pause", "readings", "settings", "quit"], menu.Select(e => e.Id));
        // Entry 1 (mini) is unchecked and entry 2 (pause) is checked, following the first two
        // arguments.
        Assert.Equal([false, true], [menu[1].Checked, menu[2].Checked]);
        Assert.Equal(["reading:memory"], menu[3].Children!.Where(e => e.Checked).Select(e => e.Id));
        var settings = new Settings();
        TrayReadings.Toggle(settings, "cpu");
        TrayReadings.Toggle(settings, "disks");
        // Toggling removes cpu and appends disks after the rest, and each toggle saves, so Load
        // sees the result.
        Assert.Equal(["memory", "network", "disks"], Settings.Load().TrayMetrics);
    }
}

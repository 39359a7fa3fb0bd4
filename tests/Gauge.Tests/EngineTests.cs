/*
 * Tests the engine against the native library that Setup's module initializer has loaded and
 * initialised at ABI version 1: native errors, unit formatting, ticks filling the table, commands
 * saving settings, CSV export, restarts at a new interval, PNG screenshots and bench figures. Most
 * tests build an engine with Setup.Started (640×480 view, 20 ms interval) and drive it with
 * NextTick, which polls Update until a sample arrives. They end with Free, and the assembly runs
 * them one at a time.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using Gauge.Interop;
using Gauge.Models;
using Xunit;
using static Gauge.Tests.Setup;

namespace Gauge.Tests;

public class EngineTests
{
    [Fact]
    public void NativeErrorsCarryTheEngineTextAndValuesFormatByUnit()
    {
        // A second pm_init asking for ABI 2 fails, and Check raises InvalidOperationException
        // carrying the engine's message.
        var error = Assert.Throws<InvalidOperationException>(() => Native.Check(Native.pm_init(new InitOptions { AbiVersion = 2 })));
        Assert.Contains("ABI version 1, not 2", error.Message);
        // The second argument picks the unit, and the optional third picks a variant: 12.3e6
        // bytes/s as bits is 98.4e6, so "98.4 Mb/s". 45 °C as Fahrenheit is 45 × 9/5 + 32 = 113.
        // Byte sizes divide by powers of 1024.
        Assert.Equal(["42%", "1.5 GB", "12.3 MB/s", "98.4 Mb/s", "45 °C", "113 °F"],
            [Native.Format(42, 0), Native.Format(1.5 * (1L << 30), 1), Native.Format(12.3 * (1 << 20), 2),
             Native.Format(12.3e6, 2, 1), Native.Format(45, 3), Native.Format(45, 3, 2)]);
    }

    [Fact]
    public void TicksFillTheTableInPlaceWithFormattedReadings()
    {
        var engine = Started();
        NextTick(engine);
        Assert.Equal(["cpu", "memory", "disks", "network", "temperature"], engine.Rows.Items.Select(r => r.Key));
        Assert.EndsWith("%", engine.Rows.Items[0].Value);
        int events = 0;
        // Counting CollectionChanged shows whether later ticks replace items or rewrite them in
        // place.
        engine.Rows.Items.CollectionChanged += (_, _) => events++;
        engine.Settings.NetworkUnits = "bits";
        engine.Settings.Temperature = "fahrenheit";
        NextTick(engine);
        // No events means the unit change reformatted the existing five items without adding or
        // removing any.
        Assert.Equal(0, events);
        Assert.EndsWith("b/s", engine.Rows.Items[3].Value);
        Assert.EndsWith("°F", engine.Rows.Items[4].Value);
        engine.Free();
    }

    [Fact]
    public void CommandsChangeTheEngineAndSaveTheSettings()
    {
        var engine = Started(cli: CommandLine.Parse(["--scene", "cpu"]));
        // The --scene option sets the running scene to 1 but leaves the saved Settings.Scene at
        // "overview".
        Assert.Equal((1, "overview"), (engine.Scene, engine.Settings.Scene));
        Assert.True(engine.Run("3d"));
        Assert.True(engine.Run("span:2"));
        Assert.True(engine.Run("scene:0"));
        Assert.True(engine.ThreeD);
        // Settings.Load reads what the commands saved, showing that span:2 stored 3600.
        var saved = Settings.Load();
        Assert.Equal((3600, "overview", true), (saved.Span, saved.Scene, saved.Map3d));
        engine.Run("3d");
        engine.Run("3d");
        Assert.False(engine.ThreeD); // the overview has no 3D form
        Assert.True(engine.Run("pause"));
        // This first Update may still take a sample that was pending before the pause. After 100
        // ms, about five intervals, a second Update still returns false.
        engine.Update();
        Thread.Sleep(100);
        Assert.False(engine.Update());
        Assert.True(engine.Paused);
        Assert.False(engine.Run("table"));
        engine.Free();
    }

    [Fact]
    public void ExportWritesTheSpanAsCsvAndFailsWithTheNativeText()
    {
        var engine = Started();
        NextTick(engine);
        NextTick(engine);
        var path = Path.GetTempFileName();
        int rows = engine.Export(path);
        var lines = File.ReadAllLines(path);
        Assert.Equal("time,cpu,memory,disks,network,temperature", lines[0]);
        // Two ticks give at least two rows, and the file holds the header plus one line per row.
        Assert.True(rows >= 2);
        Assert.Equal(rows + 1, lines.Length);
        var error = Assert.Throws<InvalidOperationException>(() => engine.Export("/no/such/folder/gauge.csv"));
        Assert.Contains("cannot write /no/such/folder/gauge.csv", error.Message);
        engine.Free();
    }

    [Fact]
    public void ANewIntervalMakesTheMonitorAnewAtThatInterval()
    {
        var engine = Started();
        engine.Settings.IntervalMs = 300;
        // Apply restarts the monitor with the new 300 ms interval. The 550 ms lower bound for two
        // ticks allows slack against the nominal 600 ms.
        engine.Apply(20, true);
        var clock = Stopwatch.StartNew();
        NextTick(engine);
        NextTick(engine);
        Assert.InRange(clock.ElapsedMilliseconds, 550, 3000);
        engine.Free();
    }

    [Fact]
    public void ScreenshotsArePngsOfTheViewAndFailWithTheNativeText()
    {
        var engine = Started();
        var path = Path.GetTempFileName();
        engine.Screenshot(path);
        var png = File.ReadAllBytes(path);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        // Width and height sit at byte offsets 16 and 20: an 8-byte signature, then the IHDR
        // chunk's length and type.
        Assert.Equal((640, 480), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        var pixels = new MemoryStream();
        // Offset 33 is 8 + 25 bytes of IHDR, which is the first IDAT chunk's length, and its data
        // starts at 41. Only that single chunk is inflated.
        new ZLibStream(new MemoryStream(png, 41, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(33))), CompressionMode.Decompress).CopyTo(pixels);
        // Each of the 480 rows has one filter byte plus 640 RGB pixels × 3 bytes, so 1921 × 480 =
        // 922080 bytes.
        Assert.Equal((1 + 640 * 3) * 480, pixels.Length);
        Assert.Equal(0xFF, pixels.ToArray()[1]); // the light theme's white
        var error = Assert.Throws<InvalidOperationException>(() => engine.Screenshot("/no/such/folder/shot.png"));
        Assert.Contains("cannot write /no/such/folder/shot.png", error.Message);
        engine.Free();
    }

    [Fact]
    public void BenchFiguresComeFromTheFramesDrawn()
    {
        var engine = Started();
        engine.Frame(0.010);
        engine.Frame(0.020);
        var path = Path.GetTempFileName();
        engine.WriteBench(path);
        // Frames of 10 ms and 20 ms give a mean frame time of 15 ms.
        Assert.Equal(["frames 2", "frame_ms 15"], File.ReadAllLines(path));
        engine.Free();
    }
}

using Gauge.Interop;
using Xunit;
using static Gauge.Tests.Setup;

namespace Gauge.Tests;

public class EngineTests
{
    [Fact]
    public void NativeErrorsCarryTheEngineTextAndValuesFormatByUnit()
    {
        var error = Assert.Throws<InvalidOperationException>(() => Native.Check(Native.pm_init(new InitOptions { AbiVersion = 2 })));
        Assert.Contains("ABI version 1, not 2", error.Message);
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
        engine.Rows.Items.CollectionChanged += (_, _) => events++;
        engine.Settings.NetworkUnits = "bits";
        engine.Settings.Temperature = "fahrenheit";
        NextTick(engine);
        Assert.Equal(0, events);
        Assert.EndsWith("b/s", engine.Rows.Items[3].Value);
        Assert.EndsWith("°F", engine.Rows.Items[4].Value);
        engine.Free();
    }
}

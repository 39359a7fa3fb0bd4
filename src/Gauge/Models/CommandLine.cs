/*
 * Parses the process arguments into an immutable options record. Parse walks the array left to
 * right, and each recognised flag replaces the record with a modified copy, so a repeated flag
 * overwrites the earlier value. Flags that take a value read the next argument through Value,
 * which also moves the shared loop index past it. Range and consistency checks run only after the
 * whole array is read, so the order of flags does not matter. Unknown flags, missing values and
 * out-of-range values throw ArgumentException, while a non-numeric number fails inside int.Parse.
 */
namespace Gauge.Models;

internal sealed record CommandLine {
    public bool Fake { get; init; }
    public bool Warp { get; init; }
    public bool Verbose { get; init; }
    public bool Quit { get; init; }
    public bool Topmost { get; init; }
    public bool ThreeD { get; init; }
    public bool Table { get; init; }
    public bool Mini { get; init; }
    public bool Hidden { get; init; }
    public bool Tray { get; init; }
    public string? Trace { get; init; }
    public string? HistoryPath { get; init; }
    public string? Screenshot { get; init; }
    public string? Automation { get; init; }
    public string? ReadyFile { get; init; }
    public string? Scene { get; init; }
    /// <summary>
    /// These defaults apply when the matching flag is absent. Width and Height change only
    /// together, through --size.
    /// </summary>
    public int AfterMs { get; init; } = 3000;
    public int Width { get; init; } = 1280;
    public int Height { get; init; } = 800;
    /// <summary>
    /// Null means no span was given, and only a given span is checked against Spans.
    /// </summary>
    public int? Span { get; init; }
    /// <summary>
    /// Zero means no scale was given. Any other value must be between 100 and 300.
    /// </summary>
    public int Scale { get; init; }
    public int BenchSeconds { get; init; }
    public string? BenchOutput { get; init; }
    public bool BenchHidden { get; init; }
    /// <summary>
    /// This is true when any output-producing or scripted mode was requested, or when a benchmark
    /// duration is set.
    /// </summary>
    public bool Unattended => Screenshot != null || Automation != null || ReadyFile != null || BenchSeconds > 0;
    /// <summary>
    /// Scene names are matched exactly, so "CPU" is rejected where "cpu" is accepted.
    /// </summary>
    public static readonly string[] Scenes = ["overview", "cpu", "memory", "disks", "network"];
    /// <summary>
    /// Only these exact values pass the --span check. For example, 120 throws "Unsupported span".
    /// </summary>
    public static readonly int[] Spans = [60, 300, 3600, 86400, 2592000];

    internal static CommandLine Parse(string[] args) {
        var result = new CommandLine();
        for (int i = 0; i < args.Length; i++) {
            switch (args[i]) {
                case "--fake": result = result with { Fake = true }; break;
                case "--warp": result = result with { Warp = true }; break;
                case "--verbose": result = result with { Verbose = true }; break;
                case "--quit": result = result with { Quit = true }; break;
                case "--topmost": result = result with { Topmost = true }; break;
                case "--3d": result = result with { ThreeD = true }; break;
                case "--table": result = result with { Table = true }; break;
                case "--mini": result = result with { Mini = true }; break;
                case "--tray": result = result with { Tray = true }; break;
                case "--hidden": result = result with { Hidden = true }; break;
                case "--bench-hidden": result = result with { BenchHidden = true }; break;
                // The benchmark duration is only range-checked after the loop, together with
                // --bench-output.
                case "--bench-self": result = result with { BenchSeconds = int.Parse(Value(args, ref i)) }; break;
                case "--bench-output": result = result with { BenchOutput = Value(args, ref i) }; break;
                case "--trace": result = result with { Trace = Value(args, ref i) }; break;
                case "--screenshot": result = result with { Screenshot = Value(args, ref i) }; break;
                case "--history-path": result = result with { HistoryPath = Value(args, ref i) }; break;
                case "--automation": result = result with { Automation = Value(args, ref i) }; break;
                case "--ready-file": result = result with { ReadyFile = Value(args, ref i) }; break;
                case "--scene": result = result with { Scene = Value(args, ref i) }; break;
                case "--span": result = result with { Span = int.Parse(Value(args, ref i)) }; break;
                case "--after-ms": result = result with { AfterMs = int.Parse(Value(args, ref i)) }; break;
                case "--scale": result = result with { Scale = int.Parse(Value(args, ref i)) }; break;
                case "--size": result = WithSize(result, Value(args, ref i)); break;
                default: throw new ArgumentException("Unknown argument: " + args[i]);
            }
        }
        // Scene and span are checked here, not inside the switch, so every flag has been read
        // before any validation runs.
        if (result.Scene is not null && !Scenes.Contains(result.Scene)) throw new ArgumentException("Unknown scene");
        if (result.Span is int span && !Spans.Contains(span)) throw new ArgumentException("Unsupported span");
        // AfterMs must be between 0 and 600000. For example, --scale 50 throws, while an unset
        // scale of 0 passes.
        if (result.AfterMs is < 0 or > 600000 || (result.Scale != 0 && result.Scale is < 100 or > 300)) throw new ArgumentException("Invalid timing or scale");
        // A nonzero benchmark duration must be between 5 and 3600 and needs an output path.
        // --bench-hidden alone is not checked.
        if (result.BenchSeconds != 0 && (result.BenchSeconds is < 5 or > 3600 || result.BenchOutput is null)) throw new ArgumentException("Benchmark needs 5–3600 seconds and --bench-output");
        return result;
    }

    private static string Value(string[] args, ref int i) {
        // The pre-increment advances the caller's index. For ["--span","300"] at i=0, this returns
        // "300" and leaves i=1, so the loop's i++ moves on to 2. A value flag in last position
        // throws and names that flag.
        if (++i >= args.Length) throw new ArgumentException("Missing argument after " + args[i - 1]);
        return args[i];
    }

    private static CommandLine WithSize(CommandLine c, string text) {
        // Only a lowercase 'x' separates the two numbers. For "1920x1080", parts is
        // ["1920","1080"]. For "1920x", the empty second part fails TryParse.
        var parts = text.Split('x');
        // Both dimensions are bounded, width to 320–7680 and height to 140–4320.
        if (parts.Length != 2 || !int.TryParse(parts[0], out int width) || !int.TryParse(parts[1], out int height) || width < 320 || height < 140 || width > 7680 || height > 4320)
            throw new ArgumentException("Invalid window size");
        return c with { Width = width, Height = height };
    }
}

/*
 * Holds the app's user preferences and converts them to and from a JSON file in the per-user data
 * folder. Parse keeps the whole parsed object and checks each known key against its allowed
 * values, substituting the default when a key is missing, mistyped or out of range. Serialize
 * writes the current fields over a copy of that object, so keys this class does not read are
 * carried through a load and save. Load falls back to defaults when the file cannot be read, and
 * Save writes a temporary file and moves it over the old one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Gauge.Models;

internal sealed class Settings
{
    internal static string? TestDirectory { get; set; }

    /// <summary>
    /// When TestDirectory is set it replaces the real per-user folder for both Load and Save.
    /// </summary>
    public static string DataDirectory => TestDirectory
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PulseMap");

    /// <summary>
    /// This keeps the last parsed object, including keys not mapped to fields, which Serialize
    /// writes back out.
    /// </summary>
    private JsonObject raw = new();

    public int IntervalMs = 1000;
    public int Span = 60;
    public string Scene = "overview";
    public string NetworkUnits = "bytes";
    public string Temperature = "celsius";
    public bool Map3d;
    public bool Table;
    public bool LowPower;
    public int MiniOpacity = 100;
    public int? MiniX;
    public int? MiniY;
    public bool StartMinimised;
    public bool MiniOpen;
    public bool History = true;
    public bool CloseToTray = true;
    public string TrayMode = "both";
    public string[] TrayMetrics = ["cpu", "memory", "network"];

    public static Settings Parse(string json)
    {
        var s = new Settings();
        try
        {
            // Invalid JSON, or a top-level value that is not an object such as an array, leaves an
            // empty object, so every Read below applies its fallback.
            s.raw = JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        }
        catch (JsonException) { }
        // Values outside the known choice sets fall back to defaults.
        int[] intervals = [1000, 2000, 5000];
        Read<int>("intervalMs", 1000, v => s.IntervalMs = v);
        // A stored 3000, for example, is not in the list and becomes 1000.
        if (!intervals.Contains(s.IntervalMs)) s.IntervalMs = 1000;
        Read<int>("span", 60, v => s.Span = v);
        if (Array.IndexOf(CommandLine.Spans, s.Span) < 0) s.Span = 60;
        Read<string>("scene", "overview", v => s.Scene = v);
        if (Array.IndexOf(CommandLine.Scenes, s.Scene) < 0) s.Scene = "overview";
        Read<string>("networkUnits", "bytes", v => s.NetworkUnits = v);
        if (s.NetworkUnits != "bits") s.NetworkUnits = "bytes";
        Read<string>("temperature", "celsius", v => s.Temperature = v);
        if (s.Temperature != "fahrenheit") s.Temperature = "celsius";
        Read<bool>("map3d", false, v => s.Map3d = v);
        Read<bool>("table", false, v => s.Table = v);
        Read<bool>("lowPower", false, v => s.LowPower = v);
        // The value is clamped rather than rejected: a stored 40 becomes 60 and a stored 150
        // becomes 100.
        Read<int>("miniOpacity", 100, v => s.MiniOpacity = Math.Clamp(v, 60, 100));
        // A missing key or a JSON null leaves the position null.
        Read<int?>("miniX", null, v => s.MiniX = v);
        Read<int?>("miniY", null, v => s.MiniY = v);
        Read<bool>("startMinimised", false, v => s.StartMinimised = v);
        Read<bool>("miniOpen", false, v => s.MiniOpen = v);
        Read<bool>("history", true, v => s.History = v);
        Read<bool>("closeToTray", true, v => s.CloseToTray = v); // default on for a new install
        // A string outside TrayReadings.Modes becomes "both", and a non-string value falls back to
        // "both" through Read.
        Read<string>("trayMode", "both", v => s.TrayMode = Array.IndexOf(TrayReadings.Modes, v) >= 0 ? v : "both");
        // An absent stored list keeps the default selection.
        if (s.raw["trayMetrics"] is JsonArray sel)
            s.TrayMetrics = TrayReadings.Selection(
                sel.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var id) ? id : ""));
        return s;

        void Read<V>(string key, V fallback, Action<V> apply)
        {
            // A missing key or a wrongly typed value applies the fallback. For example, "span":
            // "60" stored as a string gives the default 60.
            if (s.raw[key] is JsonValue v && v.TryGetValue<V>(out var val)) apply(val);
            else apply(fallback);
        }
    }

    public string Serialize()
    {
        // The clone leaves raw unchanged, so calling Serialize more than once gives the same
        // output.
        var o = (JsonObject)raw.DeepClone();
        o["v"] = 1;
        o["intervalMs"] = IntervalMs;
        o["span"] = Span;
        o["scene"] = Scene;
        o["networkUnits"] = NetworkUnits;
        o["temperature"] = Temperature;
        o["map3d"] = Map3d;
        o["table"] = Table;
        o["lowPower"] = LowPower;
        o["miniOpacity"] = MiniOpacity;
        o["miniX"] = MiniX;
        o["miniY"] = MiniY;
        o["startMinimised"] = StartMinimised;
        o["miniOpen"] = MiniOpen;
        o["history"] = History;
        o["closeToTray"] = CloseToTray;
        o["trayMode"] = TrayMode;
        o["trayMetrics"] = new JsonArray([..TrayReadings.Selection(TrayMetrics).Select(id => JsonValue.Create(id))]);
        return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n";
    }

    public static Settings Load()
    {
        // A missing file is ordinary; a locked or unreadable one is not (IOException covers sharing violation &
        // lock violation; UnauthorizedAccessException too) — all fall back to defaults.
        try { return Parse(File.ReadAllText(Path.Combine(DataDirectory, "settings.json"))); }
        catch (IOException) { return new Settings(); }
        catch (UnauthorizedAccessException) { return new Settings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDirectory);
        var path = Path.Combine(DataDirectory, "settings.json");
        // Same-folder temp, replaced into place: a temp left by a failed attempt is never mistaken for settings.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Moving with overwrite replaces the old file in one step. If the write or the move
        // throws, the finally block removes the temporary file and the exception still reaches the
        // caller.
        try { File.WriteAllText(tmp, Serialize()); File.Move(tmp, path, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}

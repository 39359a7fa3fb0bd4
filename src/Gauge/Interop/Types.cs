using System.Runtime.InteropServices;

namespace Gauge.Interop;

// The engine's ABI (version 1): sequential and blittable, so each struct crosses as it is.

[StructLayout(LayoutKind.Sequential)] internal struct InitOptions { public uint AbiVersion; public int LogLevel; public uint GfxFlags; }
/// <summary>Paths are pointers to NUL-terminated UTF-8, 0 for none.</summary>
[StructLayout(LayoutKind.Sequential)] internal struct MonitorOptions { public int IntervalMs; public int Fake; public int History; public nint HistoryPath; public nint TracePath; }
/// <summary>Unix ms of the newest sample.</summary>
[StructLayout(LayoutKind.Sequential)] internal struct Tick { public long Time; }
/// <summary>Name is the key ("cpu"), Label the text ("CPU").</summary>
[StructLayout(LayoutKind.Sequential)] internal unsafe struct MetricDesc { public int Id; public int Unit; public fixed byte Name[32]; public fixed byte Label[32]; }
[StructLayout(LayoutKind.Sequential)] internal struct Sample { public long Time; public double Value; }
/// <summary>Window is the HWND the view draws into.</summary>
[StructLayout(LayoutKind.Sequential)] internal struct ViewDesc { public nint Window; public uint Width; public uint Height; public float Scale; }
[StructLayout(LayoutKind.Sequential)] internal struct SceneOptions { public int SpanSeconds; public int ThreeD; }
[StructLayout(LayoutKind.Sequential)] internal struct ViewOptions { public int LowPower; public int NetworkBits; public int Fahrenheit; }
/// <summary>Frames drawn and the mean milliseconds per frame.</summary>
[StructLayout(LayoutKind.Sequential)] internal struct ViewStatus { public long Frames; public double FrameMs; }
/// <summary>Kind 0 move, 1 down, 2 up, 3 wheel; positions in pixels.</summary>
[StructLayout(LayoutKind.Sequential)] internal struct PointerEvent { public float X; public float Y; public int Kind; public int Buttons; public float Wheel; }
/// <summary>A virtual key, with modifiers as in Commands.</summary>
[StructLayout(LayoutKind.Sequential)] internal struct KeyEvent { public int Key; public int Modifiers; public int Down; }
/// <summary>Colours as 0xAARRGGBB.</summary>
[StructLayout(LayoutKind.Sequential)] internal struct Theme { public uint Background; public uint Foreground; public uint Accent; }
// No call reads these yet.
[StructLayout(LayoutKind.Sequential)] internal struct ProcessInfo { }
[StructLayout(LayoutKind.Sequential)] internal struct ViewEvent { }
[StructLayout(LayoutKind.Sequential)] internal struct ViewItem { }

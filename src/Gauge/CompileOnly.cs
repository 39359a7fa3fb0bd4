// Compile-only: off Windows this file stands in for what the XAML compiler generates from App.xaml
// (App.InitializeComponent and Program.Main), so the rest of the app is checked. The Windows build
// leaves it out.
using Microsoft.UI.Xaml;

namespace Gauge;

public partial class App
{
    private void InitializeComponent() { }
}

internal static class Program
{
    [STAThread]
    private static void Main() => Application.Start(_ => new App());
}

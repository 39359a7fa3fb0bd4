using Gauge.Models;

namespace Gauge;

/// <summary>Which launches stay apart from the running instance.</summary>
internal static class LaunchPolicy
{
    /// <summary>An unattended run keeps its data under the working directory, so it neither joins nor
    /// hands over to the instance the user is running.</summary>
    internal static bool Isolated(CommandLine cli) => cli.Unattended;
}

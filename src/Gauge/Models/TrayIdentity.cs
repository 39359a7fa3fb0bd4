using System;

namespace Gauge.Models;

/// <summary>The notification-area registrations for the reading icons.</summary>
internal static class TrayIdentity
{
    /// <summary>A reading icon's identity: locally a fixed identity ending in the reading id as twelve digits;
    /// in remote mode (<paramref name="scope"/> non-null) the scope with the little-endian reading id folded
    /// into its last four bytes.</summary>
    internal static Guid ForReading(int id, Guid? scope = null)
    {
        // D12 zero-pads the id to the final twelve-digit group, so id 7 becomes 000000000007.
        if (scope is null) return Guid.Parse($"90bf1151-3594-4ae7-8591-{id:D12}");
        var h = scope.Value.ToByteArray();                // mixed-endian GUID memory layout
        // For example, id 1 writes 01 00 00 00 into bytes 12 to 15, keeping the scope's first
        // twelve bytes.
        BitConverter.GetBytes(id).CopyTo(h, 12);          // little-endian reading id folds into Data4 bytes 4-7
        return new Guid(h);
    }
}

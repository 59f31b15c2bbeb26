/*
 * Pairs a CpuDeviceInfo with an ItemId; both are set only during object initialization.
 */
using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Plugins.CpuDiagnostic.SDK.Accumulators;

public class CpuInfoEx
{
    public string ItemId { get; init; }
    public CpuDeviceInfo Info { get; init; }
}

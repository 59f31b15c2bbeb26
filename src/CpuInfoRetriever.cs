/*
 * Turns each Win32_Processor instance from WMI into one CPU item. Each item's id is Cpu_ followed
 * by its position in the query result: the first processor is Cpu_0, the second Cpu_1. CollectData
 * and GetValidItemIds each run a fresh query through GetCpuInfo. CollectData pairs each id with
 * its CpuDeviceInfo as telemetry, while GetValidItemIds keeps only the ids. Because the ids depend
 * only on how many processors the query returns, both give the same ids while that count holds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.WMI;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Plugins.CpuDiagnostic.SDK.Accumulators;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.TelemetryData;

/// <summary>
/// Reads each Win32_Processor as one CPU item, Cpu_0, Cpu_1, ... in WMI order.
/// </summary>
public class CpuInfoRetriever : ICpuInfoRetriever
{
    private readonly Logger _log;

    /// <param name="log">The plug-in's logger.</param>
    /// <param name="platformServices">The platform-services plug-in; may be null, nothing here reads it.</param>
    public CpuInfoRetriever(Logger log, ICommonPlatformServices platformServices)
    {
        // The platformServices argument is not kept.
        _log = log;
    }

    public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
    {
        return GetCpuInfo(cancellationToken)
            .Select(cpu => new CommodityDataCommonFormat { ItemId = cpu.ItemId, Data = cpu.Info })
            .ToList();
    }

    public List<string> GetValidItemIds()
    {
        // No token is passed here, so this query can't be cancelled.
        return GetCpuInfo(CancellationToken.None).Select(cpu => cpu.ItemId).ToList();
    }

    private List<CpuInfoEx> GetCpuInfo(CancellationToken cancellationToken)
    {
        // The using disposes the WMI result collection once the list is built.
        using var results = new SmarterWmiHelper(WmiNamespace.CimV2, "Win32_Processor").Get();
        var cpus = new List<CpuInfoEx>();
        foreach (var cpu in results.Cast<ManagementObject>())
        {
            // The token is checked before each processor; on cancellation,
            // OperationCanceledException is thrown and the processors already read are dropped.
            cancellationToken.ThrowIfCancellationRequested();
            // The id comes from the count before this add, so it is 0 for the first processor. A
            // missing property falls back to null for text or 0 for numbers.
            cpus.Add(new CpuInfoEx
            {
                ItemId = $"Cpu_{cpus.Count}",
                Info = new CpuDeviceInfo
                {
                    Name = cpu.GetValueOrDefault<string>("Name", null),
                    Manufacturer = cpu.GetValueOrDefault<string>("Manufacturer", null),
                    NumberOfCores = cpu.GetValueOrDefault<uint>("NumberOfCores", 0),
                    NumberOfLogicalProcessors = cpu.GetValueOrDefault<uint>("NumberOfLogicalProcessors", 0),
                    MaxClockSpeed = cpu.GetValueOrDefault<uint>("MaxClockSpeed", 0)
                }
            });
        }
        // With no processors, the log reads "Found 0 processor(s)" and the list returned is empty.
        _log.Debug($"Found {cpus.Count} processor(s)");
        return cpus;
    }
}

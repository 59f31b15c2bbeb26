using System.Collections.Generic;
using System.Threading;
using Torritix.TechHub.Common;

/// <summary>
/// Interface for CPU information retriever
/// </summary>
public interface ICpuInfoRetriever
{
    /// <summary>
    /// Retrieves CPU information from the system
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of CPU settings</returns>
    List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

    /// <summary>
    /// Get the valid plugin item ID
    /// </summary>
    /// <returns></returns>
    List<string> GetValidItemIds();
}

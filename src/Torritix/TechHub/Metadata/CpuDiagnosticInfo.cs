using System;

namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// Identifies the CPU diagnostic datatype.
    /// </summary>
    public static class CpuDiagnosticInfo
    {
        /// <summary>
        /// The datatype Guid of the CPU diagnostic.
        /// </summary>
        public static readonly Guid Guid = new Guid("24095e9d-c0db-4c31-b550-ed5e50021056");
    }
}

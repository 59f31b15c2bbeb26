using System.Collections.Generic;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common;

namespace Torritix.TechHub.DiagnosticResults
{
    /// <summary>
    /// The result of one iteration of a CPU run.
    /// </summary>
    public class CpuDiagnosticResult
    {
        public CpuDiagnosticType DiagnosticType { get; set; }

        public DiagnosticResult OverallResult { get; set; }

        /// <summary>
        /// One result per test program, in the order they ran.
        /// </summary>
        public List<IpdtResult> Results { get; } = new List<IpdtResult>();
    }
}

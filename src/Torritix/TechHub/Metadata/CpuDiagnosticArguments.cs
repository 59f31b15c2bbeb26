using System.Collections.Generic;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.Sdk.Metadata.Configuration;

namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// The arguments of a CPU run, as the agent hands them to the diagnostic method.
    /// </summary>
    public class CpuDiagnosticArguments
    {
        public CpuDiagnosticType DiagnosticType { get; set; }

        public uint Iterations { get; set; } = 1;

        public DiagConsumerEnum DiagConsumer { get; set; }

        /// <summary>
        /// The selected subtests; when empty, every test of the run's list runs.
        /// </summary>
        public List<SubTestInfo> SubTests { get; set; }

        public CpuFunctionalDiagnosticArguments FunctionalArguments { get; set; } = new CpuFunctionalDiagnosticArguments();

        public CpuStressDiagnosticArguments StressArguments { get; set; } = new CpuStressDiagnosticArguments();

        public CpuDiagnosticType GetDiagnosticType()
        {
            return DiagnosticType;
        }
    }
}

using System.Linq;

namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// The arguments of the functional tests. Each ...Args string is built from the int property
    /// beside it, which a subtest parameter of the same name sets.
    /// </summary>
    public class CpuFunctionalDiagnosticArguments
    {
        public int AvxRuntime { get; set; } = 5;
        public string AvxArgs => AvxRuntime.ToString();

        public int Fma3Runtime { get; set; } = 5;
        public string Fma3Args => Fma3Runtime.ToString();

        public double? ImcExpectedMemorySize { get; set; }
        public ImcMemorySizeUnits? ImcExpectedMemorySizeUnits { get; set; }
        public double? ImcMemorySizeTolerance { get; set; }

        /// <summary>
        /// The IMC values that are set, in the order size, units, tolerance.
        /// </summary>
        public string ImcArgs => string.Join(" ", new object[] { ImcExpectedMemorySize, ImcExpectedMemorySizeUnits, ImcMemorySizeTolerance }.Where(value => value != null));

        public int QcomCacheTestRuntime { get; set; } = 5;
        public string QcomCacheTestArgs => QcomCacheTestRuntime.ToString();

        public int Qcom_MemoryStabiltyTestRuntime { get; set; } = 5;
        public string Qcom_MemoryStabiltyTestArgs => Qcom_MemoryStabiltyTestRuntime.ToString();

        public int QcomMMUTestRuntime { get; set; } = 5;
        public string QcomMMUTestArgs => QcomMMUTestRuntime.ToString();

        public int QcomRegisterTestRuntime { get; set; } = 5;
        public string QcomRegisterTestArgs => QcomRegisterTestRuntime.ToString();
    }
}

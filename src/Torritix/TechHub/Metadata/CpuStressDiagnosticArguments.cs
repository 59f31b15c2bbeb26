/*
 * Sets every stress test's runtime to 5 by default and the Qcom stress test's cycle count to 1.
 * Each ...Args value is rebuilt from its int on every read, so a change to the int shows at the
 * next read. For example, setting DgemmRuntime to 10 makes DgemmArgs "10".
 */
namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// The arguments of the stress tests. Each ...Args string is built from the int property beside
    /// it, which a subtest parameter of the same name sets.
    /// </summary>
    public class CpuStressDiagnosticArguments
    {
        public int MathPrimeNumRuntime { get; set; } = 5;
        public string MathPrimeNumArgs => MathPrimeNumRuntime.ToString();

        public int MathFloatingPointRuntime { get; set; } = 5;
        public string MathFloatingPointArgs => MathFloatingPointRuntime.ToString();

        /// <summary>
        /// No range check is made, so a runtime of 0 becomes "0".
        /// </summary>
        public int GpuStressWRuntime { get; set; } = 5;
        public string GpuStressWArgs => GpuStressWRuntime.ToString();

        public int DgemmRuntime { get; set; } = 5;
        public string DgemmArgs => DgemmRuntime.ToString();

        public int QcomMathPrimeNumRuntime { get; set; } = 5;
        public string QcomMathPrimeNumArgs => QcomMathPrimeNumRuntime.ToString();

        public int QcomMathFloatingPointRuntime { get; set; } = 5;
        public string QcomMathFloatingPointArgs => QcomMathFloatingPointRuntime.ToString();

        public int QcomLoadTestRuntime { get; set; } = 5;
        public string QcomLoadTestArgs => QcomLoadTestRuntime.ToString();

        public int QcomSQRootTestRuntime { get; set; } = 5;
        public string QcomSQRootTestArgs => QcomSQRootTestRuntime.ToString();

        public int QcomCryptoTestRuntime { get; set; } = 5;
        public string QcomCryptoTestArgs => QcomCryptoTestRuntime.ToString();

        /// <summary>
        /// This is a count of cycles rather than a runtime, and unlike the others it defaults to 1.
        /// </summary>
        public int QcomStressTestCycles { get; set; } = 1;
        public string QcomStressTestArgs => QcomStressTestCycles.ToString();
    }
}

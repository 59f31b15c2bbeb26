namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// The CPU test names. Each is also the file name of its test program, and with its first letter
    /// upper-cased it forms the test's REKey, CPU_{Name}_{code}.
    /// </summary>
    public static class DiagnosticName
    {
        public const string Gen_Intel = "genIntel";
        public const string Avx = "avx";
        public const string Cache = "cache";
        public const string Mmxsse = "mmxsse";
        public const string FMA3 = "fma3";
        public const string IMC = "imc";
        public const string ProcessorFunctional = "processor";
        public const string BrandString = "brandString";
        public const string FrequencyCheck = "frequencyCheck";
        public const string MathPrimNum = "math_PrimeNum";
        public const string MathFp = "math_FP";
        public const string GPUStressW = "GPUStressW";
        public const string Dgemm = "dgemm";
        public const string QcomStress = "Qcom_Stress";
        public const string QcomLoadTest = "Qcom_Load_Test";
        public const string QcomSQRoot = "Qcom_SQRoot";
        public const string QcomCryptoTest = "Qcom_Crypto_Test";
        public const string QcomGetProcessorFreq = "Qcom_GetProcessorFreq";
        public const string QcomMemoryStability = "Qcom_MemoryStability";
        public const string QcomMMU = "Qcom_MMU";
        public const string QcomRegisterTest = "Qcom_Register_Test";
    }
}

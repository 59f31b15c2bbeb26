namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// The kind of CPU run: the functional tests or the stress tests.
    /// </summary>
    public enum CpuDiagnosticType
    {
        LocalIntel,
        LocalStress
    }

    /// <summary>
    /// The unit of the memory size the IMC test expects.
    /// </summary>
    public enum ImcMemorySizeUnits
    {
        MB,
        GB
    }
}

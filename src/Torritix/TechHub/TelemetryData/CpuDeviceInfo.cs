namespace Torritix.TechHub.TelemetryData
{
    /// <summary>
    /// One processor's details, as Win32_Processor reports them.
    /// </summary>
    public class CpuDeviceInfo
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public uint NumberOfCores { get; set; }
        public uint NumberOfLogicalProcessors { get; set; }
        public uint MaxClockSpeed { get; set; }
    }
}

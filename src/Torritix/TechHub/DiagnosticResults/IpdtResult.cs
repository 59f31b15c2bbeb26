namespace Torritix.TechHub.DiagnosticResults
{
    /// <summary>
    /// The result of one run of a CPU test program.
    /// </summary>
    public class IpdtResult
    {
        public string TestName { get; set; }
        public bool RunCompleted { get; set; }
        public IpdtExitCode Result { get; set; }
        public string ResultString { get; set; }
        public string StdOutput { get; set; }
        public string StdError { get; set; }
    }
}

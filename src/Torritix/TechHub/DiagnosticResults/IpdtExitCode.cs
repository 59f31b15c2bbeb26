namespace Torritix.TechHub.DiagnosticResults
{
    /// <summary>
    /// The exit codes of the CPU test programs.
    /// </summary>
    public enum IpdtExitCode
    {
        Pass = 0,
        CompleteWithErrors = 1,
        TestInterrupted = 2,
        InternalError = 3,
        NoReturnCode = 4
    }
}

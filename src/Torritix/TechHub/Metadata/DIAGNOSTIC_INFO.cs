namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// One entry of a CPU family's test list. The run compares subtest keys with DiagTestKey.
    /// </summary>
    public class DIAGNOSTIC_INFO
    {
        public DIAGNOSTIC_INFO(string name, string code, int order, string reKey, bool isHidden, string diagTestKey)
        {
            DiagTestKey = diagTestKey;
        }

        /// <summary>
        /// The subtest key that selects this test.
        /// </summary>
        public string DiagTestKey { get; }
    }
}

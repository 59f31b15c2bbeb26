// Stand-in for the native CPU wrapper (CpuDiag), the agent SDK's empty wrapper helper, and the
// PInvoke.Kernel32 package (not served), whose one used type is all that is here.
using System.Linq;
using System.Management;
using Torritix.TechHub.Common.WMI;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;

namespace CpuDiag
{
    /// <summary>
    /// Stand-in for the native CPU diagnostic wrapper: reports the processor's configuration.
    /// </summary>
    public class CpuDiagWrapper
    {
        /// <summary>
        /// The processor's part number.
        /// </summary>
        public string GetConfiguration()
        {
            using var processors = new SmarterWmiHelper(WmiNamespace.CimV2, "Win32_Processor").Get();
            return processors.Cast<ManagementObject>().FirstOrDefault()?.GetValueOrDefault<string>("PartNumber", null);
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>
    /// Stand-in for the agent SDK's base of native wrapper helpers; it holds nothing.
    /// </summary>
    public class EmptyDiagWrapperHelper
    {
    }
}

namespace PInvoke
{
    /// <summary>
    /// Stand-in for the PInvoke.Kernel32 package, which is not served: the one type it is used for.
    /// </summary>
    public static partial class Kernel32
    {
        /// <summary>
        /// A processor feature that IsProcessorFeaturePresent asks for.
        /// </summary>
        public enum ProcessorFeature
        {
        }
    }
}

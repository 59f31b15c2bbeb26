/*
 * Holds one CpuDiagWrapper created at construction and returns its configuration string on each
 * request.
 */
using CpuDiag;
using Torritix.TechHub.Common.Utilities.Helpers;

namespace Torritix.TechHub.Plugins
{
    internal class CpuDiagWrapperHelper : EmptyDiagWrapperHelper
    {
        private readonly CpuDiagWrapper _wrapper;

        public CpuDiagWrapperHelper()
        {
            _wrapper = new CpuDiagWrapper();
        }

        public string GetQcomConfiguration()
        {
            // Calls the wrapper anew each time; this class keeps no copy of the result.
            return _wrapper.GetConfiguration();
        }
    }
}

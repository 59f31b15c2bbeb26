using System.Linq;
using System.Threading;
using Torritix.TechHub.Example;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.TelemetryData;
using Xunit;

namespace Torritix.TechHub.Tests
{
    public class TelemetryTests
    {
        [Fact]
        public void CollectData_GivesOneItemPerProcessorInWmiOrder()
        {
            var plugin = AgentHost.StartPlugin("""
                {"Win32_Processor": [
                  {"Name": "First", "Manufacturer": "GenuineIntel", "NumberOfCores": 4, "NumberOfLogicalProcessors": 8, "MaxClockSpeed": 3000},
                  {"Name": "Second", "Manufacturer": "GenuineIntel", "NumberOfCores": 6, "NumberOfLogicalProcessors": 12, "MaxClockSpeed": 3600}]}
                """);

            var items = plugin.CollectData(CancellationToken.None);

            // Ids are numbered from 0 in the order the processors appear in the JSON.
            Assert.Equal(new[] { "Cpu_0", "Cpu_1" }, items.Select(item => item.ItemId));
            var second = Assert.IsType<CpuDeviceInfo>(items[1].Data);
            // Counts and clock speed are compared as uints, so the JSON numbers must convert to
            // uint.
            Assert.Equal(("Second", "GenuineIntel", 6u, 12u, 3600u),
                (second.Name, second.Manufacturer, second.NumberOfCores, second.NumberOfLogicalProcessors, second.MaxClockSpeed));
            // A retriever built directly, with a logger and null, reads the same loaded machine
            // and lists the same ids.
            Assert.Equal(new[] { "Cpu_0", "Cpu_1" }, new CpuInfoRetriever(new Logger("test"), null).GetValidItemIds());
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Example;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Sdk.Common;
using Xunit;

namespace Torritix.TechHub.Tests
{
    public class SnapdragonTests
    {
        /// <summary>
        /// The X1E78100 machine JSON is built once and shared by most tests here.
        /// </summary>
        private static readonly string X1E78100 = TestHost.SnapdragonMachine("X1E78100");

        [Fact]
        public void FunctionalRun_RunsTheFiveNativeTestsAndPasses()
        {
            var progress = new ProgressLog();
            var arguments = TestHost.Arguments(CpuDiagnosticType.LocalIntel);
            DiagnosticsDatatypeItem<CpuDiagnosticResult> result = null;

            // Result is assigned inside the lambda because CaptureStdErr takes an Action and
            // returns only the captured text.
            var stdErr = TestHost.CaptureStdErr(() => result = TestHost.Run(X1E78100, arguments, progress).Single());

            Assert.True(result.Data.OverallResult.Result);
            Assert.Equal(new[] { "cache", "Qcom_GetProcessorFreq", "Qcom_MemoryStability", "Qcom_MMU", "Qcom_Register_Test" }.Select(name => "idiag.cpu.functional.test." + name),
                progress.Updates.Where(u => u.Progress == 100 && u.Result == ResultType.Passed && u.ResultKey == "Passed").Select(u => u.TestKey).Distinct());
            // Each test call is expected with argument 5; only the prefix of the frequency call is
            // matched.
            foreach (var call in new[] { "QcPDTestCacheAllCores(5)", "QcPDTestMemoryStabilityAllCores(5)", "QcPDTestMMU(5)", "QcPDTestRegisterAllCores(5)", "QcPDGetProcessorFreq(" })
            {
                Assert.Contains(call, stdErr);
            }
            Assert.Contains($"Number of cores: {Environment.ProcessorCount}", stdErr);
            // One "maxFreq:" line per core, so eight cores give eight lines.
            Assert.Equal(Environment.ProcessorCount, stdErr.Split('\n').Count(line => line.Contains("maxFreq:")));
        }

        [Fact]
        public void StressRun_WithASubTestParameter_RunsOnlyThatTestWithIt()
        {
            var progress = new ProgressLog();
            var arguments = TestHost.Arguments(CpuDiagnosticType.LocalStress, TestHost.SubTest("idiag.cpu.stress.test.Qcom_Load_Test", ("QcomLoadTestRuntime", "3")));

            var stdErr = TestHost.CaptureStdErr(() => TestHost.Run(X1E78100, arguments, progress));

            // Only the load test is called, with 3 from QcomLoadTestRuntime.
            Assert.Equal(new[] { "QcPDTestLoadAllCores(3)" }, stdErr.Split('\n').Where(line => line.StartsWith("QcPDTest")));
            // Updates without a TestKey are skipped; only the selected test's key may appear.
            Assert.Equal(new[] { "idiag.cpu.stress.test.Qcom_Load_Test" }, progress.Updates.Where(u => u.TestKey != null).Select(u => u.TestKey).Distinct());
        }

        [Fact]
        public void DriverErrorAndNoDevice_AnswerWithoutRunning_AndFreeTheNativeLibrary()
        {
            var driverError = """
                {"Win32_Processor": [{"Name": "Snapdragon(R) X Elite", "Manufacturer": "Qualcomm Technologies Inc", "PartNumber": "X1E78100"}],
                 "Win32_PnPEntity": [{"ClassGuid": "{50127DC3-0F36-415E-A6CC-4CB3BE910B65}", "ConfigManagerErrorCode": 22}]}
                """;
            // Two cases: the driver-error machine with the plug-in's own ids (null), and X1E78100
            // asked for Gpu_0, which yields NoDevice.
            foreach (var (machine, itemIds, answer) in new[] { (driverError, null, ResultType.DeviceDriverError), (X1E78100, new List<string> { "Gpu_0" }, ResultType.NoDevice) })
            {
                var progress = new ProgressLog();

                Assert.Empty(TestHost.Run(machine, TestHost.Arguments(CpuDiagnosticType.LocalIntel), progress, itemIds));
                Assert.Equal(answer, Assert.Single(progress.Updates).Result);
                // /proc/self/maps lists the files mapped into this process, so the native
                // library's path must not appear after either early answer.
                Assert.DoesNotContain(@"QCOMSPD\cpusswindiag.dll", File.ReadAllText("/proc/self/maps"));
            }
        }

        [Fact]
        public void GetItemIds_RefusesSC8180XP()
        {
            // The SC8180XP part number makes GetItemIds throw an ArgumentException with that
            // message.
            var plugin = AgentHost.StartPlugin(TestHost.SnapdragonMachine("SC8180XP"));

            var error = Assert.Throws<ArgumentException>(() => plugin.GetItemIds(CpuDiagnosticInfo.Guid));
            Assert.Equal("CPU Tests are Not Supported on this Platform", error.Message);
        }

        [Fact]
        public void PublicCalls_GoThroughTheNativeLibrary()
        {
            var plugin = AgentHost.StartPlugin(X1E78100);
            plugin.GetItemIds(CpuDiagnosticInfo.Guid);
            var codes = (0, 0);

            // The tuple is assigned inside the lambda so both return codes survive the capture.
            var stdErr = TestHost.CaptureStdErr(() => codes = (plugin.QcomStress(2), plugin.QcomGetProcessorFreqAllcores()));

            Assert.True(CpuDiagnostic.IsQcomCPU());
            Assert.Equal((0, 0), codes);
            Assert.Contains("QcPDTestStress(0x1, 2, 5000, 2000)", stdErr);
            // The stress call runs on each core with a one-bit mask, from 0x1 to 1 shifted by
            // ProcessorCount minus 1: eight cores end with 0x80.
            Assert.Contains($"QcPDTestStress(0x{1u << (Environment.ProcessorCount - 1):x}, 2, 5000, 2000)", stdErr);
            Assert.Contains("QcPDGetProcessorFreq(", stdErr);
        }
    }
}

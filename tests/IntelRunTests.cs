using System;
using System.Linq;
using System.Threading;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common;
using Xunit;

namespace Torritix.TechHub.Tests
{
    public class IntelRunTests
    {
        [Fact]
        public void FunctionalRun_RunsTheSixTestProgramsAndPasses()
        {
            var progress = new ProgressLog();

            // Single fails the test unless the run returns exactly one item; Data is that item's
            // CPU result.
            var result = TestHost.Run(TestHost.IntelMachine, TestHost.Arguments(CpuDiagnosticType.LocalIntel), progress).Single().Data;

            Assert.True(result.OverallResult.Result);
            Assert.Equal(new[] { "genIntel.exe", "avx.exe", "cache.exe", "mmxsse.exe", "fma3.exe", "imc.exe" }, result.Results.Select(r => r.TestName));
            // Exit code and the 100 percent marker are checked as one tuple, so a failure message
            // shows both for the test program at fault.
            Assert.All(result.Results, r => Assert.Equal((IpdtExitCode.Pass, true), (r.Result, r.StdOutput.Contains("<percent>100</percent>"))));
            var last = progress.Updates.Last();
            // The last update must carry 100 overall progress and the completed flag, so nothing
            // may be reported after completion.
            Assert.Equal((100, true), (last.OverallProgress, last.IsDiagnosticCompleted));
        }

        [Fact]
        public void StressRun_RunsTheFourStressProgramsAndPasses()
        {
            var progress = new ProgressLog();

            var result = TestHost.Run(TestHost.IntelMachine, TestHost.Arguments(CpuDiagnosticType.LocalStress), progress).Single().Data;

            Assert.True(result.OverallResult.Result);
            Assert.Equal(new[] { "math_PrimeNum.exe", "math_FP.exe", "GPUStressW.exe", "dgemm.exe" }, result.Results.Select(r => r.TestName));
            // The expected keys are the program names without ".exe" behind the stress prefix.
            // Distinct is needed because a test may report 100 and Passed more than once; the
            // order of first appearance must match the run order.
            Assert.Equal(new[] { "math_PrimeNum", "math_FP", "GPUStressW", "dgemm" }.Select(name => "idiag.cpu.stress.test." + name),
                progress.Updates.Where(u => u.Progress == 100 && u.ResultKey == "Passed" && u.Result == ResultType.Passed).Select(u => u.TestKey).Distinct());
        }

        [Fact]
        public void SubTests_RunOnlyTheSelectedTestsWithTheirParameters_AndReportKeysTheCpuLacks()
        {
            var progress = new ProgressLog();
            // Three subtests are selected: avx with one parameter, imc with two, and Qcom_MMU, a
            // key this Intel machine has no test for.
            var arguments = TestHost.Arguments(CpuDiagnosticType.LocalIntel,
                TestHost.SubTest("idiag.cpu.functional.test.avx", ("AvxRuntime", "7")),
                TestHost.SubTest("idiag.cpu.functional.test.imc", ("ImcExpectedMemorySize", "16"), ("ImcExpectedMemorySizeUnits", "GB")),
                TestHost.SubTest("idiag.cpu.functional.test.Qcom_MMU"));

            var result = TestHost.Run(TestHost.IntelMachine, arguments, progress).Single().Data;

            // Only the two selected tests that exist here get results, in run order; Qcom_MMU gets
            // none.
            Assert.Equal(new[] { "avx.exe", "imc.exe" }, result.Results.Select(r => r.TestName));
            Assert.Contains("avx 7", result.Results[0].StdOutput);
            // The parameter values follow the program name in its output: ImcExpectedMemorySize 16
            // and ImcExpectedMemorySizeUnits GB give "imc 16 GB".
            Assert.Contains("imc 16 GB", result.Results[1].StdOutput);
            Assert.Single(progress.Updates, u => u.TestKey == "idiag.cpu.functional.test.Qcom_MMU" && u.Result == ResultType.NotSupported);
            // One unsupported key makes the overall result NotSupported and false.
            Assert.Equal(("NotSupported", false), (result.OverallResult.ResultString, result.OverallResult.Result));
        }

        [Fact]
        public void FailingTestPrograms_FailEachTestAndTheRun()
        {
            // The variable holds the numeric value of CompleteWithErrors; each test program's
            // result is then expected to carry that code.
            Environment.SetEnvironmentVariable("IPDT_EXIT_CODE", ((int)IpdtExitCode.CompleteWithErrors).ToString());
            try
            {
                var result = TestHost.Run(TestHost.IntelMachine, TestHost.Arguments(CpuDiagnosticType.LocalIntel), new ProgressLog()).Single().Data;

                Assert.All(result.Results, r => Assert.Equal((IpdtExitCode.CompleteWithErrors, "failed"), (r.Result, r.ResultString.Split(' ').Last())));
                Assert.Equal(("Failed", false), (result.OverallResult.ResultString, result.OverallResult.Result));
            }
            finally
            {
                // Cleared in finally so later tests see the variable unset even when an assertion
                // fails.
                Environment.SetEnvironmentVariable("IPDT_EXIT_CODE", null);
            }
        }

        [Fact]
        public void Cancellation_InterruptsTheTestAndEndsTheRun()
        {
            using var cancellation = new CancellationTokenSource();
            // OnReport runs inside Report, so the token is cancelled on the first update for avx,
            // while avx, the second program, is under way.
            var progress = new ProgressLog { OnReport = u => { if (u.TestKey == "idiag.cpu.functional.test.avx") cancellation.Cancel(); } };

            var results = TestHost.Run(TestHost.IntelMachine, TestHost.Arguments(CpuDiagnosticType.LocalIntel), progress, cancellationToken: cancellation.Token);

            var result = results.Single().Data;
            Assert.Equal(("Cancelled", false), (result.OverallResult.ResultString, result.OverallResult.Result));
            // genIntel finished before the cancel and passes; avx is interrupted; every later
            // program is marked "Not run".
            Assert.Equal(new[] { IpdtExitCode.Pass, IpdtExitCode.TestInterrupted }, result.Results.Take(2).Select(r => r.Result));
            Assert.All(result.Results.Skip(2), r => Assert.Equal("Not run", r.ResultString));
            // Even a cancelled run ends with an update that marks the diagnostic completed.
            Assert.True(progress.Updates.Last().IsDiagnosticCompleted);
        }

        [Fact]
        public void DriverError_IsReportedOnceAndNothingRuns()
        {
            // This machine adds a PnP entity with the class GUID and ConfigManagerErrorCode shown
            // to the Intel processor.
            var machine = """
                {"Win32_Processor": [{"Name": "Intel(R) Core(TM) i7", "Manufacturer": "GenuineIntel"}],
                 "Win32_PnPEntity": [{"ClassGuid": "{50127DC3-0F36-415E-A6CC-4CB3BE910B65}", "ConfigManagerErrorCode": 22}]}
                """;
            var progress = new ProgressLog();

            var results = TestHost.Run(machine, TestHost.Arguments(CpuDiagnosticType.LocalIntel), progress);

            Assert.Empty(results);
            // The driver error comes as the only update and no result items are returned.
            Assert.Equal(ResultType.DeviceDriverError, Assert.Single(progress.Updates).Result);
        }

        [Fact]
        public void ItemThatIsNotACpu_IsReportedAsNoDeviceAndNothingRuns()
        {
            var progress = new ProgressLog();

            // The given id replaces the ids the plug-in listed, so the run is asked for an item it
            // did not offer.
            var results = TestHost.Run(TestHost.IntelMachine, TestHost.Arguments(CpuDiagnosticType.LocalIntel), progress, itemIds: new() { "Gpu_0" });

            Assert.Empty(results);
            Assert.Equal(ResultType.NoDevice, Assert.Single(progress.Updates).Result);
        }

        [Fact]
        public void OtherCpu_RunsTheProcessorProgramFromThePluginFolder_OncePerIteration()
        {
            // Built directly, so no DiagConsumer or subtests are set; Iterations is 2.
            var arguments = new CpuDiagnosticArguments { DiagnosticType = CpuDiagnosticType.LocalIntel, Iterations = 2 };

            var results = TestHost.Run(TestHost.AmdMachine, arguments, new ProgressLog());

            // One result item per iteration, numbered from 1.
            Assert.Equal(new uint[] { 1, 2 }, results.Select(r => r.Data.OverallResult.Iteration));
            Assert.All(results, r => Assert.Equal(("processor.exe", IpdtExitCode.Pass, true), (r.Data.Results.Single().TestName, r.Data.Results.Single().Result, r.Data.OverallResult.Result)));
        }
    }
}

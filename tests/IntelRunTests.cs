using System;
using System.Linq;
using System.Threading;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.Sdk.Metadata.Configuration;
using Xunit;

namespace Torritix.TechHub.Tests
{
    public class IntelRunTests
    {
        private static CpuDiagnosticArguments Arguments(CpuDiagnosticType type, params SubTestInfo[] subTests) =>
            new CpuDiagnosticArguments { DiagnosticType = type, DiagConsumer = DiagConsumerEnum.GSClone, SubTests = subTests.ToList() };

        [Fact]
        public void FunctionalRun_RunsTheSixTestProgramsAndPasses()
        {
            var progress = new ProgressLog();

            var result = TestHost.Run(TestHost.IntelMachine, Arguments(CpuDiagnosticType.LocalIntel), progress).Single().Data;

            Assert.True(result.OverallResult.Result);
            Assert.Equal(new[] { "genIntel.exe", "avx.exe", "cache.exe", "mmxsse.exe", "fma3.exe", "imc.exe" }, result.Results.Select(r => r.TestName));
            Assert.All(result.Results, r => Assert.Equal((IpdtExitCode.Pass, true), (r.Result, r.StdOutput.Contains("<percent>100</percent>"))));
            var last = progress.Updates.Last();
            Assert.Equal((100, true), (last.OverallProgress, last.IsDiagnosticCompleted));
        }
    }
}

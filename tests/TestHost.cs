using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Example;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.Sdk.Metadata.Configuration;
using Xunit;

// The stand-in machine, the IPDT_EXIT_CODE variable and the plug-in's static IPDT folder are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.TechHub.Tests
{
    /// <summary>
    /// Runs the plug-in as the example does, on the stand-in machines below.
    /// </summary>
    internal static class TestHost
    {
        public static readonly string IntelMachine = File.ReadAllText("intel-machine.json");

        public const string AmdMachine = """{"Win32_Processor":[{"Name":"AMD Ryzen 5 5600X","Manufacturer":"AuthenticAMD"}]}""";

        public static string SnapdragonMachine(string partNumber) =>
            $$"""{"Win32_Processor":[{"Name":"Snapdragon(R) X Elite - X1E78100 - Qualcomm(R) Oryon(TM) CPU","Manufacturer":"Qualcomm Technologies Inc","PartNumber":"{{partNumber}}"}]}""";

        /// <summary>
        /// The arguments of a GSClone run of the type, with the selected subtests.
        /// </summary>
        public static CpuDiagnosticArguments Arguments(CpuDiagnosticType type, params SubTestInfo[] subTests) =>
            new CpuDiagnosticArguments { DiagnosticType = type, DiagConsumer = DiagConsumerEnum.GSClone, SubTests = subTests.ToList() };

        public static SubTestInfo SubTest(string key, params (string Name, string Value)[] parameters) =>
            new SubTestInfo { Key = key, Parameters = parameters.Select(p => new SubTestParameter { Name = p.Name, Value = p.Value }).ToList() };

        /// <summary>
        /// Starts the plug-in on the machine, asks it for its items and runs it on them, or on the given items.
        /// </summary>
        public static List<DiagnosticsDatatypeItem<CpuDiagnosticResult>> Run(string machineJson, CpuDiagnosticArguments arguments, ProgressLog progress,
            List<string> itemIds = null, CancellationToken cancellationToken = default)
        {
            var plugin = AgentHost.StartPlugin(machineJson);
            var ids = plugin.GetItemIds(CpuDiagnosticInfo.Guid);
            return AgentHost.RunAsync(plugin, itemIds ?? ids, arguments, progress, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// What the action writes to standard error: the native library's lines, then the log's.
        /// Console.Error keeps a copy of the descriptor it started with, so it is swapped apart.
        /// </summary>
        public static string CaptureStdErr(Action action)
        {
            var path = Path.GetTempFileName();
            var log = new StringWriter();
            var consoleError = Console.Error;
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Write))
            {
                var saved = dup(2);
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
                Console.SetError(log);
                try
                {
                    action();
                }
                finally
                {
                    Console.SetError(consoleError);
                    dup2(saved, 2);
                    close(saved);
                }
            }
            return File.ReadAllText(path) + log;
        }

        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int oldFd, int newFd);

        [DllImport("libc")]
        private static extern int close(int fd);
    }

    /// <summary>
    /// Keeps every progress update; OnReport sees each as it comes.
    /// </summary>
    internal class ProgressLog : IProgress<ProgressUpdate>
    {
        public ConcurrentQueue<ProgressUpdate> Updates { get; } = new ConcurrentQueue<ProgressUpdate>();

        public Action<ProgressUpdate> OnReport { get; set; }

        public void Report(ProgressUpdate update)
        {
            Updates.Enqueue(update);
            OnReport?.Invoke(update);
        }
    }
}

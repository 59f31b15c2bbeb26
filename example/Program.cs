/*
 * Runs the CPU plug-in from the command line the way the agent would. AgentHost.StartPlugin builds
 * and starts it from the machine JSON in the first file. The item ids and collected data are
 * printed, then the second file is read as the run's arguments. The diagnostic method runs over
 * those same ids, with each progress update printed by ConsoleProgress and the results printed as
 * indented JSON. Success returns exit code 0; any exception returns 1.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common;

namespace Torritix.TechHub.Example
{
    /// <summary>
    /// The start: runs the CPU plug-in as the agent would. Arguments: MACHINE.json ARGUMENTS.json.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Fewer than two arguments, an unreadable file or bad JSON all throw here and end in
            // the catch.
            try
            {
                var plugin = AgentHost.StartPlugin(File.ReadAllText(args[0]));
                var itemIds = plugin.GetItemIds(CpuDiagnosticInfo.Guid);
                itemIds.ForEach(Console.WriteLine);
                Console.WriteLine(JsonConvert.SerializeObject(plugin.CollectData(CancellationToken.None), Formatting.Indented));
                var arguments = JsonConvert.DeserializeObject<CpuDiagnosticArguments>(File.ReadAllText(args[1]), new StringEnumConverter());
                // The ids printed above are the ones the run covers.
                var results = await AgentHost.RunAsync(plugin, itemIds, arguments, new ConsoleProgress(), CancellationToken.None);
                // The converter writes enum values such as Result by name instead of by number.
                Console.WriteLine(JsonConvert.SerializeObject(results, Formatting.Indented, new StringEnumConverter()));
                return 0;
            }
            catch (Exception exception)
            {
                // Only the message is printed, without the stack trace.
                Console.WriteLine(exception.Message);
                return 1;
            }
        }

        /// <summary>
        /// Prints each progress update on one line as it comes.
        /// </summary>
        private class ConsoleProgress : IProgress<ProgressUpdate>
        {
            public void Report(ProgressUpdate update)
            {
                Console.WriteLine($"progress TestKey={update.TestKey} Result={update.Result} ResultKey={update.ResultKey} " +
                                  $"Progress={update.Progress} OverallProgress={update.OverallProgress} IsDiagnosticCompleted={update.IsDiagnosticCompleted}");
            }
        }
    }
}

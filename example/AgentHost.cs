using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Example
{
    /// <summary>
    /// What the diagnostics agent does with the CPU plug-in: build it on a stand-in machine, start
    /// it, and invoke its diagnostic method.
    /// </summary>
    public static class AgentHost
    {
        /// <summary>
        /// Loads the stand-in machine, builds the agent with a plug-in manager that holds the
        /// platform-services plug-in, then constructs the CPU plug-in and starts it.
        /// </summary>
        public static CpuDiagnostic StartPlugin(string machineJson)
        {
            StandInMachine.Load(machineJson);
            var agent = new Agent(new PluginManager(new CommonPlatformServicesPlugin()));
            var plugin = new CpuDiagnostic(agent);
            plugin.OnStart();
            return plugin;
        }

        /// <summary>
        /// Invokes the plug-in's one [DiagnosticMethod].
        /// </summary>
        public static Task<List<DiagnosticsDatatypeItem<CpuDiagnosticResult>>> RunAsync(CpuDiagnostic plugin, List<string> itemIds,
            CpuDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            var method = typeof(CpuDiagnostic).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(candidate => candidate.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
            return (Task<List<DiagnosticsDatatypeItem<CpuDiagnosticResult>>>)method.Invoke(plugin, BindingFlags.DoNotWrapExceptions, null,
                new object[] { itemIds, arguments, progress, cancellationToken }, null);
        }
    }
}

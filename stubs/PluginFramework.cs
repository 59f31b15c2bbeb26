// Stand-in for the diagnostics agent's plug-in framework (the agent is a host program that can't
// be had here): the plug-in attributes, the agent and its plug-in manager, and the
// platform-services plug-in the CPU plug-in asks the manager for.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Marks a class as a plug-in the agent loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
        }

        public string Version { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Names a plug-in that must be loaded before this one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent as a plug-in sees it.
    /// </summary>
    public interface IAgent
    {
        Torritix.Client.Framework.PluginManager PluginManager { get; }
    }
}

namespace Torritix.Client.Framework
{
    /// <summary>
    /// Holds the loaded plug-ins.
    /// </summary>
    public class PluginManager
    {
        private readonly List<object> _plugins;

        public PluginManager(params object[] plugins)
        {
            _plugins = plugins.ToList();
        }

        /// <summary>
        /// The loaded plug-ins of the given type.
        /// </summary>
        public IEnumerable<T> FindPluginsByType<T>()
        {
            return _plugins.OfType<T>();
        }
    }

    /// <summary>
    /// The agent: what the plug-ins reach through IAgent.
    /// </summary>
    public class Agent : Torritix.Client.Framework.Interfaces.IAgent
    {
        public Agent(PluginManager pluginManager)
        {
            PluginManager = pluginManager;
        }

        public PluginManager PluginManager { get; }
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces
{
    /// <summary>
    /// The platform-services plug-in's surface; the CPU plug-in only hands it on.
    /// </summary>
    public interface ICommonPlatformServices
    {
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices
{
    /// <summary>
    /// The platform-services plug-in the agent loads beside the CPU plug-in.
    /// </summary>
    public class CommonPlatformServicesPlugin : Interfaces.ICommonPlatformServices
    {
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    /// <summary>
    /// Marks the one method of a diagnostic plug-in that the agent invokes to run it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// Who asked for the run; GSClone runs use the copies beside the plug-in.
    /// </summary>
    public enum DiagConsumerEnum
    {
        Default,
        GSClone
    }
}

namespace Torritix.TechHub.Sdk.Metadata.Configuration
{
    /// <summary>
    /// A selected subtest and its parameters.
    /// </summary>
    public class SubTestInfo
    {
        public string Key { get; set; }
        public List<SubTestParameter> Parameters { get; set; } = new List<SubTestParameter>();
    }

    /// <summary>
    /// One named subtest parameter.
    /// </summary>
    public class SubTestParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

// Stand-in for WMI (System.Management, served as a package but Windows-only: on Linux it throws
// PlatformNotSupportedException) and for the agent SDK's WMI helpers. The objects come from the
// stand-in machine, a JSON file of WMI classes that the host loads:
// {"Win32_Processor":[{"Name":"...","Manufacturer":"GenuineIntel","NumberOfCores":4}]}
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Newtonsoft.Json.Linq;
using Torritix.TechHub.Common.WMI;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;

namespace System.Management
{
    /// <summary>
    /// A WMI object: its named property values.
    /// </summary>
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(IDictionary<string, object> values)
        {
            Values = values;
        }

        internal IDictionary<string, object> Values { get; }
    }

    /// <summary>
    /// A WMI instance.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> values) : base(values)
        {
        }
    }

    /// <summary>
    /// The instances a WMI query returned.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }
}

namespace Torritix.TechHub.Common.WMI
{
    /// <summary>
    /// WMI namespace paths.
    /// </summary>
    public static class WmiNamespace
    {
        public const string CimV2 = @"root\cimv2";
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    /// <summary>
    /// Reads WMI property values.
    /// </summary>
    public static class ManagementObjectExtensions
    {
        /// <summary>
        /// The property's value converted to T, or defaultValue when the object has no such value.
        /// </summary>
        public static T GetValueOrDefault<T>(this ManagementBaseObject managementObject, string propertyName, T defaultValue)
        {
            return managementObject.Values.TryGetValue(propertyName, out var value) && value != null
                ? (T)Convert.ChangeType(value, typeof(T))
                : defaultValue;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common
{
    /// <summary>
    /// The machine WMI answers for: the host loads it before it constructs a plug-in.
    /// </summary>
    public static class StandInMachine
    {
        private static JObject _classes = new JObject();

        /// <summary>
        /// Loads the machine from JSON text: each WMI class name maps to a list of its instances.
        /// </summary>
        public static void Load(string json)
        {
            _classes = JObject.Parse(json);
        }

        internal static List<ManagementObject> GetInstances(string className)
        {
            return (_classes[className] as JArray ?? new JArray())
                .OfType<JObject>()
                .Select(instance => new ManagementObject(instance.Properties().ToDictionary(property => property.Name, property => (property.Value as JValue)?.Value)))
                .ToList();
        }
    }

    /// <summary>
    /// Queries one WMI class.
    /// </summary>
    public class SmarterWmiHelper
    {
        private readonly string _className;

        public SmarterWmiHelper(string wmiNamespace, string className)
        {
            _className = className;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(StandInMachine.GetInstances(_className));
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.Checkers
{
    /// <summary>
    /// Tells the CPU vendor.
    /// </summary>
    public static class CpuDetector
    {
        public static bool IsIntelCPU()
        {
            using var processors = new SmarterWmiHelper(WmiNamespace.CimV2, "Win32_Processor").Get();
            return processors.Cast<ManagementObject>().FirstOrDefault()?.GetValueOrDefault<string>("Manufacturer", null) == "GenuineIntel";
        }
    }
}

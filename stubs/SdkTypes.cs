// Stand-in for the agent SDK's data types that a diagnostic plug-in exchanges with the agent:
// progress updates, results, telemetry items, and the SDK's exception and constants.
using System;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Sdk.Common
{
    /// <summary>
    /// The result kinds, from the least to the most severe; EvaluateOverallResult relies on the order.
    /// </summary>
    public enum ResultType
    {
        Download,
        Passed,
        Warning,
        NotSupported,
        Cancelled,
        Failed,
        InternalError,
        NoDevice,
        DeviceDriverError
    }

    /// <summary>
    /// One progress report of a run.
    /// </summary>
    public class ProgressUpdate
    {
        public string DeviceId { get; set; }
        public string TestName { get; set; }
        public string TestKey { get; set; }
        public string StatusCode { get; set; }
        public string REKey { get; set; }
        public ResultType Result { get; set; }
        public string ResultKey { get; set; }
        public int? Progress { get; set; }
        public int? OverallProgress { get; set; }
        public Timestamp StartTime { get; set; }
        public Duration Duration { get; set; }
        public bool IsDiagnosticCompleted { get; set; }

        public ProgressUpdate Clone() => (ProgressUpdate)MemberwiseClone();
    }

    /// <summary>
    /// The overall result of one iteration.
    /// </summary>
    public class DiagnosticResult
    {
        public uint Iteration { get; set; }
        public uint TotalIterations { get; set; }
        public bool Result { get; set; }
        public string ResultString { get; set; }
    }

    /// <summary>
    /// A diagnostic result of one item, as the plug-in returns it to the agent.
    /// </summary>
    public class DiagnosticsDatatypeItem<T>
    {
        public DiagnosticsDatatypeItem(T data, string itemId, DateTimeOffset timestamp)
        {
            Data = data;
            ItemId = itemId;
            Timestamp = timestamp;
        }

        public T Data { get; }
        public string ItemId { get; }
        public DateTimeOffset Timestamp { get; }
    }
}

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// One telemetry item: its id and the collected data.
    /// </summary>
    public class CommodityDataCommonFormat
    {
        public string ItemId { get; set; }
        public object Data { get; set; }
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    /// <summary>
    /// An error the agent reports as a failed diagnostic.
    /// </summary>
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message)
        {
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.WindowsPlatform
{
    /// <summary>
    /// Windows device setup class Guids.
    /// </summary>
    public static class WindowsNativeConstants
    {
        public static readonly Guid GUID_DEVCLASS_PROCESSOR = new Guid("50127dc3-0f36-415e-a6cc-4cb3be910b65");
    }
}

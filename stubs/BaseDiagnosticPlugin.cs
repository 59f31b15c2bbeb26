// Stand-in for the agent SDK's base class of diagnostic plug-ins: the log, the agent, the device
// driver check against the stand-in machine, the progress helpers and the result evaluation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.WMI;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>
    /// The base of a diagnostic plug-in that the agent starts, asks for items and data, and runs.
    /// </summary>
    public abstract class BaseDiagnosticPlugin
    {
        protected readonly Logger _log;
        protected IAgent _agent;

        protected BaseDiagnosticPlugin(string logId, Guid datatypeGuid)
        {
            _log = new Logger(logId);
        }

        public abstract void OnStart();

        public abstract List<string> GetItemIds(Guid datatypeId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        /// <summary>
        /// True when a device of the class has a nonzero ConfigManagerErrorCode.
        /// </summary>
        protected bool DeviceDriverErrorCheck(Guid classGuid, string deviceId)
        {
            using var devices = new SmarterWmiHelper(WmiNamespace.CimV2, "Win32_PnPEntity").Get();
            return devices.Cast<ManagementObject>().Any(device =>
                Guid.TryParse(device.GetValueOrDefault<string>("ClassGuid", null), out var guid) && guid == classGuid
                && device.GetValueOrDefault<uint>("ConfigManagerErrorCode", 0) != 0);
        }

        protected void SendDeviceDriverErrorProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, int overallProgress, string deviceId)
        {
            SendFinishedProgressUpdate(progress, testName, testKey, ResultType.DeviceDriverError, GetMappedResultKey(ResultType.DeviceDriverError), deviceId, overallProgress, true);
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string deviceId)
        {
            SendFinishedProgressUpdate(progress, testName, testKey, ResultType.NoDevice, GetMappedResultKey(ResultType.NoDevice), deviceId, 100, true);
        }

        /// <summary>
        /// Reports a selected test that the run can't do; the run goes on.
        /// </summary>
        protected void SendNotSupportedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string resultKey, string deviceId)
        {
            SendFinishedProgressUpdate(progress, testName, testKey, ResultType.NotSupported, resultKey, deviceId, null, false);
        }

        protected string GetMappedResultKey(ResultType result)
        {
            return result.ToString();
        }

        /// <summary>
        /// The most severe of the keys, and true only when every key is Passed or Warning.
        /// </summary>
        protected (string, bool) EvaluateOverallResult(List<string> resultKeys)
        {
            var results = resultKeys.Select(Enum.Parse<ResultType>).DefaultIfEmpty(ResultType.Passed).ToList();
            return (GetMappedResultKey(results.Max()), results.All(result => result is ResultType.Passed or ResultType.Warning));
        }

        private static void SendFinishedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, ResultType result, string resultKey, string deviceId, int? overallProgress, bool completed)
        {
            progress?.Report(new ProgressUpdate
            {
                TestName = testName,
                TestKey = testKey,
                DeviceId = deviceId,
                Result = result,
                ResultKey = resultKey,
                Progress = 100,
                OverallProgress = overallProgress,
                IsDiagnosticCompleted = completed
            });
        }
    }
}

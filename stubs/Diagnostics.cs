// Stand-in for the host SDK's diagnostic plug-in base class and the progress that a diagnostic
// reports to the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Google.Protobuf.WellKnownTypes;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Sdk.Metadata
{
    /// <summary>A test's state or result.</summary>
    public enum ResultType
    {
        /// <summary>The test is running.</summary>
        Progress,

        /// <summary>The test passed.</summary>
        Pass,

        /// <summary>The test failed.</summary>
        Fail,

        /// <summary>The test was stopped before a result.</summary>
        Aborted,

        /// <summary>The test does not apply to the device.</summary>
        NotApplicable,
    }
}

namespace Torritix.TechHub.Diagnostics.Common
{
    /// <summary>Marks the method that the host runs as the plug-in's diagnostic.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }

    /// <summary>One progress report of a test on a device.</summary>
    public class ProgressUpdate
    {
        /// <summary>Progress over all devices, in percent.</summary>
        public int OverallProgress { get; set; }

        /// <summary>Progress of this device's test, in percent.</summary>
        public int Progress { get; set; }

        /// <summary>When the test started.</summary>
        public Timestamp StartTime { get; set; }

        /// <summary>How long the test ran.</summary>
        public Duration Duration { get; set; }

        /// <summary>The test's display name.</summary>
        public string TestName { get; set; }

        /// <summary>The test's state or result.</summary>
        public ResultType Result { get; set; }

        /// <summary>The key of the result.</summary>
        public string ResultKey { get; set; }

        /// <summary>The tested device's item id.</summary>
        public string DeviceId { get; set; }

        /// <summary>The test's key.</summary>
        public string TestKey { get; set; }

        /// <summary>The test's status code.</summary>
        public string StatusCode { get; set; }

        /// <summary>The key of the status code.</summary>
        public string REKey { get; set; }

        /// <summary>Whether the device's test has ended.</summary>
        public bool IsDiagnosticCompleted { get; set; }

        /// <summary>A copy, which later changes to this update leave as it is.</summary>
        public ProgressUpdate Clone()
        {
            var copy = (ProgressUpdate)MemberwiseClone();
            copy.StartTime = StartTime?.Clone();
            copy.Duration = Duration?.Clone();
            return copy;
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>
    /// The base of a diagnostic plug-in: its log, the jobs that the host calls, and the helpers that
    /// a diagnostic method uses.
    /// </summary>
    public abstract class BaseDiagnosticPlugin
    {
        /// <summary>The plug-in's log.</summary>
        protected readonly IDtpLog _log;

        private readonly Guid _diagnosticId;

        /// <summary>Creates the log under the log id and keeps the diagnostic's Guid.</summary>
        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new DtpLog(logId);
            _diagnosticId = diagnosticId;
        }

        /// <summary>The item ids of the devices that the diagnostic can test.</summary>
        public abstract List<string> GetItemIds(Guid diagnosticId);

        /// <summary>The devices' telemetry.</summary>
        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        /// <summary>Whether the diagnostic may run for the given process.</summary>
        public abstract bool IsCommodityDiagnosticsSupported(int processId);

        /// <summary>
        /// Each requested item id, applicable when the diagnostic may run for the app's process and
        /// GetItemIds lists the id.
        /// </summary>
        protected List<(string itemID, bool isDiagnosticApplicable)> GetDeviceStatus(Guid datatypeGuid, List<string> itemIds,
            IProgress<ProgressUpdate> progress, string testName, string testKey, int appProcessId)
        {
            bool supported = IsCommodityDiagnosticsSupported(appProcessId);
            List<string> found = GetItemIds(_diagnosticId);
            return itemIds.Select(itemId => (itemId, supported && found.Contains(itemId))).ToList();
        }

        /// <summary>Reports a completed, not applicable test for the item id.</summary>
        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string itemId, int overallProgress)
        {
            progress?.Report(new ProgressUpdate
            {
                OverallProgress = overallProgress,
                Progress = 100,
                TestName = testName,
                TestKey = testKey,
                DeviceId = itemId,
                Result = ResultType.NotApplicable,
                ResultKey = GetMappedResultKey(ResultType.NotApplicable),
                IsDiagnosticCompleted = true,
            });
        }

        /// <summary>
        /// The result that the status names: Pass, Fail or Aborted, case ignored; any other is Fail.
        /// </summary>
        protected ResultType GetMappedResultType(string status)
        {
            switch (status?.ToLowerInvariant())
            {
                case "pass":
                    return ResultType.Pass;
                case "aborted":
                    return ResultType.Aborted;
                default:
                    return ResultType.Fail;
            }
        }

        /// <summary>The key of a result.</summary>
        protected string GetMappedResultKey(ResultType result)
        {
            return $"result.{result.ToString().ToLowerInvariant()}";
        }

        /// <summary>
        /// The first key that is not the pass key, else the pass key; true only when every key is
        /// the pass key.
        /// </summary>
        protected (string, bool) EvaluateOverallResult(List<string> resultKeys)
        {
            string passKey = GetMappedResultKey(ResultType.Pass);
            string failedKey = resultKeys.FirstOrDefault(key => key != passKey);
            return (failedKey ?? passKey, failedKey == null);
        }

        /// <summary>Copies the callback's progress into the progress update.</summary>
        protected void HandleDiagnosticProgressUpdate(RunTestCallbackData callbackData, ProgressUpdate progressData)
        {
            progressData.Progress = callbackData.Progress;
        }
    }
}

using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.TelemetryData;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.TelemetryData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UIEngine;
using Utilities;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Plugin to run Dock diagnostic check
    /// </summary>
    [Torritix.Client.Framework.Common.Annotations.Plugin(Id, Name, Version = Version, Description = Description)]
    public class DockDiagnostic: BaseDiagnosticPlugin
    {
        private const string Id = "{cf059088-937e-44cb-b5b1-2aa321401ca9}";
        private const string Name = "Dock Diagnostics Plugin";
        private const string LogId = "DockDiag";
        private const string Version = "1.0.0.0";
        private const string Description = "Run the dock diagnostic test";
        private IDockDataRetriever _retriever;
        internal const string ErrorMessage = "Failure during the dock diagnostic.";
        internal const string CollectErrorMessage = "Failure executing the dock Telemetry Data Collection.";
        internal const string IdmName = "DockIDM";

        private IDiagWrapperHelper _dockDiagnosticWrapper;
        private Lazy<Dictionary<string, string>> _itemIdMap;

        /// <summary>
        /// DI UIEngine proxy interface for diagnostics to invoke UI component.
        /// It is taken from the diagnostic arguments inside RunDockDiagAsync.
        /// </summary>
        private uiEngineServerInterfaces _uiEngineInterfaceProxy;

        /// <summary>
        /// DockDiagnostic constructor
        /// </summary>
        public DockDiagnostic(IAgent agent) : base(LogId, DockDiagnosticInfo.Guid)
        {
            _retriever = new DockRetriever(_log);
            _log.Verbose("Constructed DockDiagnostic");
        }

        private IDiagWrapperHelper DockDiagnosticWrapper
        {
            // Created on first use rather than in the constructor, so building the plugin does not
            // load the native wrapper.
            get { LazyInitializer.EnsureInitialized(ref _dockDiagnosticWrapper, () => new DockDiagWrapperHelper()); return _dockDiagnosticWrapper; }
        }

        private Dictionary<string, string> CreateItemIdMap()
        {
            // ToDictionary throws on duplicate keys, so two items resolving to the same dock id
            // make the whole enumeration fail.
            return DockDiagnosticWrapper.GetValidItemIds().ToDictionary(x => $"Dock_{_retriever.GetDockId(x)}", x => x);
        }

        /// <summary>
        /// To get item IDs of all found devices
        /// </summary>
        /// <param name="diagnosticId">Guid of a diagnostic to get ItemIds from</param>
        /// <returns>A list of item IDs</returns>
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            // The map is rebuilt on every call, so item ids resolved later always come from the
            // most recent enumeration; each key is "Dock_" plus the dock id, e.g. "Dock_ABC" for a
            // device whose id resolves to "abc" upper-cased.
            _itemIdMap = new Lazy<Dictionary<string, string>>(CreateItemIdMap);

            return _itemIdMap.Value?.Keys.ToList();
        }

        private string GetItemIdMappedValue(string dtpItemId)
        {
            // GetItemIds must have run first; otherwise _itemIdMap is null and this throws before
            // the lookup.
            if (!_itemIdMap.Value.ContainsKey(dtpItemId))
            {
                throw new InvalidOperationException($"Invalid DTP item id {dtpItemId}");
            }

            return _itemIdMap.Value[dtpItemId];
        }

        /// <summary>
        ///  To collect telemetry data for the docks.
        /// </summary>
        /// <returns></returns>
        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            return _retriever.CollectData(cancellationToken);
        }

        /// <summary>
        /// Checking Remote Desktop Support
        /// </summary>
        /// <param name="ProcessID"></param>
        /// <returns></returns>
        public override bool IsCommodityDiagnosticsSupported(int ProcessID)
        {
            if (RDPHelper.IsRemoteSession(ProcessID))
            {
                _log.Verbose("Cannot run Dock test in Remote session");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Evaluate overall results with overall progress to execute the Dock diagnostic slot tests.
        /// </summary>
        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<DockDiagnosticResult>>> RunDockDiagAsync(List<string> itemIDs,
            DockDiagnosticArguments arguments,
            IProgress<ProgressUpdate> progress,
            CancellationToken cancellationToken)
        {
            var datatypeGuid = new DockDiagnosticResult().Metadata.GetDatatypeGuid();
            // Devices reported as not applicable still get a progress update, so every item id
            // reaches a final state.
            var deviceStatus = GetDeviceStatus(datatypeGuid, itemIDs, progress, "Dock - Functional Tests", "idiag.dock.test", arguments.AppProcessId);
            if (!deviceStatus.Any())
            {
                return new List<DiagnosticsDatatypeItem<DockDiagnosticResult>>();
            }

            var results = new List<DiagnosticsDatatypeItem<DockDiagnosticResult>>();
            int deviceIndex = 1;
            int totalDeviceCount = deviceStatus.Count();
            // Stored in a field because RunTestAsync reads it; without the proxy the test skips
            // the UI run and the result comes from an empty status string.
            _uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;

            foreach (var device in deviceStatus)
            {
                if (device.isDiagnosticApplicable)
                {
                    // The test will be aborted if the test throws fatal error.
                    results.Add(new DiagnosticsDatatypeItem<DockDiagnosticResult>(await RunTestAsync(arguments.GetDiagnosticType(), device.itemID,
                                                                                                                         progress, deviceIndex, totalDeviceCount, cancellationToken), device.itemID, DateTimeOffset.UtcNow));
                }
                else
                {
                    // Overall progress is this device's share of the list, e.g. the 2nd of 3
                    // devices reports 66.
                    SendNoDeviceProgressUpdate(progress, "Dock - Functional Tests", "idiag.dock.test", device.itemID, (int)(deviceIndex * 100d / totalDeviceCount));
                }

                deviceIndex++;
            }

            return results;
        }

        /// <summary>
        /// Runs the dock test for a device and returns its result.
        /// </summary>
        /// <param name="diagnosticType">The type of diagnostics to run.</param>
        /// <param name="itemId">The ID of the device for which the test is being executed.</param>
        /// <param name="progress">An optional progress reporter.</param>
        /// <param name="deviceIndex">The index of the current device being processed.</param>
        /// <param name="totalDeviceCount">The total number of devices being processed.</param>
        /// <param name="cancellationToken">A cancellation token to stop the operation if needed.</param>
        /// <returns>The diagnostic result.</returns>
        private async Task<DockDiagnosticResult> RunTestAsync(DockDiagnosticType diagnosticType, string itemId, IProgress<ProgressUpdate> progress,
                                                              int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            Torritix.Common.DiagWrapper.Helper.RunTestCallback RunTestCallback = null;
            var result = new DockDiagnosticResult()
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult()
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = string.Empty,
                },
            };

            ProgressUpdate progressData = new ProgressUpdate
            {
                OverallProgress = 0,
                Progress = 0,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                TestName = "Dock - Functional Tests",
                Result = ResultType.Progress,
                ResultKey = GetMappedResultKey(ResultType.Progress),
                DeviceId = itemId,
                TestKey = "idiag.dock.test",
                StatusCode = "D1599",
                REKey = "Dock_D1599",
            };

            // Runs on a pool thread so the one-second polling below does not hold the caller; the
            // token also ends the polling, and the test is then reported as Aborted.
            return await Task.Run(async () =>
            {
                try
                {
                    progress?.Report(progressData.Clone());

                    _log.Debug($"{nameof(DockDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: 0% done");

                    // Callback function
                    RunTestCallback ??= (cbd) =>
                    {
                        HandleDiagnosticProgressUpdate(cbd, progressData);
                        progress?.Report(progressData.Clone());
                    };

                    string testFinalResult = string.Empty;
                    if (_uiEngineInterfaceProxy != null)
                    {
                        await _uiEngineInterfaceProxy.InvokeUI(IdmName, 0, GetItemIdMappedValue(itemId), null, cancellationToken);
                        // Polls once a second until the UI reports a non-empty status or the caller
                        // cancels.
                        while (testFinalResult == string.Empty)
                        {
                            //To make sure the DTP diagnostic doesn't complete until execution time is completed.
                            await Task.Delay(TimeSpan.FromSeconds(1d), cancellationToken);
                            testFinalResult = await _uiEngineInterfaceProxy.GetTestStatus();
                        }

                        // Called after the final status; its return value is not used.
                        await _uiEngineInterfaceProxy.GetTestErrorCodes();
                    }

                    progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                    progressData.Progress = 100;
                    // An empty result string also reaches this mapping when no UI proxy was set.
                    progressData.Result = GetMappedResultType(testFinalResult);
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                }
                catch (Exception ex)
                {
                    // Any failure, including an unknown item id or cancellation inside the UI
                    // calls, is reported as Aborted rather than rethrown.
                    progressData.Result = ResultType.Aborted;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                    _log.Error(ErrorMessage).Debug("The Dock diagnostic failed: " + ex.Message);
                }
                finally
                {
                    // Calculate overall progress as per the device index and the total device index.
                    progressData.OverallProgress = (int)(((double)deviceIndex / totalDeviceCount) * 100);
                    progressData.IsDiagnosticCompleted = true;
                    if (deviceIndex == totalDeviceCount && progressData.OverallProgress != 100)
                    {
                        progressData.OverallProgress = 100;
                    }

                    // Report progress to DTP for each iteration
                    progress?.Report(progressData.Clone());

                    _log.Info($"{nameof(DockDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                }

                return result;
            }, cancellationToken);
        }
    }
}

/*
 * Reads dock devices from the DiagWrapper configuration text and turns them into telemetry
 * records. GetAllDockData splits that text into lines and keeps those with a comma. From each kept
 * line it takes a name and an id and builds a DockDataEx whose ItemId is "Dock_" plus the result
 * of GetDockId. CollectData then converts each DockDataEx into a CommodityDataCommonFormat. One
 * lazily created DiagWrapper serves every call. Failures are logged, and GetAllDockData then
 * returns null while CollectData returns an empty list.
 */
using DockDiag;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.TelemetryData;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Torritix.TechHub.Plugins
{

    public class DockDataEx
    {
        public string ItemId { get; set; }
        public DateTimeOffset CollectionTime { get; set; }

        public DockDeviceInfo Info { get; set; }
    }

    public interface IDockDataRetriever
    {
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
        string GetDockId(string dockId);
    }

    public class DockRetriever: DebugExProperty, IDockDataRetriever
    {
        private readonly IDtpLog _log;
        private DiagWrapper _dockDiagWrapper;

        // Constructor that explicitly calls the base class constructor
        public DockRetriever(IDtpLog log) : base(log)
        {
            _log = log;
        }

        /// <summary>
        /// EnsureInitialized builds the wrapper on first access and stores it in the field for
        /// later calls.
        /// </summary>
        private DiagWrapper DockDiagWrapper => LazyInitializer.EnsureInitialized(ref _dockDiagWrapper, () => new DiagWrapper());

        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var devices = GetAllDockData();

                // Null here means the configuration was null or reading it threw; both give the
                // same empty result as finding no docks.
                if (devices == null || devices.Count == 0)
                {
                    return new List<CommodityDataCommonFormat>();
                }

                var records = new List<CommodityDataCommonFormat>(devices.Count);
                foreach (var device in devices)
                {
                    records.Add(CommodityDataCommonFormat.GetCommonType(new DockDiagnosticResult().Metadata, device.Info, device.ItemId, true));
                }

                return records;
            }
            catch (Exception ex)
            {
                // A cancellation thrown before the read also lands here, so a cancelled call
                // returns an empty list instead of throwing.
                _log.Error(DockDiagnostic.CollectErrorMessage).Debug(ex, "CollectData");
                return new List<CommodityDataCommonFormat>();
            }
        }


        /// <summary>
        ///  Uses DockDiagWrapper to get configuration strings of dock devices
        /// </summary>        
        /// <returns></returns>
        public List<DockDataEx> GetAllDockData()
        {
            try
            {
                var docks = new List<DockDataEx>();

                string configuration = DockDiagWrapper.GetConfiguration();
                if (configuration == null)
                {
                    return null;
                }

                // Example: "Dock A, 123\n\nother" yields two entries once empty ones are dropped,
                // and only "Dock A, 123" is kept, giving name "Dock A" and id "123".
                string[] devices = configuration.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string device in devices)
                {
                    if (device.Contains(','))
                    {
                        // Fields after the second are ignored, and a line such as "name," gives an
                        // empty id.
                        string name = device.Split(',')[0].Trim();
                        string itemId = device.Split(',')[1].Trim();
                        // Building ItemId calls GetDockId, so each kept line costs an Enumerate
                        // call and possibly a GetHidPath call.
                        var dockData = new DockDataEx
                        {
                            ItemId = $"Dock_{GetDockId(itemId)}",
                            CollectionTime = DateTimeOffset.UtcNow,
                            Info = new DockDeviceInfo
                            {
                                Description = "Dock",
                                DeviceItemID = itemId,
                                Name = name,
                            },
                        };

                        dockData.Info.Capability.Add("Dock");

                        docks.Add(dockData);
                    }
                }

                return docks;
            }
            catch (Exception ex)
            {
                _log.Error(DockDiagnostic.CollectErrorMessage).Debug(ex, "GetAllDockData: An exception occurred.");
                return null;
            }
        }

        /// <summary>
        /// Get the dock device id from its HID path, or the given id if none is found
        /// </summary>
        /// <returns></returns>
        public string GetDockId(string dockId)
        {
            // Only a return of 0 from Enumerate leads to the HID path lookup.
            if (DockDiagWrapper.Enumerate(dockId, true) == 0)
            {
                string hidPath = DockDiagWrapper.GetHidPath(dockId);

                if (!string.IsNullOrEmpty(hidPath))
                {
                    // Invariant uppercasing gives the same id whatever the current culture is.
                    return hidPath.ToUpperInvariant();
                }
            }

            // If enumeration fails or the path is empty, the given id is returned unchanged.
            return dockId;
        }
    }
}

// Stand-in for the host SDK's data types: result metadata, the dock's results, arguments and
// telemetry, and the item that carries a result to the host.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using UIEngine;

namespace Torritix.TechHub.Metadata
{
    /// <summary>Describes a datatype by its Guid.</summary>
    public class DatatypeMetadata
    {
        /// <summary>Describes the datatype with the given Guid.</summary>
        public DatatypeMetadata(Guid datatypeGuid)
        {
            DatatypeGuid = datatypeGuid;
        }

        /// <summary>The datatype's Guid.</summary>
        public Guid DatatypeGuid { get; }
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    /// <summary>Reads datatype metadata.</summary>
    public static class MetadataExtensions
    {
        /// <summary>The datatype's Guid.</summary>
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata)
        {
            return metadata.DatatypeGuid;
        }
    }
}

namespace Torritix.TechHub.DiagnosticResults
{
    /// <summary>The kinds of dock test.</summary>
    public enum DockDiagnosticType
    {
        /// <summary>The dock's functional test.</summary>
        Functional,
    }

    /// <summary>The outcome of a test.</summary>
    public class DiagnosticResult
    {
        /// <summary>This run's number.</summary>
        public int Iteration { get; set; }

        /// <summary>How many runs there are.</summary>
        public int TotalIterations { get; set; }

        /// <summary>Whether the test passed.</summary>
        public bool Result { get; set; }

        /// <summary>The result's key.</summary>
        public string ResultString { get; set; }
    }

    /// <summary>A dock test's result.</summary>
    public class DockDiagnosticResult
    {
        /// <summary>The metadata of the dock result datatype.</summary>
        public DatatypeMetadata Metadata { get; } = new DatatypeMetadata(new Guid("3a2e8014-3b7a-4b49-a091-f51fb6675a77"));

        /// <summary>The kind of test.</summary>
        public DockDiagnosticType DiagnosticType { get; set; }

        /// <summary>The test's outcome.</summary>
        public DiagnosticResult OverallResult { get; set; }
    }
}

namespace Torritix.TechHub.Diagnostics.Metadata
{
    /// <summary>Identifies the dock diagnostic.</summary>
    public static class DockDiagnosticInfo
    {
        /// <summary>The dock diagnostic's Guid.</summary>
        public static readonly Guid Guid = new Guid("e2c9013c-b2ae-48cd-b909-3c72edc599b2");
    }

    /// <summary>What the host hands to the dock test.</summary>
    public class DockDiagnosticArguments
    {
        /// <summary>The id of the app's process that asks for the test.</summary>
        public int AppProcessId { get; set; }

        /// <summary>The UI engine that shows the test.</summary>
        public uiEngineServerInterfaces UiEngineInterfaceProxy { get; set; }

        /// <summary>The kind of test to run; the dock has one.</summary>
        public DockDiagnosticType GetDiagnosticType()
        {
            return DockDiagnosticType.Functional;
        }
    }
}

namespace Torritix.TechHub.Common.TelemetryData
{
    /// <summary>A value for one item, with the time it was taken.</summary>
    public class DiagnosticsDatatypeItem<T>
    {
        /// <summary>Holds the value for the item id at the given time.</summary>
        public DiagnosticsDatatypeItem(T value, string itemId, DateTimeOffset time)
        {
            Value = value;
            ItemId = itemId;
            Time = time;
        }

        /// <summary>The value.</summary>
        public T Value { get; }

        /// <summary>The item's id.</summary>
        public string ItemId { get; }

        /// <summary>When the value was taken.</summary>
        public DateTimeOffset Time { get; }
    }
}

namespace Torritix.TechHub.TelemetryData
{
    /// <summary>A dock's device details.</summary>
    public class DockDeviceInfo
    {
        /// <summary>What the device is.</summary>
        public string Description { get; set; }

        /// <summary>The device's id.</summary>
        public string DeviceItemID { get; set; }

        /// <summary>The device's name.</summary>
        public string Name { get; set; }

        /// <summary>What the device can do.</summary>
        public List<string> Capability { get; } = new List<string>();
    }

    /// <summary>One telemetry record, as the host takes it.</summary>
    public class CommodityDataCommonFormat
    {
        /// <summary>The datatype's Guid.</summary>
        public Guid DatatypeGuid { get; set; }

        /// <summary>The item's id.</summary>
        public string ItemId { get; set; }

        /// <summary>The device details as JSON.</summary>
        public string Data { get; set; }

        /// <summary>The flag given with the record.</summary>
        public bool Flag { get; set; }

        /// <summary>The record of the device details for the item id.</summary>
        public static CommodityDataCommonFormat GetCommonType(DatatypeMetadata metadata, object info, string itemId, bool flag)
        {
            return new CommodityDataCommonFormat
            {
                DatatypeGuid = metadata.DatatypeGuid,
                ItemId = itemId,
                Data = JsonSerializer.Serialize(info),
                Flag = flag,
            };
        }
    }
}

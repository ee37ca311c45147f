// Stand-in for the native dock wrapper and the host's helpers over it. The real wrapper talks to the
// docks' hardware; this one reads the docks from the text file that DOCKDIAG_CONFIG names, one dock a
// line as "name,id" with an optional third field, the dock's HID path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix.Common.DiagWrapper;
using Torritix.TechHub.Common.Utilities.Helpers;

namespace Torritix.Common.DiagWrapper
{
    /// <summary>A native diagnostic wrapper.</summary>
    public interface IDiagWrapper
    {
        /// <summary>The devices' configuration text, or null when there is none.</summary>
        string GetConfiguration();
    }
}

namespace Torritix.Common.DiagWrapper.Helper
{
    /// <summary>What a running test reports to its callback.</summary>
    public class RunTestCallbackData
    {
        /// <summary>The test's progress in percent.</summary>
        public int Progress { get; set; }
    }

    /// <summary>Called as a test runs.</summary>
    public delegate void RunTestCallback(RunTestCallbackData data);
}

namespace DockDiag
{
    /// <summary>
    /// The dock wrapper. It reads the file at every call, so every wrapper sees the same docks.
    /// </summary>
    public class DiagWrapper : IDiagWrapper
    {
        /// <inheritdoc/>
        public string GetConfiguration()
        {
            string path = Environment.GetEnvironmentVariable("DOCKDIAG_CONFIG");
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : File.ReadAllText(path);
        }

        /// <summary>Zero when a dock has the given id, else non-zero.</summary>
        public int Enumerate(string dockId, bool flag)
        {
            return FindDock(dockId) != null ? 0 : 1;
        }

        /// <summary>The dock's HID path, or null when its line has none.</summary>
        public string GetHidPath(string dockId)
        {
            string[] fields = FindDock(dockId);
            return fields != null && fields.Length > 2 ? fields[2].Trim() : null;
        }

        private string[] FindDock(string dockId)
        {
            return (GetConfiguration() ?? string.Empty).Split('\n')
                .Select(line => line.Split(','))
                .FirstOrDefault(fields => fields.Length > 1 && fields[1].Trim() == dockId);
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>Gives the item ids that a wrapper finds.</summary>
    public interface IDiagWrapperHelper
    {
        /// <summary>The ids of the wrapper's devices.</summary>
        List<string> GetValidItemIds();
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    /// <summary>Gives the item ids of a wrapper of type T.</summary>
    public class BaseDiagWrapperHelper<T> : IDiagWrapperHelper where T : IDiagWrapper, new()
    {
        private readonly T _wrapper = new T();

        /// <summary>The id, the second field, of each line of the wrapper's configuration.</summary>
        public List<string> GetValidItemIds()
        {
            return (_wrapper.GetConfiguration() ?? string.Empty).Split('\n')
                .Select(line => line.Split(','))
                .Where(fields => fields.Length > 1)
                .Select(fields => fields[1].Trim())
                .ToList();
        }
    }
}

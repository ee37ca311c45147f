// The example host: it does the diagnostics host's part, loading the dock plug-in by its [Plugin]
// class and calling its jobs, with the UI engine's stand-in answered on the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.TelemetryData;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.Diagnostics.Metadata;
using UIEngine;

namespace Torritix.TechHub.Example
{
    /// <summary>
    /// Runs the plug-in's jobs on the item ids given as arguments, or on every dock when none are.
    /// </summary>
    public static class Program
    {
        /// <summary>Loads the plug-in and runs its jobs.</summary>
        public static async Task Main(string[] args)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DockDiagnostic.dll"));
            Type pluginType = assembly.GetTypes().Single(type => type.GetCustomAttribute<PluginAttribute>() != null);
            var plugin = (BaseDiagnosticPlugin)Activator.CreateInstance(pluginType, new Agent());

            List<string> itemIds = plugin.GetItemIds(DockDiagnosticInfo.Guid);
            Console.WriteLine($"Item ids: {string.Join(", ", itemIds)}");
            foreach (var record in plugin.CollectData(CancellationToken.None))
            {
                Console.WriteLine($"Telemetry {record.ItemId}: {record.Data}");
            }

            int processId = Environment.ProcessId;
            Console.WriteLine($"Dock test supported for process {processId}: {plugin.IsCommodityDiagnosticsSupported(processId)}");

            MethodInfo diagnostic = pluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(method => method.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
            var arguments = new DockDiagnosticArguments
            {
                AppProcessId = processId,
                UiEngineInterfaceProxy = new TextUiEngine(Console.In, Console.Out),
            };
            var run = (Task<List<DiagnosticsDatatypeItem<DockDiagnosticResult>>>)diagnostic.Invoke(plugin,
                new object[] { args.Length > 0 ? args.ToList() : itemIds, arguments, new ConsoleProgress(), CancellationToken.None });
            foreach (var item in await run)
            {
                Console.WriteLine($"Result {item.ItemId}: {(item.Value.OverallResult.Result ? "passed" : "failed")} ({item.Value.OverallResult.ResultString})");
            }
        }

        private sealed class Agent : IAgent
        {
        }

        // Prints each update as it is reported; Progress<T> would post it later.
        private sealed class ConsoleProgress : IProgress<ProgressUpdate>
        {
            public void Report(ProgressUpdate update)
            {
                Console.WriteLine($"Progress {update.DeviceId}: {update.Result}, test {update.Progress}%, overall {update.OverallProgress}%");
            }
        }
    }
}

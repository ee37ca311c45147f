/*
 * Plays the host's part for the tests. PluginHost builds the plug-in and runs its diagnostic with
 * scripted answers, Updates records the progress that the plug-in reports, and ChildProcess
 * supplies a process whose environment decides whether the plug-in sees a remote session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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

namespace Torritix.TechHub.Plugins.Tests
{
    /// <summary>
    /// Does the host's part: creates the plug-in from its [Plugin] class and runs its diagnostic method.
    /// </summary>
    internal static class PluginHost
    {
        /// <summary>
        /// Single throws unless exactly one type in DockDiagnostic.dll carries [Plugin], and that
        /// type needs a constructor that takes an IAgent.
        /// </summary>
        public static BaseDiagnosticPlugin CreatePlugin()
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DockDiagnostic.dll"));
            Type pluginType = assembly.GetTypes().Single(type => type.GetCustomAttribute<PluginAttribute>() != null);
            return (BaseDiagnosticPlugin)Activator.CreateInstance(pluginType, new Agent());
        }

        /// <summary>
        /// Each line of answers is one reply to the text UI engine, and the end of the answers
        /// reads as Aborted. The task is returned unawaited so that the caller can cancel it
        /// mid-run.
        /// </summary>
        public static Task<List<DiagnosticsDatatypeItem<DockDiagnosticResult>>> RunDockDiagAsync(BaseDiagnosticPlugin plugin, List<string> itemIds,
            int appProcessId, string answers, TextWriter output, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken = default)
        {
            // Non-public methods are searched too, and exactly one may carry [DiagnosticMethod].
            MethodInfo diagnostic = plugin.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(method => method.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
            var arguments = new DockDiagnosticArguments
            {
                AppProcessId = appProcessId,
                UiEngineInterfaceProxy = new TextUiEngine(new StringReader(answers), output),
            };
            // The arguments must match the method's parameters in this order, or Invoke throws.
            return (Task<List<DiagnosticsDatatypeItem<DockDiagnosticResult>>>)diagnostic.Invoke(plugin,
                new object[] { itemIds, arguments, progress, cancellationToken });
        }

        private sealed class Agent : IAgent
        {
        }
    }

    /// <summary>
    /// Keeps every progress update in the order reported.
    /// </summary>
    internal sealed class Updates : IProgress<ProgressUpdate>
    {
        /// <summary>
        /// Report adds each update synchronously, so the list keeps the order in which the plug-in
        /// reported them.
        /// </summary>
        public List<ProgressUpdate> All { get; } = new List<ProgressUpdate>();

        public void Report(ProgressUpdate value) => All.Add(value);
    }

    /// <summary>
    /// A child process, started with or without SSH_CONNECTION whatever this process holds, killed
    /// when disposed.
    /// </summary>
    internal sealed class ChildProcess : IDisposable
    {
        private readonly Process _process;

        public ChildProcess(bool remote)
        {
            // sleep keeps the child alive for 60 seconds, long enough for a test to read its /proc
            // environment.
            var startInfo = new ProcessStartInfo("sleep", "60");
            // The environment starts as a copy of this process's, so an inherited SSH_CONNECTION
            // is removed first.
            startInfo.Environment.Remove("SSH_CONNECTION");
            if (remote)
            {
                // RDPHelper checks only the SSH_CONNECTION= prefix.
                startInfo.Environment["SSH_CONNECTION"] = "127.0.0.1 50000 127.0.0.1 22";
            }

            _process = Process.Start(startInfo);
        }

        public int Id => _process.Id;

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}

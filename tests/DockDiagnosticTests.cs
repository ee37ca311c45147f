/*
 * Tests the dock plug-in through the host's reflection path, on a dock list written to a temporary
 * file that DOCKDIAG_CONFIG names. xunit makes a new instance per test, so the constructor sets up
 * each test's list and Dispose removes it. The diagnostic tests feed scripted answers to the text
 * UI engine and check the results, the progress updates and the prompts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.Sdk.Metadata;
using Xunit;

namespace Torritix.TechHub.Plugins.Tests
{
    /// <summary>The dock list, telemetry and dock test, on a dock list of the test's own.</summary>
    // Every test that sets DOCKDIAG_CONFIG stays in this class: xunit runs classes in parallel.
    public class DockDiagnosticTests : IDisposable
    {
        /// <summary>
        /// The HID path hid#vid_17ef&amp;pid_a396, upper-cased and prefixed with Dock_.
        /// </summary>
        private const string HidKey = "Dock_HID#VID_17EF&PID_A396";
        private readonly string _config = Path.GetTempFileName();
        private readonly ChildProcess _localApp = new ChildProcess(remote: false);

        public DockDiagnosticTests()
        {
            // The wrapper helpers trim dock-02's leading space. The line without a comma and the
            // empty line after the last newline each have one field, so both are skipped.
            File.WriteAllText(_config, "Desk dock,dock-01,hid#vid_17ef&pid_a396\nTravel dock, dock-02\nnot a dock line\n");
            // The stub wrapper reads the variable and the file at every call, so the plug-in sees
            // this list at once.
            Environment.SetEnvironmentVariable("DOCKDIAG_CONFIG", _config);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DOCKDIAG_CONFIG", null);
            File.Delete(_config);
            _localApp.Dispose();
        }

        [Fact]
        public void GetItemIds_keys_a_dock_by_its_upper_cased_hid_path_else_by_its_id()
        {
            var plugin = PluginHost.CreatePlugin();

            Assert.Equal(new[] { HidKey, "Dock_dock-02" }, plugin.GetItemIds(DockDiagnosticInfo.Guid));
        }

        [Fact]
        public void CollectData_gives_a_record_per_dock_line_and_skips_a_line_without_a_comma()
        {
            var records = PluginHost.CreatePlugin().CollectData(CancellationToken.None);

            Assert.Equal(new[] { HidKey, "Dock_dock-02" }, records.Select(record => record.ItemId));
            var info = JsonDocument.Parse(records[1].Data).RootElement;
            Assert.Equal("Travel dock", info.GetProperty("Name").GetString());
            Assert.Equal("dock-02", info.GetProperty("DeviceItemID").GetString());
        }

        [Fact]
        public void CollectData_and_GetItemIds_are_empty_without_a_configuration_or_when_cancelled()
        {
            var plugin = PluginHost.CreatePlugin();
            Assert.Empty(plugin.CollectData(new CancellationToken(true)));

            // GetConfiguration now returns null, which the wrapper helpers treat as an empty list.
            Environment.SetEnvironmentVariable("DOCKDIAG_CONFIG", null);

            Assert.Empty(plugin.CollectData(CancellationToken.None));
            Assert.Empty(plugin.GetItemIds(DockDiagnosticInfo.Guid));
        }

        [Fact]
        public async Task RunDockDiagAsync_gives_each_dock_the_result_answered_for_it()
        {
            var plugin = PluginHost.CreatePlugin();
            var updates = new Updates();

            // Pass answers the first dock. The blank line is no answer yet and must be passed
            // over, so Fail E12 answers dock-02.
            var results = await PluginHost.RunDockDiagAsync(plugin, new List<string> { HidKey, "Dock_dock-02" }, _localApp.Id,
                "Pass\n\nFail E12\n", TextWriter.Null, updates);

            Assert.Equal(new[] { HidKey, "Dock_dock-02" }, results.Select(item => item.ItemId));
            Assert.Equal(new[] { true, false }, results.Select(item => item.Value.OverallResult.Result));
            // The run's last update is dock-02's, at overall progress 100.
            Assert.Equal(ResultType.Fail, updates.All.Last().Result);
            Assert.Equal(100, updates.All.Last().OverallProgress);
        }

        [Fact]
        public async Task RunDockDiagAsync_reports_an_unknown_id_as_not_applicable_and_tests_nothing()
        {
            var updates = new Updates();
            var output = new StringWriter();

            // GetItemIds does not list Dock_unknown, so GetDeviceStatus marks it not applicable;
            // the empty output shows that no prompt was written.
            var results = await PluginHost.RunDockDiagAsync(PluginHost.CreatePlugin(), new List<string> { "Dock_unknown" }, _localApp.Id,
                "Pass\n", output, updates);

            Assert.Empty(results);
            var update = Assert.Single(updates.All);
            Assert.Equal(("Dock_unknown", ResultType.NotApplicable), (update.DeviceId, update.Result));
            Assert.Empty(output.ToString());
        }

        [Fact]
        public async Task RunDockDiagAsync_tests_no_dock_for_an_app_in_a_remote_session()
        {
            using var remoteApp = new ChildProcess(remote: true);
            var output = new StringWriter();

            // Here IsCommodityDiagnosticsSupported is false, so GetDeviceStatus marks both docks
            // not applicable.
            var results = await PluginHost.RunDockDiagAsync(PluginHost.CreatePlugin(), new List<string> { HidKey, "Dock_dock-02" }, remoteApp.Id,
                "Pass\nPass\n", output, new Updates());

            Assert.Empty(results);
            Assert.Empty(output.ToString());
        }

        /// <summary>
        /// With no answers, the first read reaches the end of the input and returns Aborted. With a
        /// blank first line there is no answer yet, and the cancellation at 500 ms must come before
        /// the later Pass is read.
        /// </summary>
        [Theory]
        [InlineData("", Timeout.Infinite)]
        [InlineData("\nPass\n", 500)]
        public async Task RunDockDiagAsync_aborts_a_test_when_the_answers_end_or_it_is_cancelled_while_awaiting_one(string answers, int cancelAfterMs)
        {
            using var cancellation = new CancellationTokenSource();
            var run = PluginHost.RunDockDiagAsync(PluginHost.CreatePlugin(), new List<string> { "Dock_dock-02" }, _localApp.Id,
                answers, TextWriter.Null, new Updates(), cancellation.Token);
            // RunDockDiagAsync returns without awaiting, so this cancels a test that is already
            // running; Timeout.Infinite never cancels.
            cancellation.CancelAfter(cancelAfterMs);

            var result = Assert.Single(await run).Value.OverallResult;
            Assert.False(result.Result);
            // GetMappedResultKey lower-cases Aborted into this key.
            Assert.Equal("result.aborted", result.ResultString);
        }
    }

    /// <summary>The remote-session check.</summary>
    public class RemoteSessionTests
    {
        /// <summary>
        /// This test needs no dock list, so it sits outside the class that sets DOCKDIAG_CONFIG.
        /// </summary>
        [Fact]
        public void IsCommodityDiagnosticsSupported_refuses_a_process_in_an_ssh_session()
        {
            var plugin = PluginHost.CreatePlugin();
            using var localApp = new ChildProcess(remote: false);
            using var remoteApp = new ChildProcess(remote: true);

            Assert.True(plugin.IsCommodityDiagnosticsSupported(localApp.Id));
            Assert.False(plugin.IsCommodityDiagnosticsSupported(remoteApp.Id));
        }
    }
}

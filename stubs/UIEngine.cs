// Stand-in for the UI engine, the program that shows a test's screens. This one asks a person on a
// text reader and writer instead.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace UIEngine
{
    /// <summary>The UI engine's calls.</summary>
    public interface uiEngineServerInterfaces
    {
        /// <summary>Opens the named test's screens for the device.</summary>
        Task InvokeUI(string idmName, ushort mode, string deviceId, string parameters, CancellationToken cancellationToken);

        /// <summary>The test's status; empty while there is none yet.</summary>
        Task<string> GetTestStatus();

        /// <summary>The error codes given with the status.</summary>
        Task<string[]> GetTestErrorCodes();
    }

    /// <summary>
    /// Asks a person for each test's outcome. An answer is a line whose first word is the status and
    /// whose further words are error codes; a blank line is no answer yet; the end of the input
    /// aborts the test.
    /// </summary>
    public class TextUiEngine : uiEngineServerInterfaces
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private string[] _errorCodes = Array.Empty<string>();

        /// <summary>Asks on the writer and reads the answers from the reader.</summary>
        public TextUiEngine(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
        }

        /// <inheritdoc/>
        public Task InvokeUI(string idmName, ushort mode, string deviceId, string parameters, CancellationToken cancellationToken)
        {
            _output.WriteLine($"{idmName}: test dock {deviceId}, then answer Pass or Fail (and any error codes):");
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public async Task<string> GetTestStatus()
        {
            string line = await _input.ReadLineAsync();
            if (line == null)
            {
                return "Aborted";
            }

            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            _errorCodes = words.Skip(1).ToArray();
            return words.FirstOrDefault() ?? string.Empty;
        }

        /// <inheritdoc/>
        public Task<string[]> GetTestErrorCodes()
        {
            return Task.FromResult(_errorCodes);
        }
    }
}

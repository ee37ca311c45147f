// Stand-in for the host's remote-session helper, which asks Windows about a process's session. Here
// an SSH login is the remote session.
using System.IO;
using System.Linq;

namespace Utilities
{
    /// <summary>Tells whether a process runs in a remote session.</summary>
    public static class RDPHelper
    {
        /// <summary>
        /// True when the process's environment holds SSH_CONNECTION; false when it doesn't or there
        /// is no such process.
        /// </summary>
        public static bool IsRemoteSession(int processId)
        {
            string path = $"/proc/{processId}/environ";
            if (!File.Exists(path))
            {
                return false;
            }

            return File.ReadAllText(path).Split('\0').Any(entry => entry.StartsWith("SSH_CONNECTION="));
        }
    }
}

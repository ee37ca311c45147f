// Stand-in for the host SDK's logging: the log interface, the host's log, which writes to standard
// error, and the base class that takes a log.
using System;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    /// <summary>A log whose calls return the log, so that they chain.</summary>
    public interface IDtpLog
    {
        /// <summary>Writes a verbose line.</summary>
        IDtpLog Verbose(string message);

        /// <summary>Writes a debug line.</summary>
        IDtpLog Debug(string message);

        /// <summary>Writes a debug line with the exception.</summary>
        IDtpLog Debug(Exception exception, string message);

        /// <summary>Writes an information line.</summary>
        IDtpLog Info(string message);

        /// <summary>Writes an error line.</summary>
        IDtpLog Error(string message);
    }

    /// <summary>The host's log: each line, with its level and log id, goes to standard error.</summary>
    public class DtpLog : IDtpLog
    {
        private readonly string _logId;

        /// <summary>Creates the log for the given log id.</summary>
        public DtpLog(string logId)
        {
            _logId = logId;
        }

        /// <inheritdoc/>
        public IDtpLog Verbose(string message) => Write("VERBOSE", message);

        /// <inheritdoc/>
        public IDtpLog Debug(string message) => Write("DEBUG", message);

        /// <inheritdoc/>
        public IDtpLog Debug(Exception exception, string message) => Write("DEBUG", $"{message}: {exception}");

        /// <inheritdoc/>
        public IDtpLog Info(string message) => Write("INFO", message);

        /// <inheritdoc/>
        public IDtpLog Error(string message) => Write("ERROR", message);

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"[{level}] {_logId}: {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities
{
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    /// <summary>The host's base class for classes that take a log.</summary>
    public class DebugExProperty
    {
        /// <summary>Takes the log that the derived class writes to.</summary>
        public DebugExProperty(IDtpLog log)
        {
        }
    }
}

using System;
using System.Threading.Tasks;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.System.RemoteLogging;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.System.Logging
{
    /// <summary>
    /// Logger that sends entries as MessageLoggedEvent through its factory, limited by a level that
    /// the remote side can change.
    /// </summary>
    public class RemoteLogger : LoggerBase
    {
        private const int MAX_CHARACTERS_OF_STACK_TRACE_TO_TRANSMIT = 4000;
        private readonly RemoteLoggerFactory _remoteLoggerFactory;
        private LogLevel _logLevel;

        /// <summary>
        /// Gets the log level.
        /// </summary>
        /// <value>
        /// The log level.
        /// </value>
        public override LogLevel LogLevel => _logLevel;

        /// <summary>
        /// Gets the name of the logger.
        /// </summary>
        /// <value>
        /// The name of the logger.
        /// </value>
        internal string LoggerName { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteLogger"/> class.
        /// </summary>
        /// <param name="loggerName">Name of the logger.</param>
        /// <param name="logLevel">The log level.</param>
        /// <param name="remoteLoggerFactory">The remote logging factory.</param>
        public RemoteLogger(string loggerName, LogLevel logLevel, RemoteLoggerFactory remoteLoggerFactory) : base(logLevel)
        {
            LoggerName = loggerName;
            _remoteLoggerFactory = remoteLoggerFactory;
            // Starts at None whatever logLevel was passed, so nothing is sent until SetLogLevel
            // raises the level.
            _logLevel = LogLevel.None;
        }

        /// <summary>
        /// Sets the log level.
        /// </summary>
        /// <param name="logLevel">The log level.</param>
        public void SetLogLevel(LogLevel logLevel)
        {
            _logLevel = logLevel;
        }

        /// <summary>
        /// Writes a log entry.
        /// </summary>
        /// <param name="logLevel">The log level.</param>
        /// <param name="logMessage">The log message.</param>
        public override void WriteLog(LogLevel logLevel, string logMessage)
        {
            WriteLog(logLevel, null, logMessage);
        }

        /// <summary>
        /// Writes a log entry.
        /// </summary>
        /// <param name="logLevel">The log level.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="logMessage">The log message.</param>
        public override async void WriteLog(LogLevel logLevel, Exception exception, string logMessage)
        {
            if (logMessage == null)
            {
                throw new ArgumentNullException(nameof(logMessage));
            }

            // Sends only when the level is set (not None) and the entry is at least as severe as
            // that level.
            if ((LogLevel <= logLevel) && (LogLevel != LogLevel.None))
            {
                string stackTrace = exception?.StackTrace;

                // Stack traces longer than 4000 characters are cut to the first 4000, keeping each
                // event bounded. A 6000-character trace is sent as 4000.
                if (stackTrace?.Length > MAX_CHARACTERS_OF_STACK_TRACE_TO_TRANSMIT)
                {
                    stackTrace = stackTrace.Remove(MAX_CHARACTERS_OF_STACK_TRACE_TO_TRANSMIT);
                }

                // Async void, so a failed send is caught here and the entry dropped; logging the
                // failure would only go to the same channel again.
                try
                {
                    await _remoteLoggerFactory.SendAsync(new MessageLoggedEvent(LoggerName, logLevel, logMessage, exception?.Message,
                        stackTrace)).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}

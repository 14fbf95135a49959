using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JetBrains.Annotations;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Domain.System.RemoteLogging;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.System.Logging
{
    /// <seealso cref="IDisposable" />
    public sealed class RemoteLoggerFactory : ILoggerFactory, IDisposable
    {
        /// <summary>
        /// Ordinal keys make logger names case-sensitive, which matches the filters below. Each
        /// name maps to one shared RemoteLogger.
        /// </summary>
        private readonly ConcurrentDictionary<string, RemoteLogger> _loggers = new ConcurrentDictionary<string, RemoteLogger>(StringComparer.Ordinal);
        private readonly LogLevel _logLevel;
        private IRemoteChannelPeripheralRouter _remoteChannelPeripheralRouter;
        private ICommandDispatcher _dispatcher;
        [CanBeNull]
        private IEnumerable<RemoteLoggingParameter> _remoteLoggingParameters;
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteLoggerFactory" /> class.
        /// </summary>
        /// <param name="logLevel">The log level.</param>
        public RemoteLoggerFactory(LogLevel logLevel)
        {
            _logLevel = logLevel;
        }

        /// <summary>
        /// Creates the logger.
        /// </summary>
        /// <param name="loggerName">Name of the logger.</param>
        public ILogger CreateLogger(string loggerName)
        {
            // The factory delegate can run more than once under contention, but only one instance
            // is stored. New loggers pick up the filters already configured.
            return _loggers.GetOrAdd(loggerName, name =>
            {
                var logger = new RemoteLogger(name, _logLevel, this);
                UpdateLoggerWithLogLevel(logger);
                return logger;
            });
        }

        /// <summary>
        /// Initializes the remote communication.
        /// </summary>
        /// <param name="dispatcher">The commandDispatcher.</param>
        /// <param name="remoteChannelPeripheralRouter">Peripheral - The remote channel peripheral router</param>
        /// <exception cref="InvalidOperationException">Already initialized</exception>
        public void Initialize(ICommandDispatcher dispatcher, IRemoteChannelPeripheralRouter remoteChannelPeripheralRouter)
        {
            // Only one initialization is allowed; a second call throws even when it passes the
            // same objects.
            if ((_remoteChannelPeripheralRouter != null)
                || (_dispatcher != null))
            {
                throw new InvalidOperationException($"Unable to initialized {nameof(RemoteLoggerFactory)}. Already initialized");
            }

            _remoteChannelPeripheralRouter = remoteChannelPeripheralRouter ?? throw new ArgumentNullException(nameof(remoteChannelPeripheralRouter));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _dispatcher.RegisterListener<ConfigureRemoteLoggingCommand>(ConfigureRemoteLoggingForAllLoggers);
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="messageLoggedEvent">The message logged event.</param>
        public Task SendAsync(MessageLoggedEvent messageLoggedEvent)
        {
            if (_remoteChannelPeripheralRouter != null)
            {
                // Before Initialize, and after Dispose, events are dropped and the returned task
                // completes empty.
                return _remoteChannelPeripheralRouter.SendAsync(messageLoggedEvent);
            }
            return Task.Run((() => { }));
        }

        /// <summary>
        /// Configure remote logging for all instanciated loggers.
        /// </summary>
        /// <param name="command">Configure remote logging command.</param>
        private Task<ResponseBase> ConfigureRemoteLoggingForAllLoggers(ConfigureRemoteLoggingCommand command)
        {
            // Every logger is first set to None, so a logger that no longer matches any filter
            // stops sending.
            foreach (var logger in _loggers.Values)
            {
                logger.SetLogLevel(LogLevel.None);
            }

            // Kept so that loggers created later are filtered the same way.
            _remoteLoggingParameters = command.RemoteLoggingParameters;

            foreach (var logger in _loggers.Values)
            {
                UpdateLoggerWithLogLevel(logger);
            }

            return Task.FromResult((ResponseBase)new ConfigureRemoteLoggingResponse { Id = command.Id });
        }

        /// <summary>
        /// Updates the logger with log level.
        /// </summary>
        /// <param name="logger">The logger.</param>
        private void UpdateLoggerWithLogLevel(RemoteLogger logger)
        {
            // With no configuration yet received, loggers stay at None.
            if (_remoteLoggingParameters == null)
            {
                return;
            }

            // Filters are applied in order and a later match overrides an earlier one. "Ble*"
            // matches "BleProxy"; "A?" matches "AB" but not "ABC".
            foreach (var remoteLoggingParameter in _remoteLoggingParameters)
            {
                // The name is escaped first, then only the escaped * and ? become wildcards, so
                // other regex characters match literally. The 1-second timeout bounds each match.
                var regex = new Regex(
                    "^" + Regex.Escape(remoteLoggingParameter.LoggerNameFilter)
                          .Replace("\\*", ".*")
                          .Replace("\\?", ".") + "$",
                    RegexOptions.None, TimeSpan.FromSeconds(1));

                if (regex.IsMatch(logger.LoggerName))
                {
                    logger.SetLogLevel(remoteLoggingParameter.LogLevel);
                }
            }
        }


        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Before Initialize there is no dispatcher and no listener to remove.
            if (!_disposed)
            {
                _dispatcher?.UnregisterListener<ConfigureRemoteLoggingCommand>(ConfigureRemoteLoggingForAllLoggers);
                _dispatcher = null;
                _remoteChannelPeripheralRouter = null;
                _disposed = true;
            }
        }
    }
}

// Stand-in for the logging library (namespace CyveZo.XPlatform.Logging), which cannot be had here:
// the members the peripheral calls, doing the real work.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyveZo.XPlatform.Logging
{
    /// <summary>
    /// Severity of a log entry; None logs nothing.
    /// </summary>
    public enum LogLevel
    {
        None,
        Trace,
        Debug,
        Info,
        Warn,
        Error
    }

    public interface ILogger
    {
        LogLevel LogLevel { get; }
        bool IsTraceEnabled { get; }
        void Trace(string message);
        void Debug(string message);
        void Warn(string message);
        void Warn(Exception exception, string message);
        void Error(string message);
        void Error(Exception exception, string message);
        void WriteLog(LogLevel logLevel, string logMessage);
        void WriteLog(LogLevel logLevel, Exception exception, string logMessage);
    }

    public interface ILoggerFactory
    {
        ILogger CreateLogger(string name);
    }

    /// <summary>
    /// Base of the loggers: the level helpers hand every entry to WriteLog, which decides what to keep.
    /// </summary>
    public abstract class LoggerBase : ILogger
    {
        protected LoggerBase(LogLevel logLevel)
        {
            LogLevel = logLevel;
        }

        public virtual LogLevel LogLevel { get; }

        public bool IsTraceEnabled => LogLevel != LogLevel.None && LogLevel <= LogLevel.Trace;

        public void Trace(string message) => WriteLog(LogLevel.Trace, message);

        public void Debug(string message) => WriteLog(LogLevel.Debug, message);

        public void Warn(string message) => WriteLog(LogLevel.Warn, message);

        public void Warn(Exception exception, string message) => WriteLog(LogLevel.Warn, exception, message);

        public void Error(string message) => WriteLog(LogLevel.Error, message);

        public void Error(Exception exception, string message) => WriteLog(LogLevel.Error, exception, message);

        public abstract void WriteLog(LogLevel logLevel, string logMessage);

        public abstract void WriteLog(LogLevel logLevel, Exception exception, string logMessage);
    }

    /// <summary>
    /// Creates loggers that drop every entry.
    /// </summary>
    public class NullLoggerFactory : ILoggerFactory
    {
        public ILogger CreateLogger(string name) => new NullLogger();

        private sealed class NullLogger : LoggerBase
        {
            public NullLogger() : base(LogLevel.None)
            {
            }

            public override void WriteLog(LogLevel logLevel, string logMessage)
            {
            }

            public override void WriteLog(LogLevel logLevel, Exception exception, string logMessage)
            {
            }
        }
    }

    /// <summary>
    /// Creates loggers that write every entry to a logger of the same name from each added factory.
    /// </summary>
    public class MultiLoggerFactory : ILoggerFactory
    {
        private readonly List<ILoggerFactory> _factories = new List<ILoggerFactory>();

        public void Add(ILoggerFactory factory)
        {
            _factories.Add(factory ?? throw new ArgumentNullException(nameof(factory)));
        }

        public ILogger CreateLogger(string name) => new MultiLogger(_factories.Select(f => f.CreateLogger(name)).ToList());

        private sealed class MultiLogger : LoggerBase
        {
            private readonly IList<ILogger> _loggers;

            public MultiLogger(IList<ILogger> loggers) : base(LogLevel.None)
            {
                _loggers = loggers;
            }

            /// <summary>
            /// The lowest level any of the loggers keeps, or None when none keeps anything.
            /// </summary>
            public override LogLevel LogLevel =>
                _loggers.Select(l => l.LogLevel).Where(l => l != LogLevel.None).DefaultIfEmpty(LogLevel.None).Min();

            public override void WriteLog(LogLevel logLevel, string logMessage)
            {
                foreach (var logger in _loggers)
                {
                    logger.WriteLog(logLevel, logMessage);
                }
            }

            public override void WriteLog(LogLevel logLevel, Exception exception, string logMessage)
            {
                foreach (var logger in _loggers)
                {
                    logger.WriteLog(logLevel, exception, logMessage);
                }
            }
        }
    }
}

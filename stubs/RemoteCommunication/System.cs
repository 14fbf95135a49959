// Stand-in for the remote communication domain library (namespace
// CyveZo.XPlatform.RemoteCommunication.Domain.System and its ProtocolVersion and RemoteLogging
// namespaces), which cannot be had here: the router base, the settings and the system messages.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Contracts;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Utility;

namespace CyveZo.XPlatform.RemoteCommunication.Domain.System
{
    public interface ISystemSettings
    {
        bool SerializerFormatIndented { get; }
        TimeSpan PacketQueueCheckFrequency { get; }
        TimeSpan PacketQueueTimeOut { get; }
    }

    public enum RemoteCommunicationSystemState
    {
        Uninitialized,
        Initializing,
        Active,
        Resetting,
        Faulted
    }

    /// <summary>
    /// Listens to a channel, turns each received text into a command root for the derived router,
    /// and sends roots numbered and serialized.
    /// </summary>
    public abstract class RemoteChannelRouterBase : IDisposable
    {
        private readonly IRemoteChannel _channel;
        private readonly IRemoteCommunicationSerializer _serializer;
        private readonly ISystemSettings _settings;

        protected RemoteChannelRouterBase(IRemoteChannel channel, IRemoteCommunicationSerializer serializer, ISystemSettings settings, ILogger logger)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _channel.MessageReceived += OnMessageReceived;
        }

        public RemoteCommunicationSystemState State { get; protected set; }

        protected ILogger Logger { get; }

        protected DispatchStrategy DispatchStrategy { get; set; }

        public abstract Task InitializeAsync();

        public abstract Task BeginResetAsync();

        public abstract Task EndResetAsync();

        /// <summary>
        /// Numbers, serializes and sends the root. Logs nothing, as a forwarded log message passes
        /// here too.
        /// </summary>
        public Task SendAsync(CommandRoot root)
        {
            DispatchStrategy.AssignSequenceNumber(root);
            return _channel.SendAsync(_serializer.Serialize(root, _settings.SerializerFormatIndented));
        }

        protected abstract Task OnCommandRootReceived(CommandRoot root);

        protected abstract Task ProcessPacket(CommandRoot root);

        internal abstract Task<IEnumerable<ResponseBase>> ProcessPacket(DispatchItem package);

        /// <summary>
        /// An unnumbered root is processed at once; a numbered one is ordered by the dispatch strategy.
        /// </summary>
        protected Task ProcessRawCommandRoot(CommandRoot root)
        {
            if (root.SequenceNo == 0)
            {
                return ProcessPacket(root);
            }

            DispatchStrategy.QueueCommandRoot(root);
            return Task.CompletedTask;
        }

        protected void LogPerformance(CommandBase command, Guid id, TimeSpan duration)
        {
            Logger.Debug($"{command.CommandType.Name} with id {id} took {duration.TotalMilliseconds} ms");
        }

        public void Dispose()
        {
            _channel.MessageReceived -= OnMessageReceived;
            DispatchStrategy?.Dispose();
        }

        private async void OnMessageReceived(object sender, string text)
        {
            CommandRoot root;
            try
            {
                root = _serializer.Deserialize(text);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Unable to read received message: {ex.Message}");
                return;
            }

            try
            {
                await OnCommandRootReceived(root).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error processing received root: {ex.Message}");
            }
        }
    }
}

namespace CyveZo.XPlatform.RemoteCommunication.Domain.System.ProtocolVersion
{
    /// <summary>
    /// A range of protocol versions, printed as min-max.
    /// </summary>
    public class ProtocolVersionInfo
    {
        public ProtocolVersionInfo(int minimumVersion, int maximumVersion)
        {
            MinimumVersion = minimumVersion;
            MaximumVersion = maximumVersion;
        }

        public int MinimumVersion { get; }
        public int MaximumVersion { get; }

        public override string ToString() => $"{MinimumVersion}-{MaximumVersion}";
    }

    public static class SupportedProtocolVersion
    {
        public static ProtocolVersionInfo ProtocolVersion { get; } = new ProtocolVersionInfo(1, 10);
    }

    public class GetSupportedProtocolVersionsCommand : CommandBase
    {
        public ProtocolVersionInfo Versions { get; set; }

        protected override MessageOwner Owner => MessageOwner.PeripheralInternalCommand;
    }

    public class GetSupportedProtocolVersionsResponse : ResponseBase
    {
        public GetSupportedProtocolVersionsResponse()
        {
        }

        public GetSupportedProtocolVersionsResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public ProtocolVersionInfo Versions { get; set; }
    }
}

namespace CyveZo.XPlatform.RemoteCommunication.Domain.System.RemoteLogging
{
    /// <summary>
    /// Loggers whose names match the filter (* and ? as wildcards) send entries from this level up.
    /// </summary>
    public class RemoteLoggingParameter
    {
        public string LoggerNameFilter { get; set; }
        public LogLevel LogLevel { get; set; }
    }

    public class ConfigureRemoteLoggingCommand : CommandBase
    {
        public RemoteLoggingParameter[] RemoteLoggingParameters { get; set; }

        protected override MessageOwner Owner => MessageOwner.PeripheralInternalCommand;
    }

    public class ConfigureRemoteLoggingResponse : ResponseBase
    {
        public ConfigureRemoteLoggingResponse()
        {
        }

        public ConfigureRemoteLoggingResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }
    }

    public class MessageLoggedEvent : EventBase
    {
        public MessageLoggedEvent(string loggerName, LogLevel logLevel, string message, string exceptionMessage, string stackTrace)
        {
            LoggerName = loggerName;
            LogLevel = logLevel;
            Message = message;
            ExceptionMessage = exceptionMessage;
            StackTrace = stackTrace;
        }

        public string LoggerName { get; }
        public LogLevel LogLevel { get; }
        public string Message { get; }
        public string ExceptionMessage { get; }
        public string StackTrace { get; }

        protected override MessageOwner Owner => MessageOwner.PeripheralInternalCommand;
    }
}

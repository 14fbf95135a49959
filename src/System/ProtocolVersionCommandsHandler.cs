/*
 * Answers supported-protocol-version queries for the peripheral: the constructor registers a
 * handler for GetSupportedProtocolVersionsCommand with the command dispatcher, and Dispose removes
 * that same handler. The handler either echoes the caller's version range or replies with the
 * peripheral's own minimum and maximum, and it turns any exception into an error response carrying
 * the command id.
 */
using System;
using System.Threading.Tasks;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Domain.System.ProtocolVersion;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.System
{
    internal class ProtocolVersionCommandsHandler : IDisposable
    {
        private readonly ILogger _logger;
        private readonly ICommandDispatcher _commandDispatcher;

        public ProtocolVersionCommandsHandler(ICommandDispatcher commandDispatcher, ILoggerFactory loggerFactory)
        {
            _commandDispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
            // A null factory gets a null-factory logger instead of an exception, so _logger is
            // never null in the handler.
            _logger = loggerFactory == null
                ? new NullLoggerFactory().CreateLogger(nameof(ProtocolVersionCommandsHandler))
                : loggerFactory.CreateLogger(nameof(ProtocolVersionCommandsHandler));

            // The handler is registered from the constructor, so it answers commands as soon as
            // the object exists, until Dispose is called.
            _commandDispatcher.RegisterListener<GetSupportedProtocolVersionsCommand>(GetSupportedProtocolVersions);
        }

        public void Dispose()
        {
            _commandDispatcher.UnregisterListener<GetSupportedProtocolVersionsCommand>(GetSupportedProtocolVersions);
        }

        private async Task<ResponseBase> GetSupportedProtocolVersions(GetSupportedProtocolVersionsCommand command)
        {
            try
            {
                _logger.Debug($"Asked for supported protocol versions.{Environment.NewLine}" +
                              $", Peripheral - Minimum: {SupportedProtocolVersion.ProtocolVersion.MinimumVersion} - Maximum: {SupportedProtocolVersion.ProtocolVersion.MaximumVersion}");

                // Both bounds must pass. Min 2 and max 5 is echoed as 2..5. Min 0 and max 5, or
                // min 2 and max 11, falls through to the peripheral's own range.
                if (
                    (command.Versions.MaximumVersion < 11)
                    && (command.Versions.MinimumVersion > 0))
                {
                    return await Task.FromResult(new GetSupportedProtocolVersionsResponse
                    {
                        Id = command.Id,
                        Versions = command.Versions
                    }).ConfigureAwait(false);
                }

                return await Task.FromResult(new GetSupportedProtocolVersionsResponse
                {
                    Id = command.Id,
                    Versions = new ProtocolVersionInfo(
                        SupportedProtocolVersion.ProtocolVersion.MinimumVersion,
                        SupportedProtocolVersion.ProtocolVersion.MaximumVersion)
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error handling {nameof(GetSupportedProtocolVersionsCommand)} with id {command.Id}: {ex.Message}. Inner exception: {ex.InnerException?.Message}");
                return new GetSupportedProtocolVersionsResponse(ResponseErrors.Error, $"Error handing GetSupportedProtocolVersions command with id {command.Id}") { Id = command.Id };
            }
        }
    }
}

/*
 * Connects one BLE descriptor to a command dispatcher. The constructor registers read and write
 * handlers for that descriptor. Each handler performs the descriptor operation and turns the
 * outcome into a response that carries the command's Id. Dispose removes both registrations.
 * Failures never escape a handler: an authentication failure becomes an InsufficientAuthentication
 * response, and any other exception becomes an ExceptionError response.
 */
using System;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Ble.Contracts.Exceptions;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDescriptor;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Peripheral.Extensions;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Ble
{
    internal class ProxyBleDescriptor : IDisposable
    {
        private readonly IBleDescriptor _bleDescriptor;
        private readonly ICommandDispatcher _commandDispatcher;
        private readonly ILogger _logger;
        private bool _disposed;

        public ProxyBleDescriptor(IBleDescriptor descriptor, ICommandDispatcher commandDispatcher, ILoggerFactory loggerFactory)
        {
            _bleDescriptor = descriptor;
            _commandDispatcher = commandDispatcher;
            // A null factory falls back to NullLoggerFactory, so _logger is never null and the
            // handlers can log without checks.
            _logger = (loggerFactory ?? new NullLoggerFactory()).CreateLogger("ProxyBleDescriptor");

            // The dispatcher can call these handlers as soon as construction finishes, because
            // registration happens here. Dispose unregisters the same method groups with the same
            // descriptor.
            _commandDispatcher.RegisterDescriptorListener<ReadDescriptorCommand>(_bleDescriptor, ReadDescriptor);
            _commandDispatcher.RegisterDescriptorListener<WriteDescriptorCommand>(_bleDescriptor, WriteDescriptor);
        }

        private async Task<ResponseBase> WriteDescriptor(WriteDescriptorCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);
            try
            {
                // The value and the write-without-response flag are passed straight from the
                // command parameters to the descriptor.
                await _bleDescriptor.Write(command.Parameters.Value, command.Parameters.WriteWithoutResponse).ConfigureAwait(false);
                var response = new WriteDescriptorResponse
                {
                    Id = command.Id,
                };
                return response;
            }
            catch (InsufficientAuthenticationException e)
            {
                // This catch must stay ahead of the general Exception catch. Otherwise
                // authentication failures would be reported as ExceptionError instead of
                // InsufficientAuthentication.
                _logger.Warn(e, $"Unable to write Characteristics: Insufficient-Authentication. id: {command.Id}.");
                var response = new WriteDescriptorResponse(ResponseErrors.InsufficientAuthentication, $"Unable to write Descriptor: Insufficient-Authentication. id: {command.Id}.")
                {
                    Id = command.Id
                };
                return response;
            }
            catch (Exception e)
            {
                // Any other failure is logged as an error, and its message is copied into the
                // response text.
                _logger.Error(e, $"Error handing WriteDescriptor Command with id {command.Id}: {e.Message}.");
                var response = new WriteDescriptorResponse(ResponseErrors.ExceptionError, $"Error handing WriteDescriptor command with id {command.Id} {e.Message}")
                {
                    Id = command.Id
                };
                return response;
            }
        }

        private async Task<ResponseBase> ReadDescriptor(ReadDescriptorCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);
            try
            {
                // Only a successful read sets Value. The error responses below carry just the Id,
                // an error code and a message.
                var value = await _bleDescriptor.Read().ConfigureAwait(false);
                var response = new ReadDescriptorResponse
                {
                    Id = command.Id,
                    Value = value
                };
                return response;
            }
            catch (InsufficientAuthenticationException e)
            {
                _logger.Warn(e, $"Unable to read Characteristics: Insufficient-Authentication. id: {command.Id}.");
                var response = new ReadDescriptorResponse(ResponseErrors.InsufficientAuthentication, $"Unable to read Characteristics: Insufficient-Authentication. id: {command.Id}.")
                {
                    Id = command.Id
                };
                return response;
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Exception occurred while handling ReadDescriptor command with id {command.Id}: {e.Message}");
                var response = new ReadDescriptorResponse(ResponseErrors.ExceptionError, $"Error handing ReadDescriptor command with id {command.Id} {e.Message}")
                {
                    Id = command.Id
                };
                return response;
            }
        }

        public void Dispose()
        {
            // The flag makes Dispose safe to call twice: the second call skips unregistering.
            if (!_disposed)
            {
                _commandDispatcher.UnregisterDescriptorListener<ReadDescriptorCommand>(_bleDescriptor, ReadDescriptor);
                _commandDispatcher.UnregisterDescriptorListener<WriteDescriptorCommand>(_bleDescriptor, WriteDescriptor);
                _disposed = true;
            }
        }
    }
}

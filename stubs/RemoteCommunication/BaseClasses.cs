// Stand-in for the remote communication domain library (namespace
// CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses), which cannot be had here: the message base
// classes and the command root the peripheral uses.
using System;
using System.Collections.Generic;
using System.Linq;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDevice;
using CyveZo.XPlatform.RemoteCommunication.Domain.Utility;
using Newtonsoft.Json;

namespace CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses
{
    /// <summary>
    /// Who a message belongs to: the application, or the peripheral's own system handling.
    /// </summary>
    public enum MessageOwner
    {
        Application,
        PeripheralInternalCommand
    }

    public enum ResponseErrors
    {
        None,
        Error,
        Unknown,
        UnknownError,
        HandleCommandError,
        ExceptionError,
        InternalServerError,
        InsufficientAuthentication,
        InsufficientAuthenticationError
    }

    public enum CommandOrigin
    {
        Central,
        Peripheral
    }

    public sealed class CommandType
    {
        public CommandType(string name, MessageOwner messageOwner)
        {
            Name = name;
            MessageOwner = messageOwner;
        }

        public string Name { get; }
        public MessageOwner MessageOwner { get; }

        public override string ToString() => Name;
    }

    public sealed class EventType
    {
        public EventType(string name, MessageOwner messageOwner)
        {
            Name = name;
            MessageOwner = messageOwner;
        }

        public string Name { get; }
        public MessageOwner MessageOwner { get; }

        public override string ToString() => Name;
    }

    public abstract class CommandBase
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonIgnore]
        public CommandType CommandType => new CommandType(GetType().Name, Owner);

        protected virtual MessageOwner Owner => MessageOwner.Application;
    }

    public abstract class EventBase
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonIgnore]
        public EventType EventType => new EventType(GetType().Name, Owner);

        protected virtual MessageOwner Owner => MessageOwner.Application;
    }

    public abstract class ResponseBase
    {
        protected ResponseBase()
        {
        }

        protected ResponseBase(ResponseErrors error, string errorMessage)
        {
            Error = error;
            ErrorMessage = errorMessage;
        }

        public Guid Id { get; set; }
        public ResponseErrors Error { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// One message of the protocol: the commands, events and responses one side sends at once.
    /// </summary>
    public class CommandRoot
    {
        private List<CommandBase> _commands = new List<CommandBase>();
        private List<EventBase> _events = new List<EventBase>();
        private List<ResponseBase> _responses = new List<ResponseBase>();

        public IList<CommandBase> Commands
        {
            get => _commands;
            set => _commands = value?.ToList() ?? new List<CommandBase>();
        }

        public IList<EventBase> Events
        {
            get => _events;
            set => _events = value?.ToList() ?? new List<EventBase>();
        }

        public IList<ResponseBase> Responses
        {
            get => _responses;
            set => _responses = value?.ToList() ?? new List<ResponseBase>();
        }

        public CommandOrigin Origin { get; set; }

        /// <summary>
        /// Position of the root in its sender's stream; 0 when it is not numbered.
        /// </summary>
        public long SequenceNo { get; set; }

        /// <summary>
        /// One item for each command and event: device commands belong to their device, the
        /// peripheral's own messages to the common queue, the rest are unassigned.
        /// </summary>
        public List<DispatchItem> CreateDispatchItems()
        {
            return Commands.Select(c => new DispatchItem(this, c, c.Id, GetOwner(c is DeviceCommandBase, c.CommandType.MessageOwner)))
                .Concat(Events.Select(e => new DispatchItem(this, e, e.Id, GetOwner(false, e.EventType.MessageOwner))))
                .ToList();
        }

        private static DispatchOwnerType GetOwner(bool isDeviceCommand, MessageOwner owner)
        {
            if (isDeviceCommand)
            {
                return DispatchOwnerType.DeviceIdAssigned;
            }

            return owner == MessageOwner.PeripheralInternalCommand ? DispatchOwnerType.Common : DispatchOwnerType.Unassigned;
        }
    }
}

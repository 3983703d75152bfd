// Stand-in for the processor's RAD driver framework (Crestron.RAD.Common.*), written from the drivers' calls:
// enums, interfaces, the transport base, the protocol base with its send and receive paths, the device base and
// the driver data that the processor loads with each driver (the driver's embedded .json file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace Crestron.RAD.Common.Enums
{
    public enum StandardCommandsEnum
    {
        NotAStandardCommand,
        PowerOn, PowerOff, PowerPoll,
        MuteOn, MuteOff, VolPlus, VolMinus,
        InputPoll,
        Menu, Info, Enter, Select, Back, Home,
        ArrowUp, ArrowDown, ArrowLeft, ArrowRight,
        PageUp, PageDown, ChannelUp, ChannelDown, Guide,
        PlayPause, Stop,
        _0, _1, _2, _3, _4, _5, _6, _7, _8, _9,
        BtnPvrTvBack,
        Route,
        DeviceConnectStatusGetCommand,
        Custom1, CustomTag1, CustomTag3
    }

    public enum CommonCommandGroupType
    {
        Unknown,
        Power, Input, Volume, Mute, Other, Source,
        AudioControl, AudioVideoSwitcher, CssMisc, DevCec, DeviceConnected, DeviceProperties, JsonInTCP,
        KeypadStrings, SetBased, SetPTZPreset, SetText
    }

    public enum CommandPriority { Low, Medium, Normal, High }

    public enum ArrowDirections { Up, Down, Left, Right }

    public enum CommonFeatureSupport { PTZ }

    public enum UserAttributeType { Custom }

    public enum UserAttributeRequiredForConnectionType { None, Before }

    public enum UserAttributeDataType { String, Boolean, Number }
}

namespace Crestron.RAD.Common.Interfaces
{
    /// <summary>A device the processor reaches over the network: it is initialised with an address and a port.</summary>
    public interface ITcp
    {
        void Initialize(IPAddress ipAddress, int port);
        int Port { get; }
    }

    /// <summary>A device that can also be driven over a serial line.</summary>
    public interface ISerial
    {
    }

    /// <summary>A device that talks to a cloud service its code names: it is initialised without an address.</summary>
    public interface ICloudConnected
    {
        void Initialize();
    }
}

namespace Crestron.RAD.Common.Transports
{
    public interface ISerialTransport
    {
        void Start();
        void Stop();
        void Send(string command, object[] parameters);
        void SendMethod(string command, object[] parameters);
    }

    public abstract class ATransportDriver : ISerialTransport
    {
        bool isConnected;

        /// <summary>Received text, handed to the protocol that owns this transport.</summary>
        public Action<string> DataHandler;

        /// <summary>Connection changes, handed to the protocol that owns this transport.</summary>
        public Action<bool> ConnectionChanged = connected => { };

        public bool EnableLogging { get; set; }
        public Action<string> CustomLogger { get; set; }
        public bool EnableRxDebug { get; set; }
        public bool EnableTxDebug { get; set; }
        public bool IsEthernetTransport { get; set; }

        /// <summary>Setting it reports a change of connection to the protocol.</summary>
        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                if (isConnected == value) return;
                isConnected = value;
                ConnectionChanged(value);
            }
        }

        public virtual void Start() { }

        public virtual void Stop() { }

        public abstract void SendMethod(string command, params object[] parameters);

        /// <summary>What the protocol sends: the command and its parameters go to SendMethod unchanged.</summary>
        public void Send(string command, object[] parameters)
        {
            if (EnableTxDebug) Log("TX: " + command);
            SendMethod(command, parameters);
        }

        public void Log(string message)
        {
            if (!EnableLogging) return;
            Processor.Log(CustomLogger, message);
        }
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    public class CommandSet
    {
        public CommandSet(string name, string command, CommonCommandGroupType commandGroup = CommonCommandGroupType.Unknown,
            Action callback = null, bool queueable = false, CommandPriority priority = CommandPriority.Normal,
            StandardCommandsEnum standardCommand = StandardCommandsEnum.NotAStandardCommand)
        {
            Name = name;
            Command = command;
            CommandGroup = commandGroup;
            Priority = priority;
            StandardCommand = standardCommand;
        }

        public string Name { get; private set; }
        public string Command { get; set; }
        public CommonCommandGroupType CommandGroup { get; private set; }
        public CommandPriority Priority { get; private set; }
        public StandardCommandsEnum StandardCommand { get; private set; }
        public object[] Parameters { get; set; }
        public bool CommandPrepared { get; set; }

        /// <summary>A poll of the device's state: the standard poll commands.</summary>
        public bool IsPollingCommand
        {
            get { return StandardCommand == StandardCommandsEnum.PowerPoll || StandardCommand == StandardCommandsEnum.InputPoll; }
        }

        public override string ToString() { return Name + ": " + Command; }
    }

    /// <summary>A response, or the part of the received text that makes one up.</summary>
    public class ValidatedRxData
    {
        public ValidatedRxData(bool ready, string data)
        {
            Ready = ready;
            Data = data;
        }

        public bool Ready { get; set; }
        public string Data { get; set; }
        public bool Ignore { get; set; }
        public CommonCommandGroupType CommandGroup { get; set; }
    }

    /// <summary>What the driver data says about the device's responses.</summary>
    public class DataValidation
    {
        public StandardCommandsEnum[] PowerOnPollingSequence { get; set; }
    }

    public class ResponseValidation
    {
        public ResponseValidation(DataValidation dataValidation)
        {
            DataValidation = dataValidation;
        }

        public DataValidation DataValidation { get; set; }

        /// <summary>By default the whole received text is the response to the last command's group.</summary>
        public virtual ValidatedRxData ValidateResponse(string response, CommonCommandGroupType commandGroup)
        {
            return new ValidatedRxData(true, response) { CommandGroup = commandGroup };
        }
    }

    /// <summary>The driver data the processor loads with a driver: the driver's embedded .json file.</summary>
    public class RootObject
    {
        public CrestronSerialDeviceApi CrestronSerialDeviceApi { get; set; } = new CrestronSerialDeviceApi();
        public List<UserAttribute> UserAttributes { get; set; } = new List<UserAttribute>();
        public SwitcherApi Switcher { get; set; }
        public AVReceiverApi AVReceiver { get; set; }

        internal static RootObject Load(Assembly assembly)
        {
            string text = Processor.DriverDataFile(assembly);
            return text == null ? new RootObject() : JsonConvert.DeserializeObject<RootObject>(text);
        }
    }

    public class CrestronSerialDeviceApi
    {
        public Dictionary<CommonFeatureSupport, bool> DeviceSupport { get; set; } = new Dictionary<CommonFeatureSupport, bool>();
        /// <summary>The device's command text for each standard command.</summary>
        public Dictionary<StandardCommandsEnum, string> StandardCommands { get; set; } = new Dictionary<StandardCommandsEnum, string>();
        /// <summary>The device's command text for each custom command, by name.</summary>
        public Dictionary<string, string> CustomCommands { get; set; } = new Dictionary<string, string>();
        /// <summary>The device's command text for each input it offers, by name.</summary>
        public Dictionary<string, string> Inputs { get; set; } = new Dictionary<string, string>();
        /// <summary>How replies reduce to state, by state name ("Power", "Input").</summary>
        public Dictionary<string, FeedbackValues> Feedback { get; set; } = new Dictionary<string, FeedbackValues>();
        /// <summary>The settings of the serial line, for a serial device.</summary>
        public Interfaces.ComPortSpec ComSpec { get; set; }
    }

    /// <summary>A reply holding Header carries the state as the character after it, named by Values.</summary>
    public class FeedbackValues
    {
        public string Header { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    public class UserAttribute
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public UserAttributeDataType DataType { get; set; }
        public string DefaultValue { get; set; }
    }

    public abstract class ABaseDriverProtocol : IDisposable
    {
        bool isConnected;
        CTimer pollTimer;
        int pollingInterval;
        string received = string.Empty;
        readonly object receiving = new object();
        CommonCommandGroupType lastCommandGroup;

        protected ABaseDriverProtocol(ISerialTransport transport, byte id)
        {
            Transport = transport;
            Id = id;
            ValidatedData = new DataValidation();
            ValidateResponse = ResponseValidator;
            var driver = transport as ATransportDriver;
            if (driver != null)
            {
                driver.DataHandler = rx =>
                {
                    if (driver.EnableRxDebug) Log("RX: " + rx);
                    DataHandler(rx);
                };
                driver.ConnectionChanged = ConnectionChangedEvent;
            }
        }

        public ISerialTransport Transport { get; private set; }
        public byte Id { get; private set; }
        public RootObject DriverData { get; private set; }
        public bool EnableLogging { get; set; }
        public Action<string> CustomLogger { get; set; }
        public DataValidation ValidatedData { get; set; }
        public ResponseValidation ResponseValidation { get; set; }
        public Func<string, CommonCommandGroupType, ValidatedRxData> ValidateResponse { get; set; }

        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                if (isConnected == value) return;
                isConnected = value;
                Processor.Report(this, "Connected", value);
            }
        }

        /// <summary>Hands the driver data to the protocol; the device does this when the protocol is given to it.</summary>
        public virtual void Initialize(object driverData)
        {
            DriverData = driverData as RootObject;
        }

        public void Log(string message)
        {
            if (!EnableLogging) return;
            Processor.Log(CustomLogger, message);
        }

        public virtual void SetUserAttribute(string attributeId, string attributeValue) { }

        public virtual void SetUserAttribute(string attributeId, bool attributeValue) { }

        public virtual void SetUserAttribute(string attributeId, ushort attributeValue) { }

        /// <summary>The command of the driver data for a standard command, or null where the data has none.</summary>
        public CommandSet BuildCommand(StandardCommandsEnum command, CommonCommandGroupType commandGroup, CommandPriority priority)
        {
            string text;
            if (DriverData == null || !DriverData.CrestronSerialDeviceApi.StandardCommands.TryGetValue(command, out text))
            {
                Log("No command in the driver data for " + command);
                return null;
            }
            return new CommandSet(command.ToString(), text, commandGroup, null, false, priority, command);
        }

        public void SendCommand(CommandSet commandSet)
        {
            if (commandSet != null) PrepareStringThenSend(commandSet);
        }

        /// <summary>Sends a standard command of the driver data.</summary>
        protected void SendStandardCommand(StandardCommandsEnum command, CommonCommandGroupType commandGroup)
        {
            SendCommand(BuildCommand(command, commandGroup, CommandPriority.Normal));
        }

        public void SendCustomCommandByName(string name)
        {
            string text;
            if (DriverData == null || !DriverData.CrestronSerialDeviceApi.CustomCommands.TryGetValue(name, out text))
            {
                Log("No custom command in the driver data named " + name);
                return;
            }
            SendCommand(new CommandSet(name, text, CommonCommandGroupType.Other));
        }

        /// <summary>The last step before the transport: the command and its parameters go out unchanged.</summary>
        protected virtual bool PrepareStringThenSend(CommandSet commandSet)
        {
            lastCommandGroup = commandSet.CommandGroup;
            Transport.Send(commandSet.Command, commandSet.Parameters);
            return true;
        }

        /// <summary>Received text, one reply at a time: validated into responses, each handed to ChooseDeconstructMethod.</summary>
        public virtual void DataHandler(string rx)
        {
            lock (receiving)
            {
                received += rx;
                ValidatedRxData response = ValidateResponse(received, lastCommandGroup);
                if (response == null || !response.Ready) return;
                received = string.Empty;
                if (!response.Ignore) ChooseDeconstructMethod(response);
            }
        }

        protected virtual ValidatedRxData ResponseValidator(string response, CommonCommandGroupType commandGroup)
        {
            if (ResponseValidation != null) return ResponseValidation.ValidateResponse(response, commandGroup);
            return new ValidatedRxData(true, response) { CommandGroup = commandGroup };
        }

        protected virtual void ChooseDeconstructMethod(ValidatedRxData response) { }

        protected virtual void ConnectionChangedEvent(bool connection)
        {
            IsConnected = connection;
        }

        /// <summary>Milliseconds between calls of Poll, from when it is set until Dispose; 0 stops polling.</summary>
        public int PollingInterval
        {
            get { return pollingInterval; }
            set
            {
                pollingInterval = value;
                if (pollTimer != null) pollTimer.Dispose();
                pollTimer = value > 0 ? new CTimer(o => Poll(), null, value, value) : null;
            }
        }

        /// <summary>By default the driver data's PowerPoll, where it has one.</summary>
        protected virtual void Poll()
        {
            if (DriverData != null && DriverData.CrestronSerialDeviceApi.StandardCommands.ContainsKey(StandardCommandsEnum.PowerPoll))
                SendStandardCommand(StandardCommandsEnum.PowerPoll, CommonCommandGroupType.Power);
        }

        public virtual void Dispose()
        {
            PollingInterval = 0;
        }
    }

    /// <summary>
    /// What every device type shares: the transport and protocol the driver creates, its driver data and user
    /// attributes, and connecting.
    /// </summary>
    public abstract class ABaseDevice : IDisposable
    {
        ABaseDriverProtocol protocol;
        readonly List<UserAttribute> addedAttributes = new List<UserAttribute>();

        protected ABaseDevice()
        {
            Id = 1;
            InternalEnableLogging = true;
            DriverData = RootObject.Load(GetType().Assembly);
        }

        public byte Id { get; set; }
        public int Port { get; set; }
        public RootObject DriverData { get; private set; }
        public bool InternalEnableLogging { get; set; }
        public Action<string> InternalCustomLogger { get; set; }
        public bool InternalEnableRxDebug { get; set; }
        public bool InternalEnableTxDebug { get; set; }
        public bool Connected { get; set; }
        public ATransportDriver ConnectionTransport { get; set; }

        public ABaseDriverProtocol Protocol
        {
            get { return protocol; }
            set
            {
                protocol = value;
                if (value != null) value.Initialize(DriverData);
            }
        }

        /// <summary>The user attributes of the driver data and those the driver adds.</summary>
        public IEnumerable<UserAttribute> UserAttributes
        {
            get { return DriverData.UserAttributes.Concat(addedAttributes); }
        }

        public void AddUserAttribute(UserAttributeType type, string id, string label, string description, bool persistent,
            UserAttributeRequiredForConnectionType requiredForConnection, UserAttributeDataType dataType, string defaultValue)
        {
            addedAttributes.Add(new UserAttribute { Id = id, Label = label, Description = description, DataType = dataType, DefaultValue = defaultValue });
        }

        public virtual void SetUserAttribute(string attributeId, string attributeValue) { Protocol.SetUserAttribute(attributeId, attributeValue); }

        public virtual void SetUserAttribute(string attributeId, bool attributeValue) { Protocol.SetUserAttribute(attributeId, attributeValue); }

        public virtual void SetUserAttribute(string attributeId, ushort attributeValue) { Protocol.SetUserAttribute(attributeId, attributeValue); }

        public virtual void Connect() { ConnectionTransport.Start(); }

        public virtual void Disconnect() { ConnectionTransport.Stop(); }

        public virtual void Dispose()
        {
            if (protocol != null) protocol.Dispose();
        }
    }
}

/*
 * Exposes a serial-attached drape or lift unit as an extension device by turning programmable
 * operations and DoCommand requests into "fa_<x>" strings that FutureAutomationProtocol sends,
 * while keeping one out/in flag under a single lock. DoCommand and writes to faStateProperty start
 * a thread running TriggerCommand, which maps a command name to a string and a flag change. The
 * operation methods do the same work inline. After every change, enableUnitAtState pushes the
 * tile's enabled state and icon, plus a wait label when disconnected, and commits them. Initialize
 * must run before any command, because it creates the DeviceProtocol that every send, connect and
 * license check casts and uses. The protocol fills InCmd and OutCmd from the "toggle" attribute
 * and calls UpdateStatus on ACK and NAK replies.
 */
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;
using Crestron.SimplSharpPro.CrestronThread;
using System;
using System.Collections.Generic;
using midaLio;

namespace Zenvatix.Oblavo.FutureAutomation
{
    public class FutureAutomationSerial :
        AExtensionDevice,
        ISerialComport
    {
        /// <summary>
        /// Set by Initialize to the same transport that is given to ConnectionTransport and to the
        /// protocol.
        /// </summary>
        private SimplTransport _transport;

        /// <summary>
        /// True after out, preset or memory recalls and false after in or home; it picks the toggle
        /// direction and the icon. Because it starts false, the first toggle sends OutCmd.
        /// </summary>
        private bool _state = false;

        /// <summary>
        /// Held while a command thread or an operation reads or changes _state, so quick toggles and
        /// moves go out one after another.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// Command suffixes used by toggle, written by the protocol's SetUserAttribute. With the
        /// default "out,in", OutCmd is "out" and InCmd is "in". Both are empty when the attribute
        /// has no comma, and toggle then sends nothing.
        /// </summary>
        private string _inCmd;
        private string _outCmd;

        public string InCmd
        {
            get { return _inCmd; }
            set { _inCmd = value; }
        }

        public string OutCmd
        {
            get { return _outCmd; }
            set { _outCmd = value; }
        }

        internal static int DefaultTimeout = 2000;
        internal static int RetryInterval = 100;

        #region Dictionaries, BEGIN/END

        /// <summary>
        /// Holds the three properties created in the constructor, keyed by id; PropertySafe looks
        /// keys up here and logs instead of throwing when one is missing.
        /// </summary>
        private Dictionary<string, IPropertyValue> _propertyDict = new Dictionary<string, IPropertyValue>();

        #endregion

        #region Constructor

        public FutureAutomationSerial()
            : base()
        {
            // The protocol splits this value on the comma: the first part becomes OutCmd and the
            // second becomes InCmd.
            AddUserAttribute(UserAttributeType.Custom, "toggle", "Tile Toggle Commands",
                "Enter the 'Extend' and 'Retract' toggle commands for your device. Separate with a comma.",
                true, UserAttributeRequiredForConnectionType.Before, UserAttributeDataType.String, "out,in");

            // The value is passed unchanged to the license checker's setOfflineKey by the
            // protocol.
            AddUserAttribute(UserAttributeType.Custom, "LicKey", "Offline Key (Optional)",
                "For devices that operate permanently offline. Not required for devices with an Internet connection.",
                true, UserAttributeRequiredForConnectionType.Before, UserAttributeDataType.String, "");

            // faStateProperty is both the shown enabled state and the writable property whose set
            // starts a toggle.
            _propertyDict.Add("faStateProperty", CreateProperty<bool>(new PropertyDefinition("faStateProperty", "faStateProperty", DevicePropertyType.Boolean)));
            _propertyDict.Add("faStateTextProperty", CreateProperty<string>(new PropertyDefinition("faStateTextProperty", "faStateTextProperty", DevicePropertyType.String)));
            _propertyDict.Add("faIconProperty", CreateProperty<string>(new PropertyDefinition("faIconProperty", "faIconProperty", DevicePropertyType.String)));
        }

        #endregion

        #region Public Methods

        #region Regular Methods

        /// <summary>
        /// A choice of "B" sends "fa_b" and marks the unit out. The lock serialises this with
        /// commands running on other threads.
        /// </summary>
        [ProgrammableOperation("^Memory")]
        public void RecallMemory([DisplayAttribute("^MemoryValue")][AvailableValues("A", "B", "C", "D", "E", "F")][Default("A")]string memId)
        {
            lock (_stateLock)
            {
                fireCommand(string.Format("fa_{0}", memId.ToLower()));
                _state = true;
                enableUnitAtState();
            }
        }

        /// <summary>
        /// "Left" sends "fa_left". The flag comparison is case-sensitive against "In", so every
        /// other choice, including Stop, Left and Right, sets _state true.
        /// </summary>
        [ProgrammableOperation("^Move")]
        public void DoMove([AvailableValues("Out", "Stop", "In", "Left", "Right")][Default("Out")][DisplayAttribute("^MoveValue")]string moveId)
        {
            lock (_stateLock)
            {
                fireCommand(string.Format("fa_{0}", moveId.ToLower()));
                _state = moveId != "In";
                enableUnitAtState();
            }
        }

        [ProgrammableOperation("^Preset")]
        public void RecallPreset()
        {
            lock (_stateLock)
            {
                fireCommand("fa_preset");
                _state = true;
                enableUnitAtState();
            }
        }

        [ProgrammableOperation("^Home")]
        public void RecallHome()
        {
            lock (_stateLock)
            {
                fireCommand("fa_home");
                _state = false;
                enableUnitAtState();
            }
        }
        #endregion

        #region ExtensionDevice Overrides
        /// <summary>
        /// SetDriverPropertyValue<T>
        /// </summary>
        /// <param name="propertyKey">IPropertyValue dictionary key corresponding to property to set</param>
        /// <param name="value">Value for the property</param>
        /// <returns></returns>
        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {
            // Any value written to this key starts a toggle on its own thread; the value itself is
            // ignored, and Success returns without waiting for the send.
            if (propertyKey == "faStateProperty")
            {
                new Thread(TriggerCommand, new CommandRequest("toggle", null));
                return new OperationResult(OperationResultCode.Success);
            }
            // Every other key is rejected with an error naming that key.
            return new OperationResult(OperationResultCode.Error, "The property " + propertyKey + " does not exist or is not supported.");
        }

        /// <summary>
        /// Method not implemented
        /// </summary>
        /// <param name="objectId">IPropertyValue object's dictionary key corresponding to object containing the property to update</param>
        /// <param name="propertyKey">IPropertyValue dictionary key corresponding to property to update</param>
        /// <param name="value">New value for the property of the object</param>
        /// <returns></returns>
        protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
        {
            // Properties nested in objects are not handled; every call returns an error.
            return new OperationResult(OperationResultCode.Error, "The property does not exist.");
        }

        /// <summary>
        /// DoCommand
        /// </summary>
        /// <param name="command">Command to execute in driver program</param>
        /// <param name="parameters">Optional command parmeter(s)</param>
        /// <returns></returns>
        protected override IOperationResult DoCommand(string command, string[] parameters)
        {
            // The license is checked before the thread starts, and PrepareStringThenSend checks
            // the key again before each send. The parameters are carried along but TriggerCommand
            // reads only the command name.
            if (((midaLio.FutureAutomationProtocol)this.DeviceProtocol).IsLicensed())
            {
                new Thread(TriggerCommand, new CommandRequest(command, parameters));

                return new OperationResult(OperationResultCode.Success);
            }

            DriverLog.Error("FutureAutomation", "DoCommand", "Cannot process command - license has expired");
            return new OperationResult(OperationResultCode.Error, "License has expired");
        }

        /// <summary>
        /// Connect
        /// </summary>
        public override void Connect()
        {
            // Connected is set before base.Connect. enableUnitAtState then reads
            // DeviceProtocol.IsConnected, so Initialize must already have created the protocol.
            Connected = true;
            base.Connect();

            enableUnitAtState();
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
            Connected = false;
        }
        #endregion

        /// <summary>
        /// Called by the protocol's DataHandler on FA:ACK and FA:NAK lines; it only sets the label
        /// text and does not call Commit itself.
        /// </summary>
        public void UpdateStatus(bool ack)
        {
            PropertySafe.SafeSetProperty(_propertyDict, "faStateTextProperty", ack == true ? "^AckLabel" : "^NakLabel");
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// A null setting falls back to defaultValue. Otherwise the value goes through
        /// Convert.ToUInt16, which throws on text that isn't a number or on values above 65535. The
        /// key must exist in _propertyDict, otherwise the set is only logged.
        /// </summary>
        private void getSetting(string key, ushort defaultValue)
        {
            object objSetting = GetSetting(key);
            ushort us = objSetting == null ? defaultValue : Convert.ToUInt16(objSetting);

            PropertySafe.SafeSetProperty(_propertyDict, key, us);
        }

        /// <summary>
        /// When connected, the tile is enabled and the icon follows _state. When disconnected, the
        /// tile is disabled with the wait label and the closed icon whatever _state is. Commit
        /// pushes all of it at the end.
        /// </summary>
        private void enableUnitAtState()
        {
            if (DeviceProtocol.IsConnected)
            {
                PropertySafe.SafeSetProperty(_propertyDict, "faStateProperty", true);
                PropertySafe.SafeSetProperty(_propertyDict, "faIconProperty", _state == true ? "icDrapesOpen" : "icDrapesClose");
            }
            else
            {
                PropertySafe.SafeSetProperty(_propertyDict, "faStateProperty", false);
                PropertySafe.SafeSetProperty(_propertyDict, "faStateTextProperty", "^WaitLabel");
                PropertySafe.SafeSetProperty(_propertyDict, "faIconProperty", "icDrapesClose");
            }
            Commit();
        }

        /// <summary>
        /// Send a command to the device.
        /// </summary>
        /// <param name="cmd"></param>
        private void fireCommand(string cmd)
        {
            ((FutureAutomationProtocol)DeviceProtocol).SendCommand(cmd);
        }

        /// <summary>
        /// Process commands
        /// </summary>
        /// <param name="commandObject"></param>
        /// <returns></returns>
        private object TriggerCommand(object commandObject)
        {
            // commandObject is always a CommandRequest in this class; any other object would throw
            // when request is used.
            CommandRequest request = commandObject as CommandRequest;
            string command = request.Command();

            // Holding the lock across the switch and the refresh makes back-to-back toggles see
            // each other's flag change. With "out,in" and _state false, two toggles send "fa_out"
            // and then "fa_in".
            lock (_stateLock)
            {
                switch (command)
                {
                    // Toggle flips _state only when the configured suffix is non-empty; otherwise
                    // nothing is sent and the flag stays, though the tile is still refreshed.
                    case "toggle":
                        if (_state == true)
                        {
                            if (!string.IsNullOrEmpty(InCmd))
                            {
                                fireCommand("fa_" + InCmd);
                                _state = !_state;
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(OutCmd))
                            {
                                fireCommand("fa_" + OutCmd);
                                _state = !_state;
                            }
                        }
                        break;
                    // Names must match in lower case exactly; "Out" hits no case, sends nothing
                    // and only refreshes the tile. Stop, left, right and store leave _state
                    // unchanged.
                    case "out":
                        fireCommand("fa_out");
                        _state = true;
                        break;
                    case "stop":
                        fireCommand("fa_stop");
                        break;
                    case "in":
                        fireCommand("fa_in");
                        _state = false;
                        break;
                    case "home":
                        fireCommand("fa_home");
                        _state = false;
                        break;
                    case "left":
                        fireCommand("fa_left");
                        break;
                    case "right":
                        fireCommand("fa_right");
                        break;
                    case "preset":
                        fireCommand("fa_preset");
                        _state = true;
                        break;
                    // "pa" through "pf" send the same strings as RecallMemory for slots A to F.
                    case "pa":
                        fireCommand("fa_a");
                        _state = true;
                        break;
                    case "pb":
                        fireCommand("fa_b");
                        _state = true;
                        break;
                    case "pc":
                        fireCommand("fa_c");
                        _state = true;
                        break;
                    case "pd":
                        fireCommand("fa_d");
                        _state = true;
                        break;
                    case "pe":
                        fireCommand("fa_e");
                        _state = true;
                        break;
                    case "pf":
                        fireCommand("fa_f");
                        _state = true;
                        break;
                    case "store":
                        fireCommand("fa_store");
                        break;
                }

                // The tile is refreshed after every request, including names that matched no case.
                enableUnitAtState();
            }

            // The thread callback's result is always null.
            return null;
        }
        #endregion

        #region ISerialComport Members

        /// <summary>
        /// The processor opens the serial line from this spec, which is the base class's ComSpec.
        /// </summary>
        ComPortSpec ISerialComport.ComSpec
        {
            get { return this.ComSpec; }
        }

        /// <summary>
        /// Takes the serial line the processor opens from ComSpec.
        /// </summary>
        public void Initialize(SimplTransport transport)
        {
            // The protocol gets this driver so it can write InCmd and OutCmd and call
            // UpdateStatus; Id is passed as its index.
            _transport = transport;
            ConnectionTransport = transport;
            DeviceProtocol = new FutureAutomationProtocol(this, transport, Id);
        }

        #endregion
    }
}

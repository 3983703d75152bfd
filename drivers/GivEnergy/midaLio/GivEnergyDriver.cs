/*
 * Polls an inverter cloud API over the driver's transport and pushes each parsed reply into the
 * device object. A timer starts a chain every five minutes with the communication-device request.
 * Each handler stores its result and sends the next request, in the order communication device,
 * inverter system data, meter data, then energy flows. One `_state` field records which request is
 * outstanding, and `DataHandler` routes every reply by it, so sending another request mid-chain
 * changes how the next reply is parsed. Every send passes through `PrepareStringThenSend`, which
 * drops commands while `_licensed` is false.
 */
using System;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;
using Zenvatix.Oblavo.GivEnergy.Api;
using Crestron.SimplSharp.Net.Https;

namespace midaLio
{
    /// <summary>
    /// Reads the API key, licence key and device thresholds from user attributes. Disposal stops
    /// both timers before the base is disposed.
    /// </summary>
    internal sealed class GivEnergyDriver : ABaseDriverProtocol, IDisposable
    {
        /// <summary>
        /// The device instance
        /// </summary>
        private readonly GivEnergy.GivEnergy _device;

        /// <summary>
        /// The API key used to authenticate requests.
        /// </summary>
        private string _apiKey;
        /// <summary>
        /// A timer to periodically poll
        /// </summary>
        private CTimer _pollTimer;
        /// <summary>
        /// The current serial we have so we can track when it changes.
        /// </summary>
        private string _serial;
        /// <summary>
        /// Allows us to track which request is currently outstanding.
        /// </summary>
        private enum PollStage
        {
            /// <summary>
            /// Only the `CommunicationDevice`, `InverterData`, `MeterData` and `EnergyData` stages
            /// have a branch in `DataHandler`; replies in any other stage reach only
            /// `base.DataHandler`.
            /// </summary>
            CommunicationDevice,
            InverterData,
            InverterSettings,
            InverterPresets,
            MeterData,
            EnergyData,    
            EvChargerData,
            SmartDeviceData,
            InverterSettingsValue
        }
    
        /// <summary>
        /// What state we are in.
        /// </summary>
        private PollStage _state;


        /// <summary>
        /// The communication-device, inverter, meter and energy-flow fields are replaced by their
        /// handlers on each reply. If deserialization throws, the earlier value stays.
        /// </summary>
        public CommunicationDevice LatestCommunicationDevice;
        public InverterData LatestInverterData;
        public InverterSettings LatestInverterSettings;
        public LatestMeterData LatestMeterReading;
        public SmartDevice LatestSmartDevice;
        public LatestInverterPresets LatestPresets;
        public InverterSettingsValue LatestSettingValue;
        public EnergyFlow LatestEnergyFlow;

        /// <summary>
        /// Starts false, so nothing is sent until the `LicKey` attribute has been processed, even
        /// if `ApiKey` has already started polling.
        /// </summary>
        private bool _licensed;
        /// <summary>
        /// One-shot timer created in trial mode; its callback, `ExpireLicence`, clears `_licensed`
        /// after an hour.
        /// </summary>
        private CTimer _trialTimer;

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="device"></param>
        /// <param name="transport"></param>
        /// <param name="deviceId"></param>
        public GivEnergyDriver(GivEnergy.GivEnergy device, ISerialTransport transport, byte deviceId)
            : base(transport, deviceId)
        {
            _device = device;
        }

        /// <summary>
        /// Called when the device initializes
        /// </summary>
        /// <param name="driverData">The driver data of the device you setup</param>
        public override void Initialize(object driverData)
        {
            base.Initialize(driverData);
        }

        /// <summary>
        /// Restarts polling: the first tick fires 5000 ms after the call, then one every 300000 ms
        /// (five minutes).
        /// </summary>
        public void StartPolling()
        {
            // Stopping first means a repeated `ApiKey` update replaces the timer rather than
            // leaving a second one running.
            StopPolling();
            _pollTimer = new CTimer(OnPollTimer, null, 5000,300000);
        }

        /// <summary>
        /// Does nothing when no timer exists, so it may be called repeatedly or before
        /// `StartPolling`.
        /// </summary>
        public void StopPolling()
        {
            if (_pollTimer != null)
            { 
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }
        }

        /// <summary>
        /// `CTimer` callback. Each tick begins the request chain only when an API key is set;
        /// otherwise it only logs.
        /// </summary>
        protected void OnPollTimer(object obj)
        {
            if (!string.IsNullOrEmpty(_apiKey))
            {
                RequestCommunicationDevice();
            }
            else
            {
                midaLio.Log.LogDebug(Log, "GivEnergy", "GivEnergyPoll", "ApiToken is Empty");
            }
        }

        /// <summary>
        /// First step of the chain. It needs no serial, and its reply supplies the serial that
        /// every inverter-scoped path uses.
        /// </summary>
        public void RequestCommunicationDevice()
        {
            // `_state` must be set before sending so the reply is routed to
            // `HandleCommunicationDevice`.
            _state = PollStage.CommunicationDevice;
            // `Parameters` carries the bearer header and the verb; the POST requests add a JSON
            // body as a third element.
            PrepareStringThenSend(new CommandSet("GetCommunicationDevice", "communication-device", CommonCommandGroupType.DeviceConnected, null, false, CommandPriority.High, StandardCommandsEnum.DeviceConnectStatusGetCommand) {
                Parameters = new object[] {
                    $"Bearer {_apiKey}",
                    RequestType.Get,
                }
            });
        }
        public void RequestInverterData()
        {
            // With no serial from an earlier communication-device reply, nothing is sent and
            // `_state` is left unchanged, which ends the chain for this tick.
            if (!string.IsNullOrEmpty(_serial))
            {
                _state = PollStage.InverterData;
                // For example, serial `AB123` gives `inverter/AB123/system-data/latest`.
                var path = $"inverter/{_serial}/system-data/latest";
                PrepareStringThenSend(new CommandSet("GetInverterData", path, CommonCommandGroupType.DeviceProperties, null, false, CommandPriority.High, StandardCommandsEnum.CustomTag1) {
                    Parameters = new object[] {
                        $"Bearer {_apiKey}",
                        RequestType.Get
                    }
                });
            }
        }

        public void RequestInverterSettings()
        {
            if (!string.IsNullOrEmpty(_serial))
            {
                // This stage has no `DataHandler` branch, so its reply is passed only to the base
                // handler.
                _state = PollStage.InverterSettings;
                var path = $"inverter/{_serial}/settings";
                midaLio.Log.LogDebug(Log, "GivEnergy", "GetInverterSettings", "Sending = {0}", path);
                PrepareStringThenSend(new CommandSet("GetInverterSettings", path, CommonCommandGroupType.JsonInTCP, null, false, CommandPriority.High, StandardCommandsEnum.CustomTag3) {
                    Parameters = new object[] {
                        $"Bearer {_apiKey}",
                        RequestType.Get
                    }
                });
            }
        }

        /// <summary>
        /// Posts to the read endpoint of setting `id` (id 17 gives
        /// `inverter/{serial}/settings/17/read`) with a JSON body holding a single `value` key.
        /// </summary>
        public void PostInverterSetting(int id, object[] values)
        {
            if (!string.IsNullOrEmpty(_serial))
            {
                var path = $"inverter/{_serial}/settings/{id}/read";

                // After this send, `_state` is `InverterSettingsValue`, which has no `DataHandler`
                // branch.
                _state = PollStage.InverterSettingsValue;
                var body = new JObject {{"value", string.Empty}};
                PrepareStringThenSend(new CommandSet("PostInverterSettingsValue", path, CommonCommandGroupType.JsonInTCP, null, false, CommandPriority.High, StandardCommandsEnum.CustomTag1) {
                    Parameters = new object[] {
                        $"Bearer {_apiKey}",
                        RequestType.Post,
                        body
                    }
                });
            }
        }

        public void RequestInverterPresets()
        {
            if (!string.IsNullOrEmpty(_serial))
            {
                _state = PollStage.InverterPresets;
                var path = $"inverter/{_serial}/presets";
                PrepareStringThenSend(new CommandSet("GetInverterPresets", path, CommonCommandGroupType.JsonInTCP, null, false, CommandPriority.High, StandardCommandsEnum.CustomTag1) {
                    Parameters = new object[] {
                        $"Bearer {_apiKey}",
                        RequestType.Get
                    }
                });
            }
        }

        public void RequestMeterData()
        {
            if (!string.IsNullOrEmpty(_serial))
            {
                _state = PollStage.MeterData;
                var path = $"inverter/{_serial}/meter-data/latest";
                midaLio.Log.LogDebug(Log, "GivEnergy", "GetMeterData", "Sending = {0}", path);
                PrepareStringThenSend(new CommandSet("GetMeterData", path, CommonCommandGroupType.JsonInTCP, null, false, CommandPriority.High, StandardCommandsEnum.CustomTag1) {
                    Parameters = new object[] {
                        $"Bearer {_apiKey}",
                        RequestType.Get
                    }
                });
            }
        }

        /// <summary>
        /// Last request of the chain, sent by `HandleMeterData` after the meter reply has been
        /// applied.
        /// </summary>
        public void RequestEnergyFlowData()
        {
            if (!string.IsNullOrEmpty(_serial))
            {
                _state = PollStage.EnergyData;
                // `start_time` is today's local date and `end_time` is the next day, both
                // `yyyy-MM-dd`, so the range spans the current day.
                var todayDate = DateTime.Today;
                var startTime = todayDate.ToString("yyyy-MM-dd");
                var endTime = todayDate.AddDays(1).ToString("yyyy-MM-dd");
                JObject body = new JObject();
                body["start_time"] = startTime;
                body["end_time"] = endTime;
                body["grouping"] = 4;

                var path = $"inverter/{_serial}/energy-flows";
                // Sent as a POST because the date range and grouping travel in the JSON body.
                PrepareStringThenSend(new CommandSet("GetEnergyFlowData", path, CommonCommandGroupType.JsonInTCP, null, false, CommandPriority.High, StandardCommandsEnum.CustomTag1) {
                    Parameters = new object[] {
                        $"Bearer {_apiKey}",
                        RequestType.Post,
                        body
                    }
                });
            }
        }
        /// <summary>
        /// Not scoped to a serial, so it sends even before any communication-device reply; its
        /// stage has no `DataHandler` branch.
        /// </summary>
        public void RequestEvData()
        {
            _state = PollStage.EvChargerData;
            const string path = "ev-charger";
            midaLio.Log.LogDebug(Log, "GivEnergy", "GetEvData", "Sending = {0}", path);
            PrepareStringThenSend(new CommandSet("GetEvData", path, CommonCommandGroupType.JsonInTCP, null, false, CommandPriority.High, StandardCommandsEnum.CustomTag1) {
                Parameters = new object[] {
                    $"Bearer {_apiKey}",
                    RequestType.Get
                }
            });
        }
        /// <summary>
        /// Like `RequestEvData`, this uses a fixed path and its reply goes only to the base
        /// handler.
        /// </summary>
        public void RequestSmartDeviceData()
        {
            _state = PollStage.SmartDeviceData;
            const string path = "smart-device";
            midaLio.Log.LogDebug(Log, "GivEnergy", "GetSmartDeviceData", "Sending = {0}", path);
            PrepareStringThenSend(new CommandSet("GetSmartDeviceData", path, CommonCommandGroupType.JsonInTCP, null, false, CommandPriority.High, StandardCommandsEnum.CustomTag1) {
                Parameters = new object[] {
                    $"Bearer {_apiKey}",
                    RequestType.Get
                }
            });
        }

        #region Trial/Lic functions
        /// <summary>
        /// A wrapper for the message dispatched from the device to PrepareStringAndSend()
        /// </summary>
        /// <param name="command">The command to send</param>
        /// <returns></returns>
        protected override bool PrepareStringThenSend(CommandSet command)
        {
            // Logs the licence flag and the command for every outgoing request.
            midaLio.Log.LogDebug(Log, "GivEnergy", "PrepareStringThenSend", "Licence = {0}, commandSet = {1}", _licensed, command);
            // When licensed, the command is marked prepared and passed to the base send. Otherwise
            // it is dropped but `true` is still returned, so callers cannot tell it was not sent.
            if (_licensed) 
            {
                if (!command.CommandPrepared)
                {
                    command.CommandPrepared = true;
                }
                return base.PrepareStringThenSend(command);
            }
            else
            {
                midaLio.Log.LogDebug(Log, "GivEnergy", "PrepareStringThenSend", "Cannot process command as the licence has expired");
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Called when a response is received from the device via the transport
        /// </summary>
        /// <param name="str">The contents of the response string</param>
        public override void DataHandler(string str)
        {
            // Each stage handler may call the next `Request` method, which changes `_state` before
            // `base.DataHandler` runs for the current reply.
            switch (_state)
            {
                case PollStage.CommunicationDevice:
                    HandleCommunicationDevice(str);
                    break;
                case PollStage.InverterData:
                    HandleInverterData(str);
                    break;
                case PollStage.MeterData:
                    HandleMeterData(str);
                    break;
                case PollStage.EnergyData:
                    HandleEnergyFlowData(str);
                    break;
            }
            // The base handler receives every reply, whether or not a stage branch handled it.
            base.DataHandler(str);
        }
    
        /// <summary>
        /// Handles the communication device
        /// </summary>
        /// <param name="str">The string to handle</param>
        public void HandleCommunicationDevice(string str)
        {
            // A JSON error, a null `Data` list or a null `Inverter` throws inside the `try`. It is
            // logged here and the chain stops until the next tick.
            try
            {
                LatestCommunicationDevice = JsonConvert.DeserializeObject<CommunicationDevice>(str);
                // With several entries, each pass overwrites `_serial` and sends another inverter
                // request, so `_serial` ends as the last entry's serial. An empty list sends
                // nothing further.
                foreach (var communicationDevice in LatestCommunicationDevice.Data)
                {
                    _serial = communicationDevice.Inverter.Serial;
                    midaLio.Log.LogDebug(Log, "GivEnergy", "HandleCommunicationDevice", _serial);
                    // Iterate
                    RequestInverterData();
                }
            }
            catch (Exception ex)
            {
                midaLio.Log.LogDebug(Log, "GivEnergy", "HandleCommunicationDevice", "Exception = {0}", ex);
            }
        }

        /// <summary>
        /// Response for inverter data
        /// </summary>
        /// <param name="str">The response parameters</param>
        public void HandleInverterData(string str)
        {
            midaLio.Log.LogDebug(Log, "GivEnergy", "HandleInverterData", "called with = {0}", str);
            {
                try
                {
                    // The device is updated before the next request, so an exception from
                    // `UpdateInverter` also skips `RequestMeterData` for this tick.
                    LatestInverterData = JsonConvert.DeserializeObject<InverterData>(str);
                    _device.UpdateInverter(LatestInverterData);

                    // Iterate
                    RequestMeterData();
                }
                catch (Exception ex)
                {
                    midaLio.Log.LogDebug(Log, "GivEnergy", "HandleInverterData", "Exception = {0}", ex);
                }
            }
        }

        /// <summary>
        /// Response for Meter Data
        /// </summary>
        /// <param name="str">The response parameters</param>
        public void HandleMeterData(string str)
        {
            midaLio.Log.LogDebug(Log, "GivEnergy", "HandleMeterData", "called with = {0}", str);
            
            try
            {
                // As with inverter data, a failure in parsing or `UpdateMeter` stops the chain
                // before the energy-flow request.
                LatestMeterReading = JsonConvert.DeserializeObject<LatestMeterData>(str);
                _device.UpdateMeter(LatestMeterReading);

                // Iterate
                RequestEnergyFlowData();
            }
            catch (Exception ex)
            {
                // Goes through `ErrorLog` rather than the driver's log delegate, so parse failures
                // here are recorded at error level.
                midaLio.Log.LogError("GivEnergy", "HandleMeterData", "Exception = {0}", ex);
            }
        }
        /// <summary>
        /// Response for Energy Flow Data
        /// </summary>
        /// <param name="res">The response parameters</param>
        public void HandleEnergyFlowData(string res)
        {
            midaLio.Log.LogDebug(Log, "GivEnergy", "HandleEnergyFlowData", "Called with = {0}", res);
            try
            {
                // Final step: no further request is sent, so `_state` stays `EnergyData` until the
                // next timer tick.
                LatestEnergyFlow = JsonConvert.DeserializeObject<EnergyFlow>(res);
                _device.UpdateEnergyFlow(LatestEnergyFlow);
            }
            catch (Exception ex)
            {
                midaLio.Log.LogError("GivEnergy", "HandleEnergyFlowData", "Exception = {0}", ex);
            }
        }


        /// <summary>
        /// Called to dispose of the plugin
        /// </summary>
        public override void Dispose()
        {
            // Both timers are stopped and disposed before the base disposes.
            StopPolling();
            if (GetTrialTimer() != null)
            {
                GetTrialTimer().Stop();
                GetTrialTimer().Dispose();
                SetTrialTimer(null);
            }
            base.Dispose();
        }

        /// <summary>
        /// Chooses what method to fire based on the received data
        /// </summary>
        /// <param name="rxData">The content of the response</param>
        protected override void ChooseDeconstructMethod(ValidatedRxData rxData)
        {
            // THIS IS NOT USED
        }

        /// <summary>
        /// Called when the connection changed via the transport
        /// </summary>
        /// <param name="connected">Is this connected</param>
        protected override void ConnectionChangedEvent(bool connected)
        {
            // THIS IS NOT USED
        }

        #region Private methods & Properties

        private CTimer GetTrialTimer()
        {
            return _trialTimer;
        }

        private void SetTrialTimer(CTimer value)
        {
            _trialTimer = value;
        }

        /// <summary>
        /// Trial-timer callback: clearing `_licensed` makes `PrepareStringThenSend` drop all later
        /// commands, including those from polling.
        /// </summary>
        internal void ExpireLicence(object sender)
        {
            _licensed = false;
            SetTrialTimer(null);
        }

        /// <summary>
        /// Allows us to set user attributes.
        /// </summary>
        /// <param name="key">The user attribute key</param>
        /// <param name="value">The value to set</param>
        public override void SetUserAttribute(string key, string value)
        {
            // Keys not listed are ignored.
            switch (key)
            {
                case "LicKey":
                    // A null value becomes an empty string so the `ToUpper` call inside
                    // `VerifyLicence` does not throw.
                    string licKey = string.IsNullOrEmpty(value) ? "" : value;

                    midaLio.Log.LogDebug(Log, "GivEnergy", "Init", "Validating licence key: '{0}'", licKey);
                    // Checks the key against values derived from this processor's serial and MAC
                    // address; see `LicenceVerifier`.
                    _licensed = LicenceVerifier.VerifyLicence("GivEnergy", "ExampleSecretKey", licKey);
                    if (!_licensed)
                    {
                        midaLio.Log.LogError("GivEnergy", "Init", "Licence verification failed [{0}]", licKey);
                    }

                    // On a failed check, sending is still enabled for a trial period. The timer
                    // runs once after 60 × 60 × 1000 = 3600000 ms (one hour), then calls
                    // `ExpireLicence`.
                    if (!_licensed)
                    {
                        midaLio.Log.LogDebug(Log, "GivEnergy", "Init", "Licence Check Failed - Falling back to trial mode");

                        _licensed = true;
                        SetTrialTimer(new CTimer(ExpireLicence, 60 * 60 * 1000));
                    }
                    else
                    {
                        // A valid key stops and disposes any running trial timer so it cannot
                        // later revoke the licence.
                        _licensed = true;
                        if (GetTrialTimer() != null)
                        {
                            GetTrialTimer().Stop();
                            if (!GetTrialTimer().Disposed)
                            {
                                GetTrialTimer().Dispose();
                            }

                            SetTrialTimer(null);
                        }
                    }
                    break;

                // A non-empty key restarts polling. An empty key leaves an existing timer running,
                // but each tick then skips its requests because `_apiKey` is empty.
                case "ApiKey":
                    _apiKey = value;
                    if (!string.IsNullOrEmpty(_apiKey))
                    {
                        StartPolling();
                    }
                    else
                    {
                        midaLio.Log.LogDebug(Log, "GivEnergy", "GivEnergyPoll", "ApiToken is Empty");
                    }

                    break;
            }
        }

        /// <summary>
        /// Allows us to set up the user attributes.
        /// </summary>
        /// <param name="key">the key</param>
        /// <param name="value">the value</param>
        public override void SetUserAttribute(string key, ushort value)
        {
            // Copies the value unchanged into the matching device threshold. The key strings must
            // match exactly, and unknown keys are ignored.
            switch (key)
            {
                case "GenerateUpperBound":
                    _device.GenerationUpperBound = value;
                    break;
                case "ConsumptionUpperBound":
                    _device.ConsumptionUpperBound = value;
                    break;
                case "GridUpperBound":
                    _device.GridUpperBound = value;
                    break;
                case "LowBatteryThreshold":
                    _device.BatteryLowBound = value;
                    break;
            }
        }
        #endregion
    }
}

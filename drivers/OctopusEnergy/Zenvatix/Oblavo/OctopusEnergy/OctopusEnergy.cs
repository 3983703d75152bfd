/*
 * Runs the driver's root entity. It takes configuration for a licence key, API credentials and
 * gauge ranges, polls the account endpoint, and turns each meter with a current tariff into a
 * MeterSubDevice child. Applying the "Api" configuration builds the ApiTransport, rewires existing
 * meters to it and starts polling. Each poll calls GetAccountInfo, and a 200 response goes to
 * CreateMeters. Meters and ManagedDevices are the shared state; CreateMeters skips serial numbers
 * already in ManagedDevices, and RemoveDevice removes a meter from both. Dispose stops both timers
 * and then removes all meters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Https;
using Newtonsoft.Json;
using Zenvatix.Oblavo.OctopusEnergy.Common;
using Zenvatix.Oblavo.OctopusMeter;
using midaLio;

namespace Zenvatix.Oblavo.OctopusEnergy
{
    public partial class OctopusEnergy : ReflectedAttributeDriverEntity, IDisposable
    {
        /// <summary>
        /// Kinds of API request; in this class only GetAccount is ever stored in lastRequest, and
        /// only GetAccount is checked by DataHandler.
        /// </summary>
        public enum Commands
        {
            GetProducts,
            GetProductDetails,
            GetHalfHourlyConsumption,
            GetDailyConsumption,
            GetWeeklyConsumption,
            GetMonthlyConsumption,
            GetAccount,
            GetPriceGas,
            GetPriceElec
        }

        /// <summary>
        /// Selects which stored gauge range SetGaugeMaxValues applies to the matching meters.
        /// </summary>
        public enum MeterType
        {
            Gas,
            Electric
        }

        /// <summary>
        /// Set from the "Licence" configuration group's licKey field.
        /// </summary>
        private string licKey;

        /// <summary>
        /// Passed unchanged to each new MeterSubDevice constructor in CreateMeters.
        /// </summary>
        private string uiDirectory;

        /// <summary>
        /// Given to each new ApiTransport when the "Api" configuration is applied.
        /// </summary>
        private string apiKey;

        /// <summary>
        /// Inserted into the account request path, so the request is /v1/accounts/{accountNum}.
        /// </summary>
        private string accountNum;
        /// <summary>
        /// Gauge maximum given to new meters of each type and pushed to existing meters when the
        /// "Ui" configuration is applied; accepted only when it parses as a number that is not
        /// negative.
        /// </summary>
        private double elecGaugeRange;
        private double gasGaugeRange;
        private DriverControllerLogger logger;
        private IComponentLogger componentLogger;
        private ApiTransport transport;
        private DataDrivenConfigurationController configController;
        /// <summary>
        /// Backing store for Meters; RemoveDevice and RemoveAllDevices take entries out of it.
        /// </summary>
        private IDictionary<string, MeterSubDevice> meterDevices;
        /// <summary>
        /// Non-null only while polling runs; StartPolling and StopPolling test it for null so that
        /// repeated calls are ignored.
        /// </summary>
        private CTimer pollingTimer;
        /// <summary>
        /// Stopped and released by StopTimer during Dispose.
        /// </summary>
        private CTimer timer;


        /// <summary>
        /// Read by EntryPoint to build the ConfigurableDriverEntity around this driver.
        /// </summary>
        internal DataDrivenConfigurationController GetConfigurationController()
        {
            return configController;
        }
        private void SetConfigController(DataDrivenConfigurationController value)
        {
            configController = value;
        }

        /// <summary>
        /// On removal this property is replaced with a new dictionary rather than edited in place,
        /// and the change is then announced through NotifyPropertyChanged.
        /// </summary>
        [EntityProperty(Id = "platform:managedDevices",
            Type = DriverEntityValueType.ManagedDevices,
            ItemTypeRef = "platform:ManagedDevice")]
        public IDictionary<string, PlatformManagedDevice> ManagedDevices { get; private set; }

        public IDictionary<string, MeterSubDevice> Meters
        {
            get
            {
                return meterDevices;
            }
        }

        private void SetMeters(IDictionary<string, MeterSubDevice> value)
        {
            meterDevices = value;
        }

        /// <summary>
        /// Disposes the meter and takes it out of Meters, remembering its ControllerId. If
        /// ManagedDevices holds that id, a copy without the meter's entry is published, the
        /// deletion is notified, and the sub-controller is removed. An unknown meterId leaves
        /// Meters unchanged.
        /// </summary>
        public void RemoveDevice(string meterId)
        {
            string peripheralId = string.Empty;
            if (Meters.ContainsKey(meterId))
            {
                peripheralId = Meters[meterId].ControllerId;
                Meters[meterId].Dispose();
                Meters.Remove(meterId);
            }

            if (ManagedDevices.ContainsKey(peripheralId))
            {
                // The property is replaced before the notification is sent, so listeners that read
                // it see the new contents.
                Dictionary<string, PlatformManagedDevice> values = new Dictionary<string, PlatformManagedDevice>(ManagedDevices);
                values.Remove(meterId);
                ManagedDevices = values;

                // Propagate the managed devices property changes.
                NotifyPropertyChanged("platform:managedDevices", DriverEntityValueUpdate.CreateDeletion(meterId));

                // Remove the managed device and corresponding driver.
                UpdateSubControllers(null, new[] { meterId });
            }
        }

        public void RemoveAllDevices()
        {
            // A copy is iterated because RemoveDevice deletes entries from Meters, and changing a
            // dictionary while enumerating it throws.
            Dictionary<string, MeterSubDevice> temp = new Dictionary<string, MeterSubDevice>(Meters);
            foreach (var meterId in temp.Keys)
            {
                RemoveDevice(meterId);
            }
        }

        /// <summary>
        /// True only when the key is present and its value is not null.
        /// </summary>
        private bool TryGetConfigurationValue(IDictionary<string, DriverEntityValue?> values, string propertyId, out DriverEntityValue? value)
        {
            return values.TryGetValue(propertyId, out value) && value != null;
        }

        /// <summary>
        /// Callback for the data-driven configuration controller: Validate goes to
        /// ConfigurationValidation and Apply goes to ConfigurationApply. Update, or any other
        /// action, returns null, which reports no errors.
        /// </summary>
        private ConfigurationItemErrors ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction action, string configId, IDictionary<string, DriverEntityValue?> values)
        {
            switch (action)
            {
                case DataDrivenConfigurationController.ApplyConfigurationAction.Validate:
                    return ConfigurationValidation(values);
                case DataDrivenConfigurationController.ApplyConfigurationAction.Apply:
                    return ConfigurationApply(configId, values);
                case DataDrivenConfigurationController.ApplyConfigurationAction.Update:
                    return null;
            }
            return null;
        }
        /// <summary>
        /// Applies one configuration group chosen by configId; an unrecognised id changes nothing
        /// and returns null. A returned ConfigurationItemErrors names the failing field with its
        /// message.
        /// </summary>
        private ConfigurationItemErrors ConfigurationApply(string configId, IDictionary<string, DriverEntityValue?> values)
        {

            switch (configId)
            {
                case "Licence":
                    licKey = values["licKey"].Value.GetValue<string>();
                    ValidateLicense(licKey);
                    break;
                case "Api":
                    apiKey = values["apiKey"].Value.GetValue<string>();
                    accountNum = values["accountNum"].Value.GetValue<string>();
                    // The old transport is dropped before a new one is built with the new API key,
                    // and the existing meters are handed the new one, so later requests use the new
                    // credentials.
                    DestroyTransport();
                    transport = new ApiTransport(this, apiKey);
                    foreach (var meter in Meters.Values)
                    {
                        meter.Send = transport.SendRequest;
                    }
                    // StartPolling returns early when a timer already exists, so reapplying "Api"
                    // keeps the running timer, and later polls read the new transport field.
                    StartPolling();
                    break;
                case "Ui":
                    DriverEntityValue? elecGauge = values["elecGaugeRange"];
                    DriverEntityValue? gasGauge = values["gasGaugeRange"];
                    // Negative or non-numeric ranges are rejected. TryParse has already
                    // overwritten elecGaugeRange by the time the error is returned.
                    if (!double.TryParse(elecGauge.Value.GetValue<string>(), out elecGaugeRange) || elecGaugeRange < 0)
                    {
                        return new ConfigurationItemErrors(
                           new Dictionary<string, string>
                           {
                                    {
                                        "elecGaugeRange", "Invalid number entered."
                                    }
                           },
                           null
                       );
                    }
                    // Reached only when the electric range is valid. For example, with elec "50"
                    // and gas "-1", both fields are stored but an error for gasGaugeRange is
                    // returned and no meter gauges change.
                    if (!double.TryParse(gasGauge.Value.GetValue<string>(), out gasGaugeRange) || gasGaugeRange < 0)
                    {
                        return new ConfigurationItemErrors(
                           new Dictionary<string, string>
                           {
                                    {
                                        "gasGaugeRange", "Invalid number entered."
                                    }
                           },
                           null
                       );
                    }
                    // Existing meters get the new ranges only after both values pass.
                    SetGaugeMaxValues(MeterType.Electric);
                    SetGaugeMaxValues(MeterType.Gas);
                    break;
            }
            return null;
        }

        /// <summary>
        /// Picks meters whose IsElec matches meterType and gives each the stored range for its
        /// type. ToList takes a snapshot of the query first.
        /// </summary>
        private void SetGaugeMaxValues(MeterType meterType)
        {
            var filteredMeter = from meter in Meters.Values
                                where meter.IsElec == (meterType == MeterType.Electric)
                                select meter;

            foreach (var meter in filteredMeter.ToList())
            {
                meter.GaugeMax = meter.IsElec ? elecGaugeRange : gasGaugeRange;
            }
        }
        private void StartPolling()
        {
            if (pollingTimer != null)
            {
                return;
            }

            OnDebugLog("OctopusEnergy", "StartPolling", "Starting to poll...");

            // The first poll comes 10000 ms after start, then one every 60000 ms.
            pollingTimer = new CTimer(PollingHandler, null, 10000, 60000);
        }

        private void StopPolling()
        {
            if (pollingTimer == null)
            {
                return;
            }

            // The timer is stopped before it is disposed and cleared, so a later StartPolling
            // creates a fresh one.
            pollingTimer.Stop();
            pollingTimer.Dispose();
            pollingTimer = null;
        }

        /// <summary>
        /// Timer callback; its state argument is not used.
        /// </summary>
        private void PollingHandler(object o)
        {
            GetAccountInfo();
        }

        [EntityProperty]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string TitleIcon { get; set; }
        /// <summary>
        /// Records the last request sent so that DataHandler can tell whether incoming data is an
        /// account response.
        /// </summary>
        private Commands lastRequest;
        /// <summary>
        /// Fetches the account by number. A null response or an empty body is dropped without
        /// logging, 200 builds meters, and 404 and any other code are logged as errors.
        /// </summary>
        private void GetAccountInfo()
        {
            lastRequest = Commands.GetAccount;
            var response = transport.SendRequest($"/v1/accounts/{accountNum}");

            if (response != null && !String.IsNullOrEmpty(response.ContentString))
            {
                switch (response.Code)
                {
                    case 200:
                        CreateMeters(response.ContentString);
                        break;
                    case 404:
                        OnErrorLog("OctopusEnergy", "GetAccount", "Unable to find account! Check if account number is correct.");
                        break;
                    default:
                        OnErrorLog("OctopusEnergy", "GetAccount", "Unexpected response code from request: {0}, {1}", response.Code, response.ContentString);
                        break;
                }
            }
        }

        /// <summary>
        /// Second way in for raw account JSON; it builds meters only when the last request recorded
        /// was GetAccount.
        /// </summary>
        public void DataHandler(String rx)
        {
            if (lastRequest == Commands.GetAccount)
            {
                CreateMeters(rx);
            }
        }

        /// <summary>
        /// Deserializes the account, takes only its first property, and creates a sub-device for
        /// each meter that has a current tariff and is not yet managed.
        /// </summary>
        private void CreateMeters(String rx)
        {
          
            var info = JsonConvert.DeserializeObject<AccountResponse>(rx);

            // A null or empty Properties array gives null here and ends processing.
            var props = info.Properties?.FirstOrDefault();
            if (props == null)
            {
                return;
            }
            // Current time in UTC, compared with each agreement's validity window.
            var now = DateTime.Now.ToUniversalTime();

            // Electricity points come first, then gas; for example, 1 electricity and 2 gas points
            // give an array of 3 with the gas points at indices 1 and 2.
            var meters = new MeterPoint[props.ElectricityMeterPoints.Length + props.GasMeterPoints.Length];
            props.ElectricityMeterPoints.CopyTo(meters, 0);
            props.GasMeterPoints.CopyTo(meters, props.ElectricityMeterPoints.Length);

            foreach (var entry in meters)
            {
                // The runtime type of the point decides both the tariff slot used and whether the
                // MPAN or the MPRN is read.
                var isElec = entry is ElectricityMeterPoint;

                foreach (var meter in entry.Meters)
                {
                    // Both slots are reset for each meter, and the agreements of the enclosing
                    // point are scanned again each time.
                    var elecTariff = string.Empty;
                    var gasTariff = string.Empty;
                    // The tariff code prefix chooses the slot. An "E…" code goes into elecTariff
                    // and a "G…" code into gasTariff; when several are current, the last one wins.
                    foreach (var tariff in entry.Agreements)
                    {
                        var validFrom = OctoCommon.ApiStringToDateTime(tariff.ValidFrom);
                        var validTo = OctoCommon.ApiStringToDateTime(tariff.ValidTo);
                        if (OctoCommon.IsBetweenDates(now, validFrom, validTo) && tariff.TariffCode.StartsWith("E"))
                        {
                            elecTariff = tariff.TariffCode;
                        }
                        else if (OctoCommon.IsBetweenDates(now, validFrom, validTo) && tariff.TariffCode.StartsWith("G"))
                        {
                            gasTariff = tariff.TariffCode;
                        }
                    }

                    // A meter with no current tariff of either kind gets no device.
                    if (string.IsNullOrEmpty(elecTariff) && string.IsNullOrEmpty(gasTariff))
                    {
                        continue;
                    }

                    var id = meter.SerialNumber;
                    // The serial number is the device id; already managed serials are skipped, so
                    // repeated polls create no duplicates.
                    if (ManagedDevices.ContainsKey(id))
                    {
                        continue;
                    }

                    var pan = isElec ? ((ElectricityMeterPoint)entry).Mpan : ((GasMeterPoint)entry).Mprn;
                    // The point type picks the tariff slot and the gauge range, the same way it
                    // picks the MPAN or MPRN above.
                    var meterTariff = isElec ? elecTariff : gasTariff;
                    var gaugeMax = isElec ? elecGaugeRange : gasGaugeRange;

                    // Send is bound to the transport present right now; ConfigurationApply rebinds
                    // it when a new transport is built.
                    var sub = new MeterSubDevice(id, gaugeMax, meterTariff, uiDirectory, componentLogger)
                    {
                        Send = transport.SendRequest,
                        DebugLog = OnDebugLog,
                        ErrorLog = OnErrorLog,
                        WarningLog = OnWarningLog,
                        Mpan = pan,
                        Serial = meter.SerialNumber
                    };

                    CreateNewDevice(sub);
                }
            }
        }

        /// <summary>
        /// Backing field for IsLicenced; ApiTransport.SendRequest skips every request while it is
        /// false.
        /// </summary>
        private bool _licensed;


        public bool IsLicenced
        {
            get
            {
                return _licensed;
            }
        }


        /// <summary>
        /// The null check and reset mean repeated calls do nothing after the first.
        /// </summary>
        private void StopTimer()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Only drops this driver's reference; meters keep their Send delegate until
        /// ConfigurationApply assigns a new one.
        /// </summary>
        public void DestroyTransport()
        {
            if (transport != null)
            {
                transport = null;
            }
        }

        /// <summary>
        /// Order: both timers are stopped, then every meter is removed, then the base entity is
        /// disposed.
        /// </summary>
        public override void Dispose()
        {
            StopTimer();
            StopPolling();
            RemoveAllDevices();
            base.Dispose();
        }
    }
}

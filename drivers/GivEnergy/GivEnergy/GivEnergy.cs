/*
 * Publishes solar, battery, household consumption and grid readings from an inverter as Crestron
 * extension-device properties and programmable events. Initialize builds the transport and the
 * protocol object, which receives this instance. It then registers the fixed property set in the
 * shared _properties dictionary and initializes the protocol with DriverData. The public Update
 * methods take parsed inverter, meter and energy-flow data and write formatted text and numbers
 * into that dictionary by key. UpdateInverter, UpdateMeter and UpdateEnergyFlow each finish with
 * Commit, but the four section updates do not, so when one is called alone its values wait for a
 * later Commit.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Serialization;
using Crestron.RAD.Common;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.SimplSharp;
using Zenvatix.Oblavo.GivEnergy.Api;
using Crestron.SimplSharp.Net.Https;
using midaLio;


namespace GivEnergy
{
    public class GivEnergy : AExtensionDevice, ICloudConnected, ISerial
    {

        /// <summary>
        /// Percentage below which UpdateBattery treats the battery as low. At its default of 0, the
        /// test BatteryPercentage &lt; BatteryLowBound only passes for a negative percentage, so it
        /// has to be set for the low path to run.
        /// </summary>
        public int BatteryLowBound;

        /// <summary>
        /// Records whether BelowBatteryThreshold has been raised and not yet answered by
        /// AboveBatteryThreshold. It only changes when the matching event has a subscriber, so with
        /// no handler attached it never flips.
        /// </summary>
        bool isLowBattery;

        private event Action _belowBatteryThreshold;
        /// <summary>
        /// Each programmable event forwards subscriptions to a private delegate, and the Update
        /// methods test and invoke that private delegate, not the public event.
        /// </summary>
        [ProgrammableEvent("^BelowThresholdEvent")]
        public event Action BelowBatteryThreshold
        {
            add { _belowBatteryThreshold += value; }
            remove { _belowBatteryThreshold -= value; }
        }

        private event Action _aboveBatteryThreshold;
        [ProgrammableEvent("^AboveThresholdEvent")]
        public event Action AboveBatteryThreshold
        {
            add { _aboveBatteryThreshold += value; }
            remove { _aboveBatteryThreshold -= value; }
        }

        private event Action _noCurrent;
        /// <summary>
        /// UpdateGrid raises this every time it sees a grid current at or below zero, not only when
        /// the current first drops to zero.
        /// </summary>
        [ProgrammableEvent("^NoCurrentEvent")]
        public event Action NoCurrent
        {
            add { _noCurrent += value; }
            remove { _noCurrent -= value; }
        }

        /// <summary>
        /// Initialize reads this ceiling, in watts, when it defines the SolarPower range. Changing
        /// it later alters the clamping in UpdateGenerating but not the range that was registered.
        /// The two bounds below work the same way for consumption and grid.
        /// </summary>
        public int GenerationUpperBound = 4000;

        public int ConsumptionUpperBound = 4000;

        public int GridUpperBound = 8000;

        /// <summary>
        /// Every Update method writes through PropertyHelper.SafeSetProperty by key. Initialize
        /// adds the fixed keys, and UpdateGenerating adds the per-array keys when they are first
        /// needed.
        /// </summary>
        public Dictionary<string, IPropertyValue> _properties = new Dictionary<string, IPropertyValue>();

        public GivEnergy()
        {
            

            
        }

        /// <summary>
        /// The Update methods write into entries that are added here, so this has to run before
        /// them. A second call throws from Dictionary.Add, because every key added below would
        /// already be present.
        /// </summary>
        public void Initialize()
        {
            // The transport takes the device's logging settings as they stand at the moment
            // Initialize runs.
            ConnectionTransport = new GivEnergyTransport()
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger,
                EnableRxDebug = InternalEnableRxDebug,
                EnableTxDebug = InternalEnableTxDebug
            };

            // The protocol is created before the properties are registered, but its own Initialize
            // call comes last, after every fixed property exists.
            DeviceProtocol = new GivEnergyDriver(this, ConnectionTransport, Id);

            _properties.Add("TitleIcon", CreateProperty<string>(new PropertyDefinition("TitleIcon", "TitleIcon", DevicePropertyType.String)));
            _properties.Add("BatteryPercentage", CreateProperty<string>(new PropertyDefinition("BatteryPercentage", "BatteryPercentage", DevicePropertyType.String)));
            // The Int32 properties carry ranges. BatteryRadialFill is 0 to 100 because it receives
            // the battery percent directly. SolarPower, ConsumingRadialFill and GridRadialFill use
            // the upper-bound fields, and the Update methods clamp to those fields.
            _properties.Add("BatteryRadialFill", CreateProperty<int>(new PropertyDefinition("BatteryRadialFill", "BatteryRadialFill", DevicePropertyType.Int32, 0, 100, 1)));
            _properties.Add("BatteryPower", CreateProperty<string>(new PropertyDefinition("BatteryPower", "BatteryPower", DevicePropertyType.String)));
            _properties.Add("BatteryTemp", CreateProperty<string>(new PropertyDefinition("BatteryTemp", "BatteryTemp", DevicePropertyType.String)));
            _properties.Add("BatteryCharging", CreateProperty<string>(new PropertyDefinition("BatteryCharging", "BatteryCharging", DevicePropertyType.String)));
            _properties.Add("BatteryChargeToday", CreateProperty<string>(new PropertyDefinition("BatteryChargeToday", "BatteryChargeToday", DevicePropertyType.String)));
            _properties.Add("BatteryChargeTotal", CreateProperty<string>(new PropertyDefinition("BatteryChargeTotal", "BatteryChargeTotal", DevicePropertyType.String)));
            _properties.Add("BatteryDischargeToday", CreateProperty<string>(new PropertyDefinition("BatteryDischargeToday", "BatteryDischargeToday", DevicePropertyType.String)));
            _properties.Add("BatteryDischargeTotal", CreateProperty<string>(new PropertyDefinition("BatteryDischargeTotal", "BatteryDischargeTotal", DevicePropertyType.String)));
            _properties.Add("BatteryToHome", CreateProperty<string>(new PropertyDefinition("BatteryToHome", "BatteryToHome", DevicePropertyType.String)));
            _properties.Add("BatteryToGrid", CreateProperty<string>(new PropertyDefinition("BatteryToGrid", "BatteryToGrid", DevicePropertyType.String)));
            _properties.Add("SolarPower", CreateProperty<int>(new PropertyDefinition("SolarPower", "SolarPower", DevicePropertyType.Int32, 0, GenerationUpperBound, 1)));
            _properties.Add("SolarPowerLabel", CreateProperty<string>(new PropertyDefinition("SolarPowerLabel", "SolarPowerLabel", DevicePropertyType.String)));
            _properties.Add("SolarMeterToday", CreateProperty<string>(new PropertyDefinition("SolarMeterToday", "SolarMeterToday", DevicePropertyType.String)));
            _properties.Add("SolarMeterTotal", CreateProperty<string>(new PropertyDefinition("SolarMeterTotal", "SolarMeterTotal", DevicePropertyType.String)));
            _properties.Add("SolarToBattery", CreateProperty<string>(new PropertyDefinition("SolarToBattery", "SolarToBattery", DevicePropertyType.String)));
            _properties.Add("SolarToHome", CreateProperty<string>(new PropertyDefinition("SolarToHome", "SolarToHome", DevicePropertyType.String)));
            _properties.Add("SolarToGrid", CreateProperty<string>(new PropertyDefinition("SolarToGrid", "SolarToGrid", DevicePropertyType.String)));
            _properties.Add("ConsumingRadialFill", CreateProperty<int>(new PropertyDefinition("ConsumingRadialFill", "ConsumingRadialFill", DevicePropertyType.Int32, 0, ConsumptionUpperBound, 1)));
            _properties.Add("ConsumingPowerLabel", CreateProperty<string>(new PropertyDefinition("ConsumingPowerLabel", "ConsumingPowerLabel", DevicePropertyType.String)));
            _properties.Add("ConsumingToday", CreateProperty<string>(new PropertyDefinition("ConsumingToday", "ConsumingToday", DevicePropertyType.String)));
            _properties.Add("ConsumingTotal", CreateProperty<string>(new PropertyDefinition("ConsumingTotal", "ConsumingTotal", DevicePropertyType.String)));
            _properties.Add("GridRadialFill", CreateProperty<int>(new PropertyDefinition("GridRadialFill", "GridRadialFill", DevicePropertyType.Int32, 0, GridUpperBound, 1)));
            _properties.Add("GridLabel", CreateProperty<string>(new PropertyDefinition("GridLabel", "GridLabel", DevicePropertyType.String)));
            _properties.Add("GridPowerLabel", CreateProperty<string>(new PropertyDefinition("GridPowerLabel", "GridPowerLabel", DevicePropertyType.String)));
            _properties.Add("GridPower", CreateProperty<string>(new PropertyDefinition("GridPower", "GridPower", DevicePropertyType.String)));
            _properties.Add("GridCurrent", CreateProperty<string>(new PropertyDefinition("GridCurrent", "GridCurrent", DevicePropertyType.String)));
            _properties.Add("GridVoltage", CreateProperty<string>(new PropertyDefinition("GridVoltage", "GridVoltage", DevicePropertyType.String)));
            _properties.Add("GridExportToday", CreateProperty<string>(new PropertyDefinition("GridExportToday", "GridExportToday", DevicePropertyType.String)));
            _properties.Add("GridExportTotal", CreateProperty<string>(new PropertyDefinition("GridExportTotal", "GridExportTotal", DevicePropertyType.String)));
            _properties.Add("GridImportToday", CreateProperty<string>(new PropertyDefinition("GridImportToday", "GridImportToday", DevicePropertyType.String)));
            _properties.Add("GridImportTotal", CreateProperty<string>(new PropertyDefinition("GridImportTotal", "GridImportTotal", DevicePropertyType.String)));
            _properties.Add("GridToHome", CreateProperty<string>(new PropertyDefinition("GridToHome", "GridToHome", DevicePropertyType.String)));
            _properties.Add("GridToBattery", CreateProperty<string>(new PropertyDefinition("GridToBattery", "GridToBattery", DevicePropertyType.String)));
            _properties.Add("GridStatus", CreateProperty<string>(new PropertyDefinition("GridStatus", "GridStatus", DevicePropertyType.String)));

            DeviceProtocol.Initialize(DriverData);
            // Connected is set here without waiting for a Connect call.
            Connected = true;

        }

        public override void Connect()
        {
            Connected = true;
            base.Connect();
        }

        public override void Disconnect()
        {
            Connected = false;
            base.Disconnect();
        }

        /// <summary>
        /// This driver only publishes values. Commands and property writes coming from the platform
        /// are answered with NotSupportedException.
        /// </summary>
        protected override IOperationResult DoCommand(string command, string[] parameters)
        {
            throw new NotSupportedException();
        }

        protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
        {
            throw new NotSupportedException();
        }

        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {
            throw new NotSupportedException();
        }

        //Refresh All data back from device
        public void UpdateInverter(InverterData inverterData)
        {
            // All four section updates read the same snapshot, and a single Commit follows them.
            UpdateGenerating(inverterData);
            UpdateConsuming(inverterData);
            UpdateBattery(inverterData);
            UpdateGrid(inverterData);
            Commit();
        }

        public void UpdateMeter(LatestMeterData meterData)
        {
            // Each meter figure is printed with its default ToString plus a kWh suffix, so 12.5
            // becomes "12.5 kWh". The Today and Total branches are read for battery, solar,
            // consumption and grid.
            PropertyHelper.SafeSetProperty<string>(_properties, "BatteryChargeToday", string.Format("{0} kWh", meterData.Data.Today.Battery.Charge.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "BatteryDischargeToday", string.Format("{0} kWh", meterData.Data.Today.Battery.Discharge.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "BatteryChargeTotal", string.Format("{0} kWh", meterData.Data.Total.Battery.Charge.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "BatteryDischargeTotal", string.Format("{0} kWh", meterData.Data.Total.Battery.Discharge.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "SolarMeterToday", string.Format("{0} kWh", meterData.Data.Today.Solar.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "SolarMeterTotal", string.Format("{0} kWh", meterData.Data.Total.Solar.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "ConsumingToday", string.Format("{0} kWh", meterData.Data.Today.Consumption.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "ConsumingTotal", string.Format("{0} kWh", meterData.Data.Total.Consumption.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "GridExportToday", string.Format("{0} kWh", meterData.Data.Today.Grid.Export.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "GridExportTotal", string.Format("{0} kWh", meterData.Data.Total.Grid.Export.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "GridImportToday", string.Format("{0} kWh", meterData.Data.Today.Grid.Import.ToString()));
            PropertyHelper.SafeSetProperty<string>(_properties, "GridImportTotal", string.Format("{0} kWh", meterData.Data.Total.Grid.Import.ToString()));
            Commit();
        }

        public void UpdateEnergyFlow(EnergyFlow energyFlow)
        {
            // Each flow value is formatted with "0.##", which gives at most two decimals and drops
            // trailing zeros. For example, 3.456 becomes "3.46 kWh" and 2.0 becomes "2 kWh".
            var values = energyFlow.Data.Body.Values;

            PropertyHelper.SafeSetProperty<string>(_properties, "SolarToBattery", string.Format("{0} kWh", values.GenerationToBattery.ToString("0.##")));
            PropertyHelper.SafeSetProperty<string>(_properties, "SolarToGrid", string.Format("{0} kWh", values.GenerationToGrid.ToString("0.##")));
            PropertyHelper.SafeSetProperty<string>(_properties, "SolarToHome", string.Format("{0} kWh", values.GenerationToHome.ToString("0.##")));
            PropertyHelper.SafeSetProperty<string>(_properties, "BatteryToGrid", string.Format("{0} kWh", values.BatteryToGrid.ToString("0.##")));
            PropertyHelper.SafeSetProperty<string>(_properties, "BatteryToHome", string.Format("{0} kWh", values.BatteryToHome.ToString("0.##")));
            PropertyHelper.SafeSetProperty<string>(_properties, "GridToBattery", string.Format("{0} kWh", values.GridToBattery.ToString("0.##")));
            PropertyHelper.SafeSetProperty<string>(_properties, "GridToHome", string.Format("{0} kWh", values.GridToHome.ToString("0.##")));
            Commit();
        }

        //Refresh on given Data e.g. "Generating" from Inverter Data
        public void UpdateGenerating(InverterData inverterData)
        {
            int Power = inverterData.Data.Solar.Power;
            string SolarPowerLabel = FormatWattage(Power);

            // The label is made from the unclamped value, and only the number sent to SolarPower
            // is clamped. With the default bound of 4000, a reading of 5200 gives the label "5.2
            // kW" and a SolarPower value of 4000.
            if (Power > GenerationUpperBound) { Power = GenerationUpperBound; }

            PropertyHelper.SafeSetProperty<int>(_properties, "SolarPower", Power);
            PropertyHelper.SafeSetProperty<string>(_properties, "SolarPowerLabel", SolarPowerLabel);

            int arrayNumber;
            string CurrentVarName;
            string VoltageVarName;
            string VisibleVarName;

            // On every call, all five visibility flags are created if missing and reset to false.
            // An array that disappears from the data therefore stops showing, and the loop below
            // sets only the arrays that are present back to true.
            for (arrayNumber = 1; arrayNumber <= 5; arrayNumber++)
            {
                VisibleVarName = string.Format("SolarArrayVisible{0}", arrayNumber);

                if (!_properties.ContainsKey(VisibleVarName))
                {
                    _properties.Add(VisibleVarName, CreateProperty<bool>(new PropertyDefinition(VisibleVarName, VisibleVarName, DevicePropertyType.Boolean)));
                }

                PropertyHelper.SafeSetProperty<bool>(_properties, VisibleVarName, false);
            }

            // i follows the list order. It indexes Arrays and numbers the properties from 1, which
            // matches the visibility flags above.
            int i = 0;

            foreach (Grid solarArray in inverterData.Data.Solar.Arrays)
            {
                CurrentVarName = string.Format("SolarArrayCurrent{0}", i + 1);
                VoltageVarName = string.Format("SolarArrayVoltage{0}", i + 1);
                VisibleVarName = string.Format("SolarArrayVisible{0}", i + 1);

                double VoltageVal = inverterData.Data.Solar.Arrays[i].Voltage;
                double CurrentVal = inverterData.Data.Solar.Arrays[i].Current;

                // The voltage and current properties are created the first time an array with that
                // number appears, because only the data tells how many arrays exist.
                if (!_properties.ContainsKey(VoltageVarName))
                {
                    _properties.Add(VoltageVarName, CreateProperty<string>(new PropertyDefinition(VoltageVarName, VoltageVarName, DevicePropertyType.String)));
                }

                if (!_properties.ContainsKey(CurrentVarName))
                {
                    _properties.Add(CurrentVarName, CreateProperty<string>(new PropertyDefinition(CurrentVarName, CurrentVarName, DevicePropertyType.String)));
                }

                // Voltage and current use their default ToString, so 341.2 is shown as "341.2 V".
                PropertyHelper.SafeSetProperty<string>(_properties, VoltageVarName, string.Format("{0} V", VoltageVal.ToString()));
                PropertyHelper.SafeSetProperty<string>(_properties, CurrentVarName, string.Format("{0} A", CurrentVal.ToString()));
                PropertyHelper.SafeSetProperty<bool>(_properties, VisibleVarName, true);

                i++;
            }

        }

        private static string FormatWattage(int Wattage)
        {
            // Any value below 1000, negative values included, is printed in whole watts, so 850
            // gives "850 W".
            if (Wattage < 1000)
            {
                return string.Format("{0} W", Wattage);
            }
            else
            {
                // From 1000 up, the value is divided by 1000 and shown with up to two decimals, so
                // 1234 gives "1.23 kW".
                double DisplayKilowatts = Wattage / 1000.0;
                string DisplayString = string.Format("{0:0.##} kW", DisplayKilowatts);

                // Text longer than seven characters is shortened: to one decimal under 100 kW, and
                // to a whole number from 100 kW up. For example, 12340 gives "12.34 kW" (eight
                // characters), which becomes "12.3 kW". 123456 gives "123.46 kW", which becomes
                // "123 kW" because Convert.ToInt32 rounds to the nearest integer.
                if (DisplayString.Length > 7 && DisplayKilowatts < 100)
                {
                    DisplayString = string.Format("{0:0.#} kW", DisplayKilowatts);
                }
                else if (DisplayString.Length > 7)
                {
                    DisplayString = string.Format("{0} kW", Convert.ToInt32(DisplayKilowatts));
                }

                return DisplayString;
            }
        }

        public void UpdateConsuming(InverterData inverterData)
        {
            int Power = inverterData.Data.Consumption;
            // The log format "0.##" is applied to an int here, so the log shows the whole number.
            midaLio.Log.LogDebug(Log, "GivEnergy", "UpdateConsuming", "Consuming Power = {0:0.##}", new object[] { Power });
            string ConsumingPowerLabel = FormatWattage(Power);

            // As with solar, the label keeps the full value and only ConsumingRadialFill is
            // clamped to ConsumptionUpperBound.
            if (Power > ConsumptionUpperBound) { Power = ConsumptionUpperBound; }

            PropertyHelper.SafeSetProperty<int>(_properties, "ConsumingRadialFill", Power);
            PropertyHelper.SafeSetProperty<string>(_properties, "ConsumingPowerLabel", ConsumingPowerLabel);
        }

        public void UpdateGrid(InverterData inverterData)
        {
            string GridLabel = string.Empty;
            string GridPowerLabel = string.Empty;

            int Power = inverterData.Data.Grid.Power;
            double current = inverterData.Data.Grid.Current;
            double voltage = inverterData.Data.Grid.Voltage;

            // A negative grid power is labelled Importing, and zero or a positive power is
            // labelled Exporting, so an idle grid reads Exporting.
            if (Power < 0)
            {
                GridLabel = "Importing";
            }
            else
            {
                GridLabel = "Exporting";
            }

            // Unlike the battery events, there is no flag here, so NoCurrent fires on every update
            // whose current is at or below zero while a handler is attached.
            if (current <= 0.0 && _noCurrent != null) { _noCurrent(); }

            // The sign is dropped once the label is chosen. GridPower takes the full magnitude
            // before the clamp, and GridRadialFill takes the clamped value. For example, -9500
            // gives Importing, GridPower "9500", GridPowerLabel "9.5 kW" and GridRadialFill 8000.
            Power = System.Math.Abs(Power);
            GridPowerLabel = FormatWattage(Power);

            PropertyHelper.SafeSetProperty<string>(_properties, "GridPower", Power.ToString());

            if (Power > GridUpperBound) { Power = GridUpperBound; }

            var gridCurrent = string.Format("{0} A", current.ToString());
            var gridVoltage = string.Format("{0} V", voltage.ToString());

            PropertyHelper.SafeSetProperty<int>(_properties, "GridRadialFill", Power);
            PropertyHelper.SafeSetProperty<string>(_properties, "GridLabel", GridLabel);
            PropertyHelper.SafeSetProperty<string>(_properties, "GridPowerLabel", GridPowerLabel);
            PropertyHelper.SafeSetProperty<string>(_properties, "GridCurrent", gridCurrent);
            PropertyHelper.SafeSetProperty<string>(_properties, "GridVoltage", gridVoltage);
            // GridStatus joins the two strings above, for example "4.1 A, 240.3 V".
            PropertyHelper.SafeSetProperty<string>(_properties, "GridStatus", string.Format("{0}, {1}", gridCurrent, gridVoltage));
        }

        public void UpdateBattery(InverterData inverterData)
        {

            int BatteryPercentage = inverterData.Data.Battery.Percent;
            int BatteryPower = inverterData.Data.Battery.Power;
            int Temp = inverterData.Data.Battery.Temperature;
            string ChargingStatus = string.Empty;
            string BatteryChargingString = string.Empty;

            // A negative battery power means charging, and zero or a positive power means
            // discharging. The magnitude is then placed into the text without a unit, so -1500
            // gives "1500 Charging".
            if (BatteryPower < 0)
            {
                ChargingStatus = "{0} Charging";
                BatteryChargingString = "Charging";
            }
            else
            {
                ChargingStatus = "{0} Discharging";
                BatteryChargingString = "Discharging";
            }

            BatteryPower = System.Math.Abs(BatteryPower);
            ChargingStatus = string.Format(ChargingStatus, BatteryPower);

            PropertyHelper.SafeSetProperty<string>(_properties, "BatteryCharging", BatteryChargingString);
            PropertyHelper.SafeSetProperty<string>(_properties, "BatteryPercentage", BatteryPercentage.ToString() + "%");
            // BatteryRadialFill gets the raw percent, checked against the 0 to 100 range it was
            // registered with. No clamp is applied here, unlike the power fills.
            PropertyHelper.SafeSetProperty<int>(_properties, "BatteryRadialFill", BatteryPercentage);
            PropertyHelper.SafeSetProperty<string>(_properties, "BatteryPower", ChargingStatus);
            PropertyHelper.SafeSetProperty<string>(_properties, "BatteryTemp", Temp.ToString() + "°C");


            // The icon follows the threshold on every call, but each event fires only on a
            // crossing, provided a handler is attached. With BatteryLowBound at 20 and readings of
            // 25, 18, 15 and 22: 25 shows icSun; 18 shows icBatteryLow and raises
            // BelowBatteryThreshold once; 15 keeps icBatteryLow with no event; and 22 shows icSun
            // and raises AboveBatteryThreshold.
            if (BatteryPercentage < BatteryLowBound)
            {
                PropertyHelper.SafeSetProperty<string>(_properties, "TitleIcon", "icBatteryLow");
                if (!isLowBattery && _belowBatteryThreshold != null)
                {
                    isLowBattery = true;
                    _belowBatteryThreshold();
                }
            }
            else
            {
                PropertyHelper.SafeSetProperty<string>(_properties, "TitleIcon", "icSun");
                if (isLowBattery && _aboveBatteryThreshold != null)
                {
                    isLowBattery = false;
                    _aboveBatteryThreshold();
                }
            }

        }


        /// <summary>
        /// Only settings whose first validation rule equals "boolean" are handled. For each one,
        /// the id is read as text, the name is read, the value is passed through Convert.ToBoolean,
        /// and i counts the matches.
        /// </summary>
        public void UpdateSettings(InverterSettings settings)
        {
            int i = 0;
            foreach (var setting in settings.Data)
            {
                if (setting.ValidationRules[0] == "boolean")
                {
                    string settingID = setting.SettingsId.ToString();
                    string settingsName = setting.SettingsName;
                    bool val = Convert.ToBoolean(setting.value);
                    i++;
                }
            }
        }
    }
}

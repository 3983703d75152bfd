/*
 * Drives one meter as a Crestron driver entity: a timer polls the energy API for consumption
 * readings and tariff rates, and the results become kWh and price figures shown in an extension
 * UI. The constructor picks electricity or gas paths from the tariff code and starts polling. Each
 * poll runs OnPoll, which fetches consumption, then tariff rates, then totals pricing in
 * HandlePricing, then prices the current moment in GetCurrentPrice. The cached consumption and
 * tariff responses, and the selected reading index, are shared by the scroll, calorific-value and
 * SMETS commands. Those commands recompute from the caches and republish properties in batched
 * notifications.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Https;
using System;
using System.Globalization;
using Zenvatix.Oblavo.OctopusEnergy.Common;
using Newtonsoft.Json;
using midaLio;

namespace Zenvatix.Oblavo.OctopusMeter
{
    public class MeterSubDevice : ReflectedAttributeDriverEntity, IDisposable
    {
        /// <summary>
        /// Fixed en-GB culture, used for every date and time string placed in a label.
        /// </summary>
        private CultureInfo culture;
        private OctopusLogDelegate _errorLog;
        private OctopusLogDelegate _debugLog;
        private OctopusLogDelegate _warningLog;
        /// <summary>
        /// Given a relative API path, returns a response whose ContentString holds JSON; a null
        /// return is treated as a failed request.
        /// </summary>
        private OctopusSendDelegate _send;
        public string Name;
        /// <summary>
        /// Supplied by the owner before polling starts, because it forms part of the consumption
        /// path and is published as "mpan".
        /// </summary>
        public string Mpan;
        public string Serial;
        public string CurrentTariff;
        /// <summary>
        /// Format string where {0} is the product code (Name) and {1} the full tariff code; the
        /// constructor swaps in the gas path for gas meters.
        /// </summary>
        private string getTariffRatesString = "/v1/products/{0}/electricity-tariffs/{1}/standard-unit-rates";
        /// <summary>
        /// Consumption that fills the gauge; GaugeValue divides by it.
        /// </summary>
        public double GaugeMax;
        /// <summary>
        /// Null whenever polling is off; StartPolling and StopPolling use the null check as their
        /// running flag.
        /// </summary>
        private CTimer pollTimer = null;

        [EntityPropertyAttribute("isElec")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public bool IsElec;
        private string _titleIcon;
        private bool _gaugeVisibility;
        private double _currentConsumption;
        /// <summary>
        /// Placeholder texts shown until the first poll or pricing run replaces them.
        /// </summary>
        private string _timeDataFetched = "Data Fetched at:";
        private string _labelFrom = "From:";
        private string _labelTo = "To:";

        /// <summary>
        /// When true, each raw reading is passed through ConvertUnits before it is displayed,
        /// totalled or priced; SelectSmets flips it.
        /// </summary>
        [EntityPropertyAttribute("isSmets2")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public bool Smets2;
        /// <summary>
        /// Default of 40 lies inside the 37.5–43 range declared on CalorificValue.
        /// </summary>
        private double _calorificValue = 40;
        /// <summary>
        /// Unit rate in pence for the moment of the last GetCurrentPrice call, or NaN when no rate
        /// window covered that moment.
        /// </summary>
        private double _currentPrice;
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
        };

        /// <summary>
        /// Left raises _consumptionIndex and Right lowers it, with index 0 as the first result
        /// returned.
        /// </summary>
        private enum ScrollDirection
        {
            Left,
            Right
        };

        [EntityPropertyAttribute("currentPriceTimeLabel")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string CurrentPriceTimeLabel;
        /// <summary>
        /// Last non-empty consumption response; stays null until a fetch returns at least one
        /// reading.
        /// </summary>
        private ConsumptionResponse _consumptionResponse;
        /// <summary>
        /// Last parsed tariff response; a null reply from Send leaves the previous value in place.
        /// </summary>
        private TariffRateResponse _tariffResponse;
        /// <summary>
        /// Cost in pence of the selected reading: its consumption times its unit rate.
        /// </summary>
        private double _currentPricing;
        private double _dailyPricing;
        private double _weeklyPricing;
        private double _monthlyPricing;
        private double _dailyConsumption;
        private double _weeklyConsumption;
        private double _monthlyConsumption;
        /// <summary>
        /// Index into _consumptionResponse.Results of the reading on display. Timer polls keep it;
        /// only OnRefresh sets it back to 0.
        /// </summary>
        private int _consumptionIndex;

        /// <summary>
        /// controllerId is also the meter serial. The tariff must be non-null and at least 7
        /// characters long, or StartsWith or Substring throws.
        /// </summary>
        public MeterSubDevice(string controllerId, double gaugeMax, string tariff, string dir, IComponentLogger logger)
            : base(controllerId)
        {
            Serial = controllerId;
            CurrentTariff = tariff;
            culture = new CultureInfo("en-gb");
            GaugeMax = gaugeMax;

            // The first character of the tariff code picks the fuel, and with it the API paths,
            // icon and labels.
            IsElec = CurrentTariff.StartsWith("E");
            TitleIcon = "icQuickAction";

            if (!IsElec)
            {
                getTariffRatesString = "/v1/products/{0}/gas-tariffs/{1}/standard-unit-rates";
                TitleIcon = "icFireOn";
            }

            // Drops the first five and last two characters of the tariff code; for example
            // "E-1R-VAR-22-11-01-A" (19 characters) gives Substring(5, 12) = "VAR-22-11-01", which
            // GetTariff uses as the product code.
            Name = CurrentTariff.Substring(5, CurrentTariff.Length - 7);


            // The doCommand and setPropertyValue executors both route through GetCommand.
            var cmd = new ExtensionDoCommandExecutor(GetCommand, logger);
            AddCommand(this, "extension:doCommand", cmd);
            var uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(dir, logger);
            AddProperty(uiDefinition, "extension:uiDefinition", uiDefinition);
            var setPropVal = new ExtensionSetPropertyValueExecutor(GetCommand, logger);
            AddCommand(this, "extension:setPropertyValue", setPropVal);

            // The first tick comes 10 s after construction, so Send, the log delegates and Mpan
            // have to be set within that time.
            StartPolling();
        }

        public OctopusLogDelegate ErrorLog { get => _errorLog; set => _errorLog = value; }
        public OctopusLogDelegate DebugLog { get => _debugLog; set => _debugLog = value; }
        public OctopusLogDelegate WarningLog { get => _warningLog; set => _warningLog = value; }
        public OctopusSendDelegate Send { get => _send; set => _send = value; }

        internal void NotifyMeterProperties()
        {
            // Batching sends the eight identity properties to the UI as one update.
            using (PropertyChangeTracker.StartBatchedUpdate())
            {
                NotifyPropertyChanged("titleIcon", new DriverEntityValue(TitleIcon));
                NotifyPropertyChanged("isGas", new DriverEntityValue(IsGas));
                NotifyPropertyChanged("mpanOrMprn", new DriverEntityValue(MpanOrMprn));
                NotifyPropertyChanged("meterType", new DriverEntityValue(MeterType));
                NotifyPropertyChanged("productName", new DriverEntityValue(ProductName));
                NotifyPropertyChanged("tariffName", new DriverEntityValue(TariffName));
                NotifyPropertyChanged("mpan", new DriverEntityValue(MpanName));
                NotifyPropertyChanged("serial", new DriverEntityValue(SerialNumber));
            }
        }

        public void StartPolling()
        {
            // Repeat calls leave the existing timer alone, so there is never more than one poll
            // schedule.
            if (pollTimer != null)
            {
                return;
            }
            // The first callback comes after 10000 ms and repeats every 60000 ms, with a null
            // state object.
            pollTimer = new CTimer(OnPoll, null, 10000, 60 * 1000);
        }

        public void StopPolling()
        {
            if (pollTimer == null)
            {
                return;
            }
            // Stopping, disposing and clearing the field together let a later StartPolling create
            // a new timer.
            pollTimer.Stop();
            pollTimer.Dispose();
            pollTimer = null;
        }

        void OnPoll(object state)
        {
            // Runs on the timer thread for scheduled polls, and on the caller's thread when
            // OnRefresh calls it.
            DebugLog(nameof(OctopusMeter), nameof(OnPoll), "Entered.");
            // Both callers pass null, so the fetch timestamp is refreshed on every poll.
            if (state == null)
            {
                TimeDataFetched = DateTime.Now.ToString(culture);
            }
            // Order matters: HandlePricing needs both caches filled by the two fetches above, and
            // GetCurrentPrice reads the tariff cache.
            GetConsumption();
            GetTariff();
            HandlePricing();
            GetCurrentPrice();
        }


        [EntityPropertyAttribute("serial")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string SerialNumber { get => Serial; }

        [EntityPropertyAttribute("isGas")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public bool IsGas { get => !IsElec; }

        [EntityPropertyAttribute("mpanOrMprn")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string MpanOrMprn
        {
            get
            {
                // Gas meters use a meter point reference labelled MPRN; electricity uses MPAN.
                if (!IsElec)
                    return "MPRN";
                return "MPAN";
            }
        }
        [EntityPropertyAttribute("meterType")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string MeterType
        {
            get
            {
                if (!IsElec)
                    return "Gas";
                return "Electric";
            }
        }

        [EntityPropertyAttribute("productName")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string ProductName { get => Name; }

        [EntityPropertyAttribute("tariffName")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string TariffName { get => CurrentTariff; }

        [EntityPropertyAttribute("mpan")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string MpanName { get => Mpan; }

        [EntityPropertyAttribute]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string TitleIcon
        {
            get => _titleIcon;
            set
            {
                _titleIcon = value;
            }
        }
        [EntityPropertyAttribute("gaugeVisibility")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public bool GaugeVisibility
        {
            // Set true by the first HandlePricing run that has both caches filled, and never set
            // back to false.
            get => _gaugeVisibility; private set
            {
                _gaugeVisibility = value;
            }
        }
        [EntityPropertyAttribute("currentConsumption")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string CurrentConsumption
        {
            // Up to three decimals with trailing zeros dropped; 1.23456 shows as "1.235 kWh" and
            // 2.5 as "2.5 kWh".
            get => $"{_currentConsumption:0.###} kWh";
        }

        [EntityPropertyAttribute("gaugeLabel")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string GaugeLabel
        {
            get => $"{_currentConsumption:0.###}";
        }

        [EntityPropertyAttribute("gaugeValue", RangeMinimum = 0, RangeMaximum = 1, RangeStepSize = 0.001)]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public double GaugeValue
        {
            get
            {
                // Clamps to a 0–1 fraction; with GaugeMax 1.5, a reading of 0.75 gives 0.5 and a
                // reading of 2 gives 1.
                if (_currentConsumption > GaugeMax)
                    return 1;
                return _currentConsumption / GaugeMax;
            }
        }

        [EntityPropertyAttribute("consumptionDaily")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string ConsumptionDaily
        {
            get => $"{_dailyConsumption:0.###} {"kWh"}";
        }

        [EntityPropertyAttribute("consumptionWeekly")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string ConsumptionWeekly
        {
            get => $"{_weeklyConsumption:0.###} {"kWh"}";
        }

        [EntityPropertyAttribute("consumptionMonthly")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string ConsumptionMonthly
        {
            get => $"{_monthlyConsumption:0.###} {"kWh"}";
        }

        [EntityPropertyAttribute("pricing")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string PricingLabel
        {
            get
            {
                // Values are in pence, and anything over 100 is shown in pounds: 250 gives "£2.5",
                // while exactly 100 stays "100p".
                if (_currentPricing > 100)
                    return $"£{_currentPricing / 100:0.###}";
                return $"{_currentPricing:0.###}p";
            }
        }

        [EntityPropertyAttribute("pricingDaily")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string DailyPricingLabel
        {
            // The period totals use two fixed decimals for pounds, so 1250 gives "£12.50" and
            // 87.25 gives "87.25p".
            get => string.Format(_dailyPricing > 100 ? "£{0:0.00}" : "{0:0.###}p", _dailyPricing > 100 ? _dailyPricing / 100 : _dailyPricing);
        }


        [EntityPropertyAttribute("pricingWeekly")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string WeeklyPricingLabel
        {
            get => string.Format(_weeklyPricing > 100 ? "£{0:0.00}" : "{0:0.###}p", _weeklyPricing > 100 ? _weeklyPricing / 100 : _weeklyPricing);
        }


        [EntityPropertyAttribute("pricingMonthly")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string MonthlyPricingLabel
        {
            get => string.Format(_monthlyPricing > 100 ? "£{0:0.00}" : "{0:0.###}p", _monthlyPricing > 100 ? _monthlyPricing / 100 : _monthlyPricing);
        }

        [EntityPropertyAttribute("timeDataFetched")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string TimeDataFetched
        {
            get => _timeDataFetched;
            private set => _timeDataFetched = value;
        }

        [EntityPropertyAttribute("dataDateRangeLine1")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string DataDateRangeLine1
        {
            get => _labelFrom;
            private set
            {
                _labelFrom = value;
            }
        }

        [EntityPropertyAttribute("dataDateRangeLine2")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string DataDateRangeLine2
        {
            get => _labelTo;
            private set
            {
                _labelTo = value;
            }
        }

        [EntityPropertyAttribute("smetsLabel")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string SmetsLabel
        {
            get
            {
                if (!Smets2)
                {
                    return "Mode: SMETS1";
                }
                return "Mode: SMETS2";
            }
        }

        /// <summary>
        /// The UI range limits it to 37.5–43 in steps of 0.1; ConvertUnits scales linearly with it.
        /// </summary>
        [EntityPropertyAttribute("calorificValue", RangeMinimum = 37.5, RangeMaximum = 43, RangeStepSize = 0.1)]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public double CalorificValue { get => _calorificValue; set => _calorificValue = value; }

        [EntityPropertyAttribute("currentPriceLabel")]
        [EntityPropertyMetadata(Programmable = true, ExtensionUiProperty = true)]
        public string CurrentPriceLabel
        {
            get
            {
                // Same pence-to-pounds switch as PricingLabel, with "per kWh" appended.
                if (_currentPrice > 100)
                    return $"£{_currentPrice / 100:0.###} per {"kWh"}";
                return $"{_currentPrice:0.###}p per {"kWh"}";
            }
        }

        [EntityCommand("setCalorificValue")]
        [EntityCommandMetadata(Programmable = false)]
        public void SetCalorificValue(double value)
        {
            // Recomputes the displayed reading only when SMETS2 conversion applies and a
            // consumption cache exists. HandlePricing then rebuilds the period totals with the new
            // value.
            CalorificValue = value;
            if (Smets2 && _consumptionResponse != null)
                _currentConsumption = ConvertUnits(_consumptionResponse.Results[_consumptionIndex].Consumption);
            HandlePricing();
        }


        [EntityCommand("onRefresh")]
        [EntityCommandMetadata(Programmable = true)]
        public void OnRefresh()
        {
            // Jumps back to the first result before the synchronous poll, so the refreshed data
            // starts at index 0.
            _consumptionIndex = 0;
            OnPoll(null);
        }

        [EntityCommand("scrollRight")]
        [EntityCommandMetadata(Programmable = false)]
        public void ScrollRight()
        {
            DoScroll(ScrollDirection.Right);
        }


        [EntityCommand("scrollLeft")]
        [EntityCommandMetadata(Programmable = false)]
        public void ScrollLeft()
        {
            DoScroll(ScrollDirection.Left);
        }


        [EntityCommand("selectSmets")]
        [EntityCommandMetadata(Programmable = false)]
        public void SelectSmets()
        {
            // Flipping the mode changes how each reading is converted. The consumption is
            // therefore fetched again and the totals recomputed; the flag itself is published
            // straight away.
            Smets2 = !Smets2;
            NotifyPropertyChanged("isSmets2", new DriverEntityValue(Smets2));
            NotifyPropertyChanged("smetsLabel", new DriverEntityValue(SmetsLabel));
            GetConsumption();
            HandlePricing();
        }

        private void GetConsumption()
        {
            var consumptionString = string.Empty;
            if (IsElec)
            {
                // Electricity requests up to 1500 ungrouped readings in a single page.
                consumptionString = $"/v1/electricity-meter-points/{Mpan}/meters/{Serial}/consumption" + "/?page_size=1500";
            }
            else
            {
                // Gas requests up to 50 readings grouped by day.
                consumptionString = $"/v1/gas-meter-points/{Mpan}/meters/{Serial}/consumption" + "/?page_size=50&group_by=day";
            }

            var resp = Send(consumptionString);
            if (resp == null)
            {
                WarningLog(nameof(OctopusMeter), nameof(GetConsumption), "Response was null!");
                return;
            }
            ConsumptionResponse consumption = JsonConvert.DeserializeObject<ConsumptionResponse>(resp.ContentString);
            // An empty result stops the timer, and it stays stopped until StartPolling is called
            // again. The previous cache and index are kept.
            if (consumption.Count == 0)
            {
                WarningLog(nameof(OctopusMeter), nameof(GetConsumption), "Received empty consumption response! Meter may not be a smart meter.");
                StopPolling();
                return;
            }
            // Stores the response and republishes the current reading; the index selected before
            // the fetch is applied to the new results.
            OnGetConsumptionResponse(consumption);
        }

        double ConvertUnits(double units)
        {
            // Worked example: 10 units at calorific value 40 give 10 × 40 × 1.02264 / 3.6 ≈
            // 113.627.
            return units * CalorificValue * 1.02264 / 3.6;
        }

        private void GetTariff()
        {
            // For example, Name "VAR-22-11-01" with tariff "E-1R-VAR-22-11-01-A" requests
            // "/v1/products/VAR-22-11-01/electricity-tariffs/E-1R-VAR-22-11-01-A/standard-unit-rates/?page_size=1500".
            var tariffString = string.Format(getTariffRatesString, Name, CurrentTariff) + "/?page_size=1500";

            var resp = Send(tariffString);
            if (resp == null)
            {
                return;
            }
            _tariffResponse = JsonConvert.DeserializeObject<TariffRateResponse>(resp.ContentString);
        }

        private void GetCurrentPrice()
        {
            var dateNow = DateTime.Now;
            // A zero-length interval at the current time, so GetRatePricing returns the first rate
            // window containing this instant.
            var meterReading = new ConsumptionInterval();
            meterReading.IntervalStart = OctopusEnergy.Common.OctoCommon.DateTimeToApiString(dateNow);
            meterReading.IntervalEnd = OctopusEnergy.Common.OctoCommon.DateTimeToApiString(dateNow);
            _currentPrice = GetRatePricing(meterReading);
            CurrentPriceTimeLabel = $"At {DateTime.Now.ToString(culture)}";
            NotifyPropertyChanged("currentPriceLabel", new DriverEntityValue(CurrentPriceLabel));
            NotifyPropertyChanged("currentPriceTimeLabel", new DriverEntityValue(CurrentPriceTimeLabel));
        }

        private void OnGetConsumptionResponse(ConsumptionResponse consumption)
        {
            _consumptionResponse = consumption;
            // This conversion is repeated in DoScroll, SetCalorificValue and HandlePricing; all
            // four must stay in step.
            _currentConsumption = Smets2 ? ConvertUnits(consumption.Results[_consumptionIndex].Consumption) : consumption.Results[_consumptionIndex].Consumption;
            NotifyPropertyChanged("currentConsumption", new DriverEntityValue(CurrentConsumption));

            NotifyProperties();
        }

        /// <summary>
        /// Totals the day, week and month around the selected reading. It needs both responses to
        /// be present. Results are walked from newest to oldest, so readings newer than the selected
        /// one are passed over and the loop stops at the first older reading outside all three periods.
        /// </summary>
        private void HandlePricing()
        {
            // Without both caches and at least one entry in each, no period can be priced; the
            // totals and labels keep their last values.
            if (_consumptionResponse == null || _tariffResponse == null || _consumptionResponse.Count == 0 || _tariffResponse.Count == 0)
            {
                ErrorLog(nameof(OctopusMeter), nameof(HandlePricing), "Missing feedback!");
                return;
            }
            GaugeVisibility = true;
            // The selected reading's start is the reference point for the day, week and month
            // checks below.
            var periodFromDate = OctopusEnergy.Common.OctoCommon.ApiStringToDateTime(_consumptionResponse.Results[_consumptionIndex].IntervalStart);
            var periodToDate = OctopusEnergy.Common.OctoCommon.ApiStringToDateTime(_consumptionResponse.Results[_consumptionIndex].IntervalEnd);

            // Totals are reset on every run because the loop rebuilds them from the full cached
            // response.
            _dailyPricing = 0;
            _weeklyPricing = 0;
            _monthlyPricing = 0;
            _dailyConsumption = 0;
            _weeklyConsumption = 0;
            _monthlyConsumption = 0;
            // Uses the already converted _currentConsumption, so the current cost follows the
            // SMETS mode and calorific value.
            _currentPricing = _currentConsumption * GetRatePricing(_consumptionResponse.Results[_consumptionIndex]);
            DataDateRangeLine1 = $"From: {periodFromDate.ToString(culture)}";
            DataDateRangeLine2 = $"To: {periodToDate.ToString(culture)}";
            DebugLog(nameof(OctopusMeter), nameof(HandlePricing), DataDateRangeLine1);
            DebugLog(nameof(OctopusMeter), nameof(HandlePricing), DataDateRangeLine2);
            foreach (var res in _consumptionResponse.Results)
            {
                var consumptionDate = OctopusEnergy.Common.OctoCommon.ApiStringToDateTime(res.IntervalStart);
                var calculatedPricing = GetRatePricing(res);
                // The warning is the only handling: the reading is still multiplied and added
                // below.
                if (double.IsNaN(calculatedPricing))
                {
                    WarningLog(nameof(OctopusMeter), nameof(HandlePricing), "Price search returned NaN!");
                }
                var resConsumption = Smets2 ? ConvertUnits(res.Consumption) : res.Consumption;
                // Example: 0.5 kWh at a rate of 24.5 adds 12.25 pence to every period that
                // matches.
                var valuesToAdd = Smets2 ? ConvertUnits(res.Consumption) * calculatedPricing : res.Consumption * calculatedPricing;

                var isSameDay = OctopusEnergy.Common.OctoCommon.IsSameDay(periodFromDate, consumptionDate);
                var isSameWeek = OctopusEnergy.Common.OctoCommon.IsSameWeek(periodFromDate, consumptionDate);
                var isSameMonth = OctopusEnergy.Common.OctoCommon.IsSameMonth(periodFromDate, consumptionDate);
                if (isSameDay)
                {
                    _dailyPricing += valuesToAdd;
                    _dailyConsumption += resConsumption;
                }
                if (isSameWeek)
                {
                    _weeklyPricing += valuesToAdd;
                    _weeklyConsumption += resConsumption;
                }
                if (isSameMonth)
                {
                    _monthlyPricing += valuesToAdd;
                    _monthlyConsumption += resConsumption;
                }
                // Only a reading that matches no period and starts before the reference ends the
                // loop; newer non-matching readings are skipped and the walk continues.
                if (!isSameMonth && !isSameWeek && !isSameDay && consumptionDate < periodFromDate)
                {
                    break;
                }
            }
            NotifyProperties();
        }

        private double GetRatePricing(ConsumptionInterval res)
        {
            // Both callers treat NaN as "no price": HandlePricing logs it, and GetCurrentPrice
            // stores it in _currentPrice.
            if (_tariffResponse == null || _tariffResponse.Results == null)
            {
                return double.NaN;
            }
            var fromDate = OctopusEnergy.Common.OctoCommon.ApiStringToDateTime(res.IntervalStart);
            var toDate = OctopusEnergy.Common.OctoCommon.ApiStringToDateTime(res.IntervalEnd);
            foreach (var pricingResult in _tariffResponse.Results)
            {
                // The start bound is parsed with the extra true flag, unlike the end bound.
                var validFrom = OctopusEnergy.Common.OctoCommon.ApiStringToDateTime(pricingResult.valid_from, true);
                var validTo = OctopusEnergy.Common.OctoCommon.ApiStringToDateTime(pricingResult.valid_to);

                // The whole interval must fit inside one window. A reading that straddles a rate
                // change matches neither window, and the method falls through to NaN.
                if (fromDate >= validFrom && toDate <= validTo)
                {
                    return pricingResult.value_inc_vat;
                }
            }
            return double.NaN;
        }

        private void DoScroll(ScrollDirection direction)
        {
            // Scrolling needs a cached response; before the first successful fetch it does
            // nothing.
            if (_consumptionResponse == null || _consumptionResponse.Results == null)
                return;

            var maxIndex = _consumptionResponse.Results.Length - 1;
            // The index stops at the last result when moving Left and at 0 when moving Right, so
            // it stays within the array.
            if ((_consumptionIndex == maxIndex && direction == ScrollDirection.Left) || (_consumptionIndex == 0 && direction == ScrollDirection.Right))
                return;


            if (direction == ScrollDirection.Left)
            {
                _consumptionIndex++;
            }
            else if (direction == ScrollDirection.Right)
            {
                _consumptionIndex--;
            }
            // Re-derives the displayed reading for the new index; HandlePricing then moves the
            // date range and totals to match.
            _currentConsumption = Smets2 ? ConvertUnits(_consumptionResponse.Results[_consumptionIndex].Consumption) : _consumptionResponse.Results[_consumptionIndex].Consumption;
            HandlePricing();
        }

        private void NotifyProperties()
        {
            // Sends all fourteen display properties as one batch, so the UI never shows a mix of
            // old and new totals.
            using (PropertyChangeTracker.StartBatchedUpdate())
            {
                NotifyPropertyChanged("gaugeVisibility", new DriverEntityValue(GaugeVisibility));
                NotifyPropertyChanged("pricing", new DriverEntityValue(PricingLabel));
                NotifyPropertyChanged("pricingDaily", new DriverEntityValue(DailyPricingLabel));
                NotifyPropertyChanged("pricingWeekly", new DriverEntityValue(WeeklyPricingLabel));
                NotifyPropertyChanged("pricingMonthly", new DriverEntityValue(MonthlyPricingLabel));
                NotifyPropertyChanged("currentConsumption", new DriverEntityValue(CurrentConsumption));
                NotifyPropertyChanged("consumptionDaily", new DriverEntityValue(ConsumptionDaily));
                NotifyPropertyChanged("consumptionWeekly", new DriverEntityValue(ConsumptionWeekly));
                NotifyPropertyChanged("consumptionMonthly", new DriverEntityValue(ConsumptionMonthly));
                NotifyPropertyChanged("gaugeValue", new DriverEntityValue(GaugeValue));
                NotifyPropertyChanged("gaugeLabel", new DriverEntityValue(GaugeLabel));
                NotifyPropertyChanged("dataDateRangeLine1", new DriverEntityValue(DataDateRangeLine1));
                NotifyPropertyChanged("dataDateRangeLine2", new DriverEntityValue(DataDateRangeLine2));
                NotifyPropertyChanged("timeDataFetched", new DriverEntityValue(TimeDataFetched));
            }
        }
        public override void Dispose()
        {
            // The timer is stopped first, so it makes no further calls into this instance once
            // base disposal runs.
            StopPolling();
            base.Dispose();
        }
    }
}

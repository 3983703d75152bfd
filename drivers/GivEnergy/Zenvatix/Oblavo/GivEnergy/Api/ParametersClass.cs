/*
 * Holds the parameter set of a preset, with each named setting stored as a ChargePower object
 * rather than a raw number or string. Every property carries NullValueHandling.Ignore. When the
 * object is serialized, any property left null is left out of the JSON instead of being written as
 * null. When it is read, a null or missing key leaves that property null.
 */
using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class ParametersClass
    {
        [JsonProperty("start_time", NullValueHandling = NullValueHandling.Ignore)]
        public ChargePower StartTime { get; set; }

        [JsonProperty("end_time", NullValueHandling = NullValueHandling.Ignore)]
        public ChargePower EndTime { get; set; }

        /// <summary>
        /// The second start and end pair is kept apart from the first, so if only the first pair is
        /// set, the second pair is left out of the output.
        /// </summary>
        [JsonProperty("second_start_time", NullValueHandling = NullValueHandling.Ignore)]
        public ChargePower SecondStartTime { get; set; }

        [JsonProperty("second_end_time", NullValueHandling = NullValueHandling.Ignore)]
        public ChargePower SecondEndTime { get; set; }

        [JsonProperty("enabled", NullValueHandling = NullValueHandling.Ignore)]
        public ChargePower Enabled { get; set; }

        [JsonProperty("percent_limit", NullValueHandling = NullValueHandling.Ignore)]
        public ChargePower PercentLimit { get; set; }

        [JsonProperty("discharge_power", NullValueHandling = NullValueHandling.Ignore)]
        public ChargePower DischargePower { get; set; }

        [JsonProperty("charge_power", NullValueHandling = NullValueHandling.Ignore)]
        public ChargePower ChargePower { get; set; }

        [JsonProperty("reserve_percent_limit", NullValueHandling = NullValueHandling.Ignore)]
        public ChargePower ReservePercentLimit { get; set; }
    }

}

/*
 * Maps the settings reply: a data array of InverterSetting entries, each with id, name, validation
 * rule strings and value.
 */
using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    /// <summary>
    /// The inverter's settings (reply to inverter/{serial}/settings).
    /// </summary>
    public class InverterSettings
    {
        [JsonProperty("data")]
        public InverterSetting[] Data { get; set; }
    }

    public class InverterSetting
    {
        [JsonProperty("id")]
        public int SettingsId { get; set; }

        [JsonProperty("name")]
        public string SettingsName { get; set; }

        [JsonProperty("validation_rules")]
        public string[] ValidationRules { get; set; }

        /// <summary>
        /// Declared object, so Newtonsoft stores whatever JSON value arrives; readers must check
        /// its runtime type.
        /// </summary>
        [JsonProperty("value")]
        public object value { get; set; }
    }
}

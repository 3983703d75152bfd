/*
 * Wraps a single "value" of any JSON type in an object property.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class SettingsValue
    {
        [JsonProperty("value")]
        public object Value { get; set; }
    }
}

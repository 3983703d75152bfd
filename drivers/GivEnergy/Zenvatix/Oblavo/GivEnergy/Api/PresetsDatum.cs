/*
 * One preset entry: a numeric id, a name, a description and its parameters, which nest as a
 * ParametersClass object.
 */
using Newtonsoft.Json;

namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class PresetsDatum
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("parameters")]
        public ParametersClass Parameters { get; set; }
    }

}

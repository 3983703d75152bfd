/*
 * A smart-device reply nests its fields under "data": a uuid, an alias, and an OtherData block for
 * extra details.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class SmartDevice
    {
        [JsonProperty("data")]
        public SmartDeviceData Data { get; set; }
    }

    public class SmartDeviceData
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("alias")]
        public string Alias { get; set; }

        [JsonProperty("other_data")]
        public OtherData Other { get; set; }

    }
}

/*
 * Maps a smart device's "other_data" JSON object onto three strings (graph colour, hardware id and
 * local key), kept as given.
 */
using Crestron.SimplSharp;

using Newtonsoft.Json;

namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class OtherData
    {
        [JsonProperty("graph_color")]
        public string GraphColor { get; set; }

        [JsonProperty("hardware_id")]
        public string HardwareId { get; set; }

        [JsonProperty("local_key")]
        public string LocalKey { get; set; }
    }

}

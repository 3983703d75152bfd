/*
 * Holds one zone entry of the parsed status JSON; Newtonsoft maps the keys id, name, enabled and
 * state, with enabled read as an integer.
 */
using Newtonsoft.Json;

namespace midaLio
{
    // A single zone
    internal sealed class ZoneInfo
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("enabled")]
        public int Enabled { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }
}

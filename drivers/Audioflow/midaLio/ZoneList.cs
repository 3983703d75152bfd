using Newtonsoft.Json;

namespace midaLio
{
    // Parsed status from Audioflow
    internal sealed class ZoneList
    {
        /// <summary>
        /// Maps the JSON "zones" array.
        /// </summary>
        [JsonProperty("zones")]
        public ZoneInfo[] Zones { get; set; }
    }
}

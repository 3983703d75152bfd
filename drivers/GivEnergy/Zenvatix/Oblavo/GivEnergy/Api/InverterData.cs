using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    /// <summary>
    /// The inverter's latest system data (reply to inverter/{serial}/system-data/latest).
    /// </summary>
    public class InverterData
    {
        [JsonProperty("data")]
        public SystemData Data { get; set; }
    }

    public class SystemData
    {
        [JsonProperty("solar")]
        public Solar Solar { get; set; }

        [JsonProperty("grid")]
        public Grid Grid { get; set; }

        [JsonProperty("battery")]
        public Battery Battery { get; set; }

        [JsonProperty("consumption")]
        public int Consumption { get; set; }
    }

    /// <summary>
    /// State of charge (%), power (W, negative while charging) and temperature (°C).
    /// </summary>
    public class Battery
    {
        [JsonProperty("percent")]
        public int Percent { get; set; }

        [JsonProperty("power")]
        public int Power { get; set; }

        [JsonProperty("temperature")]
        public int Temperature { get; set; }
    }
}

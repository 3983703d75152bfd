using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    /// <summary>
    /// Voltage, current and power of the grid connection or of one solar array.
    /// </summary>
    public class Grid
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }

        [JsonProperty("current")]
        public double Current { get; set; }

        [JsonProperty("power")]
        public int Power { get; set; }
    }
}

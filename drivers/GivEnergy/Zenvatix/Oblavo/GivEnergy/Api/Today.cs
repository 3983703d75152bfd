/*
 * One set of meter totals: solar and consumption as doubles, with grid import/export and battery
 * charge/discharge nested in their own objects.
 */
using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class Today
    {
        [JsonProperty("solar")]
        public double Solar { get; set; }

        [JsonProperty("grid")]
        public MeterGrid Grid { get; set; }

        [JsonProperty("battery")]
        public MeterBattery Battery { get; set; }

        [JsonProperty("consumption")]
        public double Consumption { get; set; }
    }
}

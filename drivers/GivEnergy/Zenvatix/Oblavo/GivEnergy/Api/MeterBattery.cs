/*
 * Maps a JSON battery record's "charge" and "discharge" numbers onto two doubles.
 */
using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class MeterBattery
    {
        [JsonProperty("charge")]
        public double Charge { get; set; }

        [JsonProperty("discharge")]
        public double Discharge { get; set; }
    }

}

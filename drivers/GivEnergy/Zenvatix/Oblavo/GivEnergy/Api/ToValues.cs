/*
 * Maps a JSON object keyed "0" to "6" onto seven doubles, each named for a flow between
 * generation, grid, battery and home.
 */
using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class ToValues
    {
        /// <summary>
        /// These are public fields, not properties, and Newtonsoft binds them through JsonProperty
        /// all the same.
        /// </summary>
        [JsonProperty("0")]
        public double GenerationToHome;

        [JsonProperty("1")]
        public double GenerationToBattery;

        [JsonProperty("2")]
        public double GenerationToGrid;

        [JsonProperty("3")]
        public double GridToHome;

        [JsonProperty("4")]
        public double GridToBattery;

        [JsonProperty("5")]
        public double BatteryToHome;

        [JsonProperty("6")]
        public double BatteryToGrid;

    }

}

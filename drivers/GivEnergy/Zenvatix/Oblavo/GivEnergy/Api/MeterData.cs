/*
 * Reads a meter reading: a "time" timestamp, plus "today" and "total" figures that are both parsed
 * into the Today shape.
 */
using Newtonsoft.Json;
using System;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class MeterData
    {
        [JsonProperty("time")]
        public DateTime TimeOfDay { get; set; }

        [JsonProperty("today")]
        public Today Today { get; set; }

        [JsonProperty("total")]
        public Today Total { get; set; }
    }

}

/*
 * Warranty details: a type string and an expiry date parsed into DateTime.
 */
using System;
using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class Warranty
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("expiry_date")]
        public DateTime ExpiryDate { get; set; }
    }
}

/*
 * Solar reading: a whole-number "power" plus an "arrays" list parsed as Grid entries.
 */
using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class Solar
    {
        [JsonProperty("power")]
        public int Power { get; set; }

        [JsonProperty("arrays")]
        public Grid[] Arrays { get; set; }
    }

}

/*
 * Maps the "import" and "export" numbers of a grid energy record onto two doubles.
 */
using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class MeterGrid
    {
        [JsonProperty("import")]
        public double Import { get; set; }

        [JsonProperty("export")]
        public double Export { get; set; }
    }

}

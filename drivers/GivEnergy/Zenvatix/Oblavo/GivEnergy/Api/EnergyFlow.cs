using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    /// <summary>
    /// Energy flows (reply to inverter/{serial}/energy-flows): the groups of the requested window keyed "0", "1"...,
    /// each with its flows under "data".
    /// </summary>
    public class EnergyFlow
    {
        [JsonProperty("data")]
        public EnergyFlowData Data { get; set; }
    }

    public class EnergyFlowData
    {
        [JsonProperty("0")]
        public EnergyFlowBody Body { get; set; }
    }

    public class EnergyFlowBody
    {
        [JsonProperty("data")]
        public ToValues Values { get; set; }
    }
}

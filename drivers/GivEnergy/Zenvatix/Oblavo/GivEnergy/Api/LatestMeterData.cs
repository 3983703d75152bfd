using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    /// <summary>
    /// Envelope of the latest meter reading (reply to inverter/{serial}/meter-data/latest).
    /// </summary>
    public class LatestMeterData
    {
        [JsonProperty("data")]
        public MeterData Data { get; set; }
    }
}

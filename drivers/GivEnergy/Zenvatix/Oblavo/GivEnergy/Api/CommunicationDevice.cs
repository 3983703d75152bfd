using Newtonsoft.Json;
namespace Zenvatix.Oblavo.GivEnergy.Api
{
    /// <summary>
    /// The account's communication devices (reply to communication-device); each names the inverter behind it.
    /// </summary>
    public class CommunicationDevice
    {
        [JsonProperty("data")]
        public CommunicationDeviceData[] Data { get; set; }
    }

    public class CommunicationDeviceData
    {
        [JsonProperty("inverter")]
        public Inverter Inverter { get; set; }
    }

    public class Inverter
    {
        [JsonProperty("serial")]
        public string Serial { get; set; }
    }
}

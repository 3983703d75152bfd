/*
 * Reply to a settings write: a success flag, a message, and a value typed as object so any JSON
 * type fits.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zenvatix.Oblavo.GivEnergy.Api
{
    public class SettingsPostResponse
    {
        [JsonProperty("value")]
        public object Value { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}

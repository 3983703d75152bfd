/*
 * Holds a two-field JSON message, with Json.NET mapping the keys message_type and message onto
 * these properties.
 */
using Newtonsoft.Json;

namespace midaLio
{
    internal sealed class StatusMessage
    {
        [JsonProperty("message_type")]
        public string MessageType { get; set; }
        [JsonProperty("message")]
        public string Message {get; set;}
    }
}

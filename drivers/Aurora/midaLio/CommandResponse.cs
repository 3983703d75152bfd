/*
 * A JSON shape with four string fields, which Newtonsoft maps to the keys command, status, error
 * and result.
 */
namespace midaLio
{
    using Newtonsoft.Json;

    internal sealed class CommandResponse
    {
        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }
    }
}

/*
 * Models a JSON reply with a message, an error code and a nested data object read as
 * LicenseStatus. Any of these stays null when missing.
 */
using Newtonsoft.Json;

#nullable enable

namespace midaLio
{
    internal sealed class LicenseResponse
    {
        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("error_code")]
        public string? ErrorCode { get; set; }
        
        [JsonProperty("data")]
        public LicenseStatus? Data { get; set; }
    }
}

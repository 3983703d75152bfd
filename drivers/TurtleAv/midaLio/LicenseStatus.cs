/*
 * Maps valid_to to a nullable long and count to an int, which stays 0 when absent.
 */
using Newtonsoft.Json;

#nullable enable

namespace midaLio
{
    internal sealed class LicenseStatus
    {
        [JsonProperty("valid_to")]
        public long? ValidTo { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
    }
}

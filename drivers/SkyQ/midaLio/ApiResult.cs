using Newtonsoft.Json;

namespace midaLio
{
    /// <summary>
    /// Class for deserialising a service response holding a single entitlement
    /// </summary>
    internal sealed class ApiResult
    {
        #region Properties

        /// <summary>
        /// JSON keys are snake_case, so each property is bound by name through JsonProperty.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("error_code")]
        public string ErrorCode { get; set; }

        [JsonProperty("data")]
        public Entitlement Data { get; set; }

        #endregion // Properties

        /// <summary>
        /// The data part of the response
        /// </summary>
        public sealed class Entitlement
        {
            /// <summary>
            /// Nullable, so a missing or null valid_to stays null rather than becoming zero.
            /// </summary>
            [JsonProperty("valid_to")]
            public long? ValidTo { get; set; }

            /// <summary>
            /// Not nullable; a missing count deserialises as zero.
            /// </summary>
            [JsonProperty("count")]
            public int Count { get; set; }
        }
    }
}

using Newtonsoft.Json;

namespace midaLio
{
    /// <summary>
    /// Class for deserialising a service response holding a list of items
    /// </summary>
    internal sealed class ItemListResult
    {
        #region Properties

        /// <summary>
        /// Stays null, not an empty array, when the reply has no data key.
        /// </summary>
        [JsonProperty("data")]
        public OAuthToken[] Items { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("error_code")]
        public string ErrorCode { get; set; }

        #endregion // Properties
    }
}

/*
 * Maps one licence-service token from its snake_case JSON keys. Every property is nullable, so an
 * absent key leaves null.
 */
namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// Access token returned by the licence service.
    /// </summary>
    sealed class OAuthToken
    {
        public OAuthToken()
        {
        }

        [JsonProperty("o_auth_id")]
        public string? OAuthId { get; set; }

        [JsonProperty("access_token")]
        public string? AccessToken { get; set; }

        /// <summary>
        /// A missing expires_at gives null rather than 0.
        /// </summary>
        [JsonProperty("expires_at")]
        public long? ExpiresAt { get; set; }

        [JsonProperty("region")]
        public string? Region { get; set; }
    }
}

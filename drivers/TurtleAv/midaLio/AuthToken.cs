/*
 * Maps a token record to and from JSON. Each property uses the snake_case key named in its
 * attribute and stays null when that key is absent.
 */
using Newtonsoft.Json;

#nullable enable

namespace midaLio
{
    internal sealed class AuthToken
    {
        [JsonProperty("o_auth_id")]
        public string? OAuthId { get; set; }

        [JsonProperty("access_token")]
        public string? AccessToken { get; set; }

        [JsonProperty("expires_at")]
        public long? ExpiresAt { get; set; }

        [JsonProperty("region")]
        public string? Region { get; set; }
    }
}

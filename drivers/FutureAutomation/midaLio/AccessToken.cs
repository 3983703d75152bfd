/*
 * Holds a token record read by Newtonsoft.Json, with each property mapping a snake_case JSON key
 * onto a one-letter backing field.
 */
using Newtonsoft.Json;

namespace midaLio
{
    internal sealed class AccessToken
    {
        private string p;
        private string q;
        private long? r;
        private string u;

        public AccessToken()
        {
        }

        [JsonProperty("o_auth_id")]
        public string OAuthId
        {
            get { return p; }
            set { p = value; }
        }

        [JsonProperty("access_token")]
        public string AccessToken2
        {
            get { return q; }
            set { q = value; }
        }

        /// <summary>
        /// Nullable, so a JSON null or an absent "expires_at" key leaves it null rather than 0.
        /// </summary>
        [JsonProperty("expires_at")]
        public long? ExpiresAtUnix
        {
            get { return r; }
            set { r = value; }
        }

        [JsonProperty("region")]
        public string Region
        {
            get { return u; }
            set { u = value; }
        }
    }
}

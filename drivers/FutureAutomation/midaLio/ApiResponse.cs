/*
 * Holds an API reply's message, error code and LicenseInfo payload, mapped from JSON keys by
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace midaLio
{
    internal sealed class ApiResponse
    {
        private string i;
        private string s;
        private LicenseInfo x;

        public ApiResponse()
        {
        }

        [JsonProperty("message")]
        public string Message
        {
            get { return i; }
            set { i = value; }
        }

        [JsonProperty("error_code")]
        public string ErrorCode
        {
            get { return s; }
            set { s = value; }
        }

        /// <summary>
        /// Stays null when the reply has no "data" key.
        /// </summary>
        [JsonProperty("data")]
        public LicenseInfo Data
        {
            get { return x; }
            set { x = value; }
        }
    }
}

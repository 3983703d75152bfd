/*
 * JSON payload with a nullable "valid_to" value and an int count; an absent "count" key reads as
 * 0.
 */
using Newtonsoft.Json;

namespace midaLio
{
    internal sealed class LicenseInfo
    {
        private long? k;
        private int l;

        public LicenseInfo()
        {
        }

        [JsonProperty("valid_to")]
        public long? ValidTo
        {
            get { return k; }
            set { k = value; }
        }

        [JsonProperty("count")]
        public int Count
        {
            get { return l; }
            set { l = value; }
        }
    }
}

namespace midaLio
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// List of messages returned by the device.
    /// </summary>
    sealed class SkyMessageResponse
    {
        /// <summary>
        /// Messages starts as an empty list, so a reply without a "messages" key still gives an
        /// empty collection.
        /// </summary>
        public SkyMessageResponse()
        {
            Messages = new List<SkyMessage>();
        }

        [JsonProperty("messages")]
        public List<SkyMessage> Messages { get; set; }

        /// <summary>
        /// Single message returned by the device.
        /// </summary>
        public sealed class SkyMessage
        {
            public SkyMessage()
            {
            }

            /// <summary>
            /// Both fields are null when the key is missing from the JSON.
            /// </summary>
            [JsonProperty("message_type")]
            public string? MessageType { get; set; }

            [JsonProperty("message")]
            public string? Message { get; set; }
        }
    }
}

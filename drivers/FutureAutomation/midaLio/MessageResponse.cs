/*
 * Wraps a JSON "messages" array for Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace midaLio
{
    internal sealed class MessageResponse
    {
        private List<ApiMessage> _messages;

        public MessageResponse()
        {
            // Starts empty so Messages is not null when the key is absent; an explicit JSON null
            // still sets it to null.
            this.Messages = new List<ApiMessage>();
        }

        [JsonProperty("messages")]
        public List<ApiMessage> Messages
        {
            get { return _messages; }
            set { _messages = value; }
        }
    }
}

/*
 * Wraps a JSON messages array of StatusMessage items. The constructor starts it as an empty list,
 * so it is null only when the JSON holds null or a caller sets it so.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

#nullable enable

namespace midaLio
{
#pragma warning disable IDE1006
    internal sealed class MessageEnvelope
    {
        public MessageEnvelope()
        {
            Messages = new List<StatusMessage>();
        }

        [JsonProperty("messages")]
        public List<StatusMessage>? Messages { get; set; }
    }
#pragma warning restore IDE1006
}

/*
 * Holds JSON-mapped response data for Newtonsoft.Json: an API reply carrying an array of auth
 * tokens with a message and error code, and a typed status message. Each class has a public
 * parameterless constructor and settable properties bound to snake_case keys through JsonProperty
 * attributes.
 */
using Newtonsoft.Json;

namespace midaLio
{
    #region Validate response
    internal sealed class ApiResponse
    {
        #region Private Fields

        /// <summary>
        /// Stays null when the JSON has no "data" key, so readers must check before indexing.
        /// </summary>
        private AuthToken[] data;
        private string message;
        private string errorCode;

        #endregion

        #region Constructors

        public ApiResponse()
        { }

        #endregion

        #region Public Properties

        [JsonProperty("data")]
        public AuthToken[] Data
        {
            get { return data; }
            set { data = value; }
        }

        [JsonProperty("message")]
        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        /// <summary>
        /// The JSON key is "error_code"; changing the attribute name stops this field from being
        /// filled.
        /// </summary>
        [JsonProperty("error_code")]
        public string ErrorCode
        {
            get { return errorCode; }
            set { errorCode = value; }
        }

        #endregion
    }
    #endregion

    #region Debug response
    /// <summary>
    /// Debugging information
    /// </summary>
    internal sealed class StatusMessage
    {

        #region Private Fields

        private string messageType;
        private string message;

        #endregion

        #region Constructors

        public StatusMessage()
        { }

        #endregion

        #region Public Properties

        /// <summary>
        /// Bound to "message_type" and kept as a raw string, not parsed into a type.
        /// </summary>
        [JsonProperty("message_type")]
        public string MessageType
        {
            get { return messageType; }
            set { messageType = value; }
        }

        [JsonProperty("message")]
        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        #endregion
    }

    #endregion

}

namespace midaLio
{
    using System;
    using Crestron.SimplSharp;
    using Crestron.SimplSharp.Net.Http;
    using Newtonsoft.Json;
    using Zenvatix.Oblavo.SkyQ.Http;

    /// <summary>
    /// Handles the http connections to Sky api and deserialization of the JSON responses
    /// </summary>
    sealed class SkyApiClient
    {
        /// <summary>
        /// Ip address of the device
        /// </summary>
        private readonly string _address;

        /// <summary>
        /// Port for the controller access
        /// </summary>
        private readonly ushort _port;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first error is always logged; later errors are
        /// logged at most once every 5 minutes.
        /// </summary>
        private DateTime _lastException;
        /// <summary>
        /// How often to log http errors 5 mins by default
        /// </summary>
        private readonly TimeSpan _throttleSpan = new TimeSpan(0,5,0);
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="address">Device ip address</param>
        /// <param name="port">Port for access</param>
        public SkyApiClient(string address, ushort port)
        {
            _address = address;
            _port = port;
        }

        /// <summary>
        /// Gets the raw content of the endpoint
        /// </summary>
        /// <returns>True if the request succeeded</returns>
        private bool GetResponse(string endpoint, out string content)
        {
            try
            {
                // A new client for each request and disposed afterwards, so no connection state is
                // carried between polls.
                using var client = new HttpClient
                {
                    TimeoutEnabled = true, Timeout = 3
                };
                var url = $"http://{_address}:{_port}/{endpoint}";

                content = client.Get(url);
                return true;
            }
            catch (Exception e)
            {
                if (_lastException.Add(_throttleSpan) < DateTime.Now)
                {
                    ErrorLog.Warn("Zenvatix.Oblavo.SkyQ HttpClient: HTTPS API Error: {0}", e.Message);
                    _lastException = DateTime.Now;
                }
                // On failure the out value is null; callers must check the return value before
                // using it.
                content = null!;
                return false;
            }
        }

        /// <summary>
        /// Public method to deserialize the passed endpoint
        /// to a typed object and return it.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public SkyApiResponse? GetApiResponse(string endpoint)
        {
            if (!GetResponse(endpoint, out var content))
            {
                return null;
            }

            try
            {
                // Fields missing from the JSON keep their defaults from SkyApiResponse; a body of
                // "null" yields a null result, which is returned as is.
                return JsonConvert.DeserializeObject<SkyApiResponse>(content);
            }
            catch (Exception e)
            {
                // Parse errors are logged on every poll, unlike HTTP errors, which are throttled
                // in GetResponse.
                ErrorLog.Warn("Zenvatix.Oblavo.SkyQ HttpClient: Error getting Sky state: {0}", e.Message);
                return null;
            }
        }
    }
}

/*
 * Sends each command as a one-off HTTP request instead of over a socket. Initialise stores the
 * address and port. SendMethod queues the request on a worker task and returns at once, and the
 * response body is passed to DataHandler whatever its status code. Start and Stop only flip
 * IsConnected and open nothing.
 */
using System;
using System.Threading.Tasks;
using Crestron.SimplSharp;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Transports;
using System.Net.Http;

namespace Zenvatix.Oblavo.Audioflow
{
    public class AudioflowTransport : ATransportDriver
    {
        IPAddress _addr;
        int _port;
        public AudioflowTransport()
        {
        }
        public void Initialise(IPAddress addr, ushort port)
        {
            this._addr = addr;
            this._port = port;
        }

        public override void SendMethod(string message, object[] parameters)
        {
            // The task is not awaited, so requests can complete out of order relative to later
            // sends. Errors are logged inside SendRequestAsync rather than returned here.
            Task.Run(() => SendRequestAsync(message, parameters));
        }

        public override void Start()
        {
            try
            {
                this.IsConnected = true;
            }
            catch (Exception ex)
            {
                midaLio.DebugLog.LogError("Audioflow", "Start", "Exception during start up: " + ex.Message);
            }
        }


        public override void Stop()
        {
            try
            {
                this.IsConnected = false;
            }
            catch (Exception ex)
            {
                midaLio.DebugLog.LogError("Audioflow", "Stop", "Exception during shutdown: " + ex.Message);
            }
        }

        internal async Task SendRequestAsync(string path, object[] parameters)
        {
            using (var httpClient = new HttpClient())
            {
                // A new client is made for every request, with a 10-second timeout. A timeout
                // surfaces as an exception and is logged by the catch below.
                httpClient.Timeout = new TimeSpan(0, 0, 10);
                try
                {
                    string requestUri = string.Format("http://{0}:{1}/{2}", _addr.ToString(), _port, path);

                    HttpResponseMessage response;
                    // Any parameters array makes this a PUT whose body is the text of its first
                    // element. A null array makes it a GET.
                    if (parameters != null)
                    {
                        StringContent reqContent = new StringContent(parameters[0].ToString());
                        response = await httpClient.PutAsync(requestUri, reqContent);
                    }
                    else
                    {
                        response = await httpClient.GetAsync(requestUri);
                    }

                    string responseBody = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        midaLio.DebugLog.LogError("Audioflow", "SendRequest", "Request to {0} unsuccessful - status {1}", path, response.StatusCode);
                    }
                    DataHandler(responseBody);
                }
                catch (Exception ex)
                {
                    midaLio.DebugLog.LogError("Audioflow", "SendRequest", "Error whilst sending to " + path);
                    midaLio.DebugLog.LogError("Audioflow", "SendRequest", ex.Message);
                }
            }
        }

    }
}

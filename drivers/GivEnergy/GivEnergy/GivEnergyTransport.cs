/*
 * Sends each message as one HTTPS request to the fixed cloud API base URL, the message being the
 * path below it, and hands a successful reply body to DataHandler. The parameters array carries,
 * in order, the Authorization header value, the RequestType and, for POST only, the body text.
 * Start and Stop only flip IsConnected; no connection is held between requests.
 */
using System;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Https;

namespace GivEnergy
{
    public class GivEnergyTransport : ATransportDriver
    {
        public GivEnergyTransport()
        {

        }

        public override void SendMethod(string message, object[] parameters)
        {
            // An empty path or a null parameters array sends nothing; otherwise at least two
            // parameters are needed, three for POST.
            if (!string.IsNullOrEmpty(message) && parameters != null)
            {
                try
                {
                    using (HttpsClient client = new HttpsClient())
                    {
                        HttpsClientRequest clientRequest = new HttpsClientRequest();
                        HttpsClientResponse clientResponse;

                        clientRequest.Url = new Crestron.SimplSharp.Net.Http.UrlParser(string.Format("{0}{1}", "https://api.givenergy.cloud/v1/", message));
                        clientRequest.Header.SetHeaderValue("Authorization", parameters[0].ToString());
                        clientRequest.Header.SetHeaderValue("Content-Type", "application/json");
                        clientRequest.Header.SetHeaderValue("Accept", "application/json");
                        clientRequest.RequestType = (RequestType)parameters[1];

                        if (clientRequest.RequestType == RequestType.Post)
                        {
                            clientRequest.ContentString = parameters[2].ToString();
                        }

                        clientResponse = client.Dispatch(clientRequest);

                        // Only 200 and 201 reach DataHandler; any other code is logged at debug
                        // level and the reply is dropped.
                        if (clientResponse.Code == 200 || clientResponse.Code == 201)
                        {
                            DataHandler(clientResponse.ContentString);
                        }
                        else
                        {
                            midaLio.Log.LogDebug(Log, "GivEnergy", "Send Method", "Response code = {0} ", new object[] { clientResponse.Code });
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A missing parameter, a bad cast or a failed Dispatch all land here as a
                    // warning naming the path.
                    ErrorLog.Warn("{0}: Failed request: {1}, {2}", new object[]
                    {
                        "GivEnergy",
                        message,
                        ex.Message
                    });
                }

            }
        }

        public override void Start()
        {
            IsConnected = true;
        }

        public override void Stop()
        {
            IsConnected = false;
        }
    }
}

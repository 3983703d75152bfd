/*
 * Performs authenticated HTTPS GET requests against the Octopus Energy API for the driver,
 * returning the raw response or null. Each call checks the driver's licence, uses a fresh client
 * that sends the API key as its user name with a timeout of 5, and logs the outcome through the
 * driver.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Https;
using Zenvatix.Oblavo.OctopusEnergy;

namespace midaLio
{
    sealed class ApiTransport
    {
        private readonly string logKey = "Octopus/Transport";
        private readonly OctopusEnergy driver;
        private string apiKey;

        public ApiTransport(OctopusEnergy driver, string apiKey)
        {
            this.driver = driver;
            this.apiKey = apiKey;
        }

        public HttpsClientResponse SendRequest(string url)
        {
            if (!driver.IsLicenced)
            {
                driver.OnErrorLog(logKey, "Send", "Skipping request, unlicenced");
                return null;
            }
            driver.OnDebugLog(logKey, "Send", "Sending message to {0}", url);
            try
            {
                // A new client is created and disposed on every call, so no connection state is
                // kept between requests.
                using (var client = new HttpsClient())
                {
                    client.UserName = apiKey;
                    client.Timeout = 5;
                    client.TimeoutEnabled = true;
                    var req = new HttpsClientRequest();
                    req.RequestType = RequestType.Get;
                    req.Url = new Crestron.SimplSharp.Net.Http.UrlParser($"https://api.octopus.energy{url}");

                    HttpsClientResponse response = client.Dispatch(req);

                    if (response == null)
                    {
                        driver.OnErrorLog(logKey, "Send", "Received no response.");
                        return null;
                    }

                    // Bodies of 2000 characters or more are logged as only their first 1999
                    // characters.
                    if (response.ContentString.Length < 2000)
                    {
                        driver.OnDebugLog(logKey, "Send", "Received response {0}: {1}", response.Code, response.ContentString);
                    }
                    else
                    {
                        driver.OnDebugLog(logKey, "Send", "Received response {0} (truncated): {1}", response.Code, response.ContentString.Substring(0, 1999));
                    }

                    return response;
                }
            }
            catch (HttpsException ex)
            {
                driver.OnErrorLog(logKey, "Send", "Exception: {0}", ex.ToString());
                return null;
            }

        }

    }
}

/*
 * HTTP transport that sends each message as a separate POST with Basic authentication and passes
 * successful response bodies to DataHandler. Initialise stores the address, port, URL path and
 * credentials, and SendMethod reads them, so it must be called first. The Authorization header is
 * rebuilt on every send, so changing Username or Password affects the next request. No connection
 * is held: Start and Stop only set IsConnected.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp.Net.Http;

using System.Text;

namespace Zenvatix.Oblavo.KodiTcp
{
    public class KodiTcpTransport : ATransportDriver
    {
        #region Privates

        /// <summary>
        /// Set only by Initialise; SendMethod calls ToString on it when building the URL.
        /// </summary>
        IPAddress iIpAddr;
        int iPort;
        string sUrlBase;

        private string sUserName;
        private string sPassword;

        #endregion

        public string Username
        {
            get { return sUserName; }
            set { sUserName = value; }
        }

        public string Password
        {
            get { return sPassword; }
            set { sPassword = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KodiTcpTransport"/> class.
        /// </summary>
        public KodiTcpTransport()
            : base()
        {

        }

        /// <summary>
        /// The values are stored as given, with no validation.
        /// </summary>
        public void Initialise(IPAddress ipAddr, int port, string urlBase, string _username, string _password)
        {
            iIpAddr = ipAddr; 
            iPort = port; 
            sUrlBase = urlBase;
            Username = _username;
            Password = _password;
        }

        /// <summary>
        /// Sends the method.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="parameters">The parameters.</param>
        public override void SendMethod(string message, object[] parameters)
        {
            try
            {
                // A new client is created and disposed for each message, so no state carries over
                // between requests.
                using (HttpClient client = new HttpClient())
                {

                    client.Timeout = 1;
                    client.TimeoutEnabled = true;

                    HttpClientRequest request = new HttpClientRequest();

                    request.Header.AddHeader(new HttpHeader("Content-Type", "application/json"));

                    // Per HTTP Basic, "user:pass" is encoded as ISO-8859-1 bytes and then Base64;
                    // a null part concatenates as empty, e.g. null and "pw" give ":pw".
                    string usernamepassword = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(Username + ":" + Password));

                    request.Header.AddHeader(new HttpHeader("Authorization", "Basic " + usernamepassword));
                    // E.g. port 8080 with base "jsonrpc" addresses path /jsonrpc on port 8080 of
                    // the stored address.
                    request.Url = new UrlParser(string.Format("http://{0}:{1}/{2}", iIpAddr.ToString(), iPort, sUrlBase));

                    request.RequestType = RequestType.Post;
                    if (message != null)
                    {
                        request.ContentString = message;

                        // Dispatch returns the response, so each send waits for the reply or the
                        // client timeout.
                        HttpClientResponse response = client.Dispatch(request);
                        if (response.Code == 200)
                        {
                            // Only 200 responses reach DataHandler; 401 and other codes are only
                            // logged.
                            DataHandler(response.ContentString);
                        }
                        else if (response.Code == 401)
                        {
                            ErrorLog.Warn("Kodi client is unauthorized");
                        }
                        else
                        {
                            ErrorLog.Warn("KodiTcp: Failed request: {0}, Code = {1}, Response Conent = {2}", request.Url.ToString(), response.Code, response.ContentString);
                        }


                    }
                    else
                    {
                        ErrorLog.Warn("KodiTcp: message is null");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout or an unreachable host, is logged and
                // swallowed, so the caller never sees an exception.
                ErrorLog.Warn("KodiTcp: Failed request: {0}, {1}", message, ex.Message);
            }

        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public override void Start()
        {
            // No socket is opened; connection state is only this flag, while real traffic happens
            // per request in SendMethod.
            IsConnected = true;
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public override void Stop()
        {
            IsConnected = false;
        }
    }
}

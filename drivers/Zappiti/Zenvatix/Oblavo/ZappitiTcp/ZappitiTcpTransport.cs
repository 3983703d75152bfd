/*
 * Sends each command as an HTTP GET instead of writing to a socket. Initialise stores the address
 * and port, and SendMethod appends the message to a remoteCmd?command= URL on that host. A 200
 * response body is passed to DataHandler, the base receive path; other status codes and exceptions
 * are only logged. Start and Stop just set IsConnected, since no persistent connection is held.
 */
using System;
using Crestron.RAD.Common.Interfaces.PowerDevice;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Logging;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Attributes.System;

using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net;

namespace Zenvatix.Oblavo.ZappitiTcp
{
	public class ZappitiTcpTransport : ATransportDriver
	{
		IPAddress address;
		int portNumber;

		public ZappitiTcpTransport() : base() { }

		public void Initialise(IPAddress ipAddr, int port)
		{
			address = ipAddr;
			portNumber = port;
		}

		/// <summary>
		/// This overrides the base transport's SendMethod, to implement the "http"
		/// protocol in this transport
		/// </summary>
		public override void SendMethod(string message, object[] parameters)
		{
			try
			{
				using (HttpClient client = new HttpClient())
				{
					client.Timeout = 1;
					client.TimeoutEnabled = true;

					// Build the URL request string with parameters
					HttpClientRequest req = new HttpClientRequest();

					// zappiti uses remoteCmd?command=<code>
					req.Url = new UrlParser(string.Format("http://{0}:{1}/{2}{3}", address.ToString(), portNumber, "remoteCmd?command=", message));
					req.RequestType = RequestType.Get;

					// The URL is built before this check, so a null message produces a URL ending
					// in command= but no request is dispatched.
					if(message != null)
					{
						HttpClientResponse res = client.Dispatch(req);
						// Only 200 feeds a response back into the driver; 401 and every other code
						// are logged as warnings and produce no received data.
						if (res.Code == 200)
						{
							// call the base receive method
							DataHandler(res.ContentString);
						}
						else if (res.Code == 401)
						{
							ErrorLog.Warn("Zappiti client is unauthorized");
						}
						else
						{
							ErrorLog.Warn("ZappitiTcp: Failed request: {0}, Code = {1}, Response Conent = {2}", req.Url.ToString(), res.Code, res.ContentString);
						}
					}
					else
						ErrorLog.Warn("ZappitiTcp: message is null");
				}
			}
			catch (Exception e)
			{
				// Any exception from building or dispatching the request is logged with the
				// message and swallowed, so SendMethod never throws to its caller.
				ErrorLog.Warn("ZappitiTcp: Failed request: {0}, {1}", message, e.Message);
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

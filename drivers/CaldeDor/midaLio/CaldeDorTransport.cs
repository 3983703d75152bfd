/*
 * Carries the gateway's requests as HTTP calls and feeds the replies back to it. SendMethod joins
 * the configured address, port and base path with the command path, sending GET when there are no
 * arguments and POST with the first argument as the body otherwise. The async callback sets the
 * gateway's connection state from the result and passes successful bodies on. Configure must run
 * before any send, and Start and Stop also start and stop the gateway's polling.
 */
using System;
using Crestron.RAD.Common;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp;

namespace midaLio
{
	sealed class CaldeDorTransport : ATransportDriver, IDisposable
	{
		private CaldeDorGateway m_Gateway;
		private IPAddress m_Address;
		private int m_Port;
		private string m_Url;

		private HttpClient m_Client;

		public CaldeDorTransport()
		{
		}

		/// <summary>
		/// Until this runs, m_Client and m_Address are null, and SendMethod's resulting exception
		/// is caught and logged.
		/// </summary>
		public void Configure(CaldeDorGateway _gateway, IPAddress _address, int _port, string _url)
		{
			m_Gateway = _gateway;
			m_Address = _address;
			m_Port = _port;
			m_Url = _url;

			m_Client = new HttpClient();
			m_Client.Timeout = 1;
			m_Client.TimeoutEnabled = true;
		}

		void IDisposable.Dispose()
		{
			if (m_Client != null)
			{
				m_Client.Dispose();
				m_Client = null;
			}
		}

		public override void SendMethod(string cmd, object[] args)
		{
			try
			{
				HttpClientRequest req = new HttpClientRequest()
				{
					Url = new UrlParser(string.Format("http://{0}:{1}{2}{3}", m_Address.ToString(),m_Port,m_Url,cmd)),
				};

				if (args == null)
				{
					req.RequestType = RequestType.Get;
				}
				else
				{
					req.RequestType = RequestType.Post;
					req.ContentString = args[0] as string;
				}

				m_Client.DispatchAsync(req, PostResponseCallbackFunction);
			}
			catch (Exception ex)
			{
				ErrorLog.Warn("CaldeDor: Failed request: {0}, {1}", cmd, ex.Message);
			}
		}

		private void PostResponseCallbackFunction(HttpClientResponse response, HTTP_CALLBACK_ERROR error)
		{
			try
			{
				if (response == null)
				{
					m_Gateway.SetConnectionState(false);
					return;
				}

				// Only a 200 marks the gateway connected and forwards the body; a null response or
				// any other code marks it disconnected.
				if(response.Code == 200)
				{
					m_Gateway.SetConnectionState(true);
					this.DataHandler(response.ContentString);
				}
				else
				{
					ErrorLog.Warn("CaldeDor: Failed request: Async Request, {0}", response.Code);
					m_Gateway.SetConnectionState(false);
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Error("CaldeDor: Exception in response callback - " + ex.Message);
			}
		}

		public override void Start()
		{
			this.IsConnected = true;
			m_Gateway.StartPolling();
		}

		public override void Stop()
		{
			this.IsConnected = false;
			m_Gateway.StopPolling();
		}
	}
}

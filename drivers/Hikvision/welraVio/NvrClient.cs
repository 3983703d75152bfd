/*
 * Talks to a network video recorder over HTTP, with paths under /ISAPI and an optional user name
 * and password. LoadCapabilities reads the group range, the channel count and the offered outputs,
 * preview frame counts and switch times. SwitchPreview PUTs a window-to-channel layout to one
 * output, while MoveToPreset and ContinuousMove drive PTZ per camera. Every request goes through
 * MakeRequest, which holds a lock, returns the response or null and leaves a status code for
 * LastStatus. Pan, tilt and zoom persist between ContinuousMove calls, so each request carries all
 * three axes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;

namespace welraVio
{
	sealed partial class NvrClient
	{
		private string _address;
		private ushort _port;
		private string _username;
		private string _password;
		/// <summary>
		/// Result of the last MakeRequest: 1 when Dispatch returned, 401 on an authorisation
		/// failure, the body's statusCode on other HTTP errors and 0 on any other exception.
		/// </summary>
		private int _statusCode;
		private int _totalCams;
		/// <summary>
		/// Group range from LoadCapabilities; _minGroup becomes the groupID in SwitchPreview and
		/// stays 0 if capabilities were never loaded.
		/// </summary>
		private int _minGroup;
		private int _maxGroup;
		/// <summary>
		/// Last signed speed per axis; ContinuousMove changes one axis and resends all three.
		/// </summary>
		private int _panValue;
		private int _tiltValue;
		private int _zoomValue;
		private string _lastError;
		/// <summary>
		/// Serialises MakeRequest so one client has at most one request in flight.
		/// </summary>
		private CCriticalSection _lock = new CCriticalSection();
		private List<string> _availableOutputs = new List<string>();
		private List<int> _availableGridPages = new List<int>();
		private List<int> _availableSwitchTimes = new List<int>();

		public NvrClient(string connectionAddress, ushort port, string user, string pass)
		{
			_address = connectionAddress;
			if (port == 0)
				_port = 80;
			else
				_port = port;
			_username = user;
			_password = pass;
		}

		private static string _ptzPath = "ContentMgmt/PTZCtrlProxy";
		private static string _logSubsystem = "Hikvision/ISAPI";

		public int ChannelCount()
		{
			return _totalCams;
		}

		public string GetLastError()
		{
			return _lastError;
		}

		public void SetLastError(string error)
        {
			_lastError = error;
        }

		public List<string> GetOutputTypes()
		{
			return _availableOutputs;
		}

		public int OutputTypeCount()
		{
			return _availableOutputs.Count;
		}

		public List<int> GetPreviewFrames()
		{
			return _availableGridPages;
		}

		public int PreviewFrameCount()
		{
			return _availableGridPages.Count;
		}

		public List<int> GetSwitchTimes()
		{
			return _availableSwitchTimes;
		}

		public int SwitchTimeCount()
		{
			return _availableSwitchTimes.Count;
		}

		public string GetOutputType(int n)
		{
			if (n >= 0 && n < _availableOutputs.Count)
				return _availableOutputs[n];

			return "Out of range!";
		}

		public int GetPreviewFrame(int n)
		{
			if (n >= 0 && n < _availableGridPages.Count)
				return _availableGridPages[n];

			return 0;
		}

		public int GetSwitchTime(int n)
		{
			if (n >= 0 && n < _availableSwitchTimes.Count)
				return _availableSwitchTimes[n];

			return 0;
		}

		private HttpClientResponse MakeRequest(HttpClientRequest request)
		{
			// 1 means no error; it stays if Dispatch returns normally.
			_statusCode = 1;

			try
			{
				try
				{
					_lock.Enter();
					using (var client = new HttpClient())
					{
						client.UserAgent = "ZenvatixMSM/1.0";

						if (!string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(_password))
						{
							client.UserName = _username;
							client.Password = _password;
						}
						// The lock is released in the outer finally, on this return and on every
						// error path.
						return client.Dispatch(request);
					}
				}
				catch (HttpException e)
				{
					ErrorLog.Error("{0}: Http Exception [{1}] - {2}", _logSubsystem, e.Response.Code, e.Message);

					// 401 is recorded as is; for other HTTP errors the code is read from
					// ResponseStatus/statusCode in the XML error body.
					if (e.Response.Code == 401)
					{
						_statusCode = 401;
					}
					else
					{
						_statusCode = XmlValueReader.ReadIntElement(e.Response.ContentString, "ResponseStatus/statusCode");
					}
				}
				catch (Exception e)
				{
					ErrorLog.Error("{0}: Error sending request: {1}", _logSubsystem, e.Message);
					_statusCode = 0;
				}
			}
			finally
			{
				_lock.Leave();
			}
			
			// All error paths end here; callers test for null and read LastStatus for the cause.
			return null;
		}

		public int LastStatus()
		{
			return _statusCode;
		}

		public void LoadCapabilities()
		{
			HttpClientResponse response;
			HttpClientRequest request = new HttpClientRequest();
			request.RequestType = RequestType.Get;
			// The path is System/Video/outputs/PreviewSwitch/capabilities under /ISAPI on the
			// configured host and port.
			request.Url = new UrlParser(BuildUrl("System/Video/outputs", "PreviewSwitch", "capabilities"));
			response = MakeRequest(request);
			if (response != null)
			{
				// Read the value
				_minGroup = XmlValueReader.GetIntAttribute(response.ContentString, "PreviewSwitchVideoOutCap/groupNo", "min");
				_maxGroup = XmlValueReader.GetIntAttribute(response.ContentString, "PreviewSwitchVideoOutCap/groupNo", "max");
				_totalCams = XmlValueReader.GetIntAttribute(response.ContentString, "PreviewSwitchVideoOutCap/DisplayWindowList/DisplayWindow/displayChannelNo", "max");

				// The opt attributes hold comma-separated choices; outputs are kept as raw
				// strings, and NormaliseOutput trims them when they are used.
				string res = XmlValueReader.GetStringAttribute(response.ContentString, "PreviewSwitchVideoOutCap/videoOutType", "opt");

				_availableOutputs.Clear();
				foreach (string output in res.Split(','))
				{
					_availableOutputs.Add(output);
				}


				// E.g. opt "1,4,x,9" yields preview frames 1, 4 and 9; entries that fail to parse
				// are skipped.
				res = XmlValueReader.GetStringAttribute(response.ContentString, "PreviewSwitchVideoOutCap/previewFrameNo", "opt");

				_availableGridPages.Clear();
				foreach (string page in res.Split(','))
				{
					try
					{
						int i = int.Parse(page);
						_availableGridPages.Add(i);
					}
					catch
					{

					}
				}

				res = XmlValueReader.GetStringAttribute(response.ContentString, "PreviewSwitchVideoOutCap/switchTime", "opt");

				_availableSwitchTimes.Clear();
				foreach (string time in res.Split(','))
				{
					try
					{
						int i = int.Parse(time);
						_availableSwitchTimes.Add(i);
					}
					catch
					{

					}
				}
			}
		}

		public void Release()
		{
		}

		public void SwitchPreview(string output, int frameNo, int switchTime, int[] dwChannel)
		{
			// Cleared first so that GetLastError afterwards reflects only this call.
			SetLastError(string.Empty);

			StringBuilder sb;

			int x;
			int theChannel;

			// The body always lists 32 windows, or 64 when more than 32 channels are given,
			// padding with channel 0; e.g. 5 channels leave windows 6 to 32 at 0.
			int maxSelectableWindow = 32;

			if (dwChannel.Length > 32)
				maxSelectableWindow = 64;

			if (string.IsNullOrEmpty(output))
			{
				SetLastError("Output must be set before switching");
				return;
			}

			HttpClientRequest request = new HttpClientRequest();
			request.RequestType = RequestType.Put;
			// groupID is the minimum group, and the output is normalised and URL-encoded into the
			// query.
			request.Url = new UrlParser(BuildUrl(string.Format("System/Video/outputs/PreviewSwitch?groupID={0}&videoOutType={1}&previewFrameNo={2}",
				_minGroup,
				HttpUtility.UrlEncode(NormaliseOutput(output)),
				frameNo)));
			sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
			sb.Append("<PreviewSwitch version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\">");
			sb.AppendFormat("<DisplayWindowList size=\"{0}\">", dwChannel.Length);

			List<int> usedChannels = new List<int>();

			for (x = 0; x < maxSelectableWindow; x++)
			{
				if (x < dwChannel.Length)
				{
					theChannel = dwChannel[x];

					if (theChannel != 0)
					{
						// A repeated non-zero channel is sent as 0 and noted in GetLastError, but
						// the request still goes out; e.g. {1,2,1} sends 1, 2, 0.
						if (usedChannels.Contains(theChannel))
						{
							SetLastError("Duplicate channels detected - you can only use a channel ONCE");
							theChannel = 0;
						}
						else
							usedChannels.Add(theChannel);
					}

					sb.AppendFormat("<DisplayWindow><id>{0}</id><displayChannelNo>{1}</displayChannelNo></DisplayWindow>", x + 1, theChannel);
				}
				else
				{
					sb.AppendFormat("<DisplayWindow><id>{0}</id><displayChannelNo>{1}</displayChannelNo></DisplayWindow>", x + 1, 0);
				}
			}

			sb.Append("</DisplayWindowList>");
			sb.AppendFormat("<previewFrameNo>{0}</previewFrameNo>", frameNo);
			sb.Append("<sound>false</sound>");
			sb.AppendFormat("<switchTime>{0}</switchTime>", switchTime);
			sb.Append("<sameSource>false</sameSource>");
			sb.Append("</PreviewSwitch>");
			request.ContentString = sb.ToString();
			// The response is discarded; the outcome shows only in LastStatus.
			MakeRequest(request);
		}

		private string NormaliseOutput(string output)
		{
			// E.g. "HDMI/VGA" gives "HDMI"; with no '/', or a '/' at index 0, the string is left
			// whole.
			int n = output.IndexOf('/');
			if (n > 0)
				return output.Substring(0, n);

			return output;
		}

		public bool MoveToPreset(PtzAction action, int cameraNo, int presetNo, string newPresetName)
		{
			HttpClientRequest request;
			HttpClientResponse response;

			request = new HttpClientRequest();
			request.RequestType = RequestType.Put;
			// CSET PUTs a PTZPreset body to the preset's own path; any other action PUTs to its
			// /goto path with no body.
			if (action == PtzAction.CSET)
			{
				request.Url = new UrlParser(BuildUrl(_ptzPath, "channels", string.Format("{0}/presets/{1}", cameraNo, presetNo)));
			}
			else
			{
				request.Url = new UrlParser(BuildUrl(_ptzPath, "channels", string.Format("{0}/presets/{1}/goto", cameraNo, presetNo)));
			}


			//ptzPreset payload
			StringBuilder sb;
			if (action == PtzAction.CSET)
			{
				sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
				sb.Append("<PTZPreset version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\">");
				sb.AppendFormat("<enabled>true</enabled><id>{0}</id><presetName>{1}</presetName>", presetNo, newPresetName);
				sb.Append("</PTZPreset>");
				request.ContentString = sb.ToString();
			}

			_statusCode = 1;

			response = MakeRequest(request);
			// True only when MakeRequest returned a response; the cause of a false result is in
			// LastStatus.
			if (response != null)
			{
				return true;
			}

			return false;
		}

		public bool ContinuousMove(PtzAction action, int cameraNo, int speed)
		{
			int value = speed;
			// Direction sets the sign: speed 50 gives 50 for UP, CRIGHT and ZIN, -50 for DOWN,
			// CLEFT and ZOUT, and 0 for any stop.
			if (action == PtzAction.DOWN || action == PtzAction.CLEFT || action == PtzAction.ZOUT)
				value = -speed;
			else if (action == PtzAction.STOP || action == PtzAction.CSTOP || action == PtzAction.ZSTOP)
				value = 0;

			// STOP clears pan only, CSTOP tilt only and ZSTOP zoom only; CSET changes no axis.
			switch (action)
			{
				case PtzAction.UP:
				case PtzAction.DOWN:
				case PtzAction.CSTOP:
					_tiltValue = value;
					break;

				case PtzAction.CLEFT:
				case PtzAction.CRIGHT:
				case PtzAction.STOP:
					_panValue = value;
					break;

				case PtzAction.ZIN:
				case PtzAction.ZOUT:
				case PtzAction.ZSTOP:
					_zoomValue = value;
					break;
			}



			HttpClientRequest request;
			HttpClientResponse response;

			request = new HttpClientRequest();
			request.RequestType = RequestType.Put;
			request.Url = new UrlParser(BuildUrl(_ptzPath, "channels", string.Format("{0}/continuous", cameraNo)));


			//ptzpanzoom payload

			StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
			sb.Append("<PTZData version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\">");
			// E.g. CRIGHT at 40 then UP at 30 makes the second request send pan 40, tilt 30, zoom
			// 0.
			sb.AppendFormat("<pan>{0}</pan><tilt>{1}</tilt><zoom>{2}</zoom>", _panValue, _tiltValue, _zoomValue);
			sb.Append("</PTZData>");
			request.ContentString = sb.ToString();

			_statusCode = 1;

			response = MakeRequest(request);
			if (response != null)
			{
				return true;
			}

			return false;
		}

		private string BuildUrl(string relativePath)
		{
			return string.Format("http://{0}:{1}/ISAPI/{2}", _address, _port, relativePath);
		}

		private string BuildUrl(string group, string relativePath, string extra)
		{
			// An empty extra drops the last segment and its slash.
			if (string.IsNullOrEmpty(extra))
			{
				return string.Format("http://{0}:{1}/ISAPI/{2}/{3}", _address, _port, group, relativePath);
			}
			return string.Format("http://{0}:{1}/ISAPI/{2}/{3}/{4}", _address, _port, group, relativePath, extra);
		}
	}
}

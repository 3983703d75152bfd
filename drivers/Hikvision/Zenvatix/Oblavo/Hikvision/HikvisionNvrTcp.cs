using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.DeviceTypes;
using Crestron.RAD.DeviceTypes.CableBox;
using welraVio;

namespace Zenvatix.Oblavo.Hikvision
{
    public class HikvisionNvrTcp : ABasicCableBox, ITcp, ISerial {

		public HikvisionNvrTcp() {

		}

		public void Initialize(IPAddress ipAddress, int port) {
			var transport = new NvrTransport {
				EnableLogging = InternalEnableLogging,
				CustomLogger = InternalCustomLogger,
				EnableRxDebug = InternalEnableRxDebug,
				EnableTxDebug = InternalEnableTxDebug
			};
			transport.SetAddress(ipAddress, (ushort)port);
			ConnectionTransport = transport;

			Protocol = new HikvisionCableBoxProtocol(transport, Id) {
				EnableLogging = InternalEnableLogging,
				CustomLogger = InternalCustomLogger
			};
		}

		int ITcp.Port { get { return base.Port; } }
	} 
}
namespace welraVio
{
	sealed class HikvisionCableBoxProtocol : ACableBoxProtocol
	{
		private string _hikvisionUsername;
		private string _hikvisionPassword;
		private CTimer _keypadTimer;
		private NvrTransport _jhdpSerialDriver;
		private bool _validated;
		private List<int> _gridPresets = new List<int>();
		private string _pressedNumbers = string.Empty;
		private int _viewingChannel = 1;
		private int _maxChannel = 8;

		public HikvisionCableBoxProtocol(NvrTransport driver, byte id) : base((ISerialTransport)driver, id)
		{
			_jhdpSerialDriver = driver;
			base.ResponseValidation = new HikvisionResponseValidation(this.ValidatedData);
			_keypadTimer = new CTimer(_keypadTimerCallback, -1);
		}

		protected override void ConnectionChanged(bool IsConnected)
		{
			base.ConnectionChanged(true);
		}

		protected override bool PrepareStringThenSend(CommandSet Command)
		{
			if (_validated)
			{
				switch (Command.Command)
				{
					case "view":
						try
						{
							_viewingChannel = int.Parse(_pressedNumbers);
						}
						catch
						{
							_viewingChannel = 1;
						}

						Command.Command = "view:" + _pressedNumbers;
						_pressedNumbers = string.Empty;
						break;

					case "grid":
						string[] s = new string[_gridPresets.Count];
						for (var x = 0; x < _gridPresets.Count; x++)
							s[x] = _gridPresets[x].ToString();

						Command.Command = "grid:" + String.Join(",", s);
						break;

					case "nextcam":
						if (_viewingChannel == _maxChannel)
							_viewingChannel = 1;
						else
							_viewingChannel = Math.Min(_maxChannel, _viewingChannel + 1);

						Command.Command = "view:" + _viewingChannel.ToString();
						break;

					case "prevcam":
						if (_viewingChannel == 1)
							_viewingChannel = _maxChannel;
						else
							_viewingChannel = Math.Max(1, _viewingChannel - 1);

						Command.Command = "view:" + _viewingChannel.ToString();
						break;

					case "stop":
					case "tiltup":
					case "tiltdown":
					case "panleft":
					case "panright":
					case "zoomin":
					case "zoomout":
						Command.Command = string.Format("{0}:{1}", Command.Command, _viewingChannel);
						break;

					default:
						Debug("Hikvision: '" + Command.Command + "' is not implemented yet");
						break;
				}

				return base.PrepareStringThenSend(Command);
			}
			return true;
		}


		public override void KeypadNumber(uint Number)
		{
			_keypadTimer.Reset(1000);
			_pressedNumbers += Number.ToString();
		}

		private void _keypadTimerCallback(object obj)
		{
			SendCustomCommandByName("View");
		}

		public override void ReleaseArrowKey()
		{
			SendCustomCommandByName("Stop");
			base.ReleaseArrowKey();
		}

		public override void ReleasePage()
		{
			SendCustomCommandByName("Stop");
			base.ReleasePage();
		}

		private CTimer TrialTimer { get; set; }

		internal void OnTrialExpired(object obj)
		{
			Debug("Trial mode has expired.");
			_validated = false;
			TrialTimer = null;
		}

		public override void SetUserAttribute(string AttributeName, string Value)
		{
			try
			{
				switch (AttributeName)
				{
					case "LicKey":
						string licKey = string.IsNullOrEmpty(Value) ? "" : Value;

						Debug(string.Format("Validating licence key: '{0}'", licKey));

						_validated = LicenceVerifier.VerifyLicence("Hikvision", "<licence-salt>", licKey);
						if (!_validated)
						{
							Debug("Licence Check Failed - Falling back to trial mode");
							_validated = true;
							TrialTimer = new CTimer(OnTrialExpired, 3600000);

						}
						else
						{
							_validated = true;
							if (TrialTimer != null)
							{
								TrialTimer.Stop();
								if (!TrialTimer.Disposed)
									TrialTimer.Dispose();
								TrialTimer = null;
							}
						}

						break;

					case "User":
						_hikvisionUsername = string.IsNullOrEmpty(Value) ? "" : Value;

						if (!string.IsNullOrEmpty(_hikvisionUsername) && !string.IsNullOrEmpty(_hikvisionPassword))
							_jhdpSerialDriver.Initialize(_hikvisionUsername, _hikvisionPassword);

						break;

					case "Pass":
						_hikvisionPassword = string.IsNullOrEmpty(Value) ? "" : Value;

						if (!string.IsNullOrEmpty(_hikvisionUsername) && !string.IsNullOrEmpty(_hikvisionPassword))
							_jhdpSerialDriver.Initialize(_hikvisionUsername, _hikvisionPassword);

						break;

					case "Output":
						_jhdpSerialDriver.SelectOutput(Value);
						break;

					case "GridList":
						_gridPresets.Clear();
						foreach (string element in Value.Split(','))
						{
							try
							{
								int channel = Int32.Parse(element);
								if (channel > 0)
									_gridPresets.Add(channel);
							}
							catch
							{
								Debug(string.Format("Invalid channel value in channel grid list: {0}", element));
							}
						}
						break;
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Error("Hikvision String Attribute Error: " + ex.Message);
			}
		}

		public override void SetUserAttribute(string AttributeName, bool Value)
		{
			try
			{
				switch (AttributeName)
				{
					case "ShowPtz":
						if (Value)
						{
							if (DriverData.CrestronSerialDeviceApi.DeviceSupport.ContainsKey(CommonFeatureSupport.PTZ))
								DriverData.CrestronSerialDeviceApi.DeviceSupport[CommonFeatureSupport.PTZ] = true;
							else
								DriverData.CrestronSerialDeviceApi.DeviceSupport.Add(CommonFeatureSupport.PTZ, true);

							if (DriverData.CrestronSerialDeviceApi.DeviceSupport.ContainsKey((CommonFeatureSupport)CommonCommandGroupType.SetPTZPreset))
								DriverData.CrestronSerialDeviceApi.DeviceSupport[(CommonFeatureSupport)CommonCommandGroupType.SetPTZPreset] = true;
							else
								DriverData.CrestronSerialDeviceApi.DeviceSupport.Add((CommonFeatureSupport)CommonCommandGroupType.SetPTZPreset, true);
						}
						break;
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Error("Hikvision Boolean Attribute Error: " + ex.Message);
			}
		}

		public override void SetUserAttribute(string AttributeName, ushort Value)
		{
			try
			{
				switch (AttributeName)
				{
					case "CamCount":
						_maxChannel = (int)Value;
						break;

				}
			}
			catch (Exception ex)
			{
				ErrorLog.Error("Hikvision Numeric Attribute Error: " + ex.Message);
			}
		}


		private void Debug(string message)
		{
			if (EnableLogging)
				Log(message);
		}
	}
}

namespace welraVio
{
	sealed class HikvisionResponseValidation : ResponseValidation
	{
		public HikvisionResponseValidation(DataValidation validation) : base(validation)
		{
			base.DataValidation = validation;
		}

		public override ValidatedRxData ValidateResponse(string receiveData, CommonCommandGroupType commandType)
		{
			return base.ValidateResponse(receiveData, commandType);
		}
	}
}

namespace welraVio
{
	sealed class NvrTransport : ATransportDriver
	{
		private string _preferredOutput = "HDMI";
		private string _targetOutput;
		private NvrClient _nvrClient;
		private IPAddress _ip;
		private ushort _port;

		public NvrTransport()
		{
			IsEthernetTransport = true;
		}
		public void SetAddress(IPAddress ip, ushort port)
		{
			_ip = ip;
			_port = port;
		}

		public void Initialize(string user, string pass)
		{
			_nvrClient = new NvrClient(_ip.ToString(), _port, user, pass);
			_nvrClient.LoadCapabilities();
			SelectOutput(_preferredOutput);
		}

		public void SelectOutput(string preferredOutput)
		{
			_preferredOutput = preferredOutput.ToLower();
			_targetOutput = null;

			foreach (string output in _nvrClient.GetOutputTypes())
			{
				if (output.ToLower().Contains(_preferredOutput))
				{
					_targetOutput = output;
					break;
				}
			}
			if (String.IsNullOrEmpty(_targetOutput))
			{
				ErrorLog.Error("The NVR doesn't appear to support " + preferredOutput + " output switching - is it an I-Series?");
				LogMessage("The NVR doesn't appear to support " + preferredOutput + " output switching - is it an I-Series?");
				return;
			}

			ErrorLog.Error("Hikvision: Selected '" + _targetOutput + "' for switching output.");
			LogMessage("Hikvision: Selected '" + _targetOutput + "' for switching output.");
		}

		public override void SendMethod(string methodName, object[] parameters)
		{
			if (methodName.StartsWith("view:"))
			{
				string[] split = methodName.Split(':');
				if (split.Length > 1)
				{
					try
					{
						int channel = int.Parse(split[1]);
						_nvrClient.SwitchPreview(_targetOutput, 1, 0, new int[] { channel });
						if (_nvrClient.LastStatus() != 1)
						{
							LogMessage("The VIEW command failed - check logs");
						}

					}
					catch
					{
						LogMessage("View command failed to parse channel: " + split[1]);
					}
				}
			}
			else if (methodName.StartsWith("grid:"))
			{
				string[] split = methodName.Split(':');
				if (split.Length > 1)
				{
					if (_nvrClient.PreviewFrameCount() == 0)
					{
						LogMessage("The GRID command failed - the NVR reported no preview frames");
						return;
					}

					int gridPage = _nvrClient.GetPreviewFrames()[_nvrClient.GetPreviewFrames().Count - 1];
					string[] strChannels = split[1].Split(',');
					int[] channels = new int[strChannels.Length];

					for (int y = 0; y < strChannels.Length; y++)
					{
						try
						{
							channels[y] = int.Parse(strChannels[y]);
						}
						catch
						{
							LogMessage("Bad parse of channel for grid: " + strChannels[y]);
						}
					}

					foreach (int page in _nvrClient.GetPreviewFrames())
					{
						if (page >= strChannels.Length)
						{
							gridPage = page;
							break;
						}
					}

					_nvrClient.SwitchPreview(_targetOutput, gridPage, 0, channels);
					if (_nvrClient.LastStatus() != 1)
					{
						LogMessage("The GRID command failed - check logs");
					}
				}
			}
			else if (methodName.StartsWith("stop:"))
			{
				CONT_Go(methodName, NvrClient.PtzAction.STOP);
				CONT_Go(methodName, NvrClient.PtzAction.CSTOP);
				CONT_Go(methodName, NvrClient.PtzAction.ZSTOP);
			}
			else if (methodName.StartsWith("tiltup:"))
			{
				CONT_Go(methodName, NvrClient.PtzAction.UP);
			}
			else if (methodName.StartsWith("tiltdown:"))
			{
				CONT_Go(methodName, NvrClient.PtzAction.DOWN);
			}
			else if (methodName.StartsWith("panleft:"))
			{
				CONT_Go(methodName, NvrClient.PtzAction.CLEFT);
			}
			else if (methodName.StartsWith("panright:"))
			{
				CONT_Go(methodName, NvrClient.PtzAction.CRIGHT);
			}
			else if (methodName.StartsWith("zoomin:"))
			{
				CONT_Go(methodName, NvrClient.PtzAction.ZIN);
			}
			else if (methodName.StartsWith("zoomout:"))
			{
				CONT_Go(methodName, NvrClient.PtzAction.ZOUT);
			}
		}

		private void CONT_Go(string methodName, NvrClient.PtzAction command)
		{
			string[] split = methodName.Split(':');
			if (split.Length > 1)
			{
				int channel = 101;
				try
				{
					channel = int.Parse(split[1]) * 100 + 1;
				}
				catch (Exception)
				{
					channel = 101;
					ErrorLog.Error("PTZ Channel invalid: " + split[1]);
				}

				_nvrClient.ContinuousMove(command, channel, 50);
			}
		}

		public override void Start()
		{
			if (ConnectionChanged != null)
				ConnectionChanged.Invoke(true);
		}

		public override void Stop()
		{
			if (ConnectionChanged != null)
				ConnectionChanged.Invoke(false);
		}

		public void LogMessage(string message)
		{
			if (EnableLogging)
				Log(message);
		}
	}
}

namespace welraVio
{
	sealed partial class NvrClient
	{
		private string _pniAddy;
		private ushort _pniPort;
		private string _pniUsername;
		private string _pniPassword;
		private int _statusCode;
		private int _totalCams;
		private int _minGroup;
		private int _maxGroup;
		private int _panValue;
		private int _tiltValue;
		private int _zoomValue;
		private string _currentOutput;
		private CCriticalSection _lock = new CCriticalSection();
		private List<string> _availableOutputs = new List<string>();
		private List<int> _availableGridPages = new List<int>();
		private List<int> _availableSwitchTimes = new List<int>();

		public NvrClient(string connectionAddress, ushort port, string user, string pass)
		{
			_pniAddy = connectionAddress;
			if (port == 0)
				_pniPort = 80;
			else
				_pniPort = port;
			_pniUsername = user;
			_pniPassword = pass;
		}

		private static string _ptzPath = "ContentMgmt/PTZCtrlProxy";
		private static string _logSubsystem = "Hikvision/ISAPI";

		public int ChannelCount()
		{
			return _totalCams;
		}

		public string GetCurrentOutput()
		{
			return _currentOutput;
		}

		public void SetCurrentOutput(string output)
        {
			_currentOutput = output;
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
			_statusCode = 1;

			try
			{
				try
				{
					_lock.Enter();
					using (var client = new HttpClient())
					{
						client.UserAgent = "ZenvatixMSM/1.0";

						if (!string.IsNullOrEmpty(_pniUsername) && !string.IsNullOrEmpty(_pniPassword))
						{
							client.UserName = _pniUsername;
							client.Password = _pniPassword;
						}
						return client.Dispatch(request);
					}
				}
				catch (HttpException e)
				{
					ErrorLog.Error("{0}: Http Exception [{1}] - {2}", _logSubsystem, e.Response.Code, e.Message);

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
			request.Url = new UrlParser(SetUrl("System/Video/outputs", "PreviewSwitch", "capabilities"));
			response = MakeRequest(request);
			if (response != null)
			{
				// Read the value
				_minGroup = XmlValueReader.GetIntAttribute(response.ContentString, "PreviewSwitchVideoOutCap/groupNo", "min");
				_maxGroup = XmlValueReader.GetIntAttribute(response.ContentString, "PreviewSwitchVideoOutCap/groupNo", "max");
				_totalCams = XmlValueReader.GetIntAttribute(response.ContentString, "PreviewSwitchVideoOutCap/DisplayWindowList/DisplayWindow/displayChannelNo", "max");

				string res = XmlValueReader.GetStringAttribute(response.ContentString, "PreviewSwitchVideoOutCap/videoOutType", "opt");

				_availableOutputs.Clear();
				foreach (string output in res.Split(','))
				{
					_availableOutputs.Add(output);
				}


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
			SetCurrentOutput(string.Empty);

			StringBuilder sb;

			int x;
			int theChannel;

			int maxSelectableWindow = 32;

			if (dwChannel.Length > 32)
				maxSelectableWindow = 64;

			if (string.IsNullOrEmpty(output))
			{
				SetCurrentOutput("Output must be set before switching");
				return;
			}

			HttpClientRequest request = new HttpClientRequest();
			request.RequestType = RequestType.Put;
			request.Url = new UrlParser(SetUrl(string.Format("System/Video/outputs/PreviewSwitch?groupID={0}&videoOutType={1}&previewFrameNo={2}",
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
						if (usedChannels.Contains(theChannel))
						{
							SetCurrentOutput("Duplicate channels detected - you can only use a channel ONCE");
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
			MakeRequest(request);
		}

		private string NormaliseOutput(string output)
		{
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
			if (action == PtzAction.CSET)
			{
				request.Url = new UrlParser(SetUrl(_ptzPath, "channels", string.Format("{0}/presets/{1}", cameraNo, presetNo)));
			}
			else
			{
				request.Url = new UrlParser(SetUrl(_ptzPath, "channels", string.Format("{0}/presets/{1}/goto", cameraNo, presetNo)));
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
			if (response != null)
			{
				return true;
			}

			return false;
		}

		public bool ContinuousMove(PtzAction action, int cameraNo, int speed)
		{
			int value = speed;
			if (action == PtzAction.DOWN || action == PtzAction.CLEFT || action == PtzAction.ZOUT)
				value = -speed;
			else if (action == PtzAction.STOP || action == PtzAction.CSTOP || action == PtzAction.ZSTOP)
				value = 0;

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
			request.Url = new UrlParser(SetUrl(_ptzPath, "channels", string.Format("{0}/continuous", cameraNo)));


			//ptzpanzoom payload

			StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
			sb.Append("<PTZData version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\">");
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

		private string SetUrl(string relativePath)
		{
			return string.Format("http://{0}:{1}/ISAPI/{2}", _pniAddy, _pniPort, relativePath);
		}

		private string SetUrl(string group, string relativePath, string extra)
		{
			if (string.IsNullOrEmpty(extra))
			{
				return string.Format("http://{0}:{1}/ISAPI/{2}/{3}", _pniAddy, _pniPort, group, relativePath);
			}
			return string.Format("http://{0}:{1}/ISAPI/{2}/{3}/{4}", _pniAddy, _pniPort, group, relativePath, extra);
		}
	}
}

namespace welraVio
{
	static class LicenceVerifier
	{
		internal static string ComputeLicenceKey(string input)
		{
			// Use input string to calculate MD5 hash
			MD5 md5 = MD5.Create();
			byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
			byte[] hashBytes = md5.ComputeHash(inputBytes);

			char[] origChars = new char[] { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };
			string result = string.Empty;

			for (int i = 0; i < 32; i++)
			{
				result += origChars[i % 2 == 0 ? hashBytes[i / 2] >> 4 : (hashBytes[i / 2]) & 0x0F];

				if (i % 4 == 3 && i != 31)
				{
					result += "-";
				}
			}
			return result;
		}

		internal static bool VerifyLicence(string product, string salt, string key)
		{
			string serial = string.Empty;
			string macResolve = string.Empty;

			try
			{
				string cmd = string.Empty;
				if (CrestronConsole.SendControlSystemCommand("ver", ref cmd))
				{
					Regex regex = new Regex(@".+?\[.+#(.+?)\]");
					Match m = regex.Match(cmd);
					if (m.Success)
					{
						serial = m.Groups[1].Value;
					}
				}
			}
			catch (Exception e)
			{
				ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", product, e.Message);
			}


			try
			{
				macResolve = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
				macResolve = macResolve.ToLower();
				macResolve = macResolve.Replace(".", string.Empty);
				macResolve = macResolve.Replace("-", string.Empty);
				macResolve = macResolve.Replace(":", string.Empty);
			}
			catch (Exception e)
			{
				ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", product, e.Message);
			}

			if (string.IsNullOrEmpty(serial) && string.IsNullOrEmpty(macResolve))
			{
				ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue", product, key);
				return false;
			}

			try
			{
				string testSerial = string.Format("{0}{1}{2}", product.ToLower().Trim(), serial.ToLower(), salt.ToLower().Trim());
				string serialHash = LicenceVerifier.ComputeLicenceKey(testSerial);
				string testMac = string.Format("{0}{1}{2}", product.ToLower().Trim(), macResolve.ToLower(), salt.ToLower().Trim());
				string macHash = LicenceVerifier.ComputeLicenceKey(testMac);

				if (serialHash == key.ToUpper())
				{
					ErrorLog.Notice("{0}: Licence verification successful against processor serial number", product);
					return true;
				}

				if (macHash == key.ToUpper())
				{
					ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", product);
					return true;
				}

				ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}", product, key, serial);
			}
			catch (Exception e)
			{
				ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}: {3}", product, key, serial, e.Message);
			}
			return false;
		}
	}
}

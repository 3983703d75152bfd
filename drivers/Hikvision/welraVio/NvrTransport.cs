/*
 * Routes Hikvision NVR preview layouts and PTZ moves from text method names. SetAddress must run
 * before Initialize. Initialize builds the NvrClient, loads its capabilities and picks the output
 * whose name matches the preferred one. SendMethod then reads the name's prefix and forwards the
 * request to that client on the chosen output. Start and Stop open no socket and only raise
 * ConnectionChanged.
 */
using System;
using Crestron.SimplSharp;
using Crestron.RAD.Common.Transports;

namespace welraVio
{
	sealed class NvrTransport : ATransportDriver
	{
		/// <summary>
		/// The default output used by Initialize; SelectOutput lowercases it before matching.
		/// </summary>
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

		/// <summary>
		/// Needs SetAddress first because it reads _ip. Capabilities are loaded before SelectOutput
		/// asks the client for output types.
		/// </summary>
		public void Initialize(string user, string pass)
		{
			_nvrClient = new NvrClient(_ip.ToString(), _port, user, pass);
			_nvrClient.LoadCapabilities();
			SelectOutput(_preferredOutput);
		}

		/// <summary>
		/// Matches case-insensitively by substring and keeps the first hit, so "hdmi" picks an
		/// output named "HDMI1" if that comes first. With no match, _targetOutput stays null and
		/// only the logs report it.
		/// </summary>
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

		/// <summary>
		/// The argument follows the colon, as in "view:5" or "grid:1,2,3". Names with any other
		/// prefix are ignored without logging.
		/// </summary>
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
						// Shows one channel in a single-frame layout, the 1 argument. Any
						// LastStatus other than 1 counts as failure.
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

					// Defaults to the last listed frame count, which is kept when no layout is
					// large enough for the requested channels.
					int gridPage = _nvrClient.GetPreviewFrames()[_nvrClient.GetPreviewFrames().Count - 1];
					string[] strChannels = split[1].Split(',');
					int[] channels = new int[strChannels.Length];

					for (int y = 0; y < strChannels.Length; y++)
					{
						try
						{
							// A channel that fails to parse stays 0 in the array, and the grid is
							// still sent.
							channels[y] = int.Parse(strChannels[y]);
						}
						catch
						{
							LogMessage("Bad parse of channel for grid: " + strChannels[y]);
						}
					}

					// Takes the first frame count that fits all requested channels. With frames 1,
					// 4, 9, 16 and "grid:1,2,3", the three channels select 4.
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
				// Sends all three stop actions, so whichever of pan, tilt or zoom was running
				// halts.
				ContinuousMove(methodName, NvrClient.PtzAction.STOP);
				ContinuousMove(methodName, NvrClient.PtzAction.CSTOP);
				ContinuousMove(methodName, NvrClient.PtzAction.ZSTOP);
			}
			else if (methodName.StartsWith("tiltup:"))
			{
				ContinuousMove(methodName, NvrClient.PtzAction.UP);
			}
			else if (methodName.StartsWith("tiltdown:"))
			{
				ContinuousMove(methodName, NvrClient.PtzAction.DOWN);
			}
			else if (methodName.StartsWith("panleft:"))
			{
				ContinuousMove(methodName, NvrClient.PtzAction.CLEFT);
			}
			else if (methodName.StartsWith("panright:"))
			{
				ContinuousMove(methodName, NvrClient.PtzAction.CRIGHT);
			}
			else if (methodName.StartsWith("zoomin:"))
			{
				ContinuousMove(methodName, NvrClient.PtzAction.ZIN);
			}
			else if (methodName.StartsWith("zoomout:"))
			{
				ContinuousMove(methodName, NvrClient.PtzAction.ZOUT);
			}
		}

		private void ContinuousMove(string methodName, NvrClient.PtzAction command)
		{
			string[] split = methodName.Split(':');
			if (split.Length > 1)
			{
				int channel = 101;
				try
				{
					// Turns the NVR channel into a PTZ channel id: "panleft:3" gives 3*100+1 =
					// 301. Input that doesn't parse falls back to 101.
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

		/// <summary>
		/// Writes only when EnableLogging is set; the ErrorLog calls in this class are
		/// unconditional.
		/// </summary>
		public void LogMessage(string message)
		{
			if (EnableLogging)
				Log(message);
		}
	}
}

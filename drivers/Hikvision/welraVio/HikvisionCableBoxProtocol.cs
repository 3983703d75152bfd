/*
 * Drives a network video recorder as a cable-box device. Keypad digits are buffered and, one
 * second after the last digit, sent as the View custom command. PrepareStringThenSend rewrites
 * commands into "name:argument" strings carrying the current viewing channel, and the base class
 * then sends them through the NvrTransport. User attributes supply the login (passed on once both
 * parts are non-empty), the output, the grid channel list, the camera count and the licence key.
 * Nothing is sent unless _validated is true, which a passing key or a one-hour trial sets.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.DeviceTypes.CableBox;

namespace welraVio
{
	sealed class HikvisionCableBoxProtocol : ACableBoxProtocol
	{
		private string _hikvisionUsername;
		private string _hikvisionPassword;
		private CTimer _keypadTimer;
		private NvrTransport _nvrTransport;
		private bool _validated;
		private List<int> _gridPresets = new List<int>();
		/// <summary>
		/// Digits typed so far; emptied only when a view command is built.
		/// </summary>
		private string _pressedNumbers = string.Empty;
		/// <summary>
		/// 1-based channel used by nextcam, prevcam and the PTZ commands.
		/// </summary>
		private int _viewingChannel = 1;
		private int _maxChannel = 8;

		public HikvisionCableBoxProtocol(NvrTransport driver, byte id) : base(driver, id)
		{
			_nvrTransport = driver;
			base.ResponseValidation = new HikvisionResponseValidation(this.ValidatedData);
			// Due time -1 leaves the timer idle until KeypadNumber resets it.
			_keypadTimer = new CTimer(_keypadTimerCallback, -1);
		}

		protected override void ConnectionChanged(bool IsConnected)
		{
			// The argument is ignored: the base is always told the device is connected.
			base.ConnectionChanged(true);
		}

		protected override bool PrepareStringThenSend(CommandSet Command)
		{
			if (_validated)
			{
				switch (Command.Command)
				{
					case "view":
						// An empty or non-numeric buffer sets channel 1, while the command still
						// carries the buffer as typed.
						try
						{
							_viewingChannel = int.Parse(_pressedNumbers);
						}
						catch
						{
							_viewingChannel = 1;
						}

						// E.g. digits 1 then 2 give "view:12" and channel 12; the buffer then
						// starts empty.
						Command.Command = "view:" + _pressedNumbers;
						_pressedNumbers = string.Empty;
						break;

					case "grid":
						string[] s = new string[_gridPresets.Count];
						for (var x = 0; x < _gridPresets.Count; x++)
							s[x] = _gridPresets[x].ToString();

						// E.g. GridList "3,1,4" gives "grid:3,1,4"; an empty list gives "grid:".
						Command.Command = "grid:" + String.Join(",", s);
						break;

					case "nextcam":
						// With _maxChannel 8, channel 8 wraps to 1 and 3 goes to 4; a channel
						// above 8 drops to 8.
						if (_viewingChannel == _maxChannel)
							_viewingChannel = 1;
						else
							_viewingChannel = Math.Min(_maxChannel, _viewingChannel + 1);

						Command.Command = "view:" + _viewingChannel.ToString();
						break;

					case "prevcam":
						// Channel 1 wraps to _maxChannel; any other steps down, never below 1.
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
			// Each digit restarts the 1000 ms wait, so View goes out one second after the last
			// digit.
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
			// Later commands are dropped until a valid key sets _validated again.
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
							// One hour (3600000 ms) of trial, counted from the moment this key was
							// rejected.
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

						// Whichever credential arrives second triggers Initialize, once both are
						// non-empty.
						if (!string.IsNullOrEmpty(_hikvisionUsername) && !string.IsNullOrEmpty(_hikvisionPassword))
							_nvrTransport.Initialize(_hikvisionUsername, _hikvisionPassword);

						break;

					case "Pass":
						_hikvisionPassword = string.IsNullOrEmpty(Value) ? "" : Value;

						if (!string.IsNullOrEmpty(_hikvisionUsername) && !string.IsNullOrEmpty(_hikvisionPassword))
							_nvrTransport.Initialize(_hikvisionUsername, _hikvisionPassword);

						break;

					case "Output":
						_nvrTransport.SelectOutput(Value);
						break;

					case "GridList":
						_gridPresets.Clear();
						// E.g. "2,x,0,5" keeps 2 and 5; x is logged and 0 is dropped silently. A
						// null Value throws, and the catch below logs it.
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
							// True enables both the PTZ feature and the SetPTZPreset entry (a
							// command-group value cast to the feature enum), adding either if
							// absent; false changes nothing.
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
						_maxChannel = Value;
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

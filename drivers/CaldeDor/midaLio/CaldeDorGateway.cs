/*
 * Drives a shade gateway over HTTP by polling it and parsing its JSON replies, turning the hub,
 * shades and groups it reports into paired devices. A one-second timer sends /gateway while the
 * work queue is empty. A gateway reply adds the hub and queues the device-list and group-list
 * requests, and from then on the timer cycles round-robin through queued entries. Replies flow
 * into _AnalyzeResponse, which adds or removes devices and queues per-device status polls. Device
 * commands come back through _cmdDevice and are followed by a deferred status fetch. Every request
 * passes the licence flag in PrepareStringThenSend, and m_Semaphore guards m_Queue across timer
 * ticks and reply handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Zenvatix.Oblavo.CaldeDor;
using Zenvatix.Oblavo.CaldeDor.API;
using Zenvatix.Oblavo.CaldeDor.Devices;

namespace midaLio
{
	sealed class CaldeDorGateway : AGatewayProtocol, IDisposable
	{
		private BridaTo m_Plugin;
		/// <summary>
		/// Held around every read or change of m_Queue and m_CurrentQueue; the timer tick sends
		/// while holding it, so queue changes from reply handling wait until that send has been
		/// handed off.
		/// </summary>
		private CCriticalSection m_Semaphore = new CCriticalSection();

 		/// <summary>
 		/// One-shot status fetch after a device command; when it fires, _DeferredCmdTime requests
 		/// m_Path.
 		/// </summary>
 		private CTimer m_DeferredCmd;
		private CTimer m_SendTimer;

		/// <summary>
		/// Index of the last queue entry polled; it is advanced before use and wrapped by the
		/// current queue length.
		/// </summary>
		private int m_CurrentQueue;
		private List<QueueEntry> m_Queue;
		/// <summary>
		/// Keyed by the same SGShade-/SGGroup-/SGHub- ids given to the base class, so shade 5 and
		/// group 5 stay distinct; it must stay in step with the base Devices list, which the
		/// *Exists checks read.
		/// </summary>
		private Dictionary<string, ACaldeDorPairedDevice> m_PairedDevices;

		/// <summary>
		/// Status path for the next deferred fetch; each command overwrites it, so only the latest
		/// target is fetched when the timer fires.
		/// </summary>
		string m_Path;

		/// <summary>
		/// Defaults to false, so every request, polling included, is dropped until a LicKey
		/// attribute is set.
		/// </summary>
		private bool m_bLicenceOK;
		private CTimer m_TrialLicence;

		public CaldeDorGateway(BridaTo inPlugin, ISerialTransport transport, byte id):base(transport, id)
		{
			this.m_Plugin = inPlugin;
			// Every reply, whatever request produced it, is handled by _AnalyzeResponse.
			this.ValidateResponse = this._AnalyzeResponse;

			this.m_PairedDevices = new Dictionary<string, ACaldeDorPairedDevice>();
			this.m_Queue = new List<QueueEntry>();

			// Built with a 2000 ms due time and stopped at once, so it runs only when a command
			// rearms it.
			this.m_DeferredCmd = new CTimer(_DeferredCmdTime, 2000);
			this.m_DeferredCmd.Stop();

			// The transport's Start calls this again, and each call replaces any running poll
			// timer.
			this.StartPolling();
		}

		/// <summary>
		/// Handles Command events from paired devices: it builds the /device or /group command URL,
		/// sends the action as a POST body, then arms the deferred status fetch.
		/// </summary>
		private void _cmdDevice(object sender, CaldeDorDeviceEventArgs e)
		{
			string strCmd;

			// Any target other than Shade, including the hub, is addressed under /group.
			string strTarget = (e.CmdTarget == CaldeDorDeviceEventArgs.Target.Shade) ? "/device" : "/group";
			string strURL = string.Format("{0}/{1}/command", strTarget, e.DeviceId);

			switch (e.Cmd)
			{
				// Refresh rereads both lists and returns before the deferred status step.
				case CaldeDorDeviceEventArgs.Command.Refresh:
					{
						this.PrepareStringThenSend(new CommandSet("DeviceList", "/device/list", CommonCommandGroupType.CssMisc, null, true, CommandPriority.Low, 0));
						this.PrepareStringThenSend(new CommandSet("GroupList", "/group/list", CommonCommandGroupType.CssMisc, null, true, CommandPriority.Low, 0));
						return;
					}
				case CaldeDorDeviceEventArgs.Command.Close:
					{
						strCmd = "command={\"action\":\"close\"}";
						break;
					}
				case CaldeDorDeviceEventArgs.Command.Stop:
					{
						strCmd = "command={\"action\":\"stop\"}";
						break;
					}
				case CaldeDorDeviceEventArgs.Command.Open:
					{
						strCmd = "command={\"action\":\"open\"}";
						break;
					}
				case CaldeDorDeviceEventArgs.Command.Position:
					{
						// Position is written with one decimal place, e.g. 42.26 becomes 42.3.
						strCmd = "command={\"action\":\"move\",\"position\":" + e.Position.ToString("0.0") + "}";
						break;
					}
				case CaldeDorDeviceEventArgs.Command.Preset:
					{
						strCmd = "command={\"action\":\"move\",\"preset\":" + e.Index + "}";
						break;
					}
				default:
					{
						strCmd = "Something is wrong";
						break;
					}
			}

			// A non-null Parameters array makes the transport send a POST with strCmd as its body.
			this.PrepareStringThenSend(new CommandSet("Cmd", strURL, CommonCommandGroupType.CssMisc, null, true,CommandPriority.Low,0)
			{
				Parameters = new object[]
				{
					strCmd,
				},
			});

			//////////////////////////////////////////////////////////////////
			///After a command we defer the status request, as CaldeDor may
			///take some time to reflect the newly commanded status

			if (e.CmdTarget == CaldeDorDeviceEventArgs.Target.Group)
			{
				m_Path = string.Format("/group/{0}/status", e.DeviceId);
				// Rearms the stopped timer for a single status fetch of m_Path.
				m_DeferredCmd.Reset();
				return;
			}

			if (e.CmdTarget == CaldeDorDeviceEventArgs.Target.Shade)
			{
				m_Path = string.Format("/device/{0}/status", e.DeviceId);
				m_DeferredCmd.Reset();
				return;
			}
		}

		protected override bool PrepareStringThenSend(CommandSet command)
		{
			// A dropped request still returns true.
			if(m_bLicenceOK)
				return base.PrepareStringThenSend(command);

			ErrorLog.Warn("CaldeDor: Cannot process command as the licence has expired");
			return true;
		}

		private void _DeferredCmdTime(object o)
		{
			if (m_bLicenceOK == true)
			{
				if (!string.IsNullOrEmpty(m_Path))
					PrepareStringThenSend(new CommandSet("DeferredInfo", m_Path, CommonCommandGroupType.CssMisc, null, true, CommandPriority.Low, 0));
			}
			else
			{
				ErrorLog.Warn("CaldeDor: Cannot process deferred command as the licence has expired");
			}
		}

		/// <summary>
		/// One reply may carry several sections; gateway, device list, device, status, group list,
		/// group and group status are each handled, in that order, when present.
		/// </summary>
		private ValidatedRxData _AnalyzeResponse(string response, CommonCommandGroupType inType)
		{
			try
			{
				// The body is wrapped in braces and parsed as the members of one object, e.g.
				// "device":{...} becomes { "device":{...} }.
				CaldeDorResponse _response = JsonConvert.DeserializeObject<CaldeDorResponse>("{ " + response + " }");

				if (_response != null)
				{

					if (_response.gateway != null)
					{
						string strSerial = _response.gateway.serial;
						// Every gateway reply, not only the first, queues the list requests again;
						// _QueueAdd ignores duplicates.
						_ValidateGateway(strSerial);
					}

					if (_response.devicelist != null)
					{
						foreach (DeviceListItemResponse device in _response.devicelist)
						{
							// A paired shade is dropped when its visible flag is 0; an unpaired
							// one with visible above 0 is fetched by id, and its /device/{id}
							// reply adds it in the next section.
							if (_ShadeExists(device.id))
							{
								if (device.visible == 0)
									_ShadeRemove(device.id);
							}
							else
							{
								if (device.visible > 0)
								{
									PrepareStringThenSend(new CommandSet("ShadeRequest", "/device/" + device.id, CommonCommandGroupType.DevCec, null, true, CommandPriority.Low, 0));
								}
							}
						}
					}

					if (_response.device != null)
					{
						// Only the first reply for a shade creates it and loads its presets; later
						// replies for a paired shade change nothing.
						if (!_ShadeExists(_response.device.id))
						{
							string name = string.Format("Shade: {0}@{1} [{2}]", _response.device.SafeName, _response.device.SafeRoom, _response.device.SafeModel);
							_ShadeAdd(_response.device.id, name);

							CaldeDorShadeDevice _shade = m_PairedDevices[_DeviceId(_response.device.id)] as CaldeDorShadeDevice;
							if (_shade != null)
							{
								_shade.UpdatePresets(_response.device.presets);
							}
						}
					}

					if (_response.status != null)
					{
						ACaldeDorPairedDevice _device;
						// An id with no paired device leaves _device null, so the update is
						// skipped.
						m_PairedDevices.TryGetValue(_DeviceId(_response.status.id), out _device);
						CaldeDorShadeDevice _shade = _device as CaldeDorShadeDevice;
						if (_shade != null)
						{
							_shade.Update(_response.status.status, _response.status.position);
						}
					}

					//////////////////////////////////////////////////////////////////////////
					///Group stuff

					if (_response.grouplist != null)
					{
						// Unknown group ids are fetched one by one; each /group/{id} reply is
						// handled by the group section below.
						foreach(int nGroup in _response.grouplist)
						{
							if (!_GroupExists(nGroup))
							{
								PrepareStringThenSend(new CommandSet("GroupRequest", "/group/" + nGroup, CommonCommandGroupType.DevCec, null, true, CommandPriority.Low, 0));
							}
						}
					}

					if (_response.group != null)
					{
						if (!_GroupExists(_response.group.id))
						{
							string name = string.Format("Group: {0}", _response.group.name);
							_GroupAdd(_response.group.id, name);
						}
					}

					if (_response.groupstatus != null)
					{
						// This uses the indexer, unlike the shade status path, so a status for an
						// unpaired group throws KeyNotFoundException, which the catch below logs.
						CaldeDorGroupDevice _group = m_PairedDevices[_GroupId(_response.groupstatus.id)] as CaldeDorGroupDevice;
						if (_group != null)
						{
							_group.Update(_response.groupstatus.status);
						}
					}
				}
				else
				{
					ErrorLog.Error("CaldeDor: Response parse error : " + response);
				}
			}
			catch (Exception ex)
			{
				// Parse and handling errors are logged with the raw body and are not rethrown.
				ErrorLog.Error("CaldeDor: Response parse exception : " + response + ", " + ex.Message);
			}

			// The same Ignore-marked result is returned whether the reply was handled, could not
			// be parsed or threw.
			ValidatedRxData data = new ValidatedRxData(true, "");
			data.Ignore = true;
			return data;
		}

		/// <summary>
		/// Called by the transport after each reply; the status is pushed to every paired device on
		/// each call, whether or not it changed.
		/// </summary>
		public void SetConnectionState(bool status)
		{
			if (IsConnected != status) IsConnected = status;

			// update all paired devices
			foreach (ACaldeDorPairedDevice device in m_PairedDevices.Values)
			{
				device.UpdateConnectionStatus(status);
			}
		}

		protected override void ConnectionChangedEvent(bool status)
		{
			base.ConnectionChangedEvent(status);
		}

		/// <summary>
		/// Pads to three digits: 7 gives SGShade-007, while 1234 gives SGShade-1234.
		/// </summary>
		private static string _DeviceId(int inId)
		{
			return string.Format("SGShade-{0:000}", inId);
		}
		private static string _GroupId(int inId)
		{
			return string.Format("SGGroup-{0:000}", inId);
		}
		private static string _HubId(string serial)
		{
			return "SGHub-" + serial;
		}

		private bool _DeviceExists(string device_id)
		{
			// Reads the base class's Devices list, not m_PairedDevices.
			return !(Devices.FirstOrDefault(item => item.Id == device_id) == null);
		}
		private bool _ShadeExists(int id)
		{
			return this._DeviceExists(_DeviceId(id));
		}
		private bool _GroupExists(int id)
		{
			return this._DeviceExists(_GroupId(id));
		}

		private void _ValidateGateway(string serial)
		{
			if (!_DeviceExists(_HubId(serial)))
				_HubAdd(serial);
			_QueueAdd(QueueEntry.enumDiscovery.Devices, 0);
			_QueueAdd(QueueEntry.enumDiscovery.Groups, 0);
		}

		/// <summary>
		/// Callers check _ShadeExists first; a repeated id would make the dictionary Add throw
		/// after the base class already holds the device.
		/// </summary>
		private void _ShadeAdd(int id, string name)
		{
			CaldeDorShadeDevice device = new CaldeDorShadeDevice(id);

			var pairedDevice = new GatewayPairedDeviceInformation(_DeviceId(id), name, device.Description, device.Manufacturer, device.BaseModel, device.SgType, device.SgSubType);

			this.AddPairedDevice(pairedDevice, device);
			m_PairedDevices.Add(_DeviceId(id), device);

			// event thingy
			device.Command += this._cmdDevice;
			// A new device starts with the current link state; later changes arrive through
			// SetConnectionState.
			device.UpdateConnectionStatus(IsConnected);

			// Queues a /device/{id}/status poll for this shade in the round-robin cycle.
			_QueueAdd(QueueEntry.enumDiscovery.Shade, id);
		}
	
		/// <summary>
		/// The hub joins the dictionary, so it receives connection updates, but no queue entry is
		/// added for it.
		/// </summary>
		private void _HubAdd(string serial)
		{
			CaldeDorHubDevice device = new CaldeDorHubDevice();

			var pairedDevice = new GatewayPairedDeviceInformation(_HubId(serial), "Hub: " + serial, device.Description, device.Manufacturer, device.BaseModel, device.SgType, device.SgSubType);

			this.AddPairedDevice(pairedDevice, device);
			m_PairedDevices.Add(_HubId(serial), device);

			device.Command += this._cmdDevice;
			device.UpdateConnectionStatus(IsConnected);
		}

		private void _ShadeRemove(int id)
		{
			// The queue entry goes first, so the timer stops polling this shade's status.
			_QueueRemove(QueueEntry.enumDiscovery.Shade, id);

			this.RemovePairedDevice(_DeviceId(id));
			m_PairedDevices.Remove(_DeviceId(id));
		}

		private void _GroupAdd(int id, string name)
		{
			CaldeDorGroupDevice device = new CaldeDorGroupDevice(id);

			var pairedDevice = new GatewayPairedDeviceInformation(_GroupId(id), name, device.Description, device.Manufacturer, device.BaseModel, device.SgType, device.SgSubType);

			this.AddPairedDevice(pairedDevice, device);
			m_PairedDevices.Add(_GroupId(id), device);

			// event thingy
			device.Command += this._cmdDevice;
			device.UpdateConnectionStatus(IsConnected);

			_QueueAdd(QueueEntry.enumDiscovery.Group, id);
		}

		private void _GroupRemove(int id)
		{
			_QueueRemove(QueueEntry.enumDiscovery.Group, id);

			this.RemovePairedDevice(_GroupId(id));
			m_PairedDevices.Remove(_GroupId(id));
		}

		public void StartPolling()
		{
			this.StopPolling();
			// Fires after 1000 ms and then every 1000 ms; each tick sends at most one request.
			m_SendTimer = new CTimer(_SendTimerCallback, null, 1000, 1000);
		}

		private void _QueueAdd(QueueEntry.enumDiscovery action, int id)
		{
			try
			{
				m_Semaphore.Enter();
				// An entry with the same kind and id is not added twice.
				QueueEntry item = m_Queue.FirstOrDefault(e => (e.GetKind() == action) && (e.GetId() == id));
				if (item == null)
				{
					QueueEntry entry = new QueueEntry();
					entry.SetKind(action);
					entry.SetId(id);
					m_Queue.Add(entry);
				}
			}
			finally
			{
				m_Semaphore.Leave();
			}
		}

		private void _QueueRemove(QueueEntry.enumDiscovery action, int id)
		{
			try
			{
				m_Semaphore.Enter();

				QueueEntry item = m_Queue.FirstOrDefault(e => (e.GetKind() == action) && (e.GetId() == id));
				if (item != null)
				{
					m_Queue.Remove(item);
				}
			}
			finally
			{
				m_Semaphore.Leave();
			}
		}

		private void _SendTimerCallback(object o)
		{
			try
			{
				m_Semaphore.Enter();

				// Discovery via /gateway runs only while nothing is queued, so it stops once the
				// first gateway reply queues work.
				if (m_Queue.Count == 0)
				{
					this.PrepareStringThenSend(new CommandSet("Discovery", "/gateway", CommonCommandGroupType.KeypadStrings, null, true, CommandPriority.Low, 0));
				}
				else
				{
					// Pre-increment, then wrap: with 3 entries and index 2 the next index is 3 % 3
					// = 0. With two or more entries, the first tick after start picks index 1. An
					// index left too large by a shrunken queue is brought back into range.
					m_CurrentQueue = ++m_CurrentQueue % m_Queue.Count;

					QueueEntry item = m_Queue[m_CurrentQueue];
					switch (item.GetKind())
					{
						case QueueEntry.enumDiscovery.Devices:
							{
								this.PrepareStringThenSend(new CommandSet("DeviceList", "/device/list", CommonCommandGroupType.CssMisc, null, true, CommandPriority.Low, 0));
								break;
							}

						case QueueEntry.enumDiscovery.Shade:
							{
								this.PrepareStringThenSend(new CommandSet("ShadeInfo", string.Format("/device/{0}/status", item.GetId()), CommonCommandGroupType.CssMisc, null, true, CommandPriority.Low, 0));
								break;
							}

						case QueueEntry.enumDiscovery.Groups:
							{
								this.PrepareStringThenSend(new CommandSet("GroupList", "/group/list", CommonCommandGroupType.CssMisc, null, true, CommandPriority.Low, 0));
								break;
							}

						case QueueEntry.enumDiscovery.Group:
							{
								this.PrepareStringThenSend(new CommandSet("GroupInfo", string.Format("/group/{0}/status", item.GetId()), CommonCommandGroupType.CssMisc, null, true, CommandPriority.Low, 0));
								break;
							}
					}
				}
			}
			finally
			{
				m_Semaphore.Leave();
			}
		}

		public void StopPolling()
		{
			// Does nothing when no timer is running, so StartPolling can call it unconditionally.
			if (m_SendTimer != null)
			{
				m_SendTimer.Stop();
				m_SendTimer.Dispose();
				m_SendTimer = null;
			}
		}

		void IDisposable.Dispose()
		{
			this.StopPolling();

			if (m_DeferredCmd != null)
			{
				m_DeferredCmd.Stop();
				m_DeferredCmd.Dispose();
				m_DeferredCmd = null;
			}
		}

		//////////////////////////////////////////////////////////////////////////
		#region Trial licence stuff
		private CTimer OnTrialExpires
		{
			get { return m_TrialLicence; }
			set { m_TrialLicence = value; }
		}

		/// <summary>
		/// Trial timer callback: from here on every request is dropped until a key that passes
		/// verification is set.
		/// </summary>
		internal void OnTrialExpired(object o)
		{
			Log("Trial mode has expired.");
			this.m_bLicenceOK = false;
			this.OnTrialExpires = null;
		}
		#endregion

		public override void SetUserAttribute(string pAttribute, string pValue)
		{
			// A key that passes and one that fails both enable requests. A failing key also starts
			// a 3600000 ms (one-hour) trial timer that calls OnTrialExpired, while a passing key
			// stops and disposes any pending trial timer.
			switch (pAttribute)
			{
				case "LicKey":
					{
						// A null value becomes an empty string before it is logged and verified.
						string licInput = (string.IsNullOrEmpty(pValue)) ? "" : pValue;

						Log(string.Format("Validating licence key: '{0}'", licInput));

						this.m_bLicenceOK = LicenceVerifier.VerifyLicence("CaldeDor", "CurtainTwitchers", licInput);
						if (!m_bLicenceOK)
						{
							Log("Licence Check Failed - Falling back to trial mode");
							this.m_bLicenceOK = true;
							this.OnTrialExpires = new CTimer(OnTrialExpired, 3600000);
						}
						else
						{
							this.m_bLicenceOK = true;
							if (this.OnTrialExpires != null)
							{
								this.OnTrialExpires.Stop();
								if (!this.OnTrialExpires.Disposed)
								{
									this.OnTrialExpires.Dispose();
								}
								this.OnTrialExpires = null;
							}
						}
						break;
					}
			}
		}
	}
}

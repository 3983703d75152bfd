/*
 * Holds plain data shapes for the gateway's REST replies, with no parsing or network code of its
 * own. CaldeDorResponse is the outer envelope. Each of its members (gateway info, device list, one
 * device, one device status, group id list, one group, one group status) is a separate reference
 * that stays null unless something fills it, so a reader must check the one it expects. Property
 * names are lowercase and some use underscores, such as obstacle_detection and travel_time, so
 * they line up with field names spelled that way when mapped by name. Only the Safe* getters add
 * any logic.
 */
using Crestron.SimplSharp.Reflection;

namespace Zenvatix.Oblavo.CaldeDor.API {
	/// <summary>
	/// Short entry in a device list: just the id and the visible value, without the details that
	/// DeviceResponse carries.
	/// </summary>
	public class DeviceListItemResponse {
		private int _id;
		public int id {
			get {
				return this._id;
			}
			set {
				this._id = value;
			}
		}

		private int _visible;
		/// <summary>
		/// Kept as an int, not a bool, so whatever number arrives is held as it is, with no
		/// conversion here.
		/// </summary>
		public int visible {
			get {
				return this._visible;
			}
			set {
				this._visible = value;
			}
		}
	}

	/// <summary>
	/// Full description of one device. Numeric fields default to 0, and string and array fields
	/// default to null, when nothing sets them. That is why the Safe* getters below supply display
	/// text.
	/// </summary>
	public class DeviceResponse {
		private int _id;
		public int id {
			get {
				return this._id;
			}
			set {
				this._id = value;
			}
		}

		private int _visible;
		public int visible {
			get {
				return this._visible;
			}
			set {
				this._visible = value;
			}
		}

		private string _name;
		public string name {
			get {
				return this._name;
			}
			set {
				this._name = value;
			}
		}

		private string _room;
		public string room {
			get {
				return this._room;
			}
			set {
				this._room = value;
			}
		}

		private string _serial;
		public string serial {
			get {
				return this._serial;
			}
			set {
				this._serial = value;
			}
		}

		private string _model;
		public string model {
			get {
				return this._model;
			}
			set {
				this._model = value;
			}
		}

		private string _stacking;
		public string stacking {
			get {
				return this._stacking;
			}
			set {
				this._stacking = value;
			}
		}

		private int _obstacleDetection;
		/// <summary>
		/// The property name carries the underscore spelling, while the backing field uses camel
		/// case.
		/// </summary>
		public int obstacle_detection {
			get {
				return this._obstacleDetection;
			}
			set {
				this._obstacleDetection = value;
			}
		}

		private int _speed;
		public int speed {
			get {
				return this._speed;
			}
			set {
				this._speed = value;
			}
		}

		private int _travelTime;
		public int travel_time {
			get {
				return this._travelTime;
			}
			set {
				this._travelTime = value;
			}
		}

		/// <summary>
		/// Null until assigned, so a missing presets value and an empty array are different states.
		/// </summary>
		private double[] _presets;
		public double[] presets {
			get {
				return this._presets;
			}
			set {
				this._presets = value;
			}
		}

		/// <summary>
		/// Falls back to "Unnamed" for both null and empty names. For example, name "" gives
		/// "Unnamed", while "Office" is returned unchanged.
		/// </summary>
		public string SafeName {
			get {
				return string.IsNullOrEmpty(this.name) ? "Unnamed" : this.name;
			}
		}

		/// <summary>
		/// Same null-or-empty rule as SafeName, with "Nowhere" as the fallback.
		/// </summary>
		public string SafeRoom {
			get {
				return string.IsNullOrEmpty(this.room) ? "Nowhere" : this.room;
			}
		}

		/// <summary>
		/// Same rule again: a null or empty model yields the placeholder "-?-".
		/// </summary>
		public string SafeModel {
			get {
				return string.IsNullOrEmpty(this.model) ? "-?-" : this.model;
			}
		}
	}

	/// <summary>
	/// Live state of one device, kept apart from the static details in DeviceResponse. Position and
	/// target are doubles, so fractional values survive. Diagnostics and alerts are nested objects
	/// that stay null unless set, so reading diagnostics.temperature needs a null check first.
	/// </summary>
	public class DeviceStatusResponse {
		private int _id;
		public int id {
			get {
				return this._id;
			}
			set {
				this._id = value;
			}
		}

		private double _position;
		public double position {
			get {
				return this._position;
			}
			set {
				this._position = value;
			}
		}

		private string _status;
		public string status {
			get {
				return this._status;
			}
			set {
				this._status = value;
			}
		}

		private double _target;
		public double target {
			get {
				return this._target;
			}
			set {
				this._target = value;
			}
		}

		private DeviceStatusResponse.DiagnosticsResponse _diagnostics;
		public DeviceStatusResponse.DiagnosticsResponse diagnostics {
			get {
				return this._diagnostics;
			}
			set {
				this._diagnostics = value;
			}
		}

		private DeviceStatusResponse.AlertsResponse _alerts;
		public DeviceStatusResponse.AlertsResponse alerts {
			get {
				return this._alerts;
			}
			set {
				this._alerts = value;
			}
		}

		/// <summary>
		/// Each alert is an int, held as the raw number rather than as a bool.
		/// </summary>
		public class AlertsResponse {
			private int _overtemp;
			public int overtemp {
				get {
					return this._overtemp;
				}
				set {
					this._overtemp = value;
				}
			}

			private int _undervoltage;
			public int undervoltage {
				get {
					return this._undervoltage;
				}
				set {
					this._undervoltage = value;
				}
			}

			private int _overvoltage;
			public int overvoltage {
				get {
					return this._overvoltage;
				}
				set {
					this._overvoltage = value;
				}
			}

			private int _overcurrent;
			public int overcurrent {
				get {
					return this._overcurrent;
				}
				set {
					this._overcurrent = value;
				}
			}

			private int _obstacle;
			public int obstacle {
				get {
					return this._obstacle;
				}
				set {
					this._obstacle = value;
				}
			}
		}

		public class DiagnosticsResponse {
			private double _temperature;
			public double temperature {
				get {
					return this._temperature;
				}
				set {
					this._temperature = value;
				}
			}

			private int _cycles;
			public int cycles {
				get {
					return this._cycles;
				}
				set {
					this._cycles = value;
				}
			}
		}
	}

	/// <summary>
	/// Gateway identity: name and serial as strings, and nports as an int.
	/// </summary>
	public class GatewayResponse {
		private string _name;
		public string name {
			get {
				return this._name;
			}
			set {
				this._name = value;
			}
		}

		private string _serial;
		public string serial {
			get {
				return this._serial;
			}
			set {
				this._serial = value;
			}
		}

		private int _nports;
		public int nports {
			get {
				return this._nports;
			}
			set {
				this._nports = value;
			}
		}
	}

	/// <summary>
	/// One group. synchro is kept as an int, and members as an int array that stays null until
	/// assigned.
	/// </summary>
	public class GroupResponse {
		private int _id;
		public int id {
			get {
				return this._id;
			}
			set {
				this._id = value;
			}
		}

		private string _name;
		public string name {
			get {
				return this._name;
			}
			set {
				this._name = value;
			}
		}

		private int _synchro;
		public int synchro {
			get {
				return this._synchro;
			}
			set {
				this._synchro = value;
			}
		}

		private int[] _members;
		public int[] members {
			get {
				return this._members;
			}
			set {
				this._members = value;
			}
		}
	}

	/// <summary>
	/// Here status is a string array, unlike the single string in DeviceStatusResponse, so one
	/// group status carries several entries.
	/// </summary>
	public class GroupStatusResponse {
		private int _id;
		public int id {
			get {
				return this._id;
			}
			set {
				this._id = value;
			}
		}

		private string[] _status;
		public string[] status {
			get {
				return this._status;
			}
			set {
				this._status = value;
			}
		}
	}

	public class CaldeDorResponse {
		private GatewayResponse _gateway;
		public GatewayResponse gateway {
			get {
				return this._gateway;
			}
			set {
				this._gateway = value;
			}
		}

		private DeviceListItemResponse[] _devicelist;
		public DeviceListItemResponse[] devicelist {
			get {
				return this._devicelist;
			}
			set {
				this._devicelist = value;
			}
		}

		private DeviceResponse _device;
		public DeviceResponse device {
			get {
				return this._device;
			}
			set {
				this._device = value;
			}
		}

		private DeviceStatusResponse _status;
		public DeviceStatusResponse status {
			get {
				return this._status;
			}
			set {
				this._status = value;
			}
		}

		/// <summary>
		/// grouplist holds bare ints, while devicelist holds DeviceListItemResponse objects that
		/// each have an id and a visible value.
		/// </summary>
		private int[] _grouplist;
		public int[] grouplist {
			get {
				return this._grouplist;
			}
			set {
				this._grouplist = value;
			}
		}

		private GroupResponse _group;
		public GroupResponse group {
			get {
				return this._group;
			}
			set {
				this._group = value;
			}
		}

		private GroupStatusResponse _groupstatus;
		public GroupStatusResponse groupstatus {
			get {
				return this._groupstatus;
			}
			set {
				this._groupstatus = value;
			}
		}
	}
}

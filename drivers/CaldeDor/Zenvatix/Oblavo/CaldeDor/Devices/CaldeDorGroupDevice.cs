namespace Zenvatix.Oblavo.CaldeDor.Devices
{
    using System;
    using System.Collections.Generic;
    using Crestron.RAD.Common;
    using Crestron.RAD.Common.Attributes.Programming;
    using Crestron.RAD.Common.Enums;
    using Crestron.RAD.Common.Interfaces;
    using Crestron.RAD.Common.Interfaces.ExtensionDevice;
    using Crestron.RAD.DeviceTypes.ExtensionDevice;
    using Crestron.SimplSharp;
    using Crestron.SimplSharp.CrestronIO;
    using Crestron.SimplSharpPro.CrestronThread;
    using midaLio;
	
    /// <summary>
    /// Represents a CaldeDorGroupDevice
    /// </summary>
    public class CaldeDorGroupDevice : ACaldeDorPairedDevice
    {
		// PRIVATE FIELDS ===========================================================
			
        /// <summary>
        /// Stores the preset class definition instance
        /// </summary>
        private ClassDefinition classDefinition;

        /// <summary>
        /// Stores the preset object-list instance
        /// </summary>
        private ObjectList objectList;

		/// <summary>
		/// Tracks the last known open/closed state for "toggle". Only Update (on "open" or
		/// "closed") and the toggle command change it.
		/// </summary>
		private bool isOpen;
		
		/// <summary>
		/// Dicitionary with the device's properties and their values
		/// </summary>
		Dictionary<string, IPropertyValue> properties = new Dictionary<string, IPropertyValue>();
		
		/// <summary>
		/// Lock object
		/// </summary>
		private CCriticalSection mPropertyLock = new CCriticalSection();
		
		/// <summary>
		/// Last shared state of the group
		/// </summary>
		string lastState = string.Empty;

		// CONSTRUCTOR ========================================================

        /// <summary>
        /// Initializes a new instance of the CaldeDorGroupDevice class
        /// </summary>
        /// <param name="id">Device Id</param>
        public CaldeDorGroupDevice(int id) : base(id)
        {
			// These identify the device as a group. This class never reads them.
			SgType = "Shade Group";
			SgSubType = "n/a";
			
            // Create device properties
            properties.Add("StatusProperty", CreateProperty<string>(new Crestron.RAD.DeviceTypes.ExtensionDevice.PropertyDefinition("StatusProperty", "StatusProperty", DevicePropertyType.String)));
            // Both string properties start unset. The Update call at the end of the constructor
            // gives them their first values.
            properties.Add("IconProperty", CreateProperty<string>(new Crestron.RAD.DeviceTypes.ExtensionDevice.PropertyDefinition("IconProperty", "IconProperty", DevicePropertyType.String)));
			
			// Defines the item type for the preset list. The list built below holds exactly eight
			// items, indexed 1 to 8, which matches the Min/Max range on SetPreset.
			classDefinition = CreateClassDefinition("PresetClass");
            classDefinition.AddProperty(new Crestron.RAD.DeviceTypes.ExtensionDevice.PropertyDefinition("PresetLabelProperty", "PresetLabelProperty", DevicePropertyType.String));
			classDefinition.AddProperty(new Crestron.RAD.DeviceTypes.ExtensionDevice.PropertyDefinition("PresetIndexProperty", "PresetIndexProperty", DevicePropertyType.SignedInteger));
			objectList = CreateList(new Crestron.RAD.DeviceTypes.ExtensionDevice.PropertyDefinition("PresetListProperty", "PresetListProperty", DevicePropertyType.List, classDefinition));	
            for (int i = 0; i < 8; i++)
            {
                // Each object is added to the list before its properties are set, so the list owns
                // every preset even if a SafeSetObjectProperty call logs an error.
                ObjectValue valuesobj = CreateObject(classDefinition);				
				objectList.AddObject(valuesobj);
				// The label is a format key with the preset number appended, e.g.
				// "^formatGroupPreset|3" for i = 2. The index carries the same 1-based number.
				valuesobj.SafeSetObjectProperty<string>("PresetLabelProperty", "^formatGroupPreset|" + (i + 1));
				valuesobj.SafeSetObjectProperty<int>("PresetIndexProperty", (i + 1));
            }	
			
            // The range is 0 to 100 in steps of 1, the same range SetPosition accepts.
            properties.Add("PositionProperty", CreateProperty<ushort>(new Crestron.RAD.DeviceTypes.ExtensionDevice.PropertyDefinition("PositionProperty", "PositionProperty", DevicePropertyType.UnsignedShort, 0, 100, 1)));

            // Seeds the status. "unknown" falls to the default case, so lastState becomes
            // "unknown" and the first Commit publishes the group-unknown label and icon.
            Update (new [] {"unknown"});
		}
		
		// PROGRAMMABLE OPERATIONS ==================================================
	    /// <summary>
		/// Set group position
		/// </summary>
		/// <parm name="position">Position [0..100] %</parm>
        [ProgrammableOperation("^labelGroupPosition")]
        public void SetPosition([Display("^labelGroupPosition")][Default(50)][Max(100)][Min(0)] int position)
        {
			// Each command raises the Command event on its own thread, so the caller returns
			// without waiting for the event handlers.
			ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
			CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
			data.Cmd = CaldeDorDeviceEventArgs.Command.Position;
			data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
			data.DeviceId = this.SgDeviceId;
			// The position is passed as a percentage from 0 to 100.
			data.Position = position;
			
			// Creates the thread to process device update
			new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);
		}
		
		/// <summary>
		/// Set group preset
		/// </summary>
		/// <parm name="presetId">Preset [1..8]</parm>
        [ProgrammableOperation("^labelGoToGroupPreset")]
        public void SetPreset([Display("^labelGroupPresetId")][Max(8)][Default(1)][Min(1)] int presetId)
        {
			ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
			CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
			data.Cmd = CaldeDorDeviceEventArgs.Command.Preset;
			data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
			data.DeviceId = this.SgDeviceId;
			// The preset number is passed through unchanged (1 to 8), not converted to a 0-based
			// index.
			data.Index = presetId;
			
			// Creates the thread to process device update
			new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);
		}
		
		/// <summary>
		/// Stop the movement of the group
		/// </summary>
        [ProgrammableOperation("^labelGroupStop")]
        public void SetStopped()
        {
			ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
			CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
			data.Cmd = CaldeDorDeviceEventArgs.Command.Stop;
			data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
			data.DeviceId = this.SgDeviceId;
				
			// Creates the thread to process device update
			new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);
		}

		/// <summary>
		/// Close the shades in the group
		/// </summary>
        [ProgrammableOperation("^labelGroupClose")]
        public void SetClosed()
        {
			ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
			CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
			data.Cmd = CaldeDorDeviceEventArgs.Command.Close;
			data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
			data.DeviceId = this.SgDeviceId;
				
			// Creates the thread to process device update
			new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);
		}

		/// <summary>
		/// Open the shades in the group
		/// </summary>
        [ProgrammableOperation("^labelGroupOpen")]
        public void SetOpened()
        {
			ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
			CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
			data.Cmd = CaldeDorDeviceEventArgs.Command.Open;
			data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
			data.DeviceId = this.SgDeviceId;
				
			// Creates the thread to process device update
			new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);
		}
		// OVERRIDES ====================================================================
        protected override string GetUiDefinition(string uiFolderPath)
        {
            // The group looks for its UI definition in a "group" subfolder of the folder it is
            // given.
            return base.GetUiDefinition(Path.Combine(uiFolderPath, "group"));
        }

        protected override ReadOnlyDictionary<string, string> GetLanguageTranslations(string translationsFolderPath, string culture)
        {
            // Translations come from the same "group" subfolder as the UI definition.
            return base.GetLanguageTranslations(Path.Combine(translationsFolderPath, "group"), culture);
        }	

		/// <summary>
		/// Update group status based on the comm driver's report
		/// </summary>
		/// <parm name="states">Array of the states of the CaldeDor devices that belong to the group</parm>
		public void Update(string[] states)
        {
			// This stays "undefined" on the empty path, so lastState is compared against that
			// value there.
			string newState = "undefined";
			
			// A null or empty array shows disabled/unknown and commits at once. It commits a
			// second time below if lastState was not already "undefined".
			if (states == null || states.Length == 0) {
				properties.SafeSetProperty<string>("IconProperty", "icShadesSemiOpenDisabled");
				properties.SafeSetProperty<string>("StatusProperty", "^labelUnknown");
				Commit ();
			}
			else {
				// Render the group state based on the value of the 1st device ..
				newState = states[0];
				
				// These defaults are also what an unrecognised first state produces.
				string newStatus = "^labelGroupUnknown";
				string newIcon = "icShadesSemiOpen";
				switch (newState) {
					case "open":
						newStatus = "^labelGroupOpen";
						newIcon = "icShadesOpen";
						break;
					case "closed":
						newStatus = "^labelGroupClosed";
						newIcon = "icShadesClosed";
						break;
					case "stopped":
						newStatus = "^labelGroupStopped";
						newIcon = "icShadesSemiOpen";
						break;
					case "opening":
						newStatus = "^labelGroupOpening";
						newIcon = "icShadesSemiOpen";
						break;
					case "closing":
						newStatus = "^labelGroupClosing";
						newIcon = "icShadesSemiOpen";
						break;
					case "wiggle":
						newStatus = "^labelGroupWiggle";
						newIcon = "icShadesSemiOpen";
						break;
					default:
						newStatus = "^labelGroupUnknown";
						newIcon = "icShadesSemiOpen";
						break;
				}
				
				// ... and check if the others are the same too
				for (int i = 1; i < states.Length; i++) {
					// Idle or unknown members do not count against the first member. For example,
					// ["open","stopped","open"] gives "open", but ["open","closing"] gives
					// "mixed". If the first member itself is "stopped", any moving member makes
					// the group mixed.
					if (states[i] == "stopped" || states[i] == "unknown")
						continue;
						
					// The first disagreement ends the loop. Later members are not checked.
					if (newState != states[i] ) {
						newStatus = "^labelGroupMixed";
						newIcon = "icShadesSemiOpen";
						newState = "mixed";
						break;
					}
				}

				// "mixed", "stopped" and the moving states leave isOpen as it was, so toggle acts
				// on the last settled state.
				if (newState == "open")
					isOpen = true;
				else if (newState == "closed")
					isOpen = false;
				
				// Set device properties
				properties.SafeSetProperty<string>("IconProperty", newIcon);
				// Both properties are written on every call. They are only committed when the
				// derived state name changes, so a change to icon or status alone under the same
				// state is not published.
				properties.SafeSetProperty<string>("StatusProperty", newStatus);
			}
			
			// Report change - if any
			if (lastState != newState) {
				// Committing only on a change keeps repeated reports of the same state from
				// republishing properties.
				lastState = newState;
				Commit ();
			}
		}
		
		/// <summary>
		/// Handle commands via the device API
		/// </summary>
		/// <parm name="command">Command ID, see API</parm>
		/// <parm name="parameters">Command parameters, depends on type of command, see API</parm>
		/// <returns>Operation results</returns>	
        protected override IOperationResult DoCommand(string command, string[] parameters)
        {
			// Command names are matched exactly and are case-sensitive. Anything else returns an
			// error result.
			switch (command) {
			case "toggle":
				{
					ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
					CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
					// The direction comes from the cached state, not from a fresh query to the
					// curtains.
					data.Cmd = isOpen ? CaldeDorDeviceEventArgs.Command.Close : CaldeDorDeviceEventArgs.Command.Open;
					data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
					data.DeviceId = this.SgDeviceId;
				
					// Creates the thread to process device update
					new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);	
					// The flip is made before any status report arrives, so a second toggle
					// reverses the first. The next "open" or "closed" Update overwrites it.
					isOpen = !isOpen;
					return new OperationResult(OperationResultCode.Ok, "OK");
				}
            case "close":
				{
					ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
					CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
					data.Cmd = CaldeDorDeviceEventArgs.Command.Close;
					data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
					data.DeviceId = this.SgDeviceId;
				
					// Creates the thread to process device update
					new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);	
					return new OperationResult(OperationResultCode.Ok, "OK");				
				}
            case "stop":
				{
					ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
					CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
					data.Cmd = CaldeDorDeviceEventArgs.Command.Stop;
					data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
					data.DeviceId = this.SgDeviceId;
				
					// Creates the thread to process device update
					new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);	
					return new OperationResult(OperationResultCode.Ok, "OK");				
				}
            case "open":
				{
					ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
					CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
					data.Cmd = CaldeDorDeviceEventArgs.Command.Open;
					data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
					data.DeviceId = this.SgDeviceId;
				
					// Creates the thread to process device update
					new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);	
					return new OperationResult(OperationResultCode.Ok, "OK");				
				}
            case "preset":
                // With no parameters the command fails without sending anything.
                if (parameters != null && parameters.Length > 0)
                {
                    // A non-numeric parameter makes int.Parse throw out of DoCommand. Numbers
                    // outside 1 to 8 are not checked here.
                    int pid = int.Parse(parameters[0]);
					ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
					CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
					data.Cmd = CaldeDorDeviceEventArgs.Command.Preset;
					data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
					data.DeviceId = this.SgDeviceId;
					data.Index = pid;
				
					// Creates the thread to process device update
					new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);	
					return new OperationResult(OperationResultCode.Ok, "OK");				
				}
				else {
					return new OperationResult(OperationResultCode.Error, "Invalid Preset Index");
				}
            default:
                return new OperationResult(OperationResultCode.Error, "Command undefined");
			}	
		}
        
		/// <summary>
		/// Process the requests to set the object property values - not supported
		/// </summary>
		/// <parm name="objectId">ObjectId of the property</parm>
		/// <parm name="propertyKey">Name of the property</parm>
		/// <parm name="value">Value of the property</parm>
		/// <returns>Operation results</returns>	
        protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
        {
            return new OperationResult(OperationResultCode.Error, "The property does not exist.");
        }
 
		/// <summary>
		/// Process the requests to set the property values
		/// </summary>
		/// <parm name="propertyKey">Name of the property</parm>
		/// <parm name="value">Value of the property</parm>
		/// <returns>Operation results</returns>	
        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {
            // PositionProperty is the only key that can be set. Every other key returns an error.
            if (propertyKey == "PositionProperty")
			{
				properties.SafeSetProperty("PositionProperty", value);
				
				// The requested position is stored and committed before the command goes out, so
				// the UI shows the target straight away instead of the measured position.
				Commit();
				
				// Reporting back
				ushort position = (ushort)(object)value;
				
				// The double cast through object unboxes and requires T to be ushort. Any other
				// type throws after the property has already been committed.
				ThreadCallbackFunction cb = new ThreadCallbackFunction(SendCommand);
				CaldeDorDeviceEventArgs data = new CaldeDorDeviceEventArgs();
				data.Cmd = CaldeDorDeviceEventArgs.Command.Position;
				data.CmdTarget = CaldeDorDeviceEventArgs.Target.Group;
				data.DeviceId = this.SgDeviceId;
				data.Position = position;
				
				// Creates the thread to process device update
				new Crestron.SimplSharpPro.CrestronThread.Thread(cb, data);

				return new OperationResult(OperationResultCode.Ok);	
			}
		
			return new OperationResult(OperationResultCode.Error, "The property does not exist.");
        }

		/// <summary>
		/// Thread callback that raises the Command event with the given command data
		/// </summary>
		/// <parm name="userObject">Command data</parm>
		/// <returns>Always null</returns>
		private object SendCommand(object userObject)
		{
			// A non-matching argument becomes null and is still passed to the handlers.
			CaldeDorDeviceEventArgs data = userObject as CaldeDorDeviceEventArgs;
			// Copying the delegate into a local first means an unsubscribe between the check and
			// the call cannot cause a null invocation.
			EventHandler<CaldeDorDeviceEventArgs> handler = Command;
			if (handler != null)
				handler(this, data);
			return null;
		}
   }
}

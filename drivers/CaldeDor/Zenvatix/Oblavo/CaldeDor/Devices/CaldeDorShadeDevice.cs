/*
 * Represents a paired shade as an extension device. It exposes status, icon and position
 * properties plus a list of preset objects. User actions from programmable operations, DoCommand
 * and position writes each build a CaldeDorDeviceEventArgs with the Shade target and SgDeviceId,
 * then start a thread running RaiseCommand, which fires the Command event. Device reports flow the
 * other way through Update and UpdatePresets, which write properties and call Commit. shadeOpen is
 * shared state: Update sets it from "open" and "closed" reports, and the toggle command flips it
 * locally.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.Common;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharpPro;
using Crestron.SimplSharpPro.CrestronThread;
using midaLio;

namespace Zenvatix.Oblavo.CaldeDor.Devices
{

    public class CaldeDorShadeDevice : ACaldeDorPairedDevice
    {
        #region Fields
        CCriticalSection _lock = new CCriticalSection();
        /// <summary>
        /// Driver-level properties keyed by property name; SafeSetProperty writes into this map by
        /// that same key, so the keys here must match those used in Update and
        /// SetDriverPropertyValue.
        /// </summary>
        Dictionary<string, IPropertyValue> driverProperties = new Dictionary<string, IPropertyValue>();

        ClassDefinition PresetClass;
        ObjectList PresetList;
        /// <summary>
        /// Maps a zero-based slot position to the preset object in PresetList; UpdatePresets keeps
        /// these keys contiguous from 0 so slot i always exists for each active preset.
        /// </summary>
        Dictionary<int, ObjectValue> PresetObjects;
        /// <summary>
        /// Last committed state and truncated position, compared in Update to skip redundant
        /// commits; starting empty guarantees the constructor's first Update differs and commits.
        /// </summary>
        string shadeState = string.Empty;
        ushort shadePosition;
        /// <summary>
        /// Changed only by "open" and "closed" reports and by toggle; other states such as
        /// "stopped" or "opening" leave the previous value in place.
        /// </summary>
        bool shadeOpen;

        #endregion

        #region Constructor
        /// <summary>
        /// This is the constructor of the device
        /// </summary>
        /// <param name="id">This is the unique identifier of the device. This will be used as parameter in all future methods where an id needs to be specified</param>
        public CaldeDorShadeDevice(int id)
            : base(id)
        {
            SgType = "Shade Control";
            SgSubType = "n/a";

            // Create the properties
            driverProperties.Add("StatusProperty", CreateProperty<string>(new PropertyDefinition("StatusProperty", "StatusProperty", DevicePropertyType.MultiCultureString)));
            driverProperties.Add("IconProperty", CreateProperty<string>(new PropertyDefinition("IconProperty", "IconProperty", DevicePropertyType.MultiCultureString)));

            PresetClass = CreateClassDefinition("PresetClass");

            PresetClass.AddProperty(new PropertyDefinition("PresetLabelProperty", "PresetLabelProperty", DevicePropertyType.MultiCultureString));
            PresetClass.AddProperty(new PropertyDefinition("PresetIndexProperty", "PresetIndexProperty", DevicePropertyType.Number));

            PresetList = CreateList(new PropertyDefinition("PresetListProperty", "PresetListProperty", DevicePropertyType.List, PresetClass));
            PresetObjects = new Dictionary<int, ObjectValue>();

            driverProperties.Add("PositionProperty", CreateProperty<ushort>(new PropertyDefinition("PositionProperty", "PositionProperty", DevicePropertyType.Slider, 0, 100, 1)));

            // "unknown" falls to the default case, so the device starts with the unknown label,
            // the disabled icon and position 50.
            Update("unknown", 50);
        }

        #endregion

        #region Methods -- Programming Functions
        // These are methods that can be programmed at the connection level which effect the state of the device.


        /// <summary>
        /// This method sets the position of the shade
        /// </summary>
        /// <param name="position">The position of the shade</param>
        [ProgrammableOperation("^labelShadePosition")]
        public void SetPosition([Display("^labelShadePosition"), Min(0), Max(100), Default(50)] int position)
        {
            // The command is raised on a new thread so the caller returns without waiting for
            // Command handlers; position is not clamped here beyond the Min/Max attributes on the
            // parameter.
            ThreadCallbackFunction callback = new ThreadCallbackFunction(RaiseCommand);
            CaldeDorDeviceEventArgs args = new CaldeDorDeviceEventArgs();
            args.Cmd = CaldeDorDeviceEventArgs.Command.Position;
            // Every command from this device uses the Shade target and this device's SgDeviceId.
            args.CmdTarget = CaldeDorDeviceEventArgs.Target.Shade;
            args.DeviceId = SgDeviceId;
            args.Position = position;
            // Starts a thread running RaiseCommand with args as its callback object.
            new Thread(callback, args);
        }

        /// <summary>
        /// This method sets the shade state to stopped
        /// </summary>
        [ProgrammableOperation("^labelShadeStop")]
        public void SetStopped()
        {
            ThreadCallbackFunction callback = new ThreadCallbackFunction(RaiseCommand);
            CaldeDorDeviceEventArgs args = new CaldeDorDeviceEventArgs();
            args.Cmd = CaldeDorDeviceEventArgs.Command.Stop;
            args.CmdTarget = CaldeDorDeviceEventArgs.Target.Shade;
            args.DeviceId = SgDeviceId;
            new Thread(callback, args);
        }


        /// <summary>
        /// This method sets the shade state to closed.
        /// </summary>
        [ProgrammableOperation("^labelShadeClose")]
        public void SetClosed()
        {
            ThreadCallbackFunction callback = new ThreadCallbackFunction(RaiseCommand);
            CaldeDorDeviceEventArgs args = new CaldeDorDeviceEventArgs();
            args.Cmd = CaldeDorDeviceEventArgs.Command.Close;
            args.CmdTarget = CaldeDorDeviceEventArgs.Target.Shade;
            args.DeviceId = SgDeviceId;
            new Thread(callback, args);
        }

        /// <summary>
        /// This method sets the shade state to opened.
        /// </summary>
        [ProgrammableOperation("^labelShadeOpen")]
        public void SetOpened()
        {
            ThreadCallbackFunction callback = new ThreadCallbackFunction(RaiseCommand);
            CaldeDorDeviceEventArgs args = new CaldeDorDeviceEventArgs();
            args.Cmd = CaldeDorDeviceEventArgs.Command.Open;
            args.CmdTarget = CaldeDorDeviceEventArgs.Target.Shade;
            args.DeviceId = SgDeviceId;
            new Thread(callback, args);
        }

        #endregion

        /// <summary>
        /// UI definition and translations are both read from a "shade" subfolder of the folder the
        /// framework supplies.
        /// </summary>
        protected override string GetUiDefinition(string uiFolderPath)
        {
            return base.GetUiDefinition(Path.Combine(uiFolderPath, "shade"));
        }

        protected override ReadOnlyDictionary<string, string> GetLanguageTranslations(string translationsFolderPath, string culture)
        {
            return base.GetLanguageTranslations(Path.Combine(translationsFolderPath, "shade"), culture);
        }

        /// <summary>
        /// Each positive entry in presets is an active preset; its one-based array position becomes
        /// PresetIndexProperty and its value the label. For example {0, 25, 0, 80} yields labels 25
        /// and 80 with indexes 2 and 4.
        /// </summary>
        public void UpdatePresets(double[] presets)
        {
            int index;
            List<double> presetList = new List<double>();
            List<int> presetIndexList = new List<int>();


            for (int i = 0; i < presets.Length; i++)
            {
                if (presets[i] > 0)
                {
                    presetList.Add(presets[i]);
                    presetIndexList.Add(i + 1);
                }
            }

            // Only slots between the old and new counts change. With 3 existing objects and 2
            // active presets, min is 2 and max is 3, so slot 2 is removed; with 1 existing and 2
            // active, slot 1 is created.
            int minIndex = Math.Min(PresetObjects.Count, presetList.Count);
            int maxIndex = Math.Max(PresetObjects.Count, presetList.Count);

            bool increasing = presetList.Count > PresetObjects.Count;
            for (index = minIndex; index < maxIndex; ++index)
            {
                if (increasing)
                {
                    // Guards against adding a duplicate key if the slot already exists.
                    if (!PresetObjects.ContainsKey(index))
                    {
                        ObjectValue obj = CreateObject(PresetClass);
                        PresetList.AddObject(obj);
                        PresetObjects.Add(index, obj);
                    }
                }
                else
                {
                    if (PresetObjects.ContainsKey(index))
                    {
                        ObjectValue obj = PresetObjects[index];
                        // The object is detached from the list and the slot map before its
                        // property is deleted.
                        PresetList.RemoveObject(obj.Id);
                        PresetObjects.Remove(index);
                        DeleteProperty(obj);
                    }
                }

            }

            for (int i = 0; i < presetList.Count; i++)
            {
                // After resizing, slots 0 to presetList.Count-1 exist, so this lookup finds each
                // one; existing objects are reused and relabelled in place.
                ObjectValue presetListObject = PresetObjects[i];

                // The cast truncates the value, so 37.9 produces a label ending in "|37".
                presetListObject.SafeSetObjectValueProperty("PresetLabelProperty", "^formatShadePreset|" + (ushort)presetList[i]);
                presetListObject.SafeSetObjectValueProperty("PresetIndexProperty", presetIndexList[i]);
            }
            // A single Commit publishes all list additions, removals and relabels together.
            Commit();
        }

        /// <summary>
        /// The position is truncated to ushort, for example 42.7 becomes 42. Properties are written
        /// on every call, but Commit only runs when the state string or the truncated position
        /// differs from the last committed pair.
        /// </summary>
        public void Update(string state, double position)
        {
            driverProperties.SafeSetProperty("PositionProperty", (ushort)position);

            String label;
            String icon;

            // Comparison is exact and case-sensitive; any unmatched string, including null, gets
            // the unknown label and disabled icon.
            switch (state)
            {
                case "open":
                    label = "^labelShadeOpen";
                    icon = "icShadesOpen";
                    shadeOpen = true;
                    break;
                case "closed":
                    label = "^labelShadeClosed";
                    icon = "icShadesClosed";
                    shadeOpen = false;
                    break;
                case "stopped":
                    label = "^labelShadeStopped";
                    icon = "icShadesSemiOpen";
                    break;
                case "opening":
                    label = "^labelShadeOpening";
                    icon = "icShadesSemiOpen";
                    break;
                case "closing":
                    label = "^labelShadeClosing";
                    icon = "icShadesSemiOpen";
                    break;
                case "wiggle":
                    label = "^labelShadeWiggle";
                    icon = "icShadesSemiOpen";
                    break;
                default:
                    label = "^labelShadeUnknown";
                    icon = "icShadesSemiOpenDisabled";
                    break;
            }
            
            driverProperties.SafeSetProperty("IconProperty", icon);
            driverProperties.SafeSetProperty("StatusProperty", label);
            // Commit runs only when the state string or the position changes.
            if (shadeState != state || shadePosition != (ushort)position)
            {
                shadeState = state;
                shadePosition = (ushort)position;
                Commit();
            }

        }
        /// <summary>
        /// This method is invoked when the RAD 2.0 framework requests for an action on the device
        /// </summary>
        /// <param name="command">The name of the action</param>
        /// <param name="parameters">The list of parameter values passed in by RAD2</param>
        /// <returns>Returns the result of the operation.</returns>
        protected override IOperationResult DoCommand(string command, string[] parameters)
        {
            // These are methods that can be invoked when connecting directly with RAD2. 
            
            switch (command)
            {
                // Chooses Open when shadeOpen is false and Close otherwise, then flips shadeOpen
                // at once so repeated toggles alternate before any status report arrives; a later
                // "open" or "closed" Update overwrites the guess.
                case "toggle":
                    {
                        ThreadCallbackFunction callback = new ThreadCallbackFunction(RaiseCommand);
                        CaldeDorDeviceEventArgs args = new CaldeDorDeviceEventArgs();
                        if (!shadeOpen)
                        {
                            args.Cmd = CaldeDorDeviceEventArgs.Command.Open;
                        }
                        else
                        {
                            args.Cmd = CaldeDorDeviceEventArgs.Command.Close;
                        }
                        args.CmdTarget = CaldeDorDeviceEventArgs.Target.Shade;
                        args.DeviceId = SgDeviceId;
                        new Thread(callback, args);
                    }
                    shadeOpen = !shadeOpen;
                    break;
                case "close":
                    {
                        ThreadCallbackFunction callback = new ThreadCallbackFunction(RaiseCommand);
                        CaldeDorDeviceEventArgs args = new CaldeDorDeviceEventArgs();
                        args.Cmd = CaldeDorDeviceEventArgs.Command.Close;
                        args.CmdTarget = CaldeDorDeviceEventArgs.Target.Shade;
                        args.DeviceId = SgDeviceId;
                        new Thread(callback, args);
                    }
                    break;
                case "stop":
                    {
                        ThreadCallbackFunction callback = new ThreadCallbackFunction(RaiseCommand);
                        CaldeDorDeviceEventArgs args = new CaldeDorDeviceEventArgs();
                        args.Cmd = CaldeDorDeviceEventArgs.Command.Stop;
                        args.CmdTarget = CaldeDorDeviceEventArgs.Target.Shade;
                        args.DeviceId = SgDeviceId;
                        new Thread(callback, args);
                    }
                    break;
                case "open":
                    {
                        ThreadCallbackFunction callback = new ThreadCallbackFunction(RaiseCommand);
                        CaldeDorDeviceEventArgs args = new CaldeDorDeviceEventArgs();
                        args.Cmd = CaldeDorDeviceEventArgs.Command.Open;
                        args.CmdTarget = CaldeDorDeviceEventArgs.Target.Shade;
                        args.DeviceId = SgDeviceId;
                        new Thread(callback, args);
                    }
                    break;
                case "preset":
                    if (parameters != null && parameters.Length > 0)
                    {
                        // Int32.Parse throws on non-numeric text, and nothing here catches it. The
                        // number is passed through unchanged, matching the one-based
                        // PresetIndexProperty values set in UpdatePresets.
                        int presetIndex = Int32.Parse(parameters[0]);
                        ThreadCallbackFunction callback = new ThreadCallbackFunction(RaiseCommand);
                        CaldeDorDeviceEventArgs args = new CaldeDorDeviceEventArgs();
                        args.Cmd = CaldeDorDeviceEventArgs.Command.Preset;
                        args.CmdTarget = CaldeDorDeviceEventArgs.Target.Shade;
                        args.DeviceId = SgDeviceId;
                        args.Index = presetIndex;
                        new Thread(callback, args);
                    }
                    else
                    {
                        return new OperationResult(OperationResultCode.Error, "Invalid Preset Index");
                    }
                    break;
                default:
                    // Unrecognized commands report Error; recognized ones report Success as soon
                    // as the command thread is started, not when the shade responds.
                    return new OperationResult(OperationResultCode.Error, "Command undefined");
            }
            
            return new OperationResult(OperationResultCode.Success, "OK");
        }

        /// <summary>
        /// This method sets the value for a given property on an object
        /// </summary>
        /// <typeparam name="T">The type of the property</typeparam>
        /// <param name="objectId">The object id</param>
        /// <param name="propertyKey">The object property key</param>
        /// <param name="value">The new value</param>
        /// <returns>An operation result reporting of a successfully set property or error</returns>
        protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
        {
            // Object-level property writes, such as edits to preset objects, are always rejected.
            return new OperationResult(OperationResultCode.Error, "The property does not exist.");
        }

        /// <summary>
        /// This method sets the value for a given driver property.
        /// </summary>
        /// <typeparam name="T">The type of the property</typeparam>
        /// <param name="propertyKey">The property key</param>
        /// <param name="value">The new value</param>
        /// <returns>An operation result reporting of a successfully set property or error</returns>
        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {
            // A position write commits the new value immediately and records it in shadePosition,
            // so a matching Update later skips a second Commit, then sends the Position command.
            if (propertyKey == "PositionProperty")
            {
                driverProperties.SafeSetProperty("PositionProperty", value);
                Commit();
                // Unboxing to ushort succeeds only when T is ushort; any other boxed type throws
                // InvalidCastException.
                ushort pos = (ushort)(object)value;
                shadePosition = pos;
                ThreadCallbackFunction callback = new ThreadCallbackFunction(RaiseCommand);
                CaldeDorDeviceEventArgs args = new CaldeDorDeviceEventArgs();
                args.Cmd = CaldeDorDeviceEventArgs.Command.Position;
                args.CmdTarget = CaldeDorDeviceEventArgs.Target.Shade;
                args.DeviceId = SgDeviceId;
                args.Position = pos;
                new Thread(callback, args);
                return new OperationResult(OperationResultCode.Success);
            }
            return new OperationResult(OperationResultCode.Error, "The property does not exist.");

        }

        /// <summary>
        /// Runs on the spawned thread. Copying Command into a local keeps the null check and the
        /// call on the same delegate if subscribers change in between. It returns null because the
        /// thread callback signature requires an object.
        /// </summary>
        private object RaiseCommand(object callbackObject)
        {
            CaldeDorDeviceEventArgs args = callbackObject as CaldeDorDeviceEventArgs;
            EventHandler<CaldeDorDeviceEventArgs> handler = Command;
            if (handler != null)
            {
                handler(this, args);
            }
            return null;
        }

    }

}

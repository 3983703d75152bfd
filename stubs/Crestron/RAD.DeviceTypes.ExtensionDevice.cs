// Stand-in for the processor's extension-device type (Crestron.RAD.DeviceTypes.ExtensionDevice and
// Crestron.RAD.Common.Interfaces.ExtensionDevice): a device that declares its own properties, objects and lists,
// hands the changed ones to the processor on Commit, and that the processor reaches through DoCommand and
// SetDriverPropertyValue.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common.Enums
{
    public enum DevicePropertyType { String, MultiCultureString, Boolean, Number, SignedInteger, UnsignedShort, Int32, Slider, List }

    public enum OperationResultCode { Ok, Success, Error, Processing, UnknownCommand }
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface IOperationResult
    {
        OperationResultCode Code { get; }
        string Message { get; }
    }
}

namespace Crestron.RAD.Common.Interfaces.ExtensionDevice
{
    /// <summary>A property of an extension device: a value (PropertyValue), an object or a list of objects.</summary>
    public interface IPropertyValue
    {
    }

    /// <summary>Stand-in only: what the device hands to the processor on Commit, and how the processor sets it.</summary>
    internal interface ITracked
    {
        bool Changed { get; }

        /// <summary>The value as the processor shows it; the change is then handed on.</summary>
        object Take();

        /// <summary>Hands a value the processor sets, converted to the property's type, to the driver.</summary>
        IOperationResult SetFrom(AExtensionDevice device, string objectId, string propertyKey, string text);
    }

    public class PropertyValue<T> : IPropertyValue, ITracked
    {
        T value;
        bool changed;

        public T Value
        {
            get { return value; }
            set
            {
                if (!EqualityComparer<T>.Default.Equals(this.value, value)) changed = true;
                this.value = value;
            }
        }

        bool ITracked.Changed { get { return changed; } }

        object ITracked.Take()
        {
            changed = false;
            return value;
        }

        IOperationResult ITracked.SetFrom(AExtensionDevice device, string objectId, string propertyKey, string text)
        {
            return device.SetValue(objectId, propertyKey, (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        }
    }

    /// <summary>An object of a class definition; its values are typed by the driver's first GetValue of each.</summary>
    public class ObjectValue : IPropertyValue
    {
        readonly ClassDefinition classDefinition;
        readonly Dictionary<string, ITracked> values = new Dictionary<string, ITracked>();

        internal ObjectValue(string id, ClassDefinition classDefinition)
        {
            Id = id;
            this.classDefinition = classDefinition;
        }

        public string Id { get; private set; }

        public PropertyValue<T> GetValue<T>(string propertyKey)
        {
            lock (values)
            {
                ITracked value;
                if (!values.TryGetValue(propertyKey, out value))
                {
                    if (!classDefinition.Defines(propertyKey))
                        throw new KeyNotFoundException(string.Format("{0} has no property {1}", classDefinition.Name, propertyKey));
                    values[propertyKey] = value = new PropertyValue<T>();
                }
                return (PropertyValue<T>)value;
            }
        }

        internal ITracked Find(string propertyKey)
        {
            lock (values) return values.ContainsKey(propertyKey) ? values[propertyKey] : null;
        }

        internal bool Changed
        {
            get { lock (values) return values.Values.Any(v => v.Changed); }
        }

        internal string Take()
        {
            lock (values) return string.Join(", ", values.Select(v => v.Key + "=" + v.Value.Take()));
        }
    }

    public class ObjectList : IPropertyValue, ITracked
    {
        readonly List<ObjectValue> objects = new List<ObjectValue>();
        bool changed;

        public void AddObject(ObjectValue value)
        {
            lock (objects) objects.Add(value);
            changed = true;
        }

        public void RemoveObject(string id)
        {
            lock (objects) changed |= objects.RemoveAll(o => o.Id == id) > 0;
        }

        bool ITracked.Changed
        {
            get { lock (objects) return changed || objects.Any(o => o.Changed); }
        }

        object ITracked.Take()
        {
            changed = false;
            lock (objects) return "[" + string.Join("; ", objects.Select(o => o.Take())) + "]";
        }

        IOperationResult ITracked.SetFrom(AExtensionDevice device, string objectId, string propertyKey, string text)
        {
            return device.SetValue(objectId, propertyKey, text);
        }
    }

    public class OperationResult : IOperationResult
    {
        public OperationResult(OperationResultCode code) : this(code, string.Empty) { }

        public OperationResult(OperationResultCode code, string message)
        {
            Code = code;
            Message = message;
        }

        public OperationResultCode Code { get; private set; }
        public string Message { get; private set; }

        public override string ToString() { return string.IsNullOrEmpty(Message) ? Code.ToString() : Code + ": " + Message; }
    }
}

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    public class PropertyDefinition
    {
        public PropertyDefinition(string key, string name, DevicePropertyType type)
        {
            Key = key;
            Name = name;
            Type = type;
        }

        public PropertyDefinition(string key, string name, DevicePropertyType type, ClassDefinition classDefinition)
            : this(key, name, type)
        {
            ClassDefinition = classDefinition;
        }

        public PropertyDefinition(string key, string name, DevicePropertyType type, int min, int max, int step)
            : this(key, name, type)
        {
        }

        public string Key { get; private set; }
        public string Name { get; private set; }
        public DevicePropertyType Type { get; private set; }
        public ClassDefinition ClassDefinition { get; private set; }
    }

    public class ClassDefinition
    {
        readonly List<PropertyDefinition> properties = new List<PropertyDefinition>();

        internal ClassDefinition(string name) { Name = name; }

        public string Name { get; private set; }

        public void AddProperty(PropertyDefinition property) { properties.Add(property); }

        internal bool Defines(string propertyKey) { return properties.Any(p => p.Key == propertyKey); }
    }

    /// <summary>
    /// A device that declares its own properties: Commit reports each changed one to the processor under its key
    /// (a list as its objects' values), and the processor calls the public DoCommand and SetDriverPropertyValue,
    /// which hand on to the driver's protected overrides.
    /// </summary>
    public abstract class AExtensionDevice : ABaseDevice
    {
        readonly Dictionary<string, ITracked> properties = new Dictionary<string, ITracked>();
        readonly Dictionary<string, ObjectValue> objects = new Dictionary<string, ObjectValue>();
        int objectCount;
        bool connected;

        public ABaseDriverProtocol DeviceProtocol
        {
            get { return Protocol; }
            set { Protocol = value; }
        }

        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public string BaseModel { get; set; }
        public ComPortSpec ComSpec { get; set; }

        /// <summary>A serial device's line settings come from its driver data.</summary>
        protected AExtensionDevice() { ComSpec = DriverData.CrestronSerialDeviceApi.ComSpec; }

        /// <summary>The connection the processor shows for the device; a change is reported.</summary>
        public new bool Connected
        {
            get { return connected; }
            set
            {
                base.Connected = value;
                if (connected == value) return;
                connected = value;
                Processor.Report(this, "Connected", value);
            }
        }

        /// <summary>There is no screen here: no UI definition.</summary>
        protected virtual string GetUiDefinition(string uiFolderPath) { return string.Empty; }

        /// <summary>There is no screen here: no translations.</summary>
        protected virtual ReadOnlyDictionary<string, string> GetLanguageTranslations(string translationsFolderPath, string culture)
        {
            return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
        }

        protected abstract IOperationResult DoCommand(string command, string[] parameters);

        /// <summary>A device whose properties can't be set refuses every one.</summary>
        protected virtual IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {
            return new OperationResult(OperationResultCode.Error, "The property can't be set: " + propertyKey);
        }

        protected virtual IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
        {
            return new OperationResult(OperationResultCode.Error, "The property can't be set: " + propertyKey);
        }

        /// <summary>What the processor calls for a command without parameters.</summary>
        public IOperationResult DoCommand(string command) { return DoCommand(command, new string[0]); }

        /// <summary>What the processor calls for a command with one parameter.</summary>
        public IOperationResult DoCommand(string command, string parameter) { return DoCommand(command, new[] { parameter }); }

        /// <summary>What the processor calls to set a property: the text becomes the property's type (text where unknown).</summary>
        public IOperationResult SetDriverPropertyValue(string propertyKey, string value)
        {
            ITracked property;
            lock (properties) properties.TryGetValue(propertyKey, out property);
            return property != null ? property.SetFrom(this, null, propertyKey, value) : SetDriverPropertyValue<string>(propertyKey, value);
        }

        /// <summary>What the processor calls to set a property of an object.</summary>
        public IOperationResult SetDriverPropertyValue(string objectId, string propertyKey, string value)
        {
            ObjectValue owner;
            lock (properties) objects.TryGetValue(objectId, out owner);
            ITracked property = owner != null ? owner.Find(propertyKey) : null;
            return property != null ? property.SetFrom(this, objectId, propertyKey, value) : SetDriverPropertyValue<string>(objectId, propertyKey, value);
        }

        internal IOperationResult SetValue<T>(string objectId, string propertyKey, T value)
        {
            return objectId == null ? SetDriverPropertyValue<T>(propertyKey, value) : SetDriverPropertyValue<T>(objectId, propertyKey, value);
        }

        protected PropertyValue<T> CreateProperty<T>(PropertyDefinition definition)
        {
            var property = new PropertyValue<T>();
            lock (properties) properties[definition.Key] = property;
            return property;
        }

        protected ClassDefinition CreateClassDefinition(string name) { return new ClassDefinition(name); }

        protected ObjectList CreateList(PropertyDefinition definition)
        {
            var list = new ObjectList();
            lock (properties) properties[definition.Key] = list;
            return list;
        }

        protected ObjectValue CreateObject(ClassDefinition classDefinition)
        {
            lock (properties)
            {
                var value = new ObjectValue(classDefinition.Name + "-" + ++objectCount, classDefinition);
                objects[value.Id] = value;
                return value;
            }
        }

        protected void DeleteProperty(ObjectValue value)
        {
            lock (properties) objects.Remove(value.Id);
        }

        /// <summary>Hands the properties changed since the last Commit to the processor.</summary>
        protected void Commit()
        {
            lock (properties)
                foreach (var property in properties.Where(p => p.Value.Changed))
                    Processor.Report(this, property.Key, property.Value.Take());
        }

        /// <summary>A setting the processor keeps for the device; it keeps none here.</summary>
        protected object GetSetting(string key) { return null; }

        protected void Log(string message)
        {
            if (!InternalEnableLogging) return;
            Processor.Log(InternalCustomLogger, message);
        }
    }
}

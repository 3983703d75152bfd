// Stand-in for the processor's DeviceDrivers SDK (Crestron.DeviceDrivers.*), written from the Octopus driver's calls:
// the entry point and controller, reflected entities with attributed properties and commands, managed sub-devices
// and data-driven configuration pages. What an entity announces reaches the processor through Processor.Report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel { Debug, Info, Warning, Error, Fatal }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>A controller's log: each entry goes to the processor's log.</summary>
    public class DriverControllerLogger : SDK.IComponentLogger
    {
        public void Log(string prefix, LogEntryLevel level, string message)
        {
            Processor.Print(string.Format("{0}: {1}: {2}", level, prefix, message));
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType { ManagedDevices }

    /// <summary>One value of a property or configuration field: a string, a bool or a number.</summary>
    public struct DriverEntityValue
    {
        internal readonly object Value;

        public DriverEntityValue(string value) { Value = value; }

        public DriverEntityValue(bool value) { Value = value; }

        public DriverEntityValue(double value) { Value = value; }

        public T GetValue<T>() { return (T)Value; }
    }

    /// <summary>A change to one entry of a dictionary property.</summary>
    public class DriverEntityValueUpdate
    {
        DriverEntityValueUpdate(string key, object value, bool deletion)
        {
            Key = key;
            Value = value;
            IsDeletion = deletion;
        }

        public string Key { get; private set; }
        public object Value { get; private set; }
        public bool IsDeletion { get; private set; }

        public static DriverEntityValueUpdate CreateAddition(string key, object value) { return new DriverEntityValueUpdate(key, value, false); }

        public static DriverEntityValueUpdate CreateDeletion(string key) { return new DriverEntityValueUpdate(key, null, true); }

        public override string ToString() { return (IsDeletion ? "deleted " : "added ") + Key; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public interface IComponentLogger { }

    /// <summary>The class the processor creates from a driver assembly.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    public class DriverController { }

    public class DispatchingDeviceController : DriverController
    {
        public DispatchingDeviceController(ConfigurableDriverEntity rootEntity, DriverControllerCreationArgs args, object options = null)
        {
            RootEntity = rootEntity;
        }

        public ConfigurableDriverEntity RootEntity { get; private set; }
    }

    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; private set; }
    }

    /// <summary>What the processor hands a driver: its id, its log, its UI folder and its configuration pages.</summary>
    public class DriverImplementationResources
    {
        public string ControllerId { get; private set; }
        public DriverControllerLogger Logger { get; private set; }
        /// <summary>The folder of the driver's UI definition, beside its assembly.</summary>
        public string UiDirectory { get; private set; }
        /// <summary>The driver's configuration pages: its embedded .json file.</summary>
        public string Configuration { get; private set; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPoint)
        {
            Assembly assembly = entryPoint.Assembly;
            string configuration = Processor.DriverDataFile(assembly) ?? "{}";
            return new DriverImplementationResources
            {
                ControllerId = args.ControllerId,
                Logger = new DriverControllerLogger(),
                UiDirectory = Path.Combine(Path.GetDirectoryName(assembly.Location), "UiDefinition"),
                Configuration = configuration
            };
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// An entity whose properties and commands are its members marked with the Entity* attributes (a property
    /// without an id takes its member name in camel case). Announcing a property it does not declare reaches no one.
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly Dictionary<string, object> commands = new Dictionary<string, object>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            PropertyChangeTracker = new PropertyChangeTracker();
            foreach (MemberInfo member in GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                var property = member.GetCustomAttribute<EntityPropertyAttribute>();
                if (property != null && (member is PropertyInfo || member is FieldInfo))
                    properties[property.Id ?? char.ToLowerInvariant(member.Name[0]) + member.Name.Substring(1)] = member;
                var command = member.GetCustomAttribute<EntityCommandAttribute>();
                if (command != null && member is MethodInfo) commands[command.Id] = member;
            }
        }

        public string ControllerId { get; private set; }
        public PropertyChangeTracker PropertyChangeTracker { get; private set; }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value) { Notify(id, value.Value); }

        protected void NotifyPropertyChanged(string id, DriverEntityValueUpdate update) { Notify(id, update); }

        void Notify(string id, object value)
        {
            if (properties.ContainsKey(id)) Processor.Report(this, id, value);
            else Processor.Print(string.Format("Warning: {0} announced {1}, a property it does not declare", ControllerId, id));
        }

        protected void AddProperty(object owner, string id, object property)
        {
            if (property != null) properties[id] = property;
        }

        protected void AddCommand(object owner, string id, object executor) { commands[id] = executor; }

        /// <summary>The command registered under an id: an attributed method or an added executor.</summary>
        protected object GetCommand(string id)
        {
            object command;
            return commands.TryGetValue(id, out command) ? command : null;
        }

        /// <summary>Registers added sub-devices with the processor by their id and drops removed ones.</summary>
        protected void UpdateSubControllers(IEnumerable<ReflectedAttributeDriverEntity> added, IEnumerable<string> removed)
        {
            foreach (ReflectedAttributeDriverEntity entity in added ?? Enumerable.Empty<ReflectedAttributeDriverEntity>())
                Processor.Devices[entity.ControllerId] = entity;
            foreach (string id in removed ?? Enumerable.Empty<string>())
                Processor.Devices.TryRemove(id, out _);
        }

        public virtual void Dispose() { }
    }

    public class PropertyChangeTracker
    {
        /// <summary>Changes are reported as they come, so a batch needs no closing work.</summary>
        public IDisposable StartBatchedUpdate() { return new Batch(); }

        sealed class Batch : IDisposable
        {
            public void Dispose() { }
        }
    }

    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string id, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configuration)
        {
            Entity = entity;
            Configuration = configuration;
        }

        public ReflectedAttributeDriverEntity Entity { get; private set; }
        public DataDrivenConfigurationController Configuration { get; private set; }
    }

    /// <summary>Configuration pages defined by data ({"page": ["field", ...]}), handed to the driver's callback.</summary>
    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Validate, Apply, Update }

        public delegate ConfigurationItemErrors ApplyConfigurationHandler(ApplyConfigurationAction action, string configId,
            IDictionary<string, DriverEntityValue?> values);

        readonly Dictionary<string, string[]> pages;
        readonly ApplyConfigurationHandler handler;

        public DataDrivenConfigurationController(string definition, ApplyConfigurationHandler handler)
        {
            pages = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(definition);
            this.handler = handler;
        }

        /// <summary>
        /// Stand-in only (the processor's part): validates one page with the values given (fields not given are
        /// null), then applies it if validation found no errors. Answers the errors, or null.
        /// </summary>
        public ConfigurationItemErrors ApplyPage(string configId, IDictionary<string, string> values)
        {
            string[] fields;
            if (!pages.TryGetValue(configId, out fields)) throw new ArgumentException("No configuration page " + configId);
            string unknown = values.Keys.FirstOrDefault(k => !fields.Contains(k));
            if (unknown != null) throw new ArgumentException(string.Format("Page {0} has no field {1}", configId, unknown));
            IDictionary<string, DriverEntityValue?> entered = fields.ToDictionary(f => f,
                f => values.ContainsKey(f) ? new DriverEntityValue(values[f]) : (DriverEntityValue?)null);
            ConfigurationItemErrors errors = handler(ApplyConfigurationAction.Validate, configId, entered)
                ?? handler(ApplyConfigurationAction.Apply, configId, entered);
            Processor.Print(string.Format("Configuration {0}: {1}", configId, errors == null ? "applied" : "refused: " + errors));
            return errors;
        }
    }

    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(Dictionary<string, string> fieldErrors, object otherErrors)
        {
            FieldErrors = fieldErrors;
        }

        public Dictionary<string, string> FieldErrors { get; private set; }

        public override string ToString() { return string.Join("; ", FieldErrors.Select(e => e.Key + ": " + e.Value)); }
    }

    /// <summary>A sub-device as the platform lists it.</summary>
    public class PlatformManagedDevice
    {
        public PlatformManagedDevice(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; private set; }
    }

    public class ExtensionDoCommandExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, object> getCommand, SDK.IComponentLogger logger) { }
    }

    public class ExtensionSetPropertyValueExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, object> getCommand, SDK.IComponentLogger logger) { }
    }

    /// <summary>A driver's UI definition, when its folder exists (none ships here).</summary>
    public class UiDefinitionProperty
    {
        UiDefinitionProperty(string directory) { Directory = directory; }

        public string Directory { get; private set; }

        public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, SDK.IComponentLogger logger)
        {
            return System.IO.Directory.Exists(directory) ? new UiDefinitionProperty(directory) : null;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class EntityPropertyAttribute : Attribute
    {
        public EntityPropertyAttribute() { }

        public EntityPropertyAttribute(string id) { Id = id; }

        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
        public double RangeMinimum { get; set; }
        public double RangeMaximum { get; set; }
        public double RangeStepSize { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class EntityPropertyMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
        public bool ExtensionUiProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class EntityCommandAttribute : Attribute
    {
        public EntityCommandAttribute(string id) { Id = id; }

        public string Id { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }
}

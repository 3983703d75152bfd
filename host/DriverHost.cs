// Does the processor's part: loads a driver's assembly, creates its start class, initialises it, sets its user
// attributes, connects it, then calls its public methods on typed lines. It holds no driver logic.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;

namespace Host
{
    public class DriverHost
    {
        DriverHost(object device)
        {
            Device = device;
        }

        public object Device { get; private set; }

        // The configuration pages of a DeviceDrivers SDK driver; null for the other kinds.
        DataDrivenConfigurationController configuration;

        /// <summary>The class the processor creates: the public device class of the driver's assembly.</summary>
        public static Type StartClass(string driver)
        {
            // A device on a serial line starts from the line the processor opens.
            Type serial = Assembly.Load(new AssemblyName(driver)).GetExportedTypes()
                .FirstOrDefault(t => !t.IsAbstract && typeof(ISerialComport).IsAssignableFrom(t));
            if (serial != null) return serial;
            Type[] types = Assembly.Load(new AssemblyName(driver)).GetExportedTypes()
                .Where(t => !t.IsAbstract && (typeof(ITcp).IsAssignableFrom(t) || typeof(ICloudConnected).IsAssignableFrom(t))).ToArray();
            if (types.Length != 1)
                throw new InvalidOperationException(string.Format("{0} has {1} start classes", driver, types.Length));
            return types[0];
        }

        /// <summary>Creates, initialises, configures and connects the driver as the processor does.</summary>
        public static DriverHost Start(string driver, string ip, int port, IEnumerable<string> attributes)
        {
            Type entryPoint = Assembly.Load(new AssemblyName(driver)).GetExportedTypes()
                .FirstOrDefault(t => !t.IsAbstract && typeof(DriverAssemblyEntryPoint).IsAssignableFrom(t));
            if (entryPoint != null) return StartEntryPoint(driver, entryPoint, attributes);
            var host = new DriverHost(Activator.CreateInstance(StartClass(driver)));
            var device = host.Device as ABaseDevice;
            // The serial line that the device's ComSpec describes, reached through the adapter at ip and port.
            var serialPort = host.Device as ISerialComport;
            if (serialPort != null) serialPort.Initialize(new SimplTransport(serialPort.ComSpec, IPAddress.Parse(ip), port));
            var tcp = host.Device as ITcp;
            if (tcp != null)
            {
                device.Port = port;
                tcp.Initialize(IPAddress.Parse(ip), port);
            }
            // A cloud device names its own service: initialised first, its attributes then reach its protocol.
            var cloud = host.Device as ICloudConnected;
            if (cloud != null) cloud.Initialize();
            ListenToEvents(host.Device);
            foreach (string attribute in attributes) host.Run(attribute);
            device.Connect();
            return host;
        }

        /// <summary>The processor listens to the driver's programmable events: each one raised shows as "Event = name".</summary>
        static void ListenToEvents(object device)
        {
            foreach (EventInfo e in device.GetType().GetEvents()
                .Where(e => e.IsDefined(typeof(ProgrammableEventAttribute), true) && e.EventHandlerType == typeof(Action)))
            {
                string name = e.Name;
                e.AddEventHandler(device, (Action)(() => Processor.Report(device, "Event", name)));
            }
        }

        /// <summary>
        /// A DeviceDrivers SDK driver: its entry point creates the controller, whose root entity takes the calls;
        /// the lines given ("config Page field=value ...") then configure it. Its sub-devices register themselves.
        /// </summary>
        static DriverHost StartEntryPoint(string driver, Type type, IEnumerable<string> lines)
        {
            var entryPoint = (DriverAssemblyEntryPoint)Activator.CreateInstance(type);
            var controller = (DispatchingDeviceController)entryPoint.CreateDriverControllerInstance(new DriverControllerCreationArgs(driver));
            var host = new DriverHost(controller.RootEntity.Entity) { configuration = controller.RootEntity.Configuration };
            foreach (string line in lines) host.Run(line);
            return host;
        }

        /// <summary>
        /// One typed line: "Name=Value" sets a user attribute, "wait ms" waits, "@id Method args" calls a paired
        /// device and "Method args" the driver. Answers what the method returns.
        /// </summary>
        public object Run(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            if (words[0] == "wait")
            {
                Thread.Sleep(int.Parse(words[1]));
                return null;
            }
            // "config Page field=value ...": the processor validates a configuration page, then applies it.
            if (words[0] == "config" && configuration != null)
                return configuration.ApplyPage(words[1], words.Skip(2).Select(w => w.Split(new[] { '=' }, 2))
                    .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty));
            int equals = words[0].IndexOf('=');
            if (words.Length == 1 && equals > 0)
            {
                SetAttribute(words[0].Substring(0, equals), words[0].Substring(equals + 1));
                return null;
            }
            object target = Device;
            if (words[0].StartsWith("@"))
            {
                if (!Processor.Devices.TryGetValue(words[0].Substring(1), out target))
                    throw new ArgumentException("No paired device " + words[0]);
                words = words.Skip(1).ToArray();
            }
            return Call(target, words[0], words.Skip(1).ToArray());
        }

        void SetAttribute(string id, string value)
        {
            var device = (ABaseDevice)Device;
            UserAttribute attribute = device.UserAttributes.FirstOrDefault(a => a.Id == id);
            UserAttributeDataType type = attribute == null ? UserAttributeDataType.String : attribute.DataType;
            if (type == UserAttributeDataType.Boolean) device.SetUserAttribute(id, bool.Parse(value));
            else if (type == UserAttributeDataType.Number) device.SetUserAttribute(id, ushort.Parse(value));
            else device.SetUserAttribute(id, value);
        }

        static object Call(object target, string name, string[] args)
        {
            foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length))
            {
                object[] values;
                if (TryConvert(args, method.GetParameters(), out values))
                {
                    try { return method.Invoke(target, values); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
                }
            }
            throw new ArgumentException(string.Format("{0} has no method {1} taking {2} argument(s) like these", target.GetType().Name, name, args.Length));
        }

        static bool TryConvert(string[] args, ParameterInfo[] parameters, out object[] values)
        {
            values = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                Type type = Nullable.GetUnderlyingType(parameters[i].ParameterType) ?? parameters[i].ParameterType;
                try
                {
                    if (args[i] == "null") values[i] = null;
                    else if (type.IsEnum) values[i] = Enum.Parse(type, args[i], true);
                    else values[i] = Convert.ChangeType(args[i], type, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }
    }
}

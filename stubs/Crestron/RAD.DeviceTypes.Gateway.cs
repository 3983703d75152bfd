// Stand-in for the processor's gateway device type (Crestron.RAD.DeviceTypes.Gateway): a device whose protocol
// pairs other devices (extension devices), which the processor then shows and reaches by their ids.
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;

namespace Crestron.RAD.DeviceTypes.Gateway
{
    /// <summary>The gateway device: transport, protocol, attributes and connecting are those of every device.</summary>
    public abstract class AGateway : ABaseDevice
    {
    }

    public class GatewayPairedDeviceInformation
    {
        public GatewayPairedDeviceInformation(string id, string name, string description, string manufacturer, string model,
            string deviceType, string deviceSubType)
        {
            Id = id;
            Name = name;
            DeviceType = deviceType;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string DeviceType { get; private set; }
    }

    /// <summary>A gateway's protocol: a paired device is registered with the processor under its id.</summary>
    public abstract class AGatewayProtocol : ABaseDriverProtocol
    {
        readonly Dictionary<string, KeyValuePair<GatewayPairedDeviceInformation, AExtensionDevice>> paired =
            new Dictionary<string, KeyValuePair<GatewayPairedDeviceInformation, AExtensionDevice>>();

        protected AGatewayProtocol(ISerialTransport transport, byte id)
            : base(transport, id) { }

        /// <summary>The devices paired now.</summary>
        public IEnumerable<GatewayPairedDeviceInformation> Devices
        {
            get { lock (paired) return paired.Values.Select(p => p.Key).ToArray(); }
        }

        protected void AddPairedDevice(GatewayPairedDeviceInformation information, AExtensionDevice device)
        {
            lock (paired) paired[information.Id] = new KeyValuePair<GatewayPairedDeviceInformation, AExtensionDevice>(information, device);
            Processor.Devices[information.Id] = device;
            Processor.Report(this, "PairedDevice", information.Id + " " + information.Name + " (" + information.DeviceType + ")");
        }

        protected void RemovePairedDevice(string id)
        {
            KeyValuePair<GatewayPairedDeviceInformation, AExtensionDevice> removed;
            lock (paired)
            {
                if (!paired.TryGetValue(id, out removed)) return;
                paired.Remove(id);
            }
            Processor.Devices.TryRemove(new KeyValuePair<string, object>(id, removed.Value));
            Processor.Report(this, "RemovedDevice", id);
        }
    }
}

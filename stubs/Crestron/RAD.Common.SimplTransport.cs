// Stand-in for the processor's serial line (ISerialComport, ComPortSpec, SimplTransport): the processor opens the line
// that a serial device's ComSpec describes and hands it to the device; here the line reaches the device through a TCP
// port, as a serial-to-network adapter does.
using Crestron.RAD.Common.Interfaces;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common.Interfaces
{
    /// <summary>The settings of a device's serial line, from the driver data.</summary>
    public class ComPortSpec
    {
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public string Parity { get; set; }
        public int StopBits { get; set; }

        public override string ToString() { return string.Format("{0} {1}{2}{3}", BaudRate, DataBits, Parity, StopBits); }
    }

    /// <summary>A device on a serial line: the processor opens the line its ComSpec describes and hands it over.</summary>
    public interface ISerialComport
    {
        ComPortSpec ComSpec { get; }
        void Initialize(Transports.SimplTransport transport);
    }
}

namespace Crestron.RAD.Common.Transports
{
    /// <summary>A serial line with the given settings, carried to the device by the adapter at an address and port.</summary>
    public class SimplTransport : TcpTransport
    {
        readonly string adapter;

        public SimplTransport(ComPortSpec comSpec, IPAddress address, int port) : base(address, port)
        {
            ComSpec = comSpec;
            adapter = address + ":" + port;
            IsEthernetTransport = false;
        }

        public ComPortSpec ComSpec { get; private set; }

        public override void Start()
        {
            Processor.Print(string.Format("Serial line {0} through the adapter at {1}", ComSpec, adapter));
            base.Start();
        }
    }
}

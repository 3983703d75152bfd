// Stand-in for the receivers of an AV-over-IP system: one TCP listener per receiver, all on one port, receiver M at
// 127.0.0.M (the whole of 127/8 is loopback), as the drivers reach the receiver of output M at base address + M - 1.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Devices
{
    public abstract class Receivers : StandIn
    {
        readonly Listener[] listeners;

        protected Receivers(string name, int port, int count) : base(name, port)
        {
            listeners = Enumerable.Range(1, count).Select(m => new Listener(this, m)).ToArray();
        }

        public override void Start()
        {
            foreach (Listener listener in listeners) listener.Start();
        }

        public override void Dispose()
        {
            foreach (Listener listener in listeners) listener.Dispose();
        }

        /// <summary>Creates and starts receivers on a free port, trying another where one of 127.0.0.M has it taken.</summary>
        public static T OnFreePort<T>(Func<int, T> create) where T : Receivers
        {
            for (int attempt = 1; ; attempt++)
            {
                T receivers = create(FreePort());
                try
                {
                    receivers.Start();
                    return receivers;
                }
                catch (SocketException) when (attempt < 5)
                {
                    receivers.Dispose();
                }
            }
        }

        /// <summary>Serves one connection to receiver M until either side closes it.</summary>
        protected abstract void Converse(int receiver, NetworkStream stream);

        sealed class Listener : TcpStandIn
        {
            readonly Receivers owner;
            readonly int receiver;

            public Listener(Receivers owner, int receiver)
                : base(owner.Name, new IPAddress(new byte[] { 127, 0, 0, (byte)receiver }), owner.Port)
            {
                this.owner = owner;
                this.receiver = receiver;
            }

            protected override void Converse(NetworkStream stream) { owner.Converse(receiver, stream); }
        }
    }
}

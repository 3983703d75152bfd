// Stand-in for the processor's video-server device type: the keys the processor offers, each a standard
// command of the driver data.
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.DeviceTypes.VideoServer
{
    public abstract class ABasicVideoServer : ABaseDevice
    {
        AVideoServerProtocol VideoServer { get { return (AVideoServerProtocol)Protocol; } }

        public virtual void OverrideUsername(string username) { }

        public virtual void OverridePassword(string password) { }

        public void PlayPause() { VideoServer.PlayPause(); }

        public void Stop() { VideoServer.Stop(); }

        public void ArrowKey(ArrowDirections direction) { VideoServer.ArrowKey(direction); }

        public void Select() { VideoServer.Select(); }

        public void Back() { VideoServer.Back(); }

        public void Home() { VideoServer.Home(); }
    }

    public abstract class AVideoServerProtocol : ABaseDriverProtocol
    {
        protected AVideoServerProtocol(ISerialTransport transport, byte id)
            : base(transport, id) { }

        public virtual void PlayPause() { SendStandardCommand(StandardCommandsEnum.PlayPause, CommonCommandGroupType.Other); }

        public virtual void Stop() { SendStandardCommand(StandardCommandsEnum.Stop, CommonCommandGroupType.Other); }

        public virtual void ArrowKey(ArrowDirections direction)
        {
            SendStandardCommand(StandardCommandsEnum.ArrowUp + (int)direction, CommonCommandGroupType.Other);
        }

        public virtual void Select() { SendStandardCommand(StandardCommandsEnum.Select, CommonCommandGroupType.Other); }

        public virtual void Back() { SendStandardCommand(StandardCommandsEnum.Back, CommonCommandGroupType.Other); }

        public virtual void Home() { SendStandardCommand(StandardCommandsEnum.Home, CommonCommandGroupType.Other); }
    }
}

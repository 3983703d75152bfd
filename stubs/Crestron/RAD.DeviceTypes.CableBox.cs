// Stand-in for the processor's cable-box device type: the keys the processor offers, each a standard command of the
// driver data, power with its state object, polling, and the connection the protocol reports.
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;

namespace Crestron.RAD.DeviceTypes.CableBox
{
    /// <summary>
    /// Each cable-box key on the device goes to its protocol, which sends the matching standard
    /// command of the driver data. The power key sends off or on depending on PowerIsOn, and
    /// polling asks only for power. A channel string is keyed digit by digit with non-digits
    /// skipped, so "1-2" sends _1 then _2. A keypad number above 9 sends nothing. Arrow keys are
    /// offset from ArrowUp by the direction's value. A connection change only sets IsConnected.
    /// </summary>
    public enum CableBoxStateObjects { Power }

    /// <summary>The power state of the box, as a protocol fires it.</summary>
    public class Power
    {
        public bool PowerIsOn { get; set; }

        public override string ToString() { return PowerIsOn.ToString(); }
    }

    public abstract class ABasicCableBox : ABaseDevice
    {
        ACableBoxProtocol CableBox { get { return (ACableBoxProtocol)Protocol; } }

        public void PowerOn() { CableBox.PowerOn(); }

        public void PowerOff() { CableBox.PowerOff(); }

        public void Power() { CableBox.Power(); }

        public void SetChannel(string channel) { CableBox.SetChannel(channel); }

        public void KeypadNumber(uint number) { CableBox.KeypadNumber(number); }

        public void PressArrowKey(ArrowDirections direction) { CableBox.PressArrowKey(direction); }

        public void ReleaseArrowKey() { CableBox.ReleaseArrowKey(); }

        public void PageUp() { CableBox.PageUp(); }

        public void PageDown() { CableBox.PageDown(); }

        public void ReleasePage() { CableBox.ReleasePage(); }

        public void ChannelUp() { CableBox.ChannelUp(); }

        public void ChannelDown() { CableBox.ChannelDown(); }

        public void Guide() { CableBox.Guide(); }

        public void Select() { CableBox.Select(); }

        public void PlayPause() { CableBox.PlayPause(); }
    }

    public abstract class ACableBoxProtocol : ABaseDriverProtocol
    {
        protected ACableBoxProtocol(ISerialTransport transport, byte id)
            : base(transport, id) { }

        public bool PowerIsOn { get; set; }

        protected override void Poll() { PowerPoll(); }

        public virtual void PowerPoll() { SendStandardCommand(StandardCommandsEnum.PowerPoll, CommonCommandGroupType.Power); }

        public virtual void PowerOn() { SendStandardCommand(StandardCommandsEnum.PowerOn, CommonCommandGroupType.Power); }

        public virtual void PowerOff() { SendStandardCommand(StandardCommandsEnum.PowerOff, CommonCommandGroupType.Power); }

        /// <summary>The power key: sends the power-off command while the box is on, else the power-on command.</summary>
        public virtual void Power()
        {
            SendStandardCommand(PowerIsOn ? StandardCommandsEnum.PowerOff : StandardCommandsEnum.PowerOn, CommonCommandGroupType.Power);
        }

        /// <summary>A channel number is keyed in digit by digit.</summary>
        public virtual void SetChannel(string channel)
        {
            foreach (char digit in channel)
                if (digit >= '0' && digit <= '9') KeypadNumber((uint)(digit - '0'));
        }

        public virtual void KeypadNumber(uint number)
        {
            if (number <= 9) SendStandardCommand(StandardCommandsEnum._0 + (int)number, CommonCommandGroupType.KeypadStrings);
        }

        public virtual void PressArrowKey(ArrowDirections direction)
        {
            SendStandardCommand(StandardCommandsEnum.ArrowUp + (int)direction, CommonCommandGroupType.Other);
        }

        public virtual void ReleaseArrowKey() { }

        public virtual void PageUp() { SendStandardCommand(StandardCommandsEnum.PageUp, CommonCommandGroupType.Other); }

        public virtual void PageDown() { SendStandardCommand(StandardCommandsEnum.PageDown, CommonCommandGroupType.Other); }

        public virtual void ReleasePage() { }

        public virtual void ChannelUp() { SendStandardCommand(StandardCommandsEnum.ChannelUp, CommonCommandGroupType.Other); }

        public virtual void ChannelDown() { SendStandardCommand(StandardCommandsEnum.ChannelDown, CommonCommandGroupType.Other); }

        public virtual void Guide() { SendStandardCommand(StandardCommandsEnum.Guide, CommonCommandGroupType.Other); }

        public virtual void Select() { SendStandardCommand(StandardCommandsEnum.Select, CommonCommandGroupType.Other); }

        public virtual void PlayPause() { SendStandardCommand(StandardCommandsEnum.PlayPause, CommonCommandGroupType.Other); }

        /// <summary>A change of the box's state, shown by the processor under the state object's name.</summary>
        protected void FireEvent(CableBoxStateObjects stateObject, object value)
        {
            Processor.Report(this, stateObject.ToString(), value);
        }

        protected override void ConnectionChangedEvent(bool connection) { ConnectionChanged(connection); }

        protected virtual void ConnectionChanged(bool connection) { IsConnected = connection; }
    }
}

// Stand-in for the processor's display device type: the calls the processor offers, each a command of the driver
// data or of the driver, and the power and input replies turned into state and feedback.
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;

namespace Crestron.RAD.DeviceTypes.Display
{
    public abstract class ABasicVideoDisplay : ABaseDevice
    {
        ADisplayProtocol Display { get { return (ADisplayProtocol)Protocol; } }

        public void PowerOn() { Display.PowerOn(); }

        public void PowerOff() { Display.PowerOff(); }

        public void PowerPoll() { Display.PowerPoll(); }

        public void SetInputSource(string input) { Display.SetInputSource(input); }

        public void InputPoll() { Display.InputPoll(); }

        public void Menu() { Display.Menu(); }

        public void Info() { Display.Info(); }

        public void Enter() { Display.Enter(); }

        public void Select() { Display.Select(); }

        public void ArrowKey(ArrowDirections direction) { Display.ArrowKey(direction); }

        public void PressArrowKey(ArrowDirections direction) { Display.PressArrowKey(direction); }

        public void ReleaseArrowKey() { Display.ReleaseArrowKey(); }
    }

    public abstract class ADisplayProtocol : ABaseDriverProtocol
    {
        protected ADisplayProtocol(ISerialTransport transport, byte id)
            : base(transport, id) { }

        public bool PowerIsOn { get; protected set; }

        public virtual void PowerOn() { SendStandardCommand(StandardCommandsEnum.PowerOn, CommonCommandGroupType.Power); }

        public virtual void PowerOff() { SendStandardCommand(StandardCommandsEnum.PowerOff, CommonCommandGroupType.Power); }

        public virtual void PowerPoll() { SendStandardCommand(StandardCommandsEnum.PowerPoll, CommonCommandGroupType.Power); }

        /// <summary>Selects an input by its name in the driver data's Inputs.</summary>
        public virtual void SetInputSource(string input)
        {
            string text;
            if (DriverData == null || !DriverData.CrestronSerialDeviceApi.Inputs.TryGetValue(input, out text))
            {
                Log("No input in the driver data named " + input);
                return;
            }
            SendCommand(new CommandSet(input, text, CommonCommandGroupType.Input));
        }

        public virtual void InputPoll() { SendStandardCommand(StandardCommandsEnum.InputPoll, CommonCommandGroupType.Input); }

        public virtual void Menu() { SendStandardCommand(StandardCommandsEnum.Menu, CommonCommandGroupType.Other); }

        public virtual void Info() { SendStandardCommand(StandardCommandsEnum.Info, CommonCommandGroupType.Other); }

        public virtual void Enter() { SendStandardCommand(StandardCommandsEnum.Enter, CommonCommandGroupType.Other); }

        public virtual void Select() { SendStandardCommand(StandardCommandsEnum.Select, CommonCommandGroupType.Other); }

        public virtual void ArrowKey(ArrowDirections direction)
        {
            SendStandardCommand(StandardCommandsEnum.ArrowUp + (int)direction, CommonCommandGroupType.Other);
        }

        public virtual void PressArrowKey(ArrowDirections direction) { ArrowKey(direction); }

        public virtual void ReleaseArrowKey() { }

        /// <summary>A reply that holds a header of the driver data's Feedback goes on, from after the header, to its DeConstruct method.</summary>
        protected override void ChooseDeconstructMethod(ValidatedRxData response)
        {
            string power = After("Power", response.Data);
            if (power != null) DeConstructPower(power);
            string input = After("Input", response.Data);
            if (input != null) DeConstructInput(input);
        }

        /// <summary>The state character first in the data, as the driver data's Power feedback names it ("On" or "Off").</summary>
        protected virtual void DeConstructPower(string data)
        {
            string value = Value("Power", data);
            if (value == null) return;
            PowerIsOn = value == "On";
            Processor.Report(this, "Power", PowerIsOn);
        }

        /// <summary>The input character first in the data, as the driver data's Input feedback names it.</summary>
        protected virtual void DeConstructInput(string data)
        {
            string value = Value("Input", data);
            if (value == null) return;
            Processor.Report(this, "Input", value);
        }

        string After(string name, string data)
        {
            FeedbackValues feedback;
            if (data == null || DriverData == null || !DriverData.CrestronSerialDeviceApi.Feedback.TryGetValue(name, out feedback)) return null;
            int at = data.IndexOf(feedback.Header, System.StringComparison.Ordinal);
            return at < 0 ? null : data.Substring(at + feedback.Header.Length);
        }

        string Value(string name, string data)
        {
            FeedbackValues feedback;
            string value;
            if (string.IsNullOrEmpty(data) || DriverData == null || !DriverData.CrestronSerialDeviceApi.Feedback.TryGetValue(name, out feedback)) return null;
            return feedback.Values.TryGetValue(data.Substring(0, 1), out value) ? value : null;
        }
    }
}

// Stand-in for the processor's AV receiver device type: power, mute, volume and input calls forwarded to the
// protocol, the data file's commands, and the DeConstruct methods that turn replies into state and feedback.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common.BasicDriver
{
    /// <summary>The receiver part of the driver data: its inputs and the values its replies are reduced to.</summary>
    public class AVReceiverApi
    {
        public List<AVReceiverInput> Inputs { get; set; } = new List<AVReceiverInput>();
        public string PowerOn { get; set; }
        public string PowerOff { get; set; }
        public string MuteOn { get; set; }
        public string MuteOff { get; set; }
        public int MinVolume { get; set; }
        public int MaxVolume { get; set; }
    }

    public class AVReceiverInput
    {
        public string Id { get; set; }
        public string Command { get; set; }
        /// <summary>The input's code in the device's replies.</summary>
        public string Feedback { get; set; }
    }
}

namespace Crestron.RAD.DeviceTypes.RADAVReceiver
{
    public abstract class ABasicAVReceiver : ABaseDevice
    {
        AAVReceiverProtocol Receiver { get { return (AAVReceiverProtocol)Protocol; } }

        public void PowerOn() { Receiver.PowerOn(); }

        public void PowerOff() { Receiver.PowerOff(); }

        public void PowerPoll() { Receiver.PowerPoll(); }

        public void MuteOn() { Receiver.MuteOn(); }

        public void MuteOff() { Receiver.MuteOff(); }

        public void VolumeUp() { Receiver.VolumeUp(); }

        public void VolumeDown() { Receiver.VolumeDown(); }

        public void SetVolume(uint volume) { Receiver.SetVolume(volume); }

        public void SelectInput(string inputId) { Receiver.SelectInput(inputId); }
    }

    public abstract class AAVReceiverProtocol : ABaseDriverProtocol
    {
        protected AAVReceiverProtocol(ISerialTransport transport, byte id)
            : base(transport, id) { }

        public bool PowerIsOn { get; private set; }
        public int Volume { get; private set; }
        public string Input { get; private set; }

        AVReceiverApi Api { get { return DriverData == null || DriverData.AVReceiver == null ? new AVReceiverApi() : DriverData.AVReceiver; } }

        public virtual void PowerOn() { SendStandardCommand(StandardCommandsEnum.PowerOn, CommonCommandGroupType.Power); }

        public virtual void PowerOff() { SendStandardCommand(StandardCommandsEnum.PowerOff, CommonCommandGroupType.Power); }

        public virtual void PowerPoll() { SendStandardCommand(StandardCommandsEnum.PowerPoll, CommonCommandGroupType.Power); }

        public virtual void MuteOn() { SendStandardCommand(StandardCommandsEnum.MuteOn, CommonCommandGroupType.Mute); }

        public virtual void MuteOff() { SendStandardCommand(StandardCommandsEnum.MuteOff, CommonCommandGroupType.Mute); }

        public virtual void VolumeUp() { SendStandardCommand(StandardCommandsEnum.VolPlus, CommonCommandGroupType.Volume); }

        public virtual void VolumeDown() { SendStandardCommand(StandardCommandsEnum.VolMinus, CommonCommandGroupType.Volume); }

        public virtual void SetVolume(uint volume) { Log("This receiver has no command to set the volume"); }

        /// <summary>Sends the data file's command of the input with this Id.</summary>
        public virtual void SelectInput(string inputId)
        {
            AVReceiverInput input = Api.Inputs.FirstOrDefault(i => i.Id == inputId);
            if (input == null)
            {
                Log("No input in the driver data named " + inputId);
                return;
            }
            SendCommand(new CommandSet(input.Id, input.Command, CommonCommandGroupType.Input));
        }

        /// <summary>A power value of the data file (PowerOn or PowerOff) sets the power state.</summary>
        protected void DeConstructPower(string power)
        {
            if (power != Api.PowerOn && power != Api.PowerOff)
            {
                Log("Unknown power value: " + power);
                return;
            }
            PowerIsOn = power == Api.PowerOn;
            Processor.Report(this, "Power", PowerIsOn);
        }

        protected void DeConstructMute(string mute)
        {
            if (mute != Api.MuteOn && mute != Api.MuteOff)
            {
                Log("Unknown mute value: " + mute);
                return;
            }
            bool muteIsOn = mute == Api.MuteOn;
            Processor.Report(this, "Mute", muteIsOn);
        }

        /// <summary>A whole number within the data file's volume range sets the volume.</summary>
        protected void DeConstructVolume(string volume)
        {
            int level;
            if (!int.TryParse(volume, NumberStyles.Integer, CultureInfo.InvariantCulture, out level) || level < Api.MinVolume || level > Api.MaxVolume)
            {
                Log("Volume out of range: " + volume);
                return;
            }
            Volume = level;
            Processor.Report(this, "Volume", Volume);
        }

        /// <summary>The input whose Feedback code this is becomes the selected input.</summary>
        protected void DeConstructInput(string input)
        {
            AVReceiverInput selected = Api.Inputs.FirstOrDefault(i => i.Feedback == input);
            if (selected == null)
            {
                Log("Unknown input code: " + input);
                return;
            }
            Input = selected.Id;
            Processor.Report(this, "Input", Input);
        }

        protected override void ChooseDeconstructMethod(ValidatedRxData response)
        {
            Log("No feedback in reply: " + response.Data.Trim());
        }
    }
}

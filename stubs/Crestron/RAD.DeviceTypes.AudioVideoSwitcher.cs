// Stand-in for the processor's audio/video switcher device type: inputs and outputs (extenders) from the driver
// data, routing calls forwarded to the protocol, the data file's route commands and route feedback.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common.BasicDriver
{
    /// <summary>The switcher part of the driver data; {input} and {output} stand for the extenders' ApiIdentifiers.</summary>
    public class SwitcherApi
    {
        public List<AudioVideoExtender> Inputs { get; set; } = new List<AudioVideoExtender>();
        public List<AudioVideoExtender> Outputs { get; set; } = new List<AudioVideoExtender>();
        public string RouteVideo { get; set; }
        public string RouteAudio { get; set; }
        /// <summary>The reply that tells a video or audio route took.</summary>
        public string VideoRouteReply { get; set; }
        public string AudioRouteReply { get; set; }
    }
}

namespace Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender
{
    /// <summary>An input or output of the switcher; an output's sources are the routes the processor shows.</summary>
    public class AudioVideoExtender
    {
        string videoSource;
        string audioSource;

        public string Id { get; set; }
        public string ApiIdentifier { get; set; }

        public string VideoSourceExtenderId
        {
            get { return videoSource; }
            set
            {
                videoSource = value;
                Processor.Report(this, Id + " video source", value);
            }
        }

        public string AudioSourceExtenderId
        {
            get { return audioSource; }
            set
            {
                audioSource = value;
                Processor.Report(this, Id + " audio source", value);
            }
        }
    }
}

namespace Crestron.RAD.DeviceTypes.AudioVideoSwitcher
{
    public class StandardCommandsSupported
    {
        public bool SupportsPower { get; set; }
    }

    public class DriverSetup
    {
        public bool ConsoleAccess { get; set; }
        public bool DebugEnabled { get; set; }
        public bool SmartObjectUse { get; set; }
        public bool RequiresUIXml { get; set; }
        public bool ClientSetCommsSettings { get; set; }
        public string DriverAuthor { get; set; }
        public string DriverName { get; set; }
        public string DriverVersion { get; set; }
        public string DriverDevice { get; set; }
        public string DriverNickname { get; set; }
        public string DriverRevision { get; set; }
    }

    public abstract class AAudioVideoSwitcher : ABaseDevice
    {
        AAudioVideoSwitcherProtocol Switcher { get { return (AAudioVideoSwitcherProtocol)Protocol; } }

        public StandardCommandsSupported StandardCommands { get; set; }
        public DriverSetup DriverSetupValues { get; set; }
        public int Revision { get; set; }
        public bool DeviceUseGenericTransports { get; set; }
        public int SupportedNumberOfScreens { get; set; }
        public int NumberOfFrontPanelSwitchButtons { get; set; }
        public bool PowerEnable { get; set; }
        public bool PowerOffTriggersDisable { get; set; }
        public bool PowerOnTriggersEnable { get; set; }

        public void RouteVideoInput(string inputId, string outputId) { Switcher.RouteVideoInput(inputId, outputId); }

        public void RouteAudioInput(string inputId, string outputId) { Switcher.RouteAudioInput(inputId, outputId); }
    }

    public abstract class AAudioVideoSwitcherProtocol : ABaseDriverProtocol
    {
        protected AAudioVideoSwitcherProtocol(ISerialTransport transport, byte id)
            : base(transport, id) { }

        public bool PowerIsOn { get; set; }

        /// <summary>The driver data.</summary>
        public RootObject RootObject { get { return DriverData; } }

        SwitcherApi Api { get { return DriverData == null || DriverData.Switcher == null ? new SwitcherApi() : DriverData.Switcher; } }

        public AudioVideoExtender GetExtenderById(string id)
        {
            return Api.Inputs.Concat(Api.Outputs).FirstOrDefault(e => e.Id == id);
        }

        public AudioVideoExtender GetExtenderByApiIdentifier(string apiIdentifier)
        {
            return Api.Inputs.Concat(Api.Outputs).FirstOrDefault(e => e.ApiIdentifier == apiIdentifier);
        }

        public virtual void RouteVideoInput(string inputId, string outputId) { Route(Api.RouteVideo, inputId, outputId); }

        public virtual void RouteAudioInput(string inputId, string outputId) { Route(Api.RouteAudio, inputId, outputId); }

        public virtual void PowerOff() { SendStandardCommand(StandardCommandsEnum.PowerOff, CommonCommandGroupType.Power); }

        /// <summary>Sends the data file's route command with the input's and output's ApiIdentifiers filled in.</summary>
        void Route(string command, string inputId, string outputId)
        {
            AudioVideoExtender input = Api.Inputs.FirstOrDefault(e => e.Id == inputId);
            AudioVideoExtender output = Api.Outputs.FirstOrDefault(e => e.Id == outputId);
            if (command == null || input == null || output == null)
            {
                Log(string.Format("Cannot route {0} to {1}: no such input, output or route command in the driver data", inputId, outputId));
                return;
            }
            SendCommand(new CommandSet("Route", command.Replace("{input}", input.ApiIdentifier).Replace("{output}", output.ApiIdentifier),
                CommonCommandGroupType.AudioVideoSwitcher, null, false, CommandPriority.Normal, StandardCommandsEnum.Route));
        }

        /// <summary>Each reply line that matches a route reply of the data file sets that output's source.</summary>
        protected override void ChooseDeconstructMethod(ValidatedRxData response)
        {
            foreach (string line in response.Data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                AudioVideoExtender input, output;
                if (RouteIn(line, Api.VideoRouteReply, out input, out output)) output.VideoSourceExtenderId = input.Id;
                else if (RouteIn(line, Api.AudioRouteReply, out input, out output)) output.AudioSourceExtenderId = input.Id;
                else Log("No route in reply: " + line);
            }
        }

        bool RouteIn(string line, string reply, out AudioVideoExtender input, out AudioVideoExtender output)
        {
            input = output = null;
            if (reply == null) return false;
            string pattern = Regex.Escape(reply).Replace(@"\{input}", "(?<input>.+?)").Replace(@"\{output}", "(?<output>.+?)");
            Match match = Regex.Match(line, "^" + pattern + "$");
            if (!match.Success) return false;
            input = Api.Inputs.FirstOrDefault(e => e.ApiIdentifier == match.Groups["input"].Value);
            output = Api.Outputs.FirstOrDefault(e => e.ApiIdentifier == match.Groups["output"].Value);
            return input != null && output != null;
        }
    }
}

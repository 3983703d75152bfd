/*
 * Speaks the switcher's line-based text protocol. The routing methods build SET DEC commands from
 * extender API identifiers, and PrepareStringThenSend appends CRLF and hands them to the base
 * sender only while the licence manager reports a licence. DataHandler parses replies to record
 * which source each output extender carries. The licence manager is built once, in the
 * constructor, and user attributes feed it an offline key or toggle debug logging.
 */
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Logging;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using System;
using System.Linq;
using Extender = Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;

namespace midaLio
{
    internal sealed class TurtleAvProtocol : AAudioVideoSwitcherProtocol
    {
        private LicenceManager licenceManager;
        /// <summary>
        /// Off by default and set through the Debug user attribute. It gates only LogDebug output;
        /// errors are always logged.
        /// </summary>
        private bool debugMode = false;

        public TurtleAvProtocol(ISerialTransport transport, byte id) : base(transport, id)
        {
            SetupLicenceManager();
        }

        public override void DataHandler(string data)
        {
            if (String.IsNullOrWhiteSpace(data))
            {
                return;
            }

            Logger.LogDebug(debugMode, "TurtleAvProtocol", "DataHandler", "Data received: " + data);

            // One chunk may hold several replies separated by newlines. It is lowercased first, so
            // every match below is made against lowercase text.
            string[] results = data.ToLower().Split('\n');

            // A line is accepted if it splits on spaces into exactly seven words, or into more
            // words with one of them exactly success. The third word is looked up as the output
            // extender, and the first three characters of the seventh word as the source.
            foreach(string result in results)
            {
                if (String.IsNullOrWhiteSpace(result))
                {
                    continue;
                }

                else
                {
                    // Check for error in command
                    if(result.Contains("error"))
                    {
                        // A line containing error anywhere is logged and skipped, even if it
                        // otherwise looks like a success reply.
                        Logger.LogError("TurtleAvProtocol", "DataHandler", "Unable to complete command - " + result);
                        continue;
                    }

                    // Check string packaging
                    string[] words = result.Split(' ');

                    // If correct response
                    if (words.Length == 7 || (words.Length > 7 && words.Contains("success")))
                    {
                        // Get the extender id
                        Extender.AudioVideoExtender extender = GetExtenderByApiIdentifier(words[2]);

                        // Get whichever source we're routing
                        Extender.AudioVideoExtender source = GetExtenderByApiIdentifier(words[6].Substring(0, 3));

                        // If either identifier matches no known extender, the line changes
                        // nothing.
                        if (source != null && extender != null)
                        {
                            // Audio and video are tested separately, so a line that mentions both
                            // updates both routes of the extender.
                            if (result.Contains("audio"))
                            {
                                Logger.LogDebug(debugMode, "TurtleAvProtocol", "DataHandler", "Setting audio input to " + source.Id + " for output " + extender.Id);
                                extender.AudioSourceExtenderId = source.Id;
                            }

                            if (result.Contains("video"))
                            {
                                Logger.LogDebug(debugMode, "TurtleAvProtocol", "DataHandler", "Setting video input to " + source.Id + " for output " + extender.Id);
                                extender.VideoSourceExtenderId = source.Id;
                            }
                        }
                    }
                }
            }
        }

        #region Audio Video Routing.

        /// <summary>
        /// An empty output does nothing. An empty input is sent as the identifier 000 rather than
        /// looked up. Example: an output with identifier 002 and an input with 005 give SET DEC 002
        /// SWITCH 005 AUDIO, and PrepareStringThenSend then adds CRLF.
        /// </summary>
        public override void RouteAudioInput(string audioInput, string audioOutput)
        {
            if(String.IsNullOrWhiteSpace(audioOutput))
            {
                return;
            }

            string input = String.IsNullOrWhiteSpace(audioInput) ? "000" : GetExtenderById(audioInput).ApiIdentifier;
            string output = GetExtenderById(audioOutput).ApiIdentifier;

            string cmd = "SET DEC " + output + " SWITCH " + input + " AUDIO";

            Logger.LogDebug(debugMode, "TurtleAvProtocol", "RouteAudioInput", "Command to send: {0}", cmd);

            // Sent as a non-standard AudioVideoSwitcher command at normal priority, through the
            // licence-gated override below.
            CommandSet commandSet = new CommandSet("RouteAudio", cmd, CommonCommandGroupType.AudioVideoSwitcher, null, true, CommandPriority.Normal, StandardCommandsEnum.NotAStandardCommand);
            PrepareStringThenSend(commandSet);
        }

        /// <summary>
        /// Same as RouteAudioInput, except the command ends with VIDEO.
        /// </summary>
        public override void RouteVideoInput(string videoInput, string videoOutput)
        {
            if (String.IsNullOrWhiteSpace(videoOutput))
            {
                return;
            }

            string input = String.IsNullOrWhiteSpace(videoInput) ? "000" : GetExtenderById(videoInput).ApiIdentifier;
            string output = GetExtenderById(videoOutput).ApiIdentifier;

            string cmd = "SET DEC " + output + " SWITCH " + input + " VIDEO";

            Logger.LogDebug(debugMode, "TurtleAvProtocol", "RouteVideoInput", "Command to send: {0}", cmd);

            CommandSet commandSet = new CommandSet("RouteVideo", cmd, CommonCommandGroupType.AudioVideoSwitcher, null, true, CommandPriority.Normal, StandardCommandsEnum.NotAStandardCommand);
            PrepareStringThenSend(commandSet);
        }

        #endregion

        /// <summary>
        /// Every outgoing command passes through here. When licensed, CRLF is appended before the
        /// base class sends the command. Otherwise the command is dropped, an error is logged, and
        /// true is returned anyway.
        /// </summary>
        protected override bool PrepareStringThenSend(CommandSet cs)
        {
            // Licensing should check that the TurtleAv can run correctly. If true then we can send a command
            if(licenceManager.IsLicensed())
            {
                cs.Command += "\r\n";
                return base.PrepareStringThenSend(cs);
            }

            Logger.LogError("TurtleAvProtocol", "PrepareStringThenSend", "Unable to send command - Licence has expired");
            return true;
        }

        /// <summary>
        /// Builds the licence settings for this product with primary off and alternate on, then
        /// creates the single LicenceManager that PrepareStringThenSend and SetUserAttribute use.
        /// </summary>
        private void SetupLicenceManager()
        {
            var ultaLicenceSettings = new LicenseConfig();

            ultaLicenceSettings.SetApiKey("YOUR_API_KEY");
            ultaLicenceSettings.SetProductName("TurtleAv");
            ultaLicenceSettings.SetSecret("YOUR_SECRET");
            ultaLicenceSettings.SetPrimary(false);
            ultaLicenceSettings.SetAlternate(true);

            licenceManager = new LicenceManager(ultaLicenceSettings);
        }

        /// <summary>
        /// Only the LicKey string attribute is handled: its value goes to the licence manager as an
        /// offline key. Other attributes are ignored.
        /// </summary>
        public override void SetUserAttribute(string attribute, string value)
        {
            if(attribute == "LicKey")
            {
                licenceManager.ApplyOfflineKey(value);
            }
        }

        /// <summary>
        /// Only Debug is handled; it switches this class's LogDebug calls on or off.
        /// </summary>
        public override void SetUserAttribute(string attribute, bool value)
        {
            if(attribute == "Debug")
            {
                debugMode = value;
            }
        }
    }
}

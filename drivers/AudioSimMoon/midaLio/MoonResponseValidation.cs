using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.DeviceTypes.RADAVReceiver;

namespace midaLio
{
    sealed class MoonResponseValidation : ResponseValidation
    {
        private Zenvatix.Oblavo.AudioSimMoonIp.AudioSimMoonProtocol protocol;
        public MoonResponseValidation(DataValidation dataValidation, Zenvatix.Oblavo.AudioSimMoonIp.AudioSimMoonProtocol protocol)
      : base(dataValidation)
        {
            this.DataValidation = dataValidation;
            this.protocol = protocol;
        }

        /// <summary>
        /// This is the entry point for all response strings that do not match commands that the driver provided. This is where
        /// the developer can parse a response that has changed due to user intervention such as using the IR remote to change
        /// power states or volume levels. The base method calls pre-constructed methods that parse either Solicited or
        /// Unsolicited responses. Solicited responses are the result of the driver sending a command to the device. Unsolicited
        /// responses are the result of the user pressing a non-driver command function on the face plate or an IR remote. As long
        /// as the state values are set in the appropriate methods the current state of the volume levels can be accessed from
        /// within a control system.
        /// </summary>
        /// <param name="rx">Received string</param>
        /// <param name="commandGroup">Command group the received string would belong to</param>
        /// <returns></returns>
        public override ValidatedRxData ValidateResponse(string rx, CommonCommandGroupType commandGroup)
        {
            if(rx.Contains('\r'))
            {
                Dictionary<StatusField, string> ret = null;
                try
                {
                    ret = ParseAsUnsolicited(rx);
                }
                catch (FormatException) { }
                catch (ArgumentOutOfRangeException) { }
                if(ret != null)
                {
                    if(ret.ContainsKey(StatusField.Power))
                    {
                        this.protocol.UpdateStatePower(ret[StatusField.Power]);
                    }
                    if (ret.ContainsKey(StatusField.Mute))
                    {
                        this.protocol.UpdateStateMute(ret[StatusField.Mute]);
                    }
                    if (ret.ContainsKey(StatusField.Volume))
                    {
                        this.protocol.UpdateStateVolume(ret[StatusField.Volume]);
                    }
                    if(ret.ContainsKey(StatusField.Input))
                    {
                        this.protocol.UpdateStateSource(ret[StatusField.Input]);
                    }
                    return new ValidatedRxData(true, "") { Ignore = true };
                }
            }
            return base.ValidateResponse(rx, commandGroup); // Otherwise let the base class see if it knows how to handle the response
        }

        private Dictionary<StatusField, string> ParseAsUnsolicited(string rx)
        {
            Dictionary<StatusField, string> ret = new Dictionary<StatusField, string>();
            if (rx[0] != '#' || rx.Length < 3) return null; // If it doesn't start with #, it isn't valid.
            int len = int.Parse(rx.Substring(1, 2), System.Globalization.NumberStyles.HexNumber); // Get length character
            if (rx.Length == (len + 3))
            {
                MoonResponseCode cmdType = (MoonResponseCode)int.Parse(rx.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                switch (cmdType)
                {
                    case MoonResponseCode.Response:
                        ret.Add(StatusField.Volume, rx.Substring(5, 4));
                        ret.Add(StatusField.Input, rx.Substring(11, 2));
                        int sysStat = int.Parse(rx.Substring(15, 2), System.Globalization.NumberStyles.HexNumber);
                        ret.Add(StatusField.Power, (sysStat & 0x01) != 0 ? "ON" : "OFF");
                        ret.Add(StatusField.Mute, (sysStat & 0x02) != 0 ? "ON" : "OFF");
                        break;
                    default:
                        break;
                }
            }
            return ret;
        }
    }
}

using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Pages;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Attributes.Priority;
using Crestron.RAD.Common.ExtensionMethods;
using Crestron.RAD.Common.Config;
using Crestron.RAD.Common.Helpers;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.AcceptsSharedModuleDisplayPage;
using Crestron.RAD.Common.Interfaces.AcceptsSharedModuleStatusDisplayPage;
using Crestron.RAD.Common.Logging;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Zenvatix.SimplSharp.Logging;



namespace Zenvatix.Oblavo.AuroraRxSwitcher
{
public partial class AuroraAvOverIp : AAudioVideoSwitcher, ITcp
{
}

}

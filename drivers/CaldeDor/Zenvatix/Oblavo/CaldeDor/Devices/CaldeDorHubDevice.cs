/*
 * Exposes the communications hub as a paired device whose UI definition and translations are read
 * from a "hub" subfolder. Its only command, "refresh", is handed to a new thread that raises the
 * inherited Command event with a Refresh argument.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharpPro;
using CrestronThread = Crestron.SimplSharpPro.CrestronThread;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Path = Crestron.SimplSharp.CrestronIO.Path;

namespace Zenvatix.Oblavo.CaldeDor.Devices
{
	public class CaldeDorHubDevice : ACaldeDorPairedDevice
	{

		public CaldeDorHubDevice() : base(0)
		{
			SgType = "Communications Hub";
			SgSubType = "n/a";
		}

		protected override string GetUiDefinition(string uiFolderPath)
		{
			return base.GetUiDefinition(Path.Combine(uiFolderPath, "hub"));
		}

		protected override ReadOnlyDictionary<string, string> GetLanguageTranslations(string translationsFolderPath, string culture)
		{
			return base.GetLanguageTranslations(Path.Combine(translationsFolderPath, "hub"), culture);
		}

		protected override IOperationResult DoCommand(string command, string[] parameters)
		{
			switch (command) {

				case "refresh":
					CrestronConsole.PrintLine("Refresh command received");
					// The event is raised on a separate thread, so DoCommand returns Processing
					// without waiting for subscribers to finish.
					CrestronThread.ThreadCallbackFunction cb_refresh = new CrestronThread.ThreadCallbackFunction(OnHubCommand);
					var ev_refresh = new CaldeDorDeviceEventArgs();
					ev_refresh.Cmd = CaldeDorDeviceEventArgs.Command.Refresh;
					new CrestronThread.Thread(cb_refresh, ev_refresh);
					return new OperationResult(OperationResultCode.Processing, "Refresh...");
			}

			// Any other command, including "Refresh" in a different case since the switch is
			// case-sensitive, ends up here.
			return new OperationResult(OperationResultCode.UnknownCommand, "Command undefined");
		}

		private object OnHubCommand(object c)
		{
			var ev = c as CaldeDorDeviceEventArgs;
			// Copying the delegate first keeps an unsubscribe between the null check and the call
			// from invoking null.
			var commandToExecute = Command;
			if (commandToExecute != null) {
				commandToExecute(this, ev);
			}
			return null;
		}
	}
}

using System;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
namespace Zenvatix.Oblavo.CaldeDor.Devices
{
   public abstract class ACaldeDorPairedDevice : AExtensionDevice
   {
      /// <summary>
      /// This handler should be invoked in the subclasses when there is an actionable command 
      /// </summary>
      public EventHandler<CaldeDorDeviceEventArgs> Command;


      private int _sgDeviceId;

      public ACaldeDorPairedDevice(int id)
      {
         // Any integer is accepted as the device id; no range or uniqueness check is made here.
         SgDeviceId = id;
      }

      /// <summary>
      /// The CaldeDor device id identifier.
      /// </summary>
      public int SgDeviceId
      {
         get { return _sgDeviceId; }
         set { _sgDeviceId = value; }
      }

      private string _sgType;

      /// <summary>
      /// The CaldeDor device type.
      /// </summary>
      public string SgType
      {
         get { return _sgType; }
         set { _sgType = value; }
      }

      private string _sgSubType;

      /// <summary>
      /// The CaldeDor device subtype.
      /// </summary>
      public string SgSubType
      {
         get { return _sgSubType; }
         set { _sgSubType = value; }
      }


      public void UpdateConnectionStatus(bool state)
      {
         // Connected is assigned only when the reported state differs, so repeated reports of the
         // same state leave it untouched.
         if (Connected != state)
            Connected = state;
      }
   }

   /// <summary>
   /// Any property left unset keeps its default: Cmd is Refresh and CmdTarget is Shade, because
   /// both are the first enum members (value 0).
   /// </summary>
   public class CaldeDorDeviceEventArgs : EventArgs
   {

      public enum Command
      {
         Refresh,
         Open,
         Stop,
         Close,
         Preset,
         Position,
         PositionDeferred
      }

      public enum Target
      {
         Shade,
         Group
      }

      public CaldeDorDeviceEventArgs()
      {
      }


      private Command _cmd;

      /// <summary>
      /// The command being passed (refresh, open, stop, close, etc.)
      /// </summary>
      public Command Cmd
      {
         get { return _cmd; }
         set { _cmd = value; }
      }

      private Target _cmdTarget;

      /// <summary>
      /// The target of the command (group, shade, etc.)
      /// </summary>
      public Target CmdTarget
      {
         get { return _cmdTarget; }
         set { _cmdTarget = value; }
      }

      private int _deviceId;

      public int DeviceId
      {
         get { return _deviceId; }
         set { _deviceId = value; }
      }

      private int _index;

      public int Index
      {
         get { return _index; }
         set { _index = value; }
      }

      private double _position;

      /// <summary>
      /// No range is enforced on Position; callers must supply values the receiver expects.
      /// </summary>
      public double Position
      {
         get { return _position; }
         set { _position = value; }
      }

   }

}

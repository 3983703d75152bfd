using System;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.DeviceTypes.Display;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.BasicDriver;


namespace midaLio
{
    internal sealed class ProjectorDriver : ADisplayProtocol
    {
        internal LicenceManager licenceManager;

        #region liscence Verification

        public ProjectorDriver(ISerialTransport transport, byte bId)
          : base(transport, bId)
        {
            ResponseValidation = new ResponseValidator(ValidatedData);

            ValidatedData.PowerOnPollingSequence = new[] { StandardCommandsEnum.PowerPoll, StandardCommandsEnum.InputPoll };
            Init();
        }

        /// <summary>
        /// Initialize the licence manager class.
        /// </summary>
        private void Init()
        {
            licenceManager = new LicenceManager("JvcDila", "UCMJVCCCD", "YOUR_API_KEY", false, true);
        }
        #endregion

        /// <summary>
        /// Code to take an established command and prepare it for writing, or abort, if the license is not valid.
        /// </summary>
        /// <param name="commandSet">Message to write</param>
        /// <returns>Boolean to terminate the command if there was an error.</returns>
        protected override bool PrepareStringThenSend(CommandSet commandSet)
        {
            if(licenceManager.IsLicenceValid())
            {
                if(!commandSet.CommandPrepared)
                {
                    commandSet.Command = System.Text.RegularExpressions.Regex.Unescape(commandSet.Command);
                    commandSet.CommandPrepared = true;
                }

                return base.PrepareStringThenSend(commandSet);
            }

            return true;
        }

        /// <summary>
        /// Override for power code, to map the transitional power states to on or off.
        /// </summary>
        /// <param name="data"></param>
        protected override void DeConstructPower(string data)
        {
            // for the JVC, which uses the power answer to signal initialization issues or other things, figure out if we are on or off, then set the data accordingly.
            if(data.Length > 0)
            {
                // warming up is reported as on.
                if(data[0] == '3')
                {
                    data = "1\n";
                }
                else if(data[0] == '2')
                {
                    // cooling down is reported as off.
                    data = "0\n";
                }
            }

            base.DeConstructPower(data);
        }

        #region Methods

        /// <summary>
        /// Set attributes from the .clz, here they are the user editable attributes.
        /// </summary>
        /// <param name="propertyName">Attribute name.  Generally defined in the .clz file.</param>
        /// <param name="value">String attributes.</param>
        public override void SetUserAttribute(string propertyName, string value)
        {
            switch(propertyName)
            {
            case "LicKey":
                // for the offline key need to verify the key that was sent...
                if(!String.IsNullOrEmpty(value))
                {
                    DriverLog.Write(Log, "JvcDila", "SetUserAttribute", "Validating offline licence key", new object[0]);

                    licenceManager.ApplyOfflineKey(value);

                    if(!licenceManager.IsLicenceValid())
                    {
                        DriverLog.Error("JvcDila", "SetUserAttribute", "Offline licence verification failed", new object[0]);
                        return;
                    }
                }
                break;

            case "NetPass":
                (Transport as JvcProjectorTransport).Password = value;
                break;
            }
        }

        /// <summary>
        /// Set attributes from the .clz, here they are the user editable attributes.
        /// </summary>
        /// <param name="propertyName">Attribute name.  Generally defined in the .clz file.</param>
        /// <param name="value">Boolean attributes.</param>
        public override void SetUserAttribute(string propertyName, bool value)
        {
            switch(propertyName)
            {
            case "PassEncrypt":
                (Transport as JvcProjectorTransport).UseHashedPassword = value;
                break;
            }
        }

        /// <summary>
        /// Menu Code.
        /// </summary>
        public override void Menu()
        {
            PrepareStringThenSend(new CommandSet("Menu", "\\u0021\\u0089\\u0001\\u0052\\u0043\\u0037\\u0033\\u0032\\u0045\\u000A",
              CommonCommandGroupType.Other, null, true, CommandPriority.Low, StandardCommandsEnum.Menu));
        }

        /// <summary>
        /// Info.
        /// </summary>
        public override void Info()
        {
            PrepareStringThenSend(new CommandSet("Info", "\\u0021\\u0089\\u0001\\u0052\\u0043\\u0037\\u0033\\u0034\\u0044\\u000A",
              CommonCommandGroupType.Other, null, true, CommandPriority.Low, StandardCommandsEnum.Info));
        }

        /// <summary>
        /// Enter.
        /// </summary>
        public override void Enter()
        {
            PrepareStringThenSend(new CommandSet("Enter", "\\u0021\\u0089\\u0001\\u0052\\u0043\\u0037\\u0033\\u0032\\u0046\\u000A",
              CommonCommandGroupType.Other, null, true, CommandPriority.Low, StandardCommandsEnum.Enter));
        }

        /// <summary>
        /// Call Enter.
        /// </summary>
        public override void Select()
        {
            this.Enter();
        }

        /// <summary>
        /// Arrow directions.
        /// </summary>
        /// <param name="direction">Up, Down, Left, Right.</param>
        public override void ArrowKey(ArrowDirections direction)
        {
            CommandSet cmd = null;

            switch(direction)
            {
            case ArrowDirections.Up:
                cmd = new CommandSet("Up", "\\u0021\\u0089\\u0001\\u0052\\u0043\\u0037\\u0033\\u0030\\u0031\\u000A",
                  CommonCommandGroupType.Other, null, true, CommandPriority.Low, StandardCommandsEnum.ArrowUp);
                break;

            case ArrowDirections.Left:
                cmd = new CommandSet("Left", "\\u0021\\u0089\\u0001\\u0052\\u0043\\u0037\\u0033\\u0033\\u0036\\u000A",
                  CommonCommandGroupType.Other, null, true, CommandPriority.Low, StandardCommandsEnum.ArrowLeft);
                break;

            case ArrowDirections.Right:
                cmd = new CommandSet("Right", "\\u0021\\u0089\\u0001\\u0052\\u0043\\u0037\\u00333\\u0034\\u000A",
                  CommonCommandGroupType.Other, null, true, CommandPriority.Low, StandardCommandsEnum.ArrowRight);
                break;

            case ArrowDirections.Down:
                cmd = new CommandSet("Down", "\\u0021\\u0089\\u0001\\u0052\\u0043\\u0037\\u0033\\u0030\\u0032\\u000A",
                  CommonCommandGroupType.Other, null, true, CommandPriority.Low, StandardCommandsEnum.ArrowDown);
                break;
            }

            if(cmd != null)
            {
                PrepareStringThenSend(cmd);
            }
        }

        /// <summary>
        /// Call ArrowKey().
        /// </summary>
        /// <param name="direction">Arrow direction.</param>
        public override void PressArrowKey(ArrowDirections direction)
        {
            ArrowKey(direction);
        }

        /// <summary>
        /// ReleaseArrowKey() will generally be a NOP.  JVC TCP doesn't release.
        /// </summary>
        public override void ReleaseArrowKey()
        {
            ///no release needed
        }

        /// <summary>
        /// IDisposable implementation to dispose of the license manager.
        /// </summary>
        public override void Dispose()
        {
            if(licenceManager != null)
            {
                licenceManager.Dispose();
                licenceManager = null;
            }

            base.Dispose();
        }
        #endregion
    }
}

using System.Collections.Generic;
using System;
using TalneRio;


namespace FirmwareUpdater
{
    /// <summary>
    /// Commands the DAS with updated firmware files for a particular hardware subsystem.
    /// </summary>
    public class FirmwareUpdateControl
    {

        #region Properties
        public string HardwareSubSystemName { get; set; }
        public string HardwareSubSystemType { get; set; }

        #endregion

        #region Variables
        protected string _DASIPAddress = "127.0.0.1";
        /// <summary>
        /// The command connection is created with the object, before a derived class can swap it
        /// out.
        /// </summary>
        protected ICommandConnection _commandConnection = new NetComCommandConnection();

        #endregion

        /// <summary>
        /// Get the type for the hardware subsystem which is needed before a firmware update can be performed.
        /// </summary>
        public FirmwareUpdateControl(string hwssName)
        {
            // The constructor fails when the connection cannot be made, so an instance always has
            // a known name and type.
            if (!InitializeConnection(hwssName))
            {
                throw new TimeoutException("Can not connect to DAS");
            }
        }

        protected virtual bool InitializeConnection(string hwssName)
        {
            if (!_commandConnection.Connect(_DASIPAddress))
            {
                return false;
            }

            IList<string> response = _commandConnection.SendCommand("-GetHardwareSubSystemInformation " + hwssName);

            // The subsystem type is the second word of the response, and fewer than three words
            // means the subsystem does not exist.
            if (response.Count > 2)
            {
                HardwareSubSystemType = response[1];
            }
            else
            {
                throw new ArgumentException("The HWSS named"+ hwssName + " does not exist.");
            }
            
            HardwareSubSystemName = hwssName;
            return true;
        }
        /// <summary>
        /// Checks that the firmware is meant for the type of this hardware subsystem.
        /// </summary>
        /// <param name="parsedVersion">
        /// The firmware input and output files.
        /// </param>
        public bool StartFirmwareUpdate(FirmwareVersion parsedVersion)
        {
            // Refuses firmware built for another hardware type; the check is exact and
            // case-sensitive.
            if (parsedVersion.HardwareType != HardwareSubSystemType)
            {
                throw new ArgumentException("The firmware located at: " + parsedVersion.FirmwareDirectory + " is for " + parsedVersion.HardwareType + 
                   " and " + HardwareSubSystemName + " is " + HardwareSubSystemType);
            }
            return true;
        }

        public bool SendStartFirmwareUpdateCommand()
        {
            IList<string> response = _commandConnection.SendCommand("-SendBinaryCommand " + HardwareSubSystemName + " 010002F0AA");
            // The first response word is the status, with "0" meaning success; an empty response
            // means the send failed.
            if (response.Count == 0 || response[0] != "0")
            {
                throw new ArgumentException("Failed to send firmware update command to " + HardwareSubSystemName);
            }
            else if (response.Count > 1 && response[1] != "020002F000")
            {
                throw new ArgumentException("Firmware update command failed with the response " + response[1]);
            }
            return true;
        }

    }
}

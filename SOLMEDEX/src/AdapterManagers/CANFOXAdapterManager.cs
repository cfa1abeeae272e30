using System;
using System.Runtime.CompilerServices;
using SOLMEDEX.CustomEventArg;
using SOLMEDEX.APILayers;
using SOLMEDEX.Interfaces;
using SOLMEDEX.Adapters;
using System.Collections.ObjectModel;
using static SOLMEDEX.APILayers.AdapterError;
using static SOLMEDEX.APILayers.CANFoxAPI;

namespace SOLMEDEX.AdapterManagers
{
    /// <summary>
    /// Handles enumerating all the CAN Fox Adapatpers that are plugged into the PC.  Disconnecting, instanting adapters should they be added
    /// and reporting fault conditions back up top the communication Channel which passes the information to the user.
    /// </summary>
    public class CanFoxAdapterManager:CANAdapterManager<CANFox>
    { 
        public override ObservableCollection<CANFox> Devices { get; set; }

        public CanFoxAdapterManager()
        {
            Devices = new ObservableCollection<CANFox>();
        }

        public override void EnumerateChannels()
        {
            RemoveOldDevices();
            AddNewDevices();
        }

        /// <summary>
        /// Only takes every device off the bus. AddNewDevices removes the device when it is gone.
        /// </summary>
        private void RemoveOldDevices()
        {
            foreach (CANFox device in Devices) {
                try { device.OnBus = false; } catch { HandleErrorFound(Error.DEINITIALIZATION); }
            }
        }

        private void AddNewDevices()
        {
            UInt16 Handle = 0;
            CANFoxStatus Stat;
            // Without the driver DLL (a PC with no CANFox driver) the probe fails like a missing
            // adapter does.
            try { Stat = openCANFox((byte)CANFoxDevice.CAN_FOX_DEVICE_ID, (byte)CANFoxID.CANFOX_MODE__EXTENDED, (int)CANFoxEcho.ECHO_OFF, 1000, 1000, "MarlinProConfigTool", "R2", "E2", ref Handle); }
            catch (DllNotFoundException) { Stat = CANFoxStatus.NTCAN_DRIVER_NOT_INSTALLED; }
            // The adapter is opened and closed only to test that it is present. A successful probe
            // adds the one CANFox unless it is listed already; a failed one removes it.
            if (Stat == 0)
            {
                if (Devices.Count == 0) { Devices.Add(new CANFox()); }

                Stat = closeCANFox(Handle);
                OnDevicesChanged(this, new EventArgs());

                // A failed close is reported only after the device has already been added and
                // announced.
                if (Stat != 0) { HandleErrorFound(Error.INITIALIZATION); return; }
            }
            else { Devices.Clear(); HandleErrorFound(Error.INITIALIZATION); }
        }
      
    }
}

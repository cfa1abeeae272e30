using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SOLMEDEX.CustomEventArg;
using SOLMEDEX.APILayers;
using SOLMEDEX.Interfaces;
using SOLMEDEX.Adapters;
using System.Collections.ObjectModel;
using static SOLMEDEX.APILayers.KvaserBasics;
using static SOLMEDEX.APILayers.AdapterError;
using Kvaser.CanLib;

namespace SOLMEDEX.AdapterManagers
{
    public class KvaserAdapterManager : CANAdapterManager<Adapters.Kvaser>
    {
        public override ObservableCollection<Adapters.Kvaser> Devices { get; set; }

        /// <summary>
        /// Only these hardware types become adapters. Channels of any other type still count as
        /// connected when old devices are removed.
        /// </summary>
        public ObservableCollection<KvaserHWType> SUPPORTED_KVASER_HW_TYPES = new ObservableCollection<KvaserHWType>() { KvaserHWType.LEAF, KvaserHWType.LEAF2};

        /// <summary>
        /// Adapter class to interface wit the Kvaser devices in the LORRIRIA ECU Flashing and development platform.  
        /// </summary>
        public KvaserAdapterManager()
        {
            Initialize();
        }

        /// <summary>
        /// Runs on the finalizer thread at an unknown time and unloads the library for the whole
        /// process, including other managers.
        /// </summary>
        ~KvaserAdapterManager()
        {
            DeInitialize();
        }

        /// <summary>
        /// Version of the installed Kvaser Device driver.  When the constructor is called the driver will check to ensure proper 
        /// driver version is installed and an error will propigate to the communication channel level if there are none and the driver returns 0.0.0
        /// as the version.
        /// </summary>
        public Version DriverVersion { get; set; }

        /// <summary>
        /// Initializes the Kvaser Driver and gets the version.  If an error occurs an error will be reported.
        /// </summary>
        public void Initialize()
        {
            Canlib.canInitializeLibrary();
            short version = Canlib.canGetVersion();
            // The driver version comes packed in one short, with the major number in the high
            // byte. For example 0x0508 gives version 5.8.
            DriverVersion = new Version(((version & 0xFF00) >> 8), version & 0xFF);

            // A reported 0.0 is treated as the driver being absent.
            if (DriverVersion.Major == 0 && DriverVersion.Minor == 0)
                HandleErrorFound(Error.DRIVER_ERROR);
            Devices = new ObservableCollection<Adapters.Kvaser>();
        }

        /// <summary>
        /// Deinitializes the Kvaser driver.
        /// </summary>
        public void DeInitialize()
        {
            Canlib.canUnloadLibrary();
        }


        /// <summary>
        /// Enumerates the Kvaser Devices that are plugged into the PC.  Will remove the old ones and add any new ones
        /// </summary>
        public override void EnumerateChannels()
        {
            // Called again before every enumeration so that adapters plugged in after start up
            // become visible.
            Canlib.canInitializeLibrary();
            AddRemoveDevices();
        }

        private void AddRemoveDevices()
        {
            Int32 channelCount = 0;
            object devType = null;
            object serNumObj = null;
            List<int> channels = new List<int>();
            Adapters.Kvaser tstDev;
            ObservableCollection<int> ConnectedSerNums = new ObservableCollection<int>();

            if (Canlib.canEnumHardwareEx(out channelCount) != Canlib.canStatus.canOK)
                { HandleErrorFound(Error.DRIVER_ERROR); }
            // If enumeration fails, channelCount stays 0 and the loop is skipped.
            for (int i = 0; i < channelCount; i++)
            {
                if (Canlib.canGetChannelData(i, Canlib.canCHANNELDATA_CARD_TYPE, out devType) != Canlib.canStatus.canOK)
                    { HandleErrorFound(Error.DRIVER_ERROR); }
                if (devType != null)
                    { channels.Add(i); }
            }
            foreach(int i in channels)
            {
                if (Canlib.canGetChannelData(i, Canlib.canCHANNELDATA_CARD_TYPE, out devType) != Canlib.canStatus.canOK)
                    { HandleErrorFound(Error.DRIVER_ERROR); }
                if (Canlib.canGetChannelData(i, Canlib.canCHANNELDATA_CARD_SERIAL_NO, out serNumObj) != Canlib.canStatus.canOK)
                    { HandleErrorFound(Error.DRIVER_ERROR); }
                int SerNum = Convert.ToInt32(serNumObj);
                // A serial number that fails to read stays null, and Convert.ToInt32 turns null
                // into 0.
                KvaserHWType DevType = (KvaserHWType)devType;
                ConnectedSerNums.Add(SerNum);
                if (SUPPORTED_KVASER_HW_TYPES.Contains(DevType))
                {
                    // Virtual channels are never matched by serial number, so each enumeration
                    // adds them again.
                    if (DevType != KvaserHWType.VIRTUAL)
                    { tstDev = Devices.Where(S => S.SerialNumber == SerNum).FirstOrDefault(); }
                    else
                    { tstDev = null; }
                    if (tstDev == null)
                    {
                        this.Devices.Add(new Adapters.Kvaser() { ChannelNum = i, HWType = DevType, SerialNumber = SerNum });
                        OnDevicesChanged(this, new EventArgs());
                    }
                    // A known adapter takes its channel's index now, which shifts when another
                    // adapter is unplugged.
                    else
                    { tstDev.ChannelNum = i; }
                }

            }
            RemoveOldDevices(ConnectedSerNums);
        }

        private void RemoveOldDevices(ObservableCollection<int> ConnectedSerNums)
        {
            // i is stepped back after each removal so the element that shifted into slot i is
            // still checked.
            for (int i = 0; i < Devices.Count; i++) {
                if (!ConnectedSerNums.Contains(Devices[i].SerialNumber))
                {
                    Devices.Remove(Devices[i]);
                    OnDevicesChanged(this, new EventArgs());
                    i--;
                }
            }
        }
    }
}

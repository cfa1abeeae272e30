/*
 * Keeps Devices in step with the channels PCANBasic reports as attached. EnumerateChannels adds
 * before it removes, and each step queries the attached channel count and then the channel
 * information array on its own. An add or removal raises DevicesChanged once per device. A failed
 * query raises INITIALIZATION and returns, which leaves Devices as it was for that step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SOLMEDEX.CustomEventArg;
using SOLMEDEX.APILayers;
using SOLMEDEX.Interfaces;
using SOLMEDEX.Adapters;
using System.Collections.ObjectModel;
using static SOLMEDEX.APILayers.AdapterError;
using static Peak.Can.Basic.PCANBasic;
using Peak.Can.Basic;

namespace SOLMEDEX.AdapterManagers
{
    /// <summary>
    /// Adapter class to interface wit the PEAK can dongle devices in the LORRIRIA ECU Flashing and development platform.  
    /// </summary>
    public class PCANAdapterManager:CANAdapterManager<PCAN>
    {
        public override ObservableCollection<PCAN> Devices { get; set; }

        public PCANAdapterManager()
        {
            Devices = new ObservableCollection<PCAN>();
        }

        public override void EnumerateChannels()
        {
            // Because the add step runs first, a newly attached channel is in Devices before the
            // removal check runs against the second query.
            AddNewDevices();
            RemoveOldDevices();
        }

        private void RemoveOldDevices()
        {
            UInt32 iBuffer;
            TPCANStatus stsResult;

            // Gets the number of channels with Plug&Play capabilities
            // 
            stsResult = PCANBasic.GetValue(0, TPCANParameter.PCAN_ATTACHED_CHANNELS_COUNT, out iBuffer, sizeof(UInt32));
            // Returning here skips the removal pass, so unplugged devices stay listed until a
            // later enumeration succeeds.
            if(stsResult != TPCANStatus.PCAN_ERROR_OK)
            { HandleErrorFound(Error.INITIALIZATION); return; }

                // Gets the information of the attached devices...
                //
                TPCANChannelInformation[] info = new TPCANChannelInformation[iBuffer];

                // ... and get the available and in use channels details
                //
                stsResult = PCANBasic.GetValue(0, TPCANParameter.PCAN_ATTACHED_CHANNELS, info);
                if (stsResult != TPCANStatus.PCAN_ERROR_OK)
                { HandleErrorFound(Error.INITIALIZATION); return; }


                // After a removal, i-- makes the next pass test the device that shifted into index
                // i, so none is skipped.
                for (int i = 0; i < Devices.Count; i++)
                {
                    // The info entries are structs, so with no matching handle FirstOrDefault
                    // returns a default entry whose device_name is null. For example, with Devices
                    // holding handles 0x51 and 0x52 and info listing only 0x51, the device for
                    // 0x52 is removed.
                    if (info.Where(s => s.channel_handle == Devices[i].Handle).FirstOrDefault().device_name == null) {
                        Devices.Remove(Devices[i]);
                        OnDevicesChanged(this, new EventArgs());
                        i--;
                    }
                }
            
        }

        private void AddNewDevices()
        {
            UInt32 iBuffer;
            TPCANStatus stsResult;
            stsResult = PCANBasic.GetValue(0, TPCANParameter.PCAN_ATTACHED_CHANNELS_COUNT, out iBuffer, sizeof(UInt32));
            if (stsResult != TPCANStatus.PCAN_ERROR_OK)
            { HandleErrorFound(Error.INITIALIZATION); return;}
                TPCANChannelInformation[] info = new TPCANChannelInformation[iBuffer];

                // ... and get the available and in use channels details
                //
                stsResult = PCANBasic.GetValue(0, TPCANParameter.PCAN_ATTACHED_CHANNELS, info);

                if (stsResult != TPCANStatus.PCAN_ERROR_OK) { HandleErrorFound(Error.INITIALIZATION);return;}

                foreach(TPCANChannelInformation channel in info)
                {
                    // Only handles not yet in Devices are considered, so repeated enumerations add
                    // no duplicates.
                    if (Devices.Where(s => s.Handle == channel.channel_handle).FirstOrDefault() == null)
                    {
                        // Check if hardware is free
                        if ((channel.channel_condition & PCAN_CHANNEL_AVAILABLE) == PCAN_CHANNEL_AVAILABLE)
                        {
                            Devices.Add(new PCAN(channel.channel_handle));
                            OnDevicesChanged(this, new System.EventArgs());
                        }
                        // The channel is already occupied
                        //
                        else if ((channel.channel_condition & PCAN_CHANNEL_OCCUPIED) == PCAN_CHANNEL_OCCUPIED)
                        {
                            // An occupied channel is listed as well as a free one; a channel with
                            // neither flag set is skipped.
                            Devices.Add(new PCAN(channel.channel_handle));
                            OnDevicesChanged(this,new System.EventArgs());
                        }
                    }
                }
            
        }
    }

}

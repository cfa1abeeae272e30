/*
 * Wraps the ntcan.dll calls for serial number, open, write and read, and converts between J1939Msg
 * and the driver's 13-byte frame buffer. Both directions use one layout: bytes 0 to 3 hold the
 * identifier least significant byte first, byte 4 the length, and bytes 5 to 12 up to eight data
 * bytes. Handles are passed to the driver unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using SOLMEDEX.Interfaces;

namespace SOLMEDEX.APILayers
{
    public static partial class CANFoxAPI
    {

        [DllImport("ntcan.dll")]
        private static extern CANFoxStatus canGetSerialNumber(UInt16 handle, out UInt32 p_serial_number);
        public static CANFoxStatus GetCANFoxSerialNumber(UInt16 handle, out UInt32 p_serial_number) { return canGetSerialNumber(handle, out p_serial_number); }


        /* Open a CanFox device for operation
        */
        [DllImport("ntcan.dll")]
        private static extern CANFoxStatus canOpen(byte device_id,
                                      byte mode,
                                      UInt32 transmit_queue_size,
                                      UInt32 receive_queue_size,
                                      UInt32 transmit_timeout,
                                      UInt32 receive_timeout,
                                      out UInt16 handle);
        public static CANFoxStatus opencanFox(byte device_id, byte mode, UInt32 transmit_queue_size, UInt32 receive_queue_size, UInt32 transmit_timeout, UInt32 receive_timeout, out UInt16 handle)
        {
            return canOpen(device_id, mode, transmit_queue_size, receive_queue_size, transmit_timeout, receive_timeout, out handle);
        }
               
        // The device is opened and closed through SIECA132's openCANFox and closeCANFox
        // (CANFoxAPI.cs), the same driver the CANFox adapter uses.

        [DllImport("ntcan.dll")]
        private static extern CANFoxStatus canWrite(UInt16 handle, byte[] msg, ref Int32 count, byte[] timestamp);
        public static CANFoxStatus writeCANFox(UInt16 handle, J1939Msg msg, ref Int32 count, byte[] timestamp)
        {
            byte[] msgArr = new byte[13];

            for (int i = 0;i < 4; i++)
            {
                // ORing with zero leaves the identifier as it is; shifting right by 8·i and
                // truncating to a byte picks byte i, so 0x18FEEB00 is stored as 00 EB FE 18.
                msgArr[i] = (byte)((0x00000000 | (msg.CANID)) >> (i * 8));
            }

            msgArr[4] = (byte)msg.Payload.Count;
            // Math.Min stops the copy at eight bytes, so index 12 is the last one written; a
            // shorter payload leaves the rest of the buffer zero.
            for (int i = 5; i < 5 + Math.Min(msg.Payload.Count, 8); i++)
            {
                msgArr[i] = msg.Payload[i - 5];
            }

            return canWrite(handle, msgArr, ref count, timestamp);
        }


        [DllImport("ntcan.dll")]
        private static extern CANFoxStatus canRead(UInt16 handle,
                             byte[] msg,
                             ref UInt32 count,
                             out CANFoxTimestamp p_timestamp);


        public static CANFoxStatus readCANFox(UInt16 handle, ref UInt32 count, out J1939Msg msg, out CANFoxTimestamp p_timestamp)
        {
            byte[] tempMsg = new byte[13];
            // The driver's status is returned as given, and the message below is decoded from the
            // buffer whatever that status is, so callers must check the status before using the
            // message.
            var res = canRead(handle, tempMsg,ref count, out p_timestamp);
            
            int id = 0;
            for (int i = 0; i < 4; i++)
            {
                // Rebuilds the identifier from bytes 0 to 3, least significant first, so 00 EB FE
                // 18 gives 0x18FEEB00; the shifted bytes never overlap, so the addition acts as an
                // OR, and the cast to uint keeps bit 31.
                id += tempMsg[i] << (i * 8);
            }

            byte len = tempMsg[4];
            // The range 5..13 always copies eight bytes, so Payload holds eight entries while
            // DataLength carries the length the driver reported.
            ObservableCollection<byte> data = new ObservableCollection<byte>(tempMsg[5..13]);
            msg = new J1939Msg();
            msg.CANID = (uint)id;
            msg.DataLength = len;
            msg.Payload = data;

            return res;
        
        }
    }
}

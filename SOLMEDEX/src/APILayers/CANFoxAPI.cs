/*
 * Declares the managed side of the SIECA132.dll CAN driver: marshaled layouts for a frame and for
 * interface status, P/Invoke entry points for opening, configuring, reading, writing and closing a
 * device, and a helper that turns a DLC into a byte count. Most calls take the ushort handle that
 * openCANFox writes through its ref argument and return a CANFoxStatus. Callers therefore open
 * first, pass that handle to the other calls and close it last.
 */
using System.Runtime.InteropServices;

namespace SOLMEDEX.APILayers
{
    /// <summary>
    /// Sequential layout means the backing fields of these auto-properties and the data array are
    /// marshaled in declaration order, so reordering members changes what the driver reads and
    /// writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CANFoxMsg
    {
        public int int_id { readonly get; set; }
        public byte by_len { readonly get; set; }
        public byte by_msg_lost { readonly get; set; }
        public byte by_extended { readonly get; set; }
        public byte by_remote { readonly get; set; }
        /// <summary>
        /// Marshaled inline as exactly eight bytes, so a frame in this layout carries at most eight
        /// data bytes; by_len says how many of them are in use.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] aby_data;
        /// <summary>
        /// Driver timestamp; the adapter class stamps received messages with host time instead and
        /// never reads this field.
        /// </summary>
        public uint uint_tstamp { readonly get; set; }
    }

    /// <summary>
    /// Declared as a class rather than a struct, so getCANFoxStatus receives a reference to one
    /// caller-created instance; field order and widths must line up with the driver's status block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class CAN_IF_STATUS
    {
        public ushort w_hw_rev;
        public ushort w_fw_rev;
        public ushort w_drv_rev;
        public ushort w_dll_rev;
        public uint ui_board_status;
        public byte by_board_id;
        public ushort w_busoffctr;
        public ushort w_errorflag;
        public ushort w_errorframectr;
        public ushort w_netctr;
        public ushort w_baud;
        public uint ui_epld_rev;

    }

    public static partial class CANFoxAPI
    {

        //global CANFox function
        [DllImport("SIECA132.dll", EntryPoint = "canOpen")]
        public static extern CANFoxStatus openCANFox(int l_netnumber, int l_mode, int l_echoon,
                                        int l_txtimeout, int l_rxtimeout,
                                        string c_Applicationname, string c_ReceiverEvent, string c_ErrorEvent,
                                        [MarshalAs(UnmanagedType.U2)] ref ushort handle);
        [DllImport("SIECA132.dll", EntryPoint = "canOpenSH")]
        public static extern CANFoxStatus openSHCANFox(int l_netnumber, int l_mode, int l_echoon,
                                       int l_txtimeout, int l_rxtimeout,
                                       string c_Applicationname, string c_ReceiverEvent, string c_ErrorEvent,
                                       [MarshalAs(UnmanagedType.U2)] ref ushort handle);
        [DllImport("SIECA132.dll", EntryPoint = "canClose")]
        public static extern CANFoxStatus closeCANFox([MarshalAs(UnmanagedType.U2)] ushort handle);

        //global CAN function
        [DllImport("SIECA132.dll", EntryPoint = "canSetBaudrate")]
        public static extern CANFoxStatus setBaudRateCANFox([MarshalAs(UnmanagedType.U2)] ushort handle, int baud);
        /// <summary>
        /// Unlike setBaudRateCANFox, this takes the handle by ref.
        /// </summary>
        [DllImport("SIECA132.dll", EntryPoint = "canSetBaudrateForce")]
        public static extern CANFoxStatus setBaudRateForceCANFox([MarshalAs(UnmanagedType.U2)] ref ushort handle, int baud);
        [DllImport("SIECA132.dll", EntryPoint = "canSetFilterMode")]
        public static extern CANFoxStatus setFilterMode([MarshalAs(UnmanagedType.U2)] ushort handle, T_FILTER_MODE t_fMode);
        [DllImport("SIECA132.dll", EntryPoint = "canIdAdd")]
        public static extern CANFoxStatus addCanId([MarshalAs(UnmanagedType.U2)] ushort handle, int canId);
        [DllImport("SIECA132.dll", EntryPoint = "canStatus")]
        public static extern CANFoxStatus getCANFoxStatus([MarshalAs(UnmanagedType.U2)] ushort handle, CAN_IF_STATUS canSts);
        /// <summary>
        /// Takes no handle; both 64-bit times come back through the ref arguments.
        /// </summary>
        [DllImport("SIECA132.dll", EntryPoint = "canGetSystemTime")]
        public static extern CANFoxStatus getCANFoxSystemTime(ref ulong pul64CurrSysTime, ref ulong pul64StartSysTime);

        [DllImport("SIECA132.dll", EntryPoint = "canGetSyncTimer")]
        public static extern CANFoxStatus getCANFoxSyncTimer([MarshalAs(UnmanagedType.U2)] ushort handle, out uint timer, out ulong perfCounter);

        [DllImport("SIECA132.dll", EntryPoint = "canGetDeviceTimestampBase")]
        public static extern CANFoxStatus getCANFoxDeviceTimestampBase([MarshalAs(UnmanagedType.U4)] uint netnr, int tsBase);

        //CAN read functions
        [DllImport("SIECA132.dll", EntryPoint = "canRead")]
        public static extern CANFoxStatus readCANFox([MarshalAs(UnmanagedType.U2)] ushort handle, ref CANFoxMsg canFoxMsg,
                                   ref int len);
        /// <summary>
        /// Same signature as readCANFox; the adapter polls with this one and treats
        /// NTCAN_RX_TIMEOUT as no frame available.
        /// </summary>
        [DllImport("SIECA132.dll", EntryPoint = "canReadNoWait")]
        public static extern CANFoxStatus readCANFoxNoWait([MarshalAs(UnmanagedType.U2)] ushort handle, ref CANFoxMsg canFoxMsg,
                                       ref int len);

        //CAN write functions
        [DllImport("SIECA132.dll", EntryPoint = "canConfirmedTransmit")]
        public static extern CANFoxStatus txCANFoxConfirmed([MarshalAs(UnmanagedType.U2)] ref ushort handle, ref CANFoxMsg canFoxMsg,
                                   ref int int_len);
        /// <summary>
        /// len is passed by ref alongside the message; the adapter passes 1 for its single-element
        /// message array.
        /// </summary>
        [DllImport("SIECA132.dll", EntryPoint = "canSend")]
        public static extern CANFoxStatus txCANFoxMsg([MarshalAs(UnmanagedType.U2)] ushort handle, ref CANFoxMsg canFoxMsg,
                                   ref int int_len);

        //CANFox specific functions
        [DllImport("SIECA132.dll", EntryPoint = "canGetHWSerialNumber")]
        public static extern CANFoxStatus getCANFoxSN([MarshalAs(UnmanagedType.U2)] ushort handle, ref uint snHi, ref uint snLo);

        //helpers
        public static int GetLengthFromDLC(int dlc, bool isSTD)
        {
            // DLCs 0 to 8 are byte counts as they stand, and a negative value also returns here
            // unchanged. Above 8, a standard frame (isSTD true) is capped at 8 bytes. Otherwise
            // the switch applies the CAN FD length table, so dlc 13 gives 32 and dlc 15 gives 64.
            // A value above 15 falls to default and comes back unchanged.
            if (dlc <= 8)
            {
                return dlc;
            }

            if (isSTD)
            {
                return 8;
            }

            switch (dlc)
            {
                case 9:
                    return 12;
                case 10:
                    return 16;
                case 11:
                    return 20;
                case 12:
                    return 24;
                case 13:
                    return 32;
                case 14:
                    return 48;
                case 15:
                    return 64;

                default:
                    return dlc;
            }
        }
    }
}

using System;
using System.Linq;
using SOLMEDEX.Interfaces;

namespace SOLMEDEX.APILayers
{
    /// <summary>
    /// Enum for the CANODE_ID.  This is the only supported ID for the Marltin Pro Tool
    /// </summary>
    public enum CANFoxID : byte
    {
        CANFOX_MODE__STANDARD = 0x01,
        CANFOX_MODE__EXTENDED = 0x02,
    }

    /// <summary>
    /// Struct for the timestamp that is passed back in the CANMsg component of the CANFox object returned by the read.
    /// </summary>
    public struct CANFoxTimestamp {
        public UInt32 millis;
        public UInt16 millis_overflow;
        public UInt16 micros;
    };
    /// <summary>
    /// Enum for the baudrate of the canfox.
    /// </summary>
    public enum CANFoxBaudrate : byte
    {
        _1M = 0x01,
        _500K = 0x02,
        _250K = 0x03,
        _125K = 0x04,
        _100K = 0x05,
    }
    /// <summary>
    /// Enum for the echo mode.
    /// </summary>
    public enum CANFoxEcho
    {
        ECHO_OFF = 0,
        ECHO_ON = 1,
    }
    /// <summary>
    /// Enum for the mode that the adapter is opened in.
    /// </summary>
    public enum CANFoxMode
    {
        ERROR_FRAME_AS_CAN_FRAME = 0x01,
        ERROR_EVENT_IF_SW_BUF_OVERFLOW = 0x02
    }

    /// <summary>
    /// Device ID for the CAN FOX dongle.
    /// </summary>
    public enum CANFoxDevice : byte
    {
        CAN_FOX_NONE = 0,
        CAN_FOX_DEVICE_ID = 0x69
    }

    /// <summary>
    /// Response frame for the can fox status.
    /// </summary>
    /// //https://www.esd-electronics.com/Blog/index.php/can-api-error-codes
    //https://www.esd-electronics.com/library/docs/canusb/frameworks/nativedoc/group__nativedocT.code.html
    [Flags]
    public enum CANFoxStatus : int
    {
    NTCAN_SUCCESS = 0,
    NTCAN_RX_TIMEOUT = -1,
    NTCAN_TX_TIMEOUT = -2,
    NTCAN_CONTR_BUSOFF = -3,
    NTCAN_NO_ID_ENABLED = -4,
    NTCAN_ID_ALREADY_ENABLED = -5,
    NTCAN_ID_NOT_ENABLED = -6,
    NTCAN_INVALID_PARAMETER = -7,
    NTCAN_INVALID_HANDLE = -8,
    NTCAN_TOO_MANY_HANDLES = -9,
    NTCAN_INIT_ERROR = -10,
    NTCAN_RESET_ERROR = -11,
    NTCAN_DRIVER_ERROR = -12,
    NTCAN_DLL_ALREADY_INIT = -13,
    NTCAN_CHANNEL_NOT_INITIALIZED = -14,
    NTCAN_TX_ERROR = -15,
    NTCAN_NO_SHAREDMEMORY = -16,
    NTCAN_HARDWARE_NOT_FOUND = -17,
    NTCAN_INVALID_NETNUMBER = -18,
    NTCAN_TOO_MANY_J2534_RANGES = -19,
    NTCAN_TOO_MANY_J2534_2_FILTERS = -20,
    NTCAN_DRIVER_NOT_INSTALLED = -21,
    NTCAN_NO_OWNER_RIGHTS = -22,
    NTCAN_FIRMWARE_TOO_OLD = -23,
    NTCAN_FIRMWARE_UNSUPPORTED = -24,
    NTCAN_FIRMWAREUPDATE_FAILED = -25,
    NTCAN_HARDWARE_NOT_SUPPORTED = -26,
    NTCAN_FILE_NOT_FOUND = -27,
    NTCAN_DEVICE_INFO_NOTAVAILABLE = -100,
    NTCAN_DEVICE_NOHW_ADDRESS = -101,
    NTCAN_NO_INTERRUPT_EVENT = -102,
    NTCAN_NO_INTERRUPT_EVENT_SET = -103,
    NTCAN_GET_MUTEX_FAILED = -104,
    NTCAN_NO_SHARED_MEMORY = -105,
    NTCAN_NET_NOT_AVAILABLE = -106,
    NTCAN_SETBAUDRATE_TIMEOUT = -107,
    NTCAN_EXE_ALREADYSTARTED = -108,
    NTCAN_NOTABLE_TOCREATE_SHAREDMEMORY = -109,
    NTCAN_HARDWARE_IN_USE = -110,
    NTCAN_API_NOT_RUNNING = -111,
    NTCAN_CHANNEL_CURR_NOT_AVAILABLE = -112,
    NTCAN_BUFFER_TOO_SMALL = -113,
    NTCAN_TOO_MANY_BRIDGE_FILTER = -114,
    NTCAN_TOO_MANY_APPLICATIONS = -201,
    NTCAN_HARDWARENOTACTIVE = -200,
    NTCAN_FLUSH_TIMEOUT = -202,
    NTCAN_NOT_POSSIBLE = -300,
    NTCAN_SWITCH_COMMUNICATION_ERROR = -10001,
    NTCAN_SWITCH_DLL_NOT_AVAILABLE = -10002,
    NTCAN_SWITCH_VERSION_NOT_INSTALLED = -10003,
    NTCAN_SWITCH_COULD_NOT_COPY_DEFAULT = -10004,
    NTCAN_SWITCH_START_SERVICE_FAILED = -10005,
    NTCAN_SWITCH_DETECT_VERSION_FAILED = -10006,
    NTCAN_SWITCH_OTHER_VERSION_IN_USE = -10007,
    NTCAN_SWITCH_SYNCHRONIZATION_ERROR = -10008,
    NTCAN_NOSUCCESS = -65536,
    }

    /// <summary>
    /// Enum for the T_FILTER_MODE.  Only supported entry is filterMode_standard.  If you use anything from J2534 it will not work in this system
    /// </summary>
    public enum T_FILTER_MODE
    {
        filterMode_standard,
        filterMode_j2534,
        filterMode_extended,
        filterMode_j2534_2,
        filterMode_nofilter
    }

    public static class HexStringHelper
    {
        public static byte[] StringToByteArray(String hex)
        {
            // Reads pairs of hex digits. "0A1F" gives {0x0A, 0x1F}. An odd length throws on the
            // last single character.
            int numChars = hex.Length;
            byte[] bytes = new byte[numChars / 2];
            for (int i = 0; i < numChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
    }
}

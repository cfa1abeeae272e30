/*
 * Translates between the project's J1939Helper baud rates and message flags and the Kvaser CANlib
 * constants, in both directions. The two baud converters are inverses for the four rates they
 * list, and both fall back to 250k for anything else.
 */
using Kvaser.CanLib;

namespace SOLMEDEX.APILayers
{
    public static partial class KvaserBasics
    {
        /// <summary>
        /// Numeric hardware type codes. Several names share a value, for example IRIS and BLACKBIRD
        /// are both 58, so a value turned back into a name with Enum.GetName cannot tell them
        /// apart.
        /// </summary>
        public enum KvaserHWType : uint
        {
            USBCAN_II = 42,
            USBCAN = 11,
            LAPCAN = 2,
            VIRTUAL = 1,
            SIMULATED = 44,
            ACQUISITOR = 46,
            NONE = 0,
            LEAF = 48,
            PC104_PLUS = 50,
            BAGEL = 64,
            EAGLE = 62,
            IRIS = 58,
            PCCAN = 8,
            PCICAN_II = 40,
            PCICAN = 9,
            CANPARI = 3,
            MINIHYDRA = 62,
            MEMORATOR_LIGHT = 60,
            BLACKBIRD = 58,
            USBCAN_PRO = 56,
            MEMORATOR_PRO = 54,
            MEMORATOR_II = 54,
            CANLINHYBRID = 84,
            MEMORATOR_V2 = 82,
            LEAF2 = 80,
            MEMORATOR_PRO2 = 78,
            PCIE_V2 = 76,
            USBCAN_PRO2 = 74,
            USBCAN_LIGHT = 72,
            USBCAN_KLINE = 68,
            MINIPCIE = 66,
            BLACKBIRD_V2 = 64,
            DINRAIL = 86,
            ETHERCAN = 70,
            PCICANX_II = 52,
        }

        /// <summary>
        /// Matches on CANlib bitrate constants; any value outside the four listed, including other
        /// canBITRATE_ constants, maps to BAUD_250k rather than failing.
        /// </summary>
        public static J1939Helper.BaudRate GetSTDBaudFromKvaserBaud(int KvsrBaud)
        {
            switch (KvsrBaud)
            {
                case Canlib.canBITRATE_125K: return J1939Helper.BaudRate.BAUD_125K;
                case Canlib.canBITRATE_250K: return J1939Helper.BaudRate.BAUD_250k;
                case Canlib.canBITRATE_500K: return J1939Helper.BaudRate.BAUD_500k;
                case Canlib.canBITRATE_1M: return J1939Helper.BaudRate.BAUD_1M;
                default: return J1939Helper.BaudRate.BAUD_250k;
            }
        }
        /// <summary>
        /// A BaudRate outside the four cases yields canBITRATE_250K.
        /// </summary>
        public static int GetKvaserBaudFromSTDBaud(J1939Helper.BaudRate STDBaud)
        {
            switch (STDBaud)
            {
                case J1939Helper.BaudRate.BAUD_125K: return Canlib.canBITRATE_125K;
                case J1939Helper.BaudRate.BAUD_250k: return Canlib.canBITRATE_250K;
                case J1939Helper.BaudRate.BAUD_500k: return Canlib.canBITRATE_500K;
                case J1939Helper.BaudRate.BAUD_1M: return Canlib.canBITRATE_1M;
                default: return Canlib.canBITRATE_250K;
            }
        }

        /// <summary>
        /// Returns exactly one of canMSG_EXT or canMSG_STD, and the result never carries
        /// canMSG_RTR.
        /// </summary>
        public static int ConvertSTDMessageTypeToKvaserMessageType(bool isExtended)
        {
            //send with/without ID types but leave remote types off
            if (isExtended)
            {
                return Canlib.canMSG_EXT;
            }

            return Canlib.canMSG_STD;
        }
    }
}

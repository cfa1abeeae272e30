using System;
using System.Linq;
using System.Text;
using SOLMEDEX;

/// <summary>
/// Static Class to do the required bit shifting operations to get all the message fields into the 29bit J1939 id.
/// Also consolidates the packet id translation to speed up the program tool.  
/// </summary>
public static class J1939Helper
{
    private  const UInt32 STD = 11;
    private const UInt32 EXT = 29;

    /// <summary>
    /// The shift is 2 × 16 - 11 = 21, leaving the 11-bit value 0x7FF.
    /// </summary>
    public static UInt32 MASK_STD = UInt32.MaxValue >> (sizeof(ushort) * 8 * 2 - (int)STD);
    public static UInt32 MASK_EXT = 0xFFFFFFFF;

    /// <summary>
    /// Used to convert an int to a byte array.  Use this instead of bitconverter, since beetconverter discards the bytes that are 0 at the 
    /// end of the array.  This cannot be good, its not valid when a payload only needs 1,2,or 4 bytes is used with the intel convention.  This
    /// means the packet is truncated and therefor the next packet is incorrect by 1,2, or 3 bytes thus kicking the message out of frame causing the
    /// processor to ignore all subsequent messages until the proper multimessage has been parsed out successfully.
    /// </summary>
    /// <param name="value">The value to be converted.</param>
    /// <returns>An array of bytes that represent U32 value converted into a byte array</returns>
    public static byte[] Int32ToByteArray(UInt32 value)
    {
        // Always returns four bytes, least significant byte first. For example 0x12345678 gives 78
        // 56 34 12.
        byte[] arr = new byte[4];

        arr[0] = (byte)(value & 0xFF);
        arr[1] = (byte)((value >> 8) & 0xFF);
        arr[2] = (byte)((value >> 16) & 0xFF);
        arr[3] = (byte)((value >> 24) & 0xFF);
        return arr;
    }

    /// <summary>
    /// Used to convert an int to a byte array.  Use this instead of bitconverter, since beetconverter discards the bytes that are 0 at the 
    /// end of the array.  This cannot be good, its not valid when a payload only needs 1,2,or 4 bytes is used with the intel convention.  This
    /// means the packet is truncated and therefor the next packet is incorrect by 1,2, or 3 bytes thus kicking the message out of frame causing the
    /// processor to ignore all subsequent messages until the proper multimessage has been parsed out successfully.
    /// </summary>
    /// <param name="value">The value to be converted.</param>
    /// <returns>An array of bytes that represent U16 value converted into a byte array</returns>
    public static byte[] Int16ToByteArray(UInt16 value)
    {
        byte[] arr = new byte[2];

        arr[0] = (byte)(value & 0xFF);
        arr[1] = (byte)((value >> 8) & 0xFF);
        return arr;
    }

    /// <summary>
    /// Converts a byte array to a Int16.
    /// </summary>
    /// <param name="arr">The Byte array to convert into Int16</param>
    /// <returns>UInt16 that is represented by the value in the array.</returns>
    public static UInt16 ByteArray16ToInt16(byte[] arr)
    {
        UInt16 val = 0;
        // A null array gives 0. A shorter array is read only as far as its length, so {0x34} gives
        // 0x0034.
        if (arr != null)
            for (int i = 0; i < (sizeof(UInt16) <= arr.Length ? sizeof(UInt16) : arr.Length); i++)
            {
                if (i >= 1)
                {
                    // arr[i] is promoted to int before the shift, so nothing is lost until the
                    // cast.
                    val += (UInt16)(arr[i] << (i * 8));
                }
                else
                {
                    val += arr[i];
                }
            }
        return val;
    }

    /// <summary>
    /// Converts a byte array to a Int32.
    /// </summary>
    /// <param name="arr">The Byte array to convert into Int32</param>
    /// <returns>UInt32 that is represented by the value in the array.</returns>
    public static UInt32 ByteArray32ToInt32(byte[] arr)
    {
        uint val = 0;
        if (arr != null)
            for (int i = 0; i < (sizeof(UInt32) <= arr.Length ? sizeof(UInt32) : arr.Length); i++)
            {
                if (i >= 1)
                {
                    // At i = 3 the int shift gives a negative value for bytes of 0x80 and above.
                    // The unchecked cast wraps it back to the intended bits.
                    val += (uint)(arr[i] << (i * 8));
                }
                else
                {
                    val += arr[i];
                }
            }
        return val;
    }

    /// <summary>
    /// Expects bits per second, not kbit/s. Any value other than 250000, 500000 or 1000000 falls
    /// back to 250k with no error.
    /// </summary>
    public static BaudRate GetBaudFromBaudDouble(double baudrate)
    {
        BaudRate Baud = BaudRate.BAUD_250k;
        /*
         * Convert the cmbbaurate to an enum
         */
        if (baudrate == 250 * 1000)
        {
            Baud = BaudRate.BAUD_250k;
        }
        else if (baudrate == 500 * 1000)
        {
            Baud = BaudRate.BAUD_500k;
        }
        else if (baudrate == 1000 * 1000)
        {
            Baud = BaudRate.BAUD_1M;
        }
        return Baud;
    }

    public enum BaudRate
    {
        BAUD_250k,
        BAUD_500k,
        BAUD_1M,
        BAUD_125K
    }

    /// <summary>
    /// Parameter groups as they sit in bits 8 to 23 of an identifier (PF and PS), so that
    /// (CANID &gt;&gt; 8) as a ushort compares with these values shifted down by 8.
    /// </summary>
    public static class PF
    {
        public const uint sdp1 = 0xFF0100;
        public const uint sdp2 = 0xFF0200;
        public const uint sdp3 = 0xFF0300;
        /// <summary>Software identification (PGN 65242): the software revision.</summary>
        public const uint swRev = 0xFEDA00;
        /// <summary>ECU identification (PGN 64965): the hardware ID.</summary>
        public const uint hwID = 0xFDC500;
        /// <summary>Component identification (PGN 65259): the software part number.</summary>
        public const uint sw = 0xFEEB00;
    }

    /// <summary>
    /// Payloads of the request PGN (0xEA00): the requested PGN, least significant byte first.
    /// </summary>
    public static readonly byte[] addressClaimPacket = { 0x00, 0xEE, 0x00 };
    public static readonly byte[] requestHwIDPacket = { 0xC5, 0xFD, 0x00 };
    public static readonly byte[] requestSwIdPacket = { 0xDA, 0xFE, 0x00 };
    public static readonly byte[] requestSwPnPacket = { 0xEB, 0xFE, 0x00 };
    public static readonly byte[] requestEEPROMDump = { 0xAC, 0xFF, 0x00 };

    /// <summary>
    /// The module part number is the identity number of the claimed NAME: its low 21 bits.
    /// </summary>
    public static uint getModulePnFromAddrClaim(J1939Msg msg)
    {
        return (uint)(msg.Payload[0] | (msg.Payload[1] << 8) | ((msg.Payload[2] & 0x1F) << 16));
    }

    /// <summary>
    /// The hardware ID is two bytes, least significant first, shown as four hex digits.
    /// </summary>
    public static string getHwIdFromMsg(J1939Msg msg)
    {
        return ((ushort)(msg.Payload[0] | (msg.Payload[1] << 8))).ToString("X4");
    }

    public static string getSwRevFromMsg(J1939Msg msg)
    {
        return getTextFromMsg(msg);
    }

    public static string getSwPnFromMsg(J1939Msg msg)
    {
        return getTextFromMsg(msg);
    }

    /// <summary>
    /// ASCII text that ends at the J1939 field delimiter '*' or at the 0xFF padding.
    /// </summary>
    private static string getTextFromMsg(J1939Msg msg)
    {
        return Encoding.ASCII.GetString(msg.Payload.TakeWhile(b => b != '*' && b != 0xFF).ToArray());
    }
}

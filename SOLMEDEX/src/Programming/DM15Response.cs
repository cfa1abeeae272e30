/*
 * Decodes an eight-byte J1939 DM15 reply into length, module status, a 24-bit error code, an error
 * indicator and a 16-bit seed, using the same bit layout that ProgrammingHelper packs into DM14
 * requests.
 */
namespace SOLMEDEX.Programming
{
    public class DM15Response : IJ1939Response
    {
        public enum StatusType
        {
            StatusType_Proceed = 0x00,
            StatusType_Busy = 0x01,
            StatusType_Valid_Complete = 0x04,
            StatusType_Invalid_Failed = 0x05
        }

        public ushort Length { get; set; }
        public StatusType ModuleStatus {get;set;}

        public enum ErrorCodeType
        {
            ErrorCode_NoError = 0x00,
            ErrorCode_Busy = 0x16,
            ErrorCode_CheckSumErr = 0x20,
            ErrorCode_InvalidID = 0x1002,
            ErrorCode_InvalidData = 0x1003,
            ErrorCode_NotAllowed = 0x1007,
            ErrorCode_GeneralError = 0xA1000
        }

        public ErrorCodeType ErrorCode { get; set; }
        public byte ErrorIndicator { get; set; }
        public ushort Seed { get; set; }

        public void Parse(J1939Msg msg)
        {
            // Length and Seed are OR-ed into their current values, so Parse expects a fresh
            // instance where both start at zero. Bits 5–7 of byte 1 become length bits 8–10, so
            // bytes 0x10 and 0xA0 give 0x510.
            Length |= msg.Payload[0];
            Length |= (ushort)((msg.Payload[1] << 3) & 0x700);
            // Status sits in bits 1–3 of byte 1, so 0xA0 yields 0 (Proceed).
            ModuleStatus = (StatusType)((msg.Payload[1] >> 1) & 0x7);
            uint ec = 0x00;
            // Bytes 2–4 form the error code, low byte first; values with no named member still
            // cast and are kept as raw numbers.
            ec |= msg.Payload[2];
            ec |= (uint)(msg.Payload[3] << 8);
            ec |= (uint)(msg.Payload[4] << 16);
            ErrorCode = (ErrorCodeType)ec;
            ErrorIndicator = msg.Payload[5];
            Seed |= msg.Payload[6];
            Seed |= (ushort)(msg.Payload[7] << 8);
        }
    }
}

/*
 * Decodes an EEPROM reply frame: a little-endian 16-bit address, a function byte, one data byte, a
 * hardware ID rendered as hex text and a destination address.
 */
namespace SOLMEDEX.Programming
{
    public class EEPROMResponse : IJ1939Response
    {
        public ushort EEPROMAddress { get; set; }
        public byte FunctionByte { get; set; }
        public byte Data { get; set; }
        public string HWID { get; set; }
        public byte DestinationAddress { get; set; }

        public EEPROMResponse() 
        {
            EEPROMAddress = 0x0000;
        }

        public void Parse(J1939Msg msg)
        {
            // Reset before OR-ing so that a reused instance does not mix in the previous address.
            EEPROMAddress = 0x00;
            EEPROMAddress |= msg.Payload[0];
            EEPROMAddress |= (ushort)(msg.Payload[1] << 8);
            FunctionByte = msg.Payload[2];
            Data = msg.Payload[3];
            ushort hwid = 0x00;
            hwid |= msg.Payload[4];
            hwid |= (ushort)(msg.Payload[5] << 8);
            // Gives four upper-case hex digits with zero padding, so bytes 0x34 and 0x12 give
            // "1234".
            HWID = hwid.ToString("X4");
            DestinationAddress = msg.Payload[6];
        }
    }
}

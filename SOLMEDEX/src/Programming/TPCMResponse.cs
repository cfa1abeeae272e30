/*
 * Reads the first three bytes of a transport-protocol control reply: the control byte, the packets
 * allowed per exchange and the next packet number. Later bytes are ignored.
 */
namespace SOLMEDEX.Programming
{
    internal class TPCMResponse : IJ1939Response
    {
        public byte ControlByte { get; set; }
        public byte PacketsPerExchange { get; set; }
        public byte NextPacket { get; set; }

        public void Parse(J1939Msg msg)
        {
            ControlByte = msg.Payload[0];
            PacketsPerExchange = msg.Payload[1];
            NextPacket = msg.Payload[2];
        }
    }
}

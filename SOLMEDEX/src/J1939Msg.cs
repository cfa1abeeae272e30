using System;
using System.Collections.ObjectModel;

namespace SOLMEDEX
{
    /// <summary>
    /// One CAN frame as the tool sends and receives it: identifier, data bytes, frame type and the
    /// time it was received.
    /// </summary>
    public class J1939Msg
    {
        public uint CANID { get; set; }
        public ObservableCollection<byte> Payload { get; set; } = new ObservableCollection<byte>();
        public bool isExtendedMsg { get; set; }
        public bool isStandardMsg { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// The length the driver reported, where it reports one apart from the payload.
        /// </summary>
        public int DataLength { get; set; }
        /// <summary>
        /// The sender's J1939 address, the low byte of the identifier.
        /// </summary>
        public byte SourceAddress => (byte)CANID;

        public void addPayload(byte[] data)
        {
            foreach (byte b in data)
            {
                Payload.Add(b);
            }
        }
    }
}

/*
 * Splits a memory-dump frame into its leading sequence number and the remaining payload bytes.
 * Each Parse replaces Data with a new collection, so earlier bytes are not kept.
 */
using System.Collections.ObjectModel;

namespace SOLMEDEX.Programming
{
    class EEPROMDumpResponse : IJ1939Response
    {
        public byte SeqNumber { get; set; }
        public ObservableCollection<byte> Data { get; set; }

        public void Parse(J1939Msg eepromMsg)
        {
            Data = new ObservableCollection<byte>();
            SeqNumber = eepromMsg.Payload[0];
            for (int i = 1; i < eepromMsg.Payload.Count; ++i)
            {
                Data.Add(eepromMsg.Payload[i]);
            }
        }
    }
}

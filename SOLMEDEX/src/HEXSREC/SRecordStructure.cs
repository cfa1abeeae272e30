/*
 * Holds one parsed S-record line: load address, byte count, record type, checksum and data bytes.
 * The copy constructor shares the source's data array rather than duplicating it.
 */
namespace SOLMEDEX.HEXSREC
{
    //S Record data
    public class SRecordStructure
    {
        public uint address;
        public int dataLen;
        public int type;
        public byte checksum;
        public byte[] data;

        public SRecordStructure(SRecordStructure sRecordStructure)
        {
            address = sRecordStructure.address;
            data = sRecordStructure.data;
            dataLen = sRecordStructure.dataLen;
            type = sRecordStructure.type;
            checksum = sRecordStructure.checksum;
        }

        public SRecordStructure() { this.data = new byte[64]; }
    }
}

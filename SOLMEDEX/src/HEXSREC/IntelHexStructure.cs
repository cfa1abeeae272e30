/*
 * Plain container for one record's address, data length, type, checksum and fixed 256-byte data
 * buffer.
 */
using System;

namespace SOLMEDEX.HEXSREC
{
    public class IntelHexStructure
    {
        public ushort address;
        public int dataLen;
        public int type;
        public Byte checksum;
        public Byte[] data = new Byte[256];

        public IntelHexStructure()
        { }
        
    }
}

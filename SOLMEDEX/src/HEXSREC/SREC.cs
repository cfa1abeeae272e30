using System;
using System.IO;
using System.Linq;

namespace SOLMEDEX.HEXSREC
{
    /// <summary>
    /// Reads Motorola S-record (S19) files one record at a time.
    /// </summary>
    public class SREC
    {
        /// <summary>
        /// Counts the data records (S1, S2 and S3) of an S19 file.
        /// </summary>
        public static int S19_GetHexRecordsCount(string path)
        {
            return File.ReadLines(path).Count(line => line.StartsWith("S1") || line.StartsWith("S2") || line.StartsWith("S3"));
        }

        /// <summary>
        /// Reads the next record. The address takes 2 bytes in S0, S1, S5 and S9, 3 in S2, S6 and
        /// S8, and 4 in S3 and S7. At the end of the file an empty record (type 0, no data) is
        /// returned.
        /// </summary>
        public SRecordStructure Read(StreamReader reader)
        {
            string line = reader.ReadLine();
            while (line != null && line.Trim().Length == 0)
            {
                line = reader.ReadLine();
            }
            if (line == null)
            {
                return new SRecordStructure { data = new byte[0] };
            }

            line = line.Trim();
            SRecordStructure record = new SRecordStructure();
            record.type = line[1] - '0';
            int count = Convert.ToByte(line.Substring(2, 2), 16);
            int addressLength = (record.type == 2 || record.type == 6 || record.type == 8) ? 3 : (record.type == 3 || record.type == 7) ? 4 : 2;
            record.address = 0;
            for (int i = 0; i < addressLength; i++)
            {
                record.address = (record.address << 8) | Convert.ToByte(line.Substring(4 + i * 2, 2), 16);
            }
            record.dataLen = count - addressLength - 1;
            record.data = new byte[record.dataLen];
            for (int i = 0; i < record.dataLen; i++)
            {
                record.data[i] = Convert.ToByte(line.Substring(4 + (addressLength + i) * 2, 2), 16);
            }
            record.checksum = Convert.ToByte(line.Substring(4 + (addressLength + record.dataLen) * 2, 2), 16);
            return record;
        }
    }
}

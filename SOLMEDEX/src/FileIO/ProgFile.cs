/*
 * Gathers metadata about an S19 program file: LoadS19 stores its path, byte size and record count,
 * then derives a hardware ID from text at a fixed offset.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace SOLMEDEX.FileIO
{
    
    public class ProgFile
    {
        public String HwId { get; set; }
        // File path
        public String Path { get; set; }
        // File length
        public long FileSize { get; set; }
        // Number of records
        public int HexRecords { get; set; }
        // Records
        public List<HEXSREC.SRecordStructure> srec_s;

        public ProgFile()
        {
        }

        public void LoadS19(string S19path)
        {
            Path = S19path;

            FileInfo fileInfo = new FileInfo(Path);
            FileSize = fileInfo.Length;
            HexRecords = HEXSREC.SREC.S19_GetHexRecordsCount(Path);

            // get HwId
            using (FileStream fsSource = File.OpenRead(Path))
            {
                // The hardware ID is taken from eight ASCII characters starting at byte 18 of the
                // file.
                fsSource.Seek(18, SeekOrigin.Begin);
                Byte[] hwIdBuf = new Byte[8];
                Byte[] ascBuf = new Byte[4];
                fsSource.Read(hwIdBuf, 0, hwIdBuf.Length);

                // If fewer than eight characters remain after trimming, the Substring calls below
                // throw ArgumentOutOfRangeException.
                String hwIdStr = Encoding.ASCII.GetString(hwIdBuf).Trim();
                for (int i = 0; i < ascBuf.Length; i++)
                {
                    // Each pair of hex digits becomes one byte, e.g. "41424344" gives 0x41 0x42
                    // 0x43 0x44, read as ASCII "ABCD"; non-hex digits throw FormatException.
                    ascBuf[i] = Convert.ToByte(hwIdStr.Substring(i * 2, 2), 16);
                }
                HwId = Encoding.ASCII.GetString(ascBuf);
            }

        }
    }
}

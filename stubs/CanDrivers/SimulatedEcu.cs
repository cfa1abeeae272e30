// Stand-in for the device: a simulated J1939 ECU on the in-process simulated CAN bus. It answers
// what SOLMEDEX asks of a real ECU (address claim, identification, EEPROM access and dump,
// reprogramming), computing every answer from the request and its own state.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SimulatedCan
{
    public class SimulatedEcu : IDisposable
    {
        private const byte GLOBAL = 0xFF;
        private const byte STATUS_PROCEED = 0x00;
        private const byte STATUS_VALID_COMPLETE = 0x04;
        private const byte STATUS_INVALID_FAILED = 0x05;
        private const uint ERROR_INVALID_ID = 0x1002;
        private const uint ERROR_INVALID_DATA = 0x1003;
        private const uint ERROR_NOT_ALLOWED = 0x1007;
        private const int EEPROM_DUMP_PACKETS = 147;
        /// <summary>Packets granted by each clear-to-send.</summary>
        private const int PACKETS_PER_CTS = 16;
        /// <summary>Time between the TP.DT packets of an EEPROM dump.</summary>
        private const int DUMP_PACKET_INTERVAL = 10;

        private readonly BusNode node = new BusNode(null, 250000);
        private readonly Thread worker;
        private readonly Random random = new Random();
        private volatile bool running = true;

        private enum ProgState { Locked, AwaitingKey, Unlocked }
        private ProgState state = ProgState.Locked;
        private ushort seed;
        private uint blockAddress;
        private byte[] transfer;
        private int packetCount;
        private int nextPacket;

        public SimulatedEcu(byte sourceAddress, uint modulePartNumber, string hwId, string swRev, string swPartNumber, int eepromSize = 1024)
        {
            SourceAddress = sourceAddress;
            ModulePartNumber = modulePartNumber;
            HwId = hwId;
            SwRev = swRev;
            SwPartNumber = swPartNumber;
            Eeprom = new byte[eepromSize];
            node.BusOn();
            worker = new Thread(Run) { IsBackground = true, Name = "SimulatedEcu " + sourceAddress.ToString("X2") };
            worker.Start();
        }

        public byte SourceAddress { get; }
        public uint ModulePartNumber { get; }
        /// <summary>Four hex digits, e.g. "031D".</summary>
        public string HwId { get; }
        public string SwRev { get; }
        public string SwPartNumber { get; }
        public byte[] Eeprom { get; }
        /// <summary>Flash memory written by reprogramming, by address.</summary>
        public Dictionary<uint, byte> Flash { get; } = new Dictionary<uint, byte>();

        /// <summary>Takes the ECU off the bus.</summary>
        public void Dispose()
        {
            running = false;
            node.BusOff();
            worker.Join();
        }

        private void Run()
        {
            while (running)
            {
                CanFrame frame = node.Read(50);
                if (frame != null && frame.Extended && frame.Data.Length >= 3)
                {
                    Handle(frame);
                }
            }
        }

        private void Handle(CanFrame frame)
        {
            byte pf = (byte)(frame.Id >> 16);
            byte ps = (byte)(frame.Id >> 8);
            byte requester = (byte)frame.Id;
            byte[] d = frame.Data;
            bool toMe = ps == SourceAddress;

            if (pf == 0xEA && (toMe || ps == GLOBAL))
            {
                HandleRequest(d[0] | (d[1] << 8) | (d[2] << 16), requester);
            }
            else if (d.Length < 8)
            {
                return;
            }
            else if (pf == 0xFF && ps == 0xAB)
            {
                HandleEeprom(d, requester);
            }
            else if (pf == 0xD9 && toMe)
            {
                HandleDM14(d, requester);
            }
            else if (pf == 0xEC && toMe && d[0] == 0x10 && state == ProgState.Unlocked && transfer == null)
            {
                // Request to send: the block set up by the last DM14 write comes as packets.
                transfer = new byte[d[1] | (d[2] << 8)];
                packetCount = d[3];
                nextPacket = 1;
                SendCts(requester, Math.Min((int)d[4], PACKETS_PER_CTS));
            }
            else if (pf == 0xEB && toMe && transfer != null && d[0] == nextPacket)
            {
                HandleDataPacket(d, requester);
            }
        }

        private void HandleRequest(int pgn, byte requester)
        {
            byte[] hw = HwIdBytes();
            switch (pgn)
            {
                case 0xEE00:
                    // The NAME: identity number (the module part number) in the low 21 bits.
                    Send(0x18EEFF00, new byte[] { (byte)ModulePartNumber, (byte)(ModulePartNumber >> 8), (byte)((ModulePartNumber >> 16) & 0x1F), 0, 0, 0, 0, 0 });
                    break;
                case 0xFDC5:
                    Send(0x18FDC500, new byte[] { hw[0], hw[1], 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
                    break;
                case 0xFEDA:
                    Send(0x18FEDA00, Text(SwRev));
                    break;
                case 0xFEEB:
                    Send(0x18FEEB00, Text(SwPartNumber));
                    break;
                case 0xFFAC:
                    // The EEPROM dump: TP.DT packets 1 to 147, seven bytes each, 0xFF past the end.
                    for (int seq = 1; seq <= EEPROM_DUMP_PACKETS && running; seq++)
                    {
                        byte[] packet = { (byte)seq, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
                        for (int i = 0; i < 7 && (seq - 1) * 7 + i < Eeprom.Length; i++)
                        {
                            packet[i + 1] = Eeprom[(seq - 1) * 7 + i];
                        }
                        Send(0x1CEB0000 | (uint)requester << 8, packet);
                        Thread.Sleep(DUMP_PACKET_INTERVAL);
                    }
                    break;
            }
        }

        /// <summary>
        /// Address low and high, 0 to read or 1 to write, the data byte, the HW ID low and high and
        /// the ECU's address. The reply has the same layout with the byte now stored.
        /// </summary>
        private void HandleEeprom(byte[] d, byte requester)
        {
            byte[] hw = HwIdBytes();
            int address = d[0] | (d[1] << 8);
            if (d[6] != SourceAddress || d[4] != hw[0] || d[5] != hw[1] || address >= Eeprom.Length)
            {
                return;
            }
            if (d[2] == 1)
            {
                Eeprom[address] = d[3];
            }
            Send(0x18FFAB00, new byte[] { d[0], d[1], d[2], Eeprom[address], hw[0], hw[1], requester, 0xFF });
        }

        /// <summary>
        /// DM14 memory access: boot load (the HW ID, then the key for the seed), the write setup of
        /// a block, the program error check and the evaluation. Every request gets a DM15.
        /// </summary>
        private void HandleDM14(byte[] d, byte requester)
        {
            int length = d[0] | (((d[1] >> 5) & 0x7) << 8);
            int command = (d[1] >> 1) & 0x7;
            uint address = (uint)(d[2] | (d[3] << 8) | (d[4] << 16) | (d[5] << 24));
            ushort key = (ushort)(d[6] | (d[7] << 8));
            ushort hwId = Convert.ToUInt16(HwId, 16);

            switch (command)
            {
                case 6:
                    if (state == ProgState.AwaitingKey && key == (ushort)(~seed + 0x6a4d))
                    {
                        state = ProgState.Unlocked;
                        SendDM15(requester, 0, STATUS_PROCEED, 0, 0);
                    }
                    else if (key == hwId)
                    {
                        // A repeated request gets the same seed again.
                        if (state != ProgState.AwaitingKey)
                        {
                            do { seed = (ushort)random.Next(0x10000); } while ((ushort)(~seed + 0x6a4d) == hwId);
                            state = ProgState.AwaitingKey;
                        }
                        SendDM15(requester, 0, STATUS_PROCEED, 0, seed);
                    }
                    else
                    {
                        uint error = state == ProgState.AwaitingKey ? ERROR_NOT_ALLOWED : ERROR_INVALID_ID;
                        state = ProgState.Locked;
                        SendDM15(requester, 0, STATUS_INVALID_FAILED, error, 0);
                    }
                    break;
                case 2:
                    if (state != ProgState.Unlocked)
                    {
                        SendDM15(requester, length, STATUS_INVALID_FAILED, ERROR_NOT_ALLOWED, 0);
                        break;
                    }
                    blockAddress = address;
                    transfer = null;
                    SendDM15(requester, length, STATUS_PROCEED, 0, 0);
                    break;
                case 7:
                case 4:
                    bool unlocked = state == ProgState.Unlocked;
                    if (command == 4)
                    {
                        state = ProgState.Locked;
                    }
                    SendDM15(requester, 0, unlocked ? STATUS_VALID_COMPLETE : STATUS_INVALID_FAILED, unlocked ? 0 : ERROR_NOT_ALLOWED, 0);
                    break;
                default:
                    SendDM15(requester, length, STATUS_INVALID_FAILED, ERROR_INVALID_DATA, 0);
                    break;
            }
        }

        /// <summary>
        /// Collects a TP.DT packet. The message's first byte is the DM16 count byte; the bytes after
        /// it go into flash from the block address.
        /// </summary>
        private void HandleDataPacket(byte[] d, byte requester)
        {
            int offset = (nextPacket - 1) * 7;
            for (int i = 0; i < 7 && offset + i < transfer.Length; i++)
            {
                transfer[offset + i] = d[i + 1];
            }
            if (nextPacket == packetCount)
            {
                lock (Flash)
                {
                    for (int i = 1; i < transfer.Length; i++)
                    {
                        Flash[blockAddress + (uint)(i - 1)] = transfer[i];
                    }
                }
                transfer = null;
                SendDM15(requester, 0, STATUS_VALID_COMPLETE, 0, 0);
            }
            else if (nextPacket % PACKETS_PER_CTS == 0)
            {
                nextPacket++;
                SendCts(requester, Math.Min(PACKETS_PER_CTS, packetCount - nextPacket + 1));
                return;
            }
            nextPacket++;
        }

        private void SendCts(byte requester, int packets)
        {
            Send(0x1CEC0000 | (uint)requester << 8, new byte[] { 0x11, (byte)packets, (byte)nextPacket, 0xFF, 0xFF, 0x00, 0xD7, 0x00 });
        }

        private void SendDM15(byte requester, int length, byte status, uint errorCode, ushort seedValue)
        {
            Send(0x18D80000 | (uint)requester << 8, new byte[]
            {
                (byte)length, (byte)((((length >> 8) & 0x7) << 5) | (status << 1)),
                (byte)errorCode, (byte)(errorCode >> 8), (byte)(errorCode >> 16), 0xFF,
                (byte)seedValue, (byte)(seedValue >> 8)
            });
        }

        private void Send(uint id, byte[] data)
        {
            node.Write(new CanFrame { Id = id | SourceAddress, Extended = true, Data = data });
        }

        private byte[] HwIdBytes()
        {
            ushort hwId = Convert.ToUInt16(HwId, 16);
            return new byte[] { (byte)hwId, (byte)(hwId >> 8) };
        }

        /// <summary>ASCII text ended by '*', padded with 0xFF to eight bytes.</summary>
        private static byte[] Text(string text)
        {
            byte[] data = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            byte[] ascii = Encoding.ASCII.GetBytes(text + "*");
            Array.Copy(ascii, data, Math.Min(ascii.Length, 8));
            return data;
        }
    }
}

/*
 * Reads, writes and dumps a device's EEPROM and reprograms its flash from an S-record file, over a
 * J1939 CAN adapter. Each operation subscribes a handler to the adapter's MessageRecieved event
 * and sends requests. It then blocks on txReceived, which the handler sets after parsing a
 * matching reply into one of the static last…Response objects, and it unsubscribes before
 * returning. The EEPROM methods run their send loop on a separate task and race it against a
 * Task.Delay timeout, cancelling a token to wake the loop when time runs out. Program works
 * synchronously: it keeps other traffic quiet with a periodic stop-broadcast message, gains
 * access, then sends the file in blocks of at most 1024 bytes with the transport protocol, paced
 * by the device's replies.
 */
using SOLMEDEX.FileIO;
using SOLMEDEX.Interfaces;
using SOLMEDEX.Programming;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Linq;
using SOLMEDEX.HEXSREC;
using SOLMEDEX.CustomEventArg;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using SOLMEDEX.APILayers;

namespace SOLMEDEX.Devices
{
    /// <summary>
    /// An instance holds the values the requests are built from (SrcAddress, and HwId for the
    /// EEPROM requests), so set them before calling any operation.
    /// </summary>
    public class CANDevice
    {
        #region Private Instance Data

        /// <summary>
        /// Bound for the EEPROM read and write loops, which stop at EEPROM_ATTEMPTS - 1, so at most
        /// 24 sends, each followed by a wait for a reply or cancellation.
        /// </summary>
        private const int EEPROM_ATTEMPTS = 25;
        /// <summary>
        /// Total time in milliseconds ReadSingleEEPROM gives its send loop before cancelling it and
        /// returning null.
        /// </summary>
        private const int EEPROM_TIMEOUT = 100;
        /// <summary>
        /// Total time in milliseconds DumpEEPROM waits for the whole dump before returning an empty
        /// list.
        /// </summary>
        private const int EEPROM_DUMP_TIMEOUT = 10000;

        /// <summary>
        /// Send attempts for the reprogramming request and the security response in
        /// attemptSendMsgWithResponse.
        /// </summary>
        private const int PROG_ATTEMPTS = 3;
        /// <summary>
        /// Wait per attempt in attemptSendMsgWithResponse, in milliseconds; also the whole time
        /// WriteSingleEEPROM allows before it returns false.
        /// </summary>
        private const int PROG_ATTEMPT_TIMEOUT = 100;
        /// <summary>
        /// Wait in milliseconds for a reply in sendMsgWithResponse and waitForResponse; a timeout
        /// counts as an error.
        /// </summary>
        private const int PROG_RETURN_TIMEOUT = 10000;

        /// <summary>
        /// Pause in milliseconds after sends that need spacing on the bus.
        /// </summary>
        private const int DELAY_AFTER_MESSAGE = 10;

        /// <summary>
        /// Most data bytes in one transfer block; S-record data is packed into blocks of this size,
        /// and a record can be split across two blocks.
        /// </summary>
        private const ushort MAX_BLOCK_SIZE = 1024;

        /// <summary>
        /// Resends the stop-broadcast message while Program runs; it is created at the start of
        /// each Program call and stopped before that call returns or rethrows.
        /// </summary>
        private static System.Timers.Timer stopBroadcastTimer;


        /// <summary>
        /// Set by the receive handlers after a matching reply is parsed, while the sending code
        /// blocks on it. Each operation replaces it with a new event, and because it is static, all
        /// instances share it.
        /// </summary>
        private static AutoResetEvent txReceived;
        /// <summary>
        /// Last DM15 reply; Program reads its status, error code and seed after each wait.
        /// </summary>
        private static DM15Response lastDM15Response = new DM15Response();
        /// <summary>
        /// Last TP.CM reply; its NextPacket and PacketsPerExchange tell Program which packet to
        /// send next and how many in a row.
        /// </summary>
        private static TPCMResponse lastTPCMResponse = new TPCMResponse();
        /// <summary>
        /// Last reply to an EEPROM read or write, parsed by EEPROMByte.
        /// </summary>
        private static EEPROMResponse lastEEPROMResponse = new EEPROMResponse();
        /// <summary>
        /// Last transport data packet parsed by EEPROMStreamRead during a dump.
        /// </summary>
        private static EEPROMDumpResponse lastEEPROMDumpResponse = new EEPROMDumpResponse();

        /// <summary>
        /// Record data lengths treated as ordinary; when stopAtBreaks is set, a record of any other
        /// length closes the current block early.
        /// </summary>
        private readonly List<int> S19_LENGTHS = new List<int>() { 16, 32, 64 };

        #endregion

        #region Event Handling

        /// <summary>
        /// Raised once per S-record read in Program, with the running record count and the file's
        /// HexRecords total.
        /// </summary>
        public event System.EventHandler<ProgramProgressEventArgs> ProgressUpdated;
        /// <summary>
        /// Raised through HandleErrorFound when Program stops on a programming error.
        /// </summary>
        public event System.EventHandler<ProgErrorEventArgs> ErrorFound;
        #endregion

        #region Constructor

        public CANDevice()
        {
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Bytes gathered by DumpEEPROM; it is recreated at the start of each dump and returned as
        /// is.
        /// </summary>
        private List<byte> EEPROMDumpResponseStream { get; set; }
        /// <summary>
        /// Contains value for part number of the device in the EEPROM.
        /// </summary>
        public uint ModulePn { get; set; }
        /// <summary>
        /// CAN source address that is doing the programming or being programmed.
        /// </summary>
        public byte SrcAddress { get; set; }

        public string SwRev { get; set; }
        /// <summary>
        /// Expected to hold four hex digits; the EEPROM requests split it into two bytes, so a
        /// shorter or non-hex string throws.
        /// </summary>
        public string HwId { get; set; }
        public string SwPn { get; set; }
        #endregion

        #region "EEPROM"

        /// <summary>
        /// Read a single EEPROM byte from the device.
        /// </summary>
        /// <param name="eepromAddress">Address to read</param>
        /// <returns>Value of the read EEPROM address or null of not read</returns>
        public async Task<byte?> ReadSingleEEPROM(ICANAdapter adapter, ushort eepromAddress)
        {
            // Read and write share this identifier and payload layout: address low and high byte,
            // count, data, HwId low and high byte, SrcAddress, 0xFF; they differ only in the count
            // and data bytes.
            J1939Msg eepromRead = new J1939Msg
            {
                CANID = 0x18FFABF9,
                isExtendedMsg = true
            };

            // The address goes low byte first: 0x0123 gives 0x23, then 0x01.
            eepromRead.Payload.Add((byte)(eepromAddress));
            eepromRead.Payload.Add((byte)(eepromAddress >> 8));
            eepromRead.Payload.Add(0x00); //bytecount
            eepromRead.Payload.Add(0x00); //requested byte
            // HwId "1A2B" gives 0x2B here and 0x1A in the next byte, so the ID also goes low byte
            // first.
            eepromRead.Payload.Add((byte)int.Parse(HwId.Substring(2, 2), System.Globalization.NumberStyles.HexNumber));
            eepromRead.Payload.Add((byte)int.Parse(HwId.Substring(0, 2), System.Globalization.NumberStyles.HexNumber));
            eepromRead.Payload.Add(SrcAddress);
            eepromRead.Payload.Add(0xFF);

            var cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            // Subscribed before the first send so that a fast reply is not missed.
            adapter.MessageRecieved += EEPROMByte;
            // A fresh event per call, so a signal left over from an earlier operation does not
            // satisfy the first wait.
            txReceived = new AutoResetEvent(false);
            // WaitAny has no timeout, so only a reply or cancellation moves the loop on; it ends
            // when a reply for the requested address arrives or after 24 sends.
            Task t = new Task(() =>
            {
                WaitHandle[] waitHandles = new WaitHandle[] { txReceived, token.WaitHandle };
                for (int i = 0; i < EEPROM_ATTEMPTS - 1; i++)
                {
                    adapter.Send(eepromRead);
                    WaitHandle.WaitAny(waitHandles);
                    // EEPROMByte does not check the EEPROM address, so a reply for another address
                    // leads to another send here.
                    if (token.IsCancellationRequested || lastEEPROMResponse.EEPROMAddress == eepromAddress)
                        break;
                }
            }
            );
            t.Start();
            // If the task finishes within 100 ms, the Data of the last parsed reply is returned.
            if (await Task.WhenAny(t, Task.Delay(EEPROM_TIMEOUT, token)) == t)
            {
                adapter.MessageRecieved -= EEPROMByte;
                t.Dispose();
                return lastEEPROMResponse.Data;
            }

            // Cancelling sets the token's wait handle, which wakes WaitAny so the task can end; it
            // must end before Dispose, which only accepts a completed task.
            cancellationTokenSource.Cancel();
            await t;
            adapter.MessageRecieved -= EEPROMByte;
            t.Dispose();
            return null;
        }

        /// <summary>
        /// Event called by threading process when EEPROM byte is received
        /// </summary>
        /// <param name="sender">Sender that called this function</param>
        /// <param name="e">Recieved event arguments</param>
        private void EEPROMByte(object sender, RXEventArgs e)
        {

            // Masks off priority and source address and compares the PF and PS bytes; for example,
            // 0x18FFAB20 gives 0xFFAB and is accepted whichever node sent it.
            if (((e.Msg.CANID & 0xFFFF00) >> 8) == 0xffab)
            {
                lastEEPROMResponse.Parse(e.Msg);
                txReceived.Set();
            }
        }

        /// <summary>
        /// Write a single EEPROM byte over the CAN bus.
        /// </summary>
        /// <param name="eepromAddress">Address to write</param>
        /// <param name="data">Data to write</param>
        public async Task<bool> WriteSingleEEPROM(ICANAdapter adapter, ushort eepromAddress, byte data)
        {
            // Same frame layout as ReadSingleEEPROM, with a byte count of 1 and the value to
            // write.
            J1939Msg eepromWrite = new J1939Msg
            {
                CANID = 0x18FFABF9,
                isExtendedMsg = true
            };

            eepromWrite.Payload.Add((byte)(eepromAddress));
            eepromWrite.Payload.Add((byte)(eepromAddress >> 8));
            eepromWrite.Payload.Add(0x01); //bytecount
            eepromWrite.Payload.Add(data); //requested byte
            eepromWrite.Payload.Add((byte)int.Parse(HwId.Substring(2, 2), System.Globalization.NumberStyles.HexNumber));
            eepromWrite.Payload.Add((byte)int.Parse(HwId.Substring(0, 2), System.Globalization.NumberStyles.HexNumber));
            eepromWrite.Payload.Add(SrcAddress);
            eepromWrite.Payload.Add(0xFF);

            var cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            adapter.MessageRecieved += EEPROMByte;
            txReceived = new AutoResetEvent(false);
            Task t = new Task(() =>
            {WaitHandle[] waitHandles = new WaitHandle[] { txReceived, token.WaitHandle };
                // Stops once a reply carries the written value; a reply with any other data leads
                // to another send.
                for (int i = 0; i < EEPROM_ATTEMPTS - 1; i++)
                {
                    adapter.Send(eepromWrite);
                    WaitHandle.WaitAny(waitHandles);
                    if (token.IsCancellationRequested || lastEEPROMResponse.Data == data)
                        break;
                }
            }, token);
            t.Start();

            // The exchange must end within PROG_ATTEMPT_TIMEOUT (100 ms); true means the loop
            // ended in that time, by a matching reply or by using up its sends.
            if (await Task.WhenAny(t, Task.Delay(PROG_ATTEMPT_TIMEOUT, token)) == t)
            {
                adapter.MessageRecieved -= EEPROMByte;
                t.Dispose();
                return true;
            }
            cancellationTokenSource.Cancel();
            await t;
            adapter.MessageRecieved -= EEPROMByte;
            t.Dispose();
            return false;

        }

        


        /// <summary>
        /// Dumps the EEPROM for the connected device.  Uses multiple calls to CAN bus.
        /// </summary>
        public async Task<List<byte>> DumpEEPROM(ICANAdapter adapter)
        {


            // A J1939 Request (PGN 0xEA00) with SrcAddress in the destination byte and 0xF9 as
            // sender, so SrcAddress 0x20 gives 0x18EA20F9.
            J1939Msg eepromDumpRequest = new J1939Msg
            {
                CANID = 0x18EA0000u | (uint)SrcAddress << 8 | 0xF9,
                isExtendedMsg = true,
                Payload = new ObservableCollection<byte>(J1939Helper.requestEEPROMDump)
            };
            // A new list per dump, so the list returned by an earlier call is not changed.
            EEPROMDumpResponseStream = new List<byte>();
            adapter.MessageRecieved += EEPROMStreamRead;

            txReceived = new AutoResetEvent(false);

            int seq = 0;
            var cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            // Sends the request once, then appends each parsed data packet until one with a
            // sequence number of 147 or more arrives, or until cancellation.
            Task t = new Task(() =>
            {
                WaitHandle[] waitHandles = new WaitHandle[] { txReceived, token.WaitHandle };
                adapter.Send(eepromDumpRequest);
                while (seq < 147)
                {
                    WaitHandle.WaitAny(waitHandles);
                    if (token.IsCancellationRequested)
                        break;

                    // A packet without data leaves the stream and seq unchanged.
                    if (!(lastEEPROMDumpResponse.Data is null))
                    {
                        foreach (byte b in lastEEPROMDumpResponse.Data)
                            this.EEPROMDumpResponseStream.Add(b);
                        seq = lastEEPROMDumpResponse.SeqNumber;
                    }

                }
            }
            , token);
            t.Start();
            // Within 10 s the collected bytes are returned; otherwise the task is cancelled and
            // awaited, and an empty list is returned.
            if (await Task.WhenAny(t, Task.Delay(EEPROM_DUMP_TIMEOUT, token)) == t)
            {
                adapter.MessageRecieved -= EEPROMStreamRead;
                t.Dispose();
                return EEPROMDumpResponseStream;
            }

            cancellationTokenSource.Cancel();
            await t;
            adapter.MessageRecieved -= EEPROMStreamRead;
            t.Dispose();
            return new List<byte>();
        }

        private void EEPROMStreamRead(object sender, RXEventArgs e)
        {

            // Accepts any frame whose PF byte is 0xEB, the J1939 transport data PGN, from any
            // source.
            if ((e.Msg.CANID & 0xFF0000) == 0xEB0000)
            {
                lastEEPROMDumpResponse.Parse(e.Msg);
                txReceived.Set();
            }
        }

        #endregion


        #region "Program / Reprogram"
        /// <summary>
        /// Loops thorugh each HEX record from the loaded program file and sends 7 bytes at each loop.  Sends these bytes
        /// using the transport layer protocol according to J1939-IPC/ device specs.
        /// </summary>
        public bool Program(ICANAdapter adapter, ProgFile progFile, bool stopAtBreaks)
        {
            // New reply objects, so status, error code and seed from an earlier session are not
            // read as this one's.
            lastDM15Response = new DM15Response();
            lastTPCMResponse = new TPCMResponse();

            // dataRecieved filters by SrcAddress and sets txReceived for DM15, TP.CM and 0xEE
            // frames; it stays subscribed until one of the exits below removes it.
            adapter.MessageRecieved += dataRecieved;
            Thread.CurrentThread.Priority = ThreadPriority.Highest; //this allows the program to take procedence over OS
            //to maintain 5s timer for stopBroadcast message.  
            bool error = false;

            J1939Msg tpcmDataPacket = new J1939Msg();

            //send stop broadcast message and start periodic timer to refreh it
            txReceived = new AutoResetEvent(false);
            // PeriodicMessageTimer is assigned to a System.Timers.Timer field, so it is one; every
            // 5 s, RefreshStopBroadcast resends its Msg on its Adapter.
            stopBroadcastTimer = new PeriodicMessageTimer
            {
                Adapter = adapter,
                Msg = ProgrammingHelper.StopBroadcast(),
                Interval = 5000,
                AutoReset = true
            };
            stopBroadcastTimer.Elapsed += RefreshStopBroadcast;
            stopBroadcastTimer.Start();

            try
            {
                SREC srecParser = new SREC();
                List<SRecordStructure> srecBlock = new List<SRecordStructure>();
                byte[] srecData1K = new byte[MAX_BLOCK_SIZE];

                var srec = new SRecordStructure();
                bool firstSend = true;
                bool firstMPBlock = true;
                bool extraRecord = false;

                // First holds the packet count for the request to send, then the current packet
                // number during sending.
                byte modStatus = 1;
            
                // Counts bytes placed in srecData1K; it is a double but only holds whole numbers
                // from 0 to 1024.
                double k = 0;
                int recordsRead = 0;
                int transferProgress = 0;
                // Buffer for one packet's data; each read fills at most 7 bytes of it.
                byte[] packet = new byte[8];
                ushort lastFragment;
                int i;
                // twoBlocksInBuff and buffIdx carry a record that did not fit: buffIdx is the
                // index of its last byte placed in the full block.
                bool twoBlocksInBuff = false;
                int buffIdx = 0;
                bool deviceFound = false;
                bool success = false;

                // The order is: stop broadcast, reprogramming request, a check for Proceed, then a
                // security response built from the seed in that DM15 reply.
                sendMsgNoResponse(adapter, ProgrammingHelper.StopBroadcast());

                // Sends up to three times, waiting up to 100 ms after each, and returns true when
                // no reply came; the file's HwId string is parsed as hex here.
                error = attemptSendMsgWithResponse(adapter, ProgrammingHelper.reprogrammingRequest(progFile.Path, SrcAddress, ushort.Parse(progFile.HwId, System.Globalization.NumberStyles.HexNumber)), PROG_ATTEMPTS, true);
           
                // Only a reply that arrived and is not Proceed ends the session here: InvalidID is
                // reported as a hardware ID mismatch, anything else as a device error.
                if (!error && lastDM15Response.ModuleStatus != DM15Response.StatusType.StatusType_Proceed) //This handles HWID mismatches
                {
                    if (lastDM15Response.ErrorCode == DM15Response.ErrorCodeType.ErrorCode_InvalidID)
                    {
                        HandleErrorFound(ProgramingError.Error.HWID_MISMATCH);
                    }
                    else
                    {
                        HandleErrorFound(ProgramingError.Error.DEVICE_ERROR);
                    }

                    // Each exit undoes the setup in this order: stop the refresh timer, let the
                    // device broadcast again, and unsubscribe.
                    stopBroadcastTimer.Stop();
                    sendMsgNoResponse(adapter, ProgrammingHelper.StartBroadcast());
                    adapter.MessageRecieved -= dataRecieved;
                    return false;
                }
                // The seed from the DM15 reply to the reprogramming request goes into the security
                // response.
                error = attemptSendMsgWithResponse(adapter, ProgrammingHelper.securityResponse(SrcAddress, lastDM15Response.Seed), PROG_ATTEMPTS, true);
                // deviceFound is true only when the reply to the security response carried an
                // error code; later failures then report DEVICE_ERROR instead of DEVICE_LOST.
                if (lastDM15Response.ErrorCode != DM15Response.ErrorCodeType.ErrorCode_NoError)
                {
                    deviceFound = true;
                }
                if (error)
                {
                    HandleErrorFound(ProgramingError.Error.NO_RESPONSE_TO_PROGRAM_REQUEST);
                    stopBroadcastTimer.Stop();
                    sendMsgNoResponse(adapter, ProgrammingHelper.StartBroadcast());
                    adapter.MessageRecieved -= dataRecieved;
                    return false;
                }

                using (StreamReader streamReader = new StreamReader(progFile.Path))
                {
                    // The first record read is discarded and not counted in progress.
                    srecParser.Read(streamReader);
                    // Each pass sends the block already held in srecData1K; extraRecord marks the
                    // pass that sends the final block.
                    while (!error && !extraRecord)
                    {

                        // Reaching end of stream before a pass means the block in hand is the last
                        // one.
                        if (streamReader.EndOfStream)
                            extraRecord = true;


                        if (firstSend)//Dealing with S19 blocks bigger than 1024 bytes!
                        {
                            srecBlock.Clear();
                            srecData1K = new byte[MAX_BLOCK_SIZE];
                            k = 0;
                            while (k < MAX_BLOCK_SIZE && (!streamReader.EndOfStream) && error == false) 
                            {
                                // While a split record is pending, no new record is read; the loop
                                // below finishes the stored one.
                                if (twoBlocksInBuff == false) 
                                {
                                    srec = srecParser.Read(streamReader);

                                    recordsRead++;
                                    onProgressUpdated(this, new ProgramProgressEventArgs() { ProgrammingProgress = recordsRead, ProgramSize = progFile.HexRecords });

                                }
                            
                                // Fills the block from successive records. For example, with
                                // 30-byte records and stopAtBreaks off, 34 records give 1020
                                // bytes; the 35th adds data[0..3] to reach 1024 and is carried
                                // with buffIdx 3, so the next block starts at data[4].
                                for (i = 0; i < srec.dataLen; i++)
                                {
                                    if (twoBlocksInBuff == true)
                                    {
                                        // Skips past the bytes already placed in the previous
                                        // block.
                                        i = buffIdx + 1;
                                        twoBlocksInBuff = false;
                                    }
                                    srecData1K[(int)k] = srec.data[i];
                                    k++;

                                    // A record that ends exactly at 1024 bytes is not split; for
                                    // example, 32 records of 32 bytes fill the block with nothing
                                    // carried over.
                                    if (k == MAX_BLOCK_SIZE && ((srec.dataLen - 1) != i))
                                    {
                                        twoBlocksInBuff = true;
                                        buffIdx = i;
                                        break; 
                                    }
                                }
                                // srecBlock[0] later supplies the address sent in the setup
                                // request.
                                srecBlock.Add(new SRecordStructure(srec));

                                if (!S19_LENGTHS.Contains(srec.dataLen) & stopAtBreaks)
                                    break;
                            }
                            firstSend = false;
                            // A file that fits in the first block makes this pass the final one.
                            extraRecord = streamReader.EndOfStream;
                        }

                        // Bytes in the block to send; 0 means no data was read, and the loop ends.
                        lastFragment = (ushort)k;

                        if (lastFragment == 0)  
                            break;
                        // The setup request carries the block length and the address of the block's
                        // first record. It is retried up to 3 times, 10 ms apart, until the unit
                        // reports Proceed.
                        for (int trycount = 0; trycount < 3; trycount++)
                        {
                            error = sendMsgWithResponse(adapter, ProgrammingHelper.reprogrammingSetupRequest(lastFragment, SrcAddress, srecBlock[0].address), false);
                
                            if (!error && lastDM15Response.ModuleStatus == DM15Response.StatusType.StatusType_Proceed)
                            {
                                break;
                            }
                            else if (trycount == 2)
                            {
                                // After the third failed attempt, a reply with an error code is
                                // reported as DEVICE_ERROR; otherwise it is reported as
                                // DEVICE_LOST.
                                if (lastDM15Response.ErrorCode != DM15Response.ErrorCodeType.ErrorCode_NoError)
                                    HandleErrorFound(ProgramingError.Error.DEVICE_ERROR);
                                else
                                    HandleErrorFound(ProgramingError.Error.DEVICE_LOST);

                                stopBroadcastTimer.Stop();
                                sendMsgNoResponse(adapter, ProgrammingHelper.StartBroadcast());
                                adapter.MessageRecieved -= dataRecieved;
                                return false;
                            }
                            Thread.Sleep(DELAY_AFTER_MESSAGE);
                        }
                    

                        // The first packet carries 6 bytes and each other packet 7, so n must
                        // satisfy 6 + 7(n-1) >= lastFragment, giving n = ceil((lastFragment + 1) /
                        // 7); 1024 bytes need 147 packets.
                        modStatus = (byte)Math.Ceiling((lastFragment + 1) / 7.0); // This is a standard for TP.DT 
                        // Keeps the current block's array; the lookahead below gives srecData1K a
                        // new array, so this data stays intact.
                        byte[] dataBlock1K = srecData1K;
                        // Unless this is the final pass, the next block is read now, before this
                        // one is sent, using the same fill rules as the first block.
                        if (!extraRecord)
                        {
                            srecBlock.Clear();
                            srecData1K = new byte[MAX_BLOCK_SIZE];
                            k = 0;
                            while (k < MAX_BLOCK_SIZE && (!streamReader.EndOfStream) && error == false)
                            {
                                if (twoBlocksInBuff == false)  
                                {
                                    srec = srecParser.Read(streamReader);

                                    recordsRead++;
                                    onProgressUpdated(this, new ProgramProgressEventArgs() { ProgrammingProgress = recordsRead, ProgramSize = progFile.HexRecords });

                                }for (i = 0; i < srec.dataLen; i++)
                                {
                                    if (twoBlocksInBuff == true)
                                    {
                                        i = buffIdx + 1;
                                        twoBlocksInBuff = false;
                                        // The block starts at the rest of the straddling record.
                                        srec = new SRecordStructure(srec) { address = srec.address + (uint)i };
                                    }
                                    srecData1K[(int)k] = srec.data[i];
                                    k++;

                                    if (k == MAX_BLOCK_SIZE && ((srec.dataLen - 1) != i))
                                    {
                                        twoBlocksInBuff = true;
                                        buffIdx = i;
                                        break; 
                                    }
                                }
                                srecBlock.Add(new SRecordStructure(srec));

                                if (!S19_LENGTHS.Contains(srec.dataLen) & stopAtBreaks)
                                    break;
                            }
                        }
                   

                        // Announces the block with size lastFragment + 1 and the packet count;
                        // lastTPCMResponse, updated by dataRecieved, then gives the packets to
                        // send.
                        error = sendMsgWithResponse(adapter, ProgrammingHelper.requestToSendMultiPacketBlock(SrcAddress, (ushort)(lastFragment + 1), modStatus));

                        // The first packet of each block carries 6 data bytes; the others carry 7.
                        firstMPBlock = true;

                        using (MemoryStream srecMemoryData1K = new MemoryStream(dataBlock1K))
                        {
                            modStatus = 1;
                            transferProgress = 0;

                            // modStatus now counts packet numbers, starting at 1 and ending after
                            // the block's last packet.
                            while (modStatus <= (byte)Math.Ceiling((lastFragment + 1) / 7.0) && error == false)
                            {
                           
                                // A block of at most 6 bytes goes as a single first-message packet
                                // with its actual length.
                                if ((byte)Math.Ceiling((lastFragment + 1) / 7.0) == 1)
                                { 
                                    long posRead = srecMemoryData1K.Position;
                                    srecMemoryData1K.ReadAsync(packet, 0, (int)lastFragment - transferProgress);
                                    long posAfterRead = srecMemoryData1K.Position;
                                    tpcmDataPacket = ProgrammingHelper.firstMessageOfMultiPacketTransfer(SrcAddress, (packet), (posAfterRead - posRead));
                                    transferProgress += lastFragment - transferProgress;
                                    modStatus++;

                                    adapter.Send(tpcmDataPacket);
                                }
                                else
                                {
                                    // Sends the run the device asked for, starting at NextPacket,
                                    // with PacketsPerExchange packets in a row.
                                    modStatus = lastTPCMResponse.NextPacket;
                                    for (int packetCount = 0; packetCount < lastTPCMResponse.PacketsPerExchange; packetCount++)
                                    {
                                        if (firstMPBlock == true) 
                                        {
                                        
                                            // The stream positions before and after each read give
                                            // the number of bytes actually read, which is passed
                                            // to the packet builder as the length.
                                            long posRead = srecMemoryData1K.Position;
                                            srecMemoryData1K.Read(packet, 0, 6);
                                            long posAfterRead = srecMemoryData1K.Position;

                                            tpcmDataPacket = ProgrammingHelper.firstMessageOfMultiPacketTransfer(SrcAddress, (packet), (posAfterRead - posRead));
                                            transferProgress += 6;

                                            firstMPBlock = false;
                                        }
                                        else if (modStatus == ((byte)Math.Ceiling((lastFragment + 1) / 7.0))) 
                                        {
                                            // The last packet carries whatever remains; for 1024
                                            // bytes, packet 147 holds 1024 - 6 - 145 × 7 = 3
                                            // bytes.
                                            long posRead = srecMemoryData1K.Position;
                                            srecMemoryData1K.ReadAsync(packet, 0, (int)lastFragment - transferProgress);
                                            long posAfterRead = srecMemoryData1K.Position;

                                            tpcmDataPacket = ProgrammingHelper.lastMessageOfMultiPacketTransfer(SrcAddress, modStatus, (packet), (posAfterRead - posRead));
                                            transferProgress += lastFragment - transferProgress;
                                        }
                                        else
                                        {
                                            long posRead = srecMemoryData1K.Position;
                                            srecMemoryData1K.Read(packet, 0, 7);
                                            long posAfterRead = srecMemoryData1K.Position;

                                            tpcmDataPacket = ProgrammingHelper.intermediateMessageOfMultiPacketTransfer(SrcAddress, modStatus, (packet), (posAfterRead - posRead));
                                            transferProgress += 7;
                                        }

                                        modStatus++;

                                        adapter.Send(tpcmDataPacket);


                                        // Ends the run once every byte of the block is out, even
                                        // if the device allowed more packets.
                                        if (transferProgress == lastFragment)
                                            break;
                                    }
                                }
                           
                           
                                // Waits up to 10 s for the next reply, which can be a TP.CM asking
                                // for more packets or a DM15.
                                error = waitForResponse();

                                if (error)
                                {
                                    if (deviceFound)
                                        HandleErrorFound(ProgramingError.Error.DEVICE_ERROR);
                                    else
                                        HandleErrorFound(ProgramingError.Error.DEVICE_LOST);

                                
                                    stopBroadcastTimer.Stop();
                                    sendMsgNoResponse(adapter, ProgrammingHelper.StartBroadcast());
                                    adapter.MessageRecieved -= dataRecieved;
                                    return false;
                                }

                            } 
                        }
                   
                        // If the last reply was not Valid_Complete, one more reply is awaited
                        // before the next block.
                        if (lastDM15Response.ModuleStatus != DM15Response.StatusType.StatusType_Valid_Complete)
                        {
                            error = waitForResponse(); 
                        }
                        if (error)
                        {
                            if (deviceFound)
                                HandleErrorFound(ProgramingError.Error.DEVICE_ERROR);
                            else
                                HandleErrorFound(ProgramingError.Error.DEVICE_LOST);

                            stopBroadcastTimer.Stop();
                            sendMsgNoResponse(adapter, ProgrammingHelper.StartBroadcast());
                            adapter.MessageRecieved -= dataRecieved;
                            return false;
                        }
                    
                    }
                    // The error check uses the address of the second-to-last record last read into
                    // srecBlock, or of the first when it holds fewer than two.
                    int lastBlock;
                    if (srecBlock.Count < 2) 
                        { lastBlock = 0; } else { lastBlock = srecBlock.Count - 2; }
                
                    error = sendMsgWithResponse(adapter, ProgrammingHelper.requestNewProgramErrorCheck(SrcAddress, srecBlock[lastBlock].address), false);
                }


                // Evaluation runs only when every earlier step succeeded, and its reply alone
                // decides the return value.
                if (error == false) 
                {
                    error = sendMsgWithResponse(adapter, ProgrammingHelper.reprogrammingEvaluation(SrcAddress));
                    if (error) { success = false; } else { success = true; }
                }
                else if (deviceFound)
                    HandleErrorFound(ProgramingError.Error.DEVICE_ERROR);
                else
                    HandleErrorFound(ProgramingError.Error.DEVICE_LOST);

                stopBroadcastTimer.Stop();
                sendMsgNoResponse(adapter, ProgrammingHelper.StartBroadcast());
                adapter.MessageRecieved -= dataRecieved;

                return success;
            }
            catch
            {
                // An exception, such as a HW ID that is not hex or a file that went missing, ends
                // the session as the other exits do.
                stopBroadcastTimer.Stop();
                sendMsgNoResponse(adapter, ProgrammingHelper.StartBroadcast());
                adapter.MessageRecieved -= dataRecieved;
                throw;
            }
           
        }
        #endregion


        /// <summary>
        /// Returns true on timeout; it does not reset txReceived, so a signal set before the call
        /// is consumed at once.
        /// </summary>
        private bool waitForResponse()
        {
            return !txReceived.WaitOne(PROG_RETURN_TIMEOUT);
        }

        /// <summary>
        /// Static so the timer callback can use it; it pauses 10 ms after the send.
        /// </summary>
        private static void sendMsgNoResponse(ICANAdapter adapter, J1939Msg msg)
        {
            adapter.Send(msg);
            Thread.Sleep(DELAY_AFTER_MESSAGE);
        }
        /// <summary>
        /// Resets first, so a signal left from an earlier reply is not taken as this message's
        /// answer; returns true when none arrives within 10 s.
        /// </summary>
        private bool sendMsgWithResponse(ICANAdapter adapter, J1939Msg msg, bool delay = false)
        {
            txReceived.Reset();
            adapter.Send(msg);
            bool msgReceived = txReceived.WaitOne(PROG_RETURN_TIMEOUT);
            if (delay) { Thread.Sleep(DELAY_AFTER_MESSAGE); }
            return !msgReceived;
        }

        /// <summary>
        /// Send a CAN msg and wait the specified time for a response
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="numAttempts"></param>
        /// <returns></returns>
        private bool attemptSendMsgWithResponse(ICANAdapter adapter, J1939Msg msg, int numAttempts, bool delay = false)
        {
            // Does not reset txReceived, so a pending signal counts as a reply to the first send;
            // three attempts take at most about 300 ms plus the optional 10 ms pause.
            int attempts = 0;
            bool msgReceived = false;
            while (attempts < numAttempts && msgReceived == false)
            {
                adapter.Send(msg);
                msgReceived = txReceived.WaitOne(PROG_ATTEMPT_TIMEOUT);
                attempts++;
            }
            if (delay) { Thread.Sleep(DELAY_AFTER_MESSAGE); }
            return !msgReceived;
        }

        #region Error handling
        /// <summary>
        /// Wraps the error with this instance as its source and raises ErrorFound.
        /// </summary>
        private void HandleErrorFound(ProgramingError.Error error)
        {
            ProgErrorEventArgs progErrorEventArgs = new ProgErrorEventArgs();
            progErrorEventArgs.Source = this;
            progErrorEventArgs.Error = error;
            OnErrorFound(this, progErrorEventArgs);
        }

        public void OnErrorFound(object sender, ProgErrorEventArgs e)
        {
            // The local copy keeps a handler removed on another thread between the check and the
            // call from causing a null call.
            EventHandler<ProgErrorEventArgs> handler = ErrorFound;

            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        private void dataRecieved(object sender, RXEventArgs e)
        {
            // Frames from other source addresses are ignored, so SrcAddress must match the address
            // the device sends from.
            if (SrcAddress != e.Msg.SourceAddress) return;

            // Selects on the PF byte: 0xD8 carries DM15 replies and 0xEC TP.CM; frames with any
            // other PF are ignored.
            switch (e.Msg.CANID & 0xFF0000)
            {
                case 0xD80000: //Handle device response
                    lastDM15Response.Parse(e.Msg);
                    txReceived.Set();
                    break;
                case 0xEC0000: //Handle BAM Response Packets
                    lastTPCMResponse.Parse(e.Msg);
                    txReceived.Set();
                    break;
                // 0xEE is the PF of the J1939 address-claim PGN; such a frame only signals and
                // updates no reply object.
                case 0xEE0000:
                    txReceived.Set();
                    break;
            }
        }

        /// <summary>
        /// Periodic callback function to refresh the stop broadcast command on CAN bus.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private static void RefreshStopBroadcast(Object source, ElapsedEventArgs e)
        {
            // The sender is the PeriodicMessageTimer created in Program, which carries the adapter
            // and the message to resend.
            PeriodicMessageTimer PMT_source = (PeriodicMessageTimer)source;
            sendMsgNoResponse(PMT_source.Adapter, PMT_source.Msg);
        }

        /// <summary>
        /// Uses the same local-copy pattern as OnErrorFound.
        /// </summary>
        private void onProgressUpdated(Object sender, ProgramProgressEventArgs e)
        {
            EventHandler<ProgramProgressEventArgs> handler = ProgressUpdated;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }

}

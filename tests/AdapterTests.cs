/*
 * Tests the Kvaser, PCAN and CANFox adapter managers against the simulated CAN bus, and checks the
 * S19 record reader. Each bus test makes a peer BusNode at a bit rate and puts the adapter on the
 * bus through GoOnBus, which returns only once the adapter has heard that peer. The test then
 * trades frames both ways, and its finally block takes the adapter and the peer off the bus. The
 * assembly attribute makes all tests run one at a time, because they share the adapters and the
 * in-process bus.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimulatedCan;
using SOLMEDEX;
using SOLMEDEX.AdapterManagers;
using SOLMEDEX.APILayers;
using SOLMEDEX.FileIO;
using SOLMEDEX.HEXSREC;
using SOLMEDEX.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// Puts the adapter on the bus and waits until its receiver hears the peer.
        /// </summary>
        internal static BlockingCollection<J1939Msg> GoOnBus(ICANAdapter adapter, BusNode peer)
        {
            var received = new BlockingCollection<J1939Msg>();
            adapter.MessageRecieved += (s, e) => received.Add(e.Msg);
            adapter.OnBus = true;
            J1939Msg ping;
            for (int i = 0; i < 50; i++)
            {
                // A ping written before the adapter's receiver is running can go unheard, so each
                // round writes a fresh one and waits 100 ms, for up to 50 rounds (about 5 s).
                peer.Write(new CanFrame { Id = 0x18FEF1AA, Extended = true, Data = new byte[] { 0xEE } });
                if (received.TryTake(out ping, 100))
                {
                    // Later rounds may have queued several pings, so these are drained; the caller
                    // then gets an empty collection, and its counts and TakeAny checks see only
                    // its own frames.
                    while (received.TryTake(out ping, 50)) { }
                    return received;
                }
            }
            throw new TimeoutException("The adapter does not receive.");
        }

        /// <summary>
        /// Extended ID 0x18FF0017: in J1939 the low byte, 0x17, is the source address, as the Rx
        /// check of 0x18FECA05 giving SourceAddress 5 shows.
        /// </summary>
        private static J1939Msg Frame(params byte[] data)
        {
            var msg = new J1939Msg { CANID = 0x18FF0017, isExtendedMsg = true };
            msg.addPayload(data);
            return msg;
        }

        [Fact]
        public void Kvaser_IsFound_SendsReceivesAndLogs()
        {
            var manager = new KvaserAdapterManager();
            manager.EnumerateChannels();
            var kvaser = Assert.Single(manager.Devices);
            Assert.Equal(KvaserBasics.KvaserHWType.LEAF, kvaser.HWType);
            Assert.Equal((int)Kvaser.CanLib.Canlib.SimulatedSerialNumber, kvaser.SerialNumber);

            // The peer must run at the adapter's rate, 250 kbit/s here; the baud test shows that
            // nodes at different rates do not hear each other.
            var peer = new BusNode(null, 250000);
            peer.BusOn();
            try
            {
                var received = GoOnBus(kvaser, peer);
                // Logging starts before the send, so the Tx entry comes first and the later Rx
                // second.
                kvaser.StartLogging();
                kvaser.Send(Frame(1, 2, 3));
                CanFrame sent = peer.Read(1000);
                Assert.Equal(0x18FF0017u, sent.Id);
                Assert.True(sent.Extended);
                Assert.Equal(new byte[] { 1, 2, 3 }, sent.Data);
                // The adapter's own receiver does not hear its transmit handle (local echo off).
                Assert.False(received.TryTake(out _, 200));

                peer.Write(new CanFrame { Id = 0x18FECA05, Extended = true, Data = new byte[] { 9, 8 } });
                // The 1 s cancellation token makes Take throw instead of blocking forever when no
                // frame arrives.
                J1939Msg got = received.Take(new System.Threading.CancellationTokenSource(1000).Token);
                Assert.Equal(0x18FECA05u, got.CANID);
                Assert.Equal(new byte[] { 9, 8 }, got.Payload.ToArray());
                Assert.Equal(5, got.SourceAddress);

                List<J1939Log> log = kvaser.EndLogging();
                Assert.Equal(new[] { "Tx", "Rx" }, log.Select(l => l.Direction));
                Assert.EndsWith("Tx 18FF0017 01 02 03", log[0].ToString());
            }
            finally
            {
                // The adapter goes off the bus in finally even when an assertion fails, so its
                // receive worker ends before the next test.
                kvaser.OnBus = false;
                peer.BusOff();
            }
        }

        [Theory]
        [InlineData("Kvaser")]
        [InlineData("PCAN")]
        public void BaudChangeOnBus_MovesToTheNewRate_AndOffAndOnAgainReceives(string driver)
        {
            ICANAdapter adapter = driver == "PCAN" ? First(new PCANAdapterManager()) : First(new KvaserAdapterManager());
            var slow = new BusNode(null, 250000);
            var fast = new BusNode(null, 500000);
            slow.BusOn();
            fast.BusOn();
            try
            {
                var received = GoOnBus(adapter, slow);
                // The rate is changed while the adapter is on the bus; from then on only the 500
                // kbit/s node hears it, and the 250 kbit/s node reads nothing within 200 ms.
                adapter.BaudRate = J1939Helper.BaudRate.BAUD_500k;
                adapter.Send(Frame(7));
                Assert.Equal(new byte[] { 7 }, fast.Read(1000).Data);
                Assert.Null(slow.Read(200));
                fast.Write(new CanFrame { Id = 0x18FECA06, Extended = true, Data = new byte[] { 6 } });
                Assert.Equal(0x18FECA06u, received.Take(new System.Threading.CancellationTokenSource(1000).Token).CANID);

                // Back on bus at once, while the stopped receiver is still ending.
                adapter.OnBus = false;
                // A second handler is attached here, and the collection it returns is not used;
                // the call only proves that reception works again at the new rate.
                GoOnBus(adapter, fast);
            }
            finally
            {
                adapter.OnBus = false;
                // The rate goes back to 250k so the adapter is left at the rate the other tests'
                // peers use.
                adapter.BaudRate = J1939Helper.BaudRate.BAUD_250k;
                slow.BusOff();
                fast.BusOff();
            }
        }

        /// <summary>
        /// Enumerates and returns the first device; this fails when the manager finds none.
        /// </summary>
        private static T First<T>(CANAdapterManager<T> manager) where T : class
        {
            manager.EnumerateChannels();
            return manager.Devices[0];
        }

        [Fact]
        public void AdapterError_ReachesAnEventArgsHandler_MappedToTheToolsError()
        {
            // Either way, the adapter is never put on the bus here, which is what the send failure
            // below relies on.
            var kvaser = new KvaserAdapterManager().Devices.FirstOrDefault() ?? new SOLMEDEX.Adapters.Kvaser();
            EventArgs seen = null;
            // A handler typed for plain EventArgs is wrapped into the event's
            // EventHandler<ProgToolErrorArgs>, which checks that such a handler can subscribe.
            EventHandler<EventArgs> handler = (s, e) => seen = e;
            kvaser.ErrorFound += new EventHandler<ProgToolErrorArgs>(handler);

            // Off the bus there is no transmit handle, so the send fails.
            kvaser.Send(Frame(1));

            // Read through AdapterErrorEventArgs, Error is the adapter error; read through the
            // ProgToolErrorArgs base, it is the mapped tool error, so SEND_FAILURE shows as
            // DEVICE_LOST.
            var args = Assert.IsType<SOLMEDEX.CustomEventArg.AdapterErrorEventArgs>(seen);
            Assert.Equal(AdapterError.Error.SEND_FAILURE, args.Error);
            Assert.Equal(ProgramingError.Error.DEVICE_LOST, ((ProgToolErrorArgs)args).Error);
            Assert.Contains("CAN Adapter Error [SEND_FAILURE]", args.ToString());
        }

        [Fact]
        public void Pcan_IsFound_SendsAndReceives()
        {
            var manager = new PCANAdapterManager();
            manager.EnumerateChannels();
            var pcan = Assert.Single(manager.Devices);
            var peer = new BusNode(null, 250000);
            peer.BusOn();
            try
            {
                var received = GoOnBus(pcan, peer);
                // Enumerating again keeps the one (now occupied) channel.
                manager.EnumerateChannels();
                Assert.Single(manager.Devices);
                pcan.Send(Frame(4, 5));
                Assert.Equal(new byte[] { 4, 5 }, peer.Read(1000).Data);
                peer.Write(new CanFrame { Id = 0x0CFE6C00, Extended = true, Data = new byte[] { 3 } });
                J1939Msg got = received.Take(new System.Threading.CancellationTokenSource(1000).Token);
                // The extended flag of 0x0CFE6C00 survives the trip through the PCAN driver.
                Assert.True(got.isExtendedMsg);
                Assert.Equal(0x0CFE6C00u, got.CANID);
            }
            finally
            {
                pcan.OnBus = false;
                peer.BusOff();
            }
        }

        [Fact]
        public void CanFox_WithoutItsDriver_ReportsInitialization()
        {
            var manager = new CanFoxAdapterManager();
            var errors = new List<AdapterError.Error>();
            manager.ErrorFound += (s, e) => errors.Add(e.Error);

            // The CANFox driver cannot be loaded here, so enumeration reports INITIALIZATION
            // exactly once and lists no device.
            manager.EnumerateChannels();

            Assert.Empty(manager.Devices);
            Assert.Equal(new[] { AdapterError.Error.INITIALIZATION }, errors);
        }

        [Fact]
        public void S19_RecordsAreCountedAndRead()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".s19");
            // S0 carries the HW ID "031D" as ASCII hex from byte offset 18.
            File.WriteAllLines(path, new[]
            {
                "S00C000068656C6C6F3033314407",
                "S214012345AABBCCDDEEFF001122334455667788998A",
                "S1060100010203F2",
                "S80401234592"
            });
            try
            {
                var progFile = new ProgFile();
                progFile.LoadS19(path);
                Assert.Equal("031D", progFile.HwId);
                // Only the S2 and S1 lines count as data records; the S0 header and the S8 end
                // record do not.
                Assert.Equal(2, progFile.HexRecords);

                // A using declaration inside the try block disposes the reader when that block
                // ends, so the file is closed before finally deletes it.
                using var reader = new StreamReader(path);
                var srec = new SREC();
                // Each Read takes the next line, so the four calls walk the records in file order.
                Assert.Equal(0, srec.Read(reader).type);
                SRecordStructure s2 = srec.Read(reader);
                Assert.Equal(2, s2.type);
                Assert.Equal(0x012345u, s2.address);
                // The S2 count 0x14 = 20 bytes covers 3 address bytes, 16 data bytes and the
                // checksum, hence dataLen 16.
                Assert.Equal(16, s2.dataLen);
                Assert.Equal(0xAA, s2.data[0]);
                Assert.Equal(0x99, s2.data[15]);
                Assert.Equal(0x8A, s2.checksum);
                // The S1 record has a 2-byte address, 0x0100.
                Assert.Equal(0x0100u, srec.Read(reader).address);
                Assert.Equal(8, srec.Read(reader).type);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}

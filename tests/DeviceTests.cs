/*
 * Tests CANDevice and CANDeviceManager (search, EEPROM dump, single-byte EEPROM access and flash
 * programming) against SimulatedEcu instances on the simulated bus. xUnit builds a new DeviceTests
 * for each test: the constructor enumerates Kvaser and puts its first device on the bus, Ecu
 * registers every simulated ECU, and Dispose takes the adapter off the bus and then removes the
 * ECUs. WriteS19 makes an S19 file together with the address-to-byte image it should produce, and
 * the ProgTool tests use it too. PcanDeviceTests does the EEPROM round trip through the PCAN
 * adapter without this fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SimulatedCan;
using SOLMEDEX;
using SOLMEDEX.AdapterManagers;
using SOLMEDEX.APILayers;
using SOLMEDEX.Devices;
using SOLMEDEX.FileIO;
using SOLMEDEX.Interfaces;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The device jobs of SOLMEDEX against simulated ECUs, through the Kvaser stand-in.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Holds the ECUs made by Ecu, so each leaves the bus when the test is disposed.
        /// </summary>
        private readonly List<IDisposable> cleanup = new List<IDisposable>();
        private readonly ICANAdapter kvaser;

        public DeviceTests()
        {
            var manager = new KvaserAdapterManager();
            manager.EnumerateChannels();
            kvaser = OnBus(manager.Devices[0]);
        }

        /// <summary>
        /// The peer exists only to prove that the adapter hears the bus; it goes off again at once,
        /// and the received collection is dropped.
        /// </summary>
        internal static ICANAdapter OnBus(ICANAdapter adapter)
        {
            var peer = new BusNode(null, 250000);
            peer.BusOn();
            AdapterTests.GoOnBus(adapter, peer);
            peer.BusOff();
            return adapter;
        }

        private SimulatedEcu Ecu(byte address, uint pn, string hwId = "031D")
        {
            // The SW rev is "1.0" plus the last decimal digit of the address: 0x17 = 23 gives
            // "1.03", and 0x2A = 42 gives "1.02", as the search test expects.
            var ecu = new SimulatedEcu(address, pn, hwId, "1.0" + address % 10, "SW" + pn);
            cleanup.Add(ecu);
            return ecu;
        }

        public void Dispose()
        {
            // The adapter goes off first, then the ECUs are disposed.
            kvaser.OnBus = false;
            cleanup.ForEach(c => c.Dispose());
        }

        /// <summary>
        /// An S19 file of contiguous S2 records from 0x010000, by default over several 1 KiB blocks.
        /// The 32nd record (48 bytes) straddles the first block boundary.
        /// </summary>
        internal static string WriteS19(string hwId, out Dictionary<uint, byte> image, int records = 72)
        {
            // The fixed seed gives the same data on every run.
            var random = new Random(1);
            image = new Dictionary<uint, byte>();
            // The S0 data is "hello" plus the HW ID in ASCII, so the ID's hex starts at character
            // 18: "S0" takes 2, the count 2, the address 4 and "hello" 10.
            var lines = new List<string> { Record(0, 0, 2, System.Text.Encoding.ASCII.GetBytes("hello" + hwId)) };
            uint address = 0x010000;
            for (int r = 0; r < records; r++)
            {
                // Records 0 to 30 take 31 × 32 = 992 bytes, so record 31 runs from offset 992 to
                // 1040, across 1024. The default 72 records give 71 × 32 + 48 = 2320 bytes (three
                // 1 KiB blocks), and 20 records give 640 bytes, which never reach the 48-byte
                // record.
                byte[] data = new byte[r == 31 ? 48 : 32];
                random.NextBytes(data);
                lines.Add(Record(2, address, 3, data));
                foreach (byte b in data)
                {
                    // Addresses keep counting from one record to the next, so the records are
                    // contiguous and the image has one entry per data byte.
                    image[address++] = b;
                }
            }
            // The S8 end record has a 3-byte start address of 0x010000 and no data.
            lines.Add(Record(8, 0x010000, 3, new byte[0]));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".s19");
            File.WriteAllLines(path, lines);
            return path;
        }

        private static string Record(int type, uint address, int addressLength, byte[] data)
        {
            // The count byte covers the address bytes, the data and the checksum byte.
            var bytes = new List<byte> { (byte)(data.Length + addressLength + 1) };
            for (int i = addressLength - 1; i >= 0; i--)
            {
                // The address is written most significant byte first, and each shift is cut to its
                // low 8 bits.
                bytes.Add((byte)(address >> (8 * i)));
            }
            bytes.AddRange(data);
            // The checksum is the ones' complement of the low byte of the sum of count, address
            // and data. For S8 04 01 23 45, the sum is 0x6D and the complement is 0x92, as in
            // "S80401234592".
            byte checksum = (byte)~bytes.Sum(b => b);
            return "S" + type + string.Concat(bytes.Select(b => b.ToString("X2"))) + checksum.ToString("X2");
        }

        [Fact]
        public async Task Search_FindsBothEcusWithTheirIdentity_AndUpdateRefreshes()
        {
            Ecu(0x17, 123456);
            Ecu(0x2A, 654321, "0412");
            var manager = new CANDeviceManager();

            await manager.SearchAsync(kvaser);

            var found = manager.CANDevices.OrderBy(d => d.SrcAddress).ToList();
            Assert.Equal(new byte[] { 0x17, 0x2A }, found.Select(d => d.SrcAddress));
            Assert.Equal(new uint[] { 123456, 654321 }, found.Select(d => d.ModulePn));
            Assert.Equal(new[] { "031D", "0412" }, found.Select(d => d.HwId));
            Assert.Equal(new[] { "1.03", "1.02" }, found.Select(d => d.SwRev));
            Assert.Equal(new[] { "SW123456", "SW654321" }, found.Select(d => d.SwPn));
            // A first search over a fresh manager leaves DevicesChanged false.
            Assert.False(manager.DevicesChanged);

            // An ECU that leaves the bus once its address claim is heard answers no info request.
            var silent = Ecu(0x42, 424242);
            // The handler stays attached for the rest of the test. It disposes ECU 0x42 as soon as
            // any frame with source byte 0x42 is heard, so that ECU's info request goes
            // unanswered.
            kvaser.MessageRecieved += (s, e) => { if ((byte)e.Msg.CANID == 0x42) silent.Dispose(); };
            await manager.SearchAsync(kvaser);
            Assert.Equal(new byte[] { 0x17, 0x2A }, manager.CANDevices.Select(d => d.SrcAddress).OrderBy(a => a));

            // The update keeps the same two ECUs; ECU 0x42 is gone for good.
            await manager.UpdateDevicesAsync(kvaser);
            Assert.Equal(2, manager.CANDevices.Count);

            Ecu(0x33, 777);
            await manager.PollDevicesAsync(kvaser);
            // The ECU added at 0x33 is what makes polling set DevicesChanged.
            Assert.True(manager.DevicesChanged);
        }

        [Fact]
        public async Task DumpEEPROM_ReturnsTheEcusEeprom()
        {
            var ecu = Ecu(0x17, 123456);
            new Random(2).NextBytes(ecu.Eeprom);
            var device = new CANDevice { SrcAddress = 0x17, HwId = "031D" };

            List<byte> dump = await device.DumpEEPROM(kvaser);

            // The dump is 147 × 7 = 1029 bytes, and only its first Eeprom.Length bytes are
            // compared with the ECU's.
            Assert.Equal(147 * 7, dump.Count);
            Assert.Equal(ecu.Eeprom, dump.Take(ecu.Eeprom.Length));
        }

        [Theory]
        [InlineData(72)]
        [InlineData(20)] // fits in one block
        public void Program_WritesEveryByteAtItsAddress_WithProgress(int records)
        {
            var ecu = Ecu(0x17, 123456);
            // A second ECU is on the bus so that programming 0x17 must be addressed; the flash
            // checked below is that of 0x17 alone.
            Ecu(0x2A, 654321);
            string path = WriteS19("031D", out var image, records);
            try
            {
                var progFile = new ProgFile();
                progFile.LoadS19(path);
                var device = new CANDevice { SrcAddress = 0x17, HwId = "031D" };
                var progress = new List<int>();
                var errors = new List<ProgramingError.Error>();
                // ProgramSize equals the number of S2 records, so progress counts records, and the
                // last report must equal records.
                device.ProgressUpdated += (s, e) => { progress.Add(e.ProgrammingProgress); Assert.Equal(records, e.ProgramSize); };
                device.ErrorFound += (s, e) => errors.Add(e.Error);

                Assert.True(device.Program(kvaser, progFile, false));

                Assert.Empty(errors);
                Assert.Contains(records, progress);
                // Equal counts mean no byte was written outside the file's addresses.
                Assert.Equal(image.Count, ecu.Flash.Count);
                Assert.All(image, b => Assert.Equal(b.Value, ecu.Flash[b.Key]));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Program_OtherHwIdOrNoEcu_RaisesAnErrorAndFails()
        {
            Ecu(0x17, 123456);
            // The file's HW ID, 0999, does not match the device's 031D, and no ECU sits at 0x42,
            // which gives one error of each kind in that order.
            string path = WriteS19("0999", out _);
            var peer = new BusNode(null, 250000);
            try
            {
                var progFile = new ProgFile();
                progFile.LoadS19(path);
                var errors = new List<ProgramingError.Error>();
                var device = new CANDevice { SrcAddress = 0x17, HwId = "031D" };
                device.ErrorFound += (s, e) => errors.Add(e.Error);
                var absent = new CANDevice { SrcAddress = 0x42, HwId = "0999" };
                absent.ErrorFound += (s, e) => errors.Add(e.Error);

                Assert.False(device.Program(kvaser, progFile, false));
                Assert.False(absent.Program(kvaser, progFile, false));

                Assert.Equal(new[] { ProgramingError.Error.HWID_MISMATCH, ProgramingError.Error.NO_RESPONSE_TO_PROGRAM_REQUEST }, errors);

                // A HW ID that is not hex throws, and the broadcast is started again all the same.
                File.Delete(path);
                // Reassigning path makes finally delete the new file.
                progFile.LoadS19(path = WriteS19("03XD", out _));
                peer.BusOn();
                Assert.Throws<FormatException>(() => device.Program(kvaser, progFile, false));
                CanFrame frame;
                // Reads frames until one has ID 0x18DFFFF9 and first data byte 0x55, or until a
                // second passes with nothing; in that case frame is null and the assertion fails.
                while ((frame = peer.Read(1000)) != null && !(frame.Id == 0x18DFFFF9 && frame.Data[0] == 0x55)) { }
                Assert.NotNull(frame);
            }
            finally
            {
                File.Delete(path);
                peer.BusOff();
            }
        }
    }

    /// <summary>
    /// A separate class without DeviceTests' Kvaser fixture, so only the PCAN adapter is on the
    /// bus.
    /// </summary>
    public class PcanDeviceTests
    {
        [Fact]
        public async Task EepromByte_WrittenThenRead_ThroughPcan_AndNoAnswerElsewhere()
        {
            var manager = new PCANAdapterManager();
            manager.EnumerateChannels();
            ICANAdapter pcan = DeviceTests.OnBus(manager.Devices[0]);
            // The using declaration disposes the ECU when the method ends, after finally has taken
            // the adapter off.
            using var ecu = new SimulatedEcu(0x17, 123456, "031D", "1.00", "SW1");
            try
            {
                var device = new CANDevice { SrcAddress = 0x17, HwId = "031D" };
                Assert.True(await device.WriteSingleEEPROM(pcan, 0x0123, 0xA5));
                Assert.Equal(0xA5, ecu.Eeprom[0x0123]);
                // ReadSingleEEPROM returns a nullable byte, and null means no answer, as with the
                // absent 0x42 below.
                Assert.Equal((byte?)0xA5, await device.ReadSingleEEPROM(pcan, 0x0123));

                var nobody = new CANDevice { SrcAddress = 0x42, HwId = "031D" };
                Assert.False(await nobody.WriteSingleEEPROM(pcan, 0x0123, 0x11));
                Assert.Null(await nobody.ReadSingleEEPROM(pcan, 0x0124));
            }
            finally
            {
                pcan.OnBus = false;
            }
        }
    }
}

/*
 * Drives each window the main view model opens (EEPROM, single and multi XML, multi-XML creation,
 * vehicle configuration and the CAN message dialog) against simulated ECUs from the fixture. The
 * tests check the simulated EEPROM bytes, the view models' properties and their console logs. Each
 * test follows one order: create the ECUs, search so the main view model sees them, and lock file
 * access to the fixture directory where files are used. It then executes the open command and
 * takes the newest view model of that type from the presenter. The shared Layout gives every XML
 * test the same four locations, so written bytes and read values sit at known addresses.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FenleZa.Core.Models;
using FenleZa.Core.Models.XML;
using FenleZa.Core.ViewModels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs of the windows that the main screen opens, on simulated ECUs.
    /// </summary>
    public class WindowTests : FenleZaFixture
    {
        /// <summary>
        /// A byte, a read-only byte, a word and a double word location.
        /// </summary>
        private static ecu Layout(string hwId) => new ecu
        {
            hwid = hwId,
            swid = "SW1",
            location =
            {
                new ByteLocation { label = "mode", startAddress = 0x10, endAddress = 0x10, value = 0x05 },
                new ByteLocation { label = "serial", startAddress = 0x11, endAddress = 0x11, access = "ReadOnly" },
                new WordLocation { label = "speed", startAddress = 0x20, endAddress = 0x21, value = 0x1234 },
                new DWordLocation { label = "hours", startAddress = 0x30, endAddress = 0x33, value = 0xA1B2C3D4 }
            }
        };

        [Fact]
        public async Task EEPROM_ByteWrittenAndReadBack_AndNoAnswerFails()
        {
            var ecu = Ecu(0x17, 123456);
            await vm.Search();
            await vm.OpenEEPROMCommand.ExecuteAsync();
            var eeprom = presenter.Last<EEPROMViewModel>();

            // The address is entered as hex text, so "0123" targets byte 0x123 of the simulated
            // EEPROM, and the byte is given as hex text too.
            eeprom.EEPROMAddress = "0123";
            eeprom.WriteByte = "A5";
            await eeprom.WriteEEPROMCommand.ExecuteAsync();
            Assert.Equal(0xA5, ecu.Eeprom[0x123]);
            // Changing the simulated EEPROM directly means the expected "0x5A" can only come from
            // reading the ECU, not from the value just written.
            ecu.Eeprom[0x123] = 0x5A;
            await eeprom.ReadEEPROMCommand.ExecuteAsync();
            Assert.Equal("0x5A", eeprom.ReadByteText);
            // With an address that is not hex, the test checks only that the window is flagged
            // InactiveCAN after both the write and the read have run.
            eeprom.EEPROMAddress = "XY";
            await eeprom.WriteEEPROMCommand.ExecuteAsync();
            await eeprom.ReadEEPROMCommand.ExecuteAsync();
            Assert.True(eeprom.InactiveCAN);

            // Source address 0x42 matches neither simulated ECU created here, so the write and the
            // read get no answer and each must log its own failure text.
            vm.SelectedDevice = new CANDeviceModel { SrcAddress = 0x42, HwId = "031D" };
            await eeprom.WriteEEPROMCommand.ExecuteAsync();
            await eeprom.ReadEEPROMCommand.ExecuteAsync();
            Assert.True(ConsoleHas(eeprom, "EEPROM Write Failure"));
            Assert.True(ConsoleHas(eeprom, "EEPROM read has failed."));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task SingleXml_WrittenToAndReadFromTheEcu_SavedInTheFormItWasRead(bool encrypted)
        {
            var ecu = Ecu(0x17, 123456);
            await vm.Search();
            vm.LockDirectory(directory);
            string path = Path.Combine(directory, "ecu.xml");
            // The layout file is written plain or encrypted per theory case, and the file saved
            // later is read back with the matching reader, so the save must keep that same form.
            Assert.True(encrypted ? MPTXMLWriter.WriteFileEncrypted(Layout("031D"), path) : MPTXMLWriter.WriteFile(Layout("031D"), path));
            await vm.OpenSingleXmlCommand.ExecuteAsync();
            var single = presenter.Last<SingleXmlViewModel>();
            single.ReadXML(path, vm);

            await single.EEPROMWrite();
            // Values are stored little-endian: word 0x1234 becomes 34 12 at 0x20, and double word
            // 0xA1B2C3D4 becomes D4 C3 B2 A1 at 0x30. The read-only serial at 0x11 has no value in
            // the layout and must hold 0x00.
            Assert.Equal(new byte[] { 0x05, 0x00, 0x34, 0x12, 0xD4, 0xC3, 0xB2, 0xA1 }, ecu.Eeprom[0x10..0x12].Concat(ecu.Eeprom[0x20..0x22]).Concat(ecu.Eeprom[0x30..0x34]));
            // After these ECU-side edits the read must return 0x77 for the read-only serial, and
            // the speed word's high byte 0x56 turns 0x1234 into 0x5634.
            ecu.Eeprom[0x11] = 0x77;
            ecu.Eeprom[0x21] = 0x56;
            await single.EEPROMReadCommand.ExecuteAsync();
            Assert.Equal(new object[] { (byte)0x05, (byte)0x77, (ushort)0x5634, 0xA1B2C3D4 }, single.Locations.Select(l => l.GetValue()));

            string saved = Path.Combine(directory, "saved.xml");
            single.SaveXML(saved);
            ecu back = encrypted ? MPTXMLReader.ReadEncryptedOutputFile(saved) : MPTXMLReader.ReadOutputFile(saved);
            // Values are compared location by location, in order, so the saved file must keep both
            // the values just read and the layout's order.
            Assert.Equal(single.Locations.Select(l => l.GetValue()), back.location.Select(l => l.GetValue()));
        }

        [Fact]
        public async Task MultiXml_TruckFileWrittenToTwoEcus_AndReadBackFromThem()
        {
            var front = Ecu(0x17, 123456);
            // The rear ECU takes a second hardware id, which matches its own layout and the hwid
            // text " 654321 0412" in the truck file.
            var rear = Ecu(0x2A, 654321, "0412");
            vm.LockDirectory(directory);
            string path = Path.Combine(directory, "truck.xml");
            MPTXMLWriter.WriteFile(new truck
            {
                ECUs = new ObservableCollection<multiEcu>
                {
                    new multiEcu(Layout("031D")) { CAN_address = "17", hwid = " 123456 031D" },
                    new multiEcu(Layout("0412")) { CAN_address = "2A", hwid = " 654321 0412" }
                }
            }, path);
            await vm.OpenMultiXmlCommand.ExecuteAsync();
            var multi = presenter.Last<MultiXmlViewModel>();
            // A file in the temp directory lies outside the locked directory, so this read is
            // refused with a log line, and only the next read loads the truck.
            multi.ReadXML(Path.Combine(Path.GetTempPath(), "truck.xml"));
            Assert.True(ConsoleHas(multi, "File access is locked to " + directory));
            multi.ReadXML(path);

            await multi.EEPROMWrite();
            // One EEPROMWrite reaches both ECUs, each receiving the speed word 0x1234 as 34 12 at
            // 0x20.
            Assert.Equal(new byte[] { 0x34, 0x12 }, front.Eeprom[0x20..0x22]);
            Assert.Equal(new byte[] { 0x34, 0x12 }, rear.Eeprom[0x20..0x22]);
            front.Eeprom[0x10] = 0x11;
            rear.Eeprom[0x10] = 0x22;
            await multi.EEPROMReadCommand.ExecuteAsync();
            // Each loaded ECU reads from its own device, so the different mode bytes 0x11 and 0x22
            // come back in file order.
            Assert.Equal(new object[] { (byte)0x11, (byte)0x22 }, multi.LoadedECUs.Select(e => e.location[0].GetValue()));

            // A write-only location and a failed read keep their place in the layout; a bad file loads nothing.
            multi.LoadedECUs[0].location[1].access = "WriteOnly";
            multi.LoadedECUs[1].location[0].startAddress = 0x400;
            await multi.EEPROMReadCommand.ExecuteAsync();
            File.WriteAllText(Path.Combine(directory, "bad.xml"), "not xml");
            multi.ReadXML(Path.Combine(directory, "bad.xml"));
            Assert.All(multi.LoadedECUs, e => Assert.Equal(new[] { "mode", "serial", "speed", "hours" }, e.location.Select(l => l.label)));
        }

        [Fact]
        public async Task CreateMultiXml_FromTwoEcuFiles_VerifiedSavedAndReadBack()
        {
            Ecu(0x17, 123456);
            Ecu(0x2A, 654321, "0412");
            await vm.Search();
            vm.LockDirectory(directory);
            await vm.OpenCreateMultiXmlCommand.ExecuteAsync();
            var create = presenter.Last<CreateMultiXmlViewModel>();
            // Rows are joined into text and sorted, so the checks do not depend on the order in
            // which the ECUs were found.
            Func<string[]> rows = () => create.EcuList.Select(r => $"{r.moduleNum} {r.hwid} {r.sourceAddress} {r.XmlLoaded}").OrderBy(t => t).ToArray();
            Assert.Equal(new[] { "123456 031D 17 Not Loaded", "654321 0412 2A Not Loaded" }, rows());
            // With no XML loaded for any row, verification fails, and a save attempt must leave
            // Save Failure as the last log line.
            Assert.False(create.VerifyEcuList());
            string path = Path.Combine(directory, "truck.xml");
            create.SaveFile(path);
            Assert.Equal("Save Failure", create.Log.Last());

            foreach (var row in create.EcuList.ToList())
            {
                // Each row gets a file named after its hwid, holding the layout for that hwid, and
                // is attached by the row's current index.
                string file = Path.Combine(directory, row.hwid + ".xml");
                MPTXMLWriter.WriteFile(Layout(row.hwid), file);
                create.EditFilePath(file, create.EcuList.IndexOf(row));
            }
            Assert.True(create.VerifyEcuList());
            create.SaveFile(path);
            // Clearing first means the rows and their loaded layouts seen next can only come from
            // the saved truck file.
            create.ClearCommand.Execute();
            Assert.Empty(create.EcuList);
            create.ReadMultiXML(path);
            Assert.Equal(new[] { "123456 031D 17 Loaded", "654321 0412 2A Loaded" }, rows());
            // Location index 2 is the speed word, so each reloaded row must carry the 0x1234 from
            // its layout.
            Assert.All(create.EcuList, r => Assert.Equal((ushort)0x1234, r.ecuRef.location[2].GetValue()));

            // Copying the first row's source address onto the second must make verification fail,
            // and the log must then hold both a duplicate-address message and a no-XML message.
            create.EcuList[1].sourceAddress = create.EcuList[0].sourceAddress;
            Assert.False(create.VerifyEcuList());
            Assert.Contains(create.Log, l => l.Contains("has no XML file loaded"));
            Assert.Contains(create.Log, l => l.Contains("is given more than once"));
        }

        [Fact]
        public async Task VehicleConfig_ListEdited_SavedAsCsvAndXml_AndReadBack()
        {
            Ecu(0x17, 123456);
            Ecu(0x2A, 654321, "0412");
            await vm.Search();
            vm.LockDirectory(directory);
            await vm.OpenVehicleConfigCommand.ExecuteAsync();
            var vehicle = presenter.Last<VehicleConfigViewModel>();
            // Search results fill the list, with the module number as the controller, before any
            // edit.
            Assert.Equal(new[] { "123456 17", "654321 2A" }, vehicle.EcuList.Select(r => r.controller + " " + r.sourceAddress).OrderBy(t => t));

            string s19 = Path.Combine(directory, "app.s19");
            // The S19 path goes to row 0, and SelectedEcuDown(0) moves that row to index 1.
            // Removing the new row 0 then leaves only the edited row, identified by its filename.
            vehicle.EditFilePath(s19, 0);
            vehicle.SelectedEcuDown(0);
            var edited = vehicle.EcuList[1];
            vehicle.RemoveModule(vehicle.EcuList[0]);
            Assert.Equal(s19, Assert.Single(vehicle.EcuList).filename);

            // Each format is saved, the row is removed, and the file is read back, so the single
            // row that remains can only have come from that file.
            foreach (var (save, read, name) in new (Action<string>, Action<string>, string)[] { (vehicle.SaveCSV, vehicle.ReadCSV, "vehicle.csv"), (vehicle.SaveXML, vehicle.ReadXML, "vehicle.xml") })
            {
                save(Path.Combine(directory, name));
                vehicle.RemoveModule(edited);
                read(Path.Combine(directory, name));
                var row = Assert.Single(vehicle.EcuList);
                Assert.Equal((edited.controller, edited.sourceAddress, s19), (row.controller, row.sourceAddress, row.filename));
            }
        }

        [Fact]
        public async Task CanDialog_ConfirmGivesTheEditedMessage_BadHexAndCancelAreInvalid()
        {
            // Opens the dialog with a fully filled message, closes it through the given action and
            // returns the navigation result.
            async Task<CANDialogResult> Dialog(Func<AddCANDialogViewModel, Task> close)
            {
                var start = new TransmittingCANMessage
                {
                    CANID = 0x18FEF117,
                    Payload = { 0xAB, 0xCD },
                    Period = 100,
                    Comment = "brake",
                    MappedFKey = "F2",
                    FKeyMap = new ObservableCollection<FKeyPair> { new FKeyPair { FKey = "None" }, new FKeyPair { FKey = "F2" } }
                };
                // The navigation task is held unawaited while the dialog is closed through its
                // view model, and only then awaited for the result.
                Task<CANDialogResult> result = navigation.Navigate<AddCANDialogViewModel, TransmittingCANMessage, CANDialogResult>(start);
                await close(presenter.Last<AddCANDialogViewModel>());
                return await result;
            }

            // DataBytes hold the payload as hex text per byte, so changing index 1 to "EF" turns
            // AB CD into AB EF while the other fields come through unchanged.
            CANDialogResult confirmed = await Dialog(d => { d.DataBytes[1] = "EF"; return d.ConfirmAsync(); });
            Assert.True(confirmed.isValid);
            TransmittingCANMessage message = confirmed.TransmittingCANMessage;
            Assert.Equal((0x18FEF117u, 100u, "brake", "F2"), (message.CANID, message.Period.Value, message.Comment, message.MappedFKey));
            Assert.Equal(new byte[] { 0xAB, 0xEF }, message.Payload);

            // "XY" is not hex, so confirming must give an invalid result, and cancelling must give
            // one as well.
            Assert.False((await Dialog(d => { d.DataBytes[0] = "XY"; return d.ConfirmAsync(); })).isValid);
            Assert.False((await Dialog(d => d.CancelAsync())).isValid);
        }
    }
}

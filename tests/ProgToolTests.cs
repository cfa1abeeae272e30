/*
 * Tests FenleZa's view models end to end, on the simulated bus. For each test, FenleZaFixture
 * redirects the settings file into a fresh temporary directory and starts the app through
 * MvvmCross navigation. TestPresenter records every shown view model, so tests reach the main view
 * model and dialogs through Last. Tests then call ProgToolViewModel commands and check adapter
 * state, console lines, ECU flash and frames read by a peer node. Disposal deselects the adapter,
 * removes the ECUs and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenleZa.Core;
using FenleZa.Core.Models;
using FenleZa.Core.ViewModels;
using FenleZa.Core.ViewModels.Globals;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using SimulatedCan;
using SOLMEDEX;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Records what navigation shows, in place of the WPF presenter.
    /// </summary>
    internal class TestPresenter : IMvxViewPresenter
    {
        /// <summary>
        /// Show and Last both work on this list only under lock(Shown).
        /// </summary>
        public List<IMvxViewModel> Shown { get; } = new List<IMvxViewModel>();

        public Task<bool> Show(MvxViewModelRequest request)
        {
            lock (Shown)
            {
                // The cast assumes that navigation passes instance requests; any other request
                // type throws InvalidCastException.
                Shown.Add(((MvxViewModelInstanceRequest)request).ViewModelInstance);
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Closing does nothing, so closed view models stay in Shown.
        /// </summary>
        public Task<bool> Close(IMvxViewModel viewModel) => Task.FromResult(true);

        /// <summary>
        /// Gives the most recently shown view model of type T, or null if there is none.
        /// </summary>
        public T Last<T>() where T : class
        {
            lock (Shown)
            {
                return Shown.OfType<T>().LastOrDefault();
            }
        }
    }

    /// <summary>
    /// FenleZa started as the app starts it, with its settings in a temporary directory, and
    /// simulated ECUs on the bus. Disposing takes the adapter off the bus and the ECUs away. A test
    /// that puts an adapter on the bus itself takes it off again before it ends: xunit waits for
    /// the adapter's receive worker, an asynchronous operation of the test.
    /// </summary>
    public class FenleZaFixture : IDisposable
    {
        protected readonly List<IDisposable> cleanup = new List<IDisposable>();
        /// <summary>
        /// A new unique directory per fixture, deleted recursively in Dispose.
        /// </summary>
        protected readonly string directory = Directory.CreateTempSubdirectory("fenleza").FullName;
        internal readonly TestPresenter presenter = new TestPresenter();
        internal readonly MvxNavigationService navigation;
        protected readonly ProgToolViewModel vm;

        public FenleZaFixture()
        {
            // The path is set before the app starts, and the cached settings are cleared so
            // nothing from an earlier test carries over.
            ProgToolSettings.SettingsPath = Path.Combine(directory, "settings.xml");
            ProgToolSettings.StoredAppSettings = null;
            // Made outside xunit's synchronization context, whose workers run posted actions out
            // of order: the view models' dispatcher then runs them inline, in order, as WPF's does.
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            navigation = new MvxNavigationService(null, presenter);
            // The previous context is restored at once, so the test code still runs under xunit's.
            SynchronizationContext.SetSynchronizationContext(context);
            vm = Start();
            // Blocks until the adapter picked at start hears the bus, before any test sends.
            DeviceTests.OnBus(vm.SelectedAdapter.Adapter);
        }

        internal ProgToolViewModel Start()
        {
            var app = new App();
            app.Initialize();
            // Wait blocks until navigation has shown the start view model; Last then returns the
            // newest one, so a second Start returns the new instance.
            navigation.Navigate(app.StartViewModelType).Wait();
            return presenter.Last<ProgToolViewModel>();
        }

        internal SimulatedEcu Ecu(byte address, uint pn, string hwId = "031D")
        {
            // The SW rev is always "1.00" here, unlike DeviceTests; the search test's expected
            // text relies on that.
            var ecu = new SimulatedEcu(address, pn, hwId, "1.00", "SW" + pn);
            cleanup.Add(ecu);
            return ecu;
        }

        internal static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about 5 s, then checks once more so that a timeout
            // fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        internal bool ConsoleHas(BaseViewModel model, string text)
        {
            lock (model.ConsoleText)
            {
                // ToList takes a snapshot under the lock before searching the lines.
                return model.ConsoleText.ToList().Any(l => l.Line.Contains(text));
            }
        }

        public void Dispose()
        {
            vm.SelectedAdapter = null;
            // The ECUs are removed only after the adapter is deselected.
            cleanup.ForEach(c => c.Dispose());
            Directory.Delete(directory, true);
        }
    }

    public class ProgToolTests : FenleZaFixture
    {
        [Fact]
        public void Adapters_AreListed_AndTheFirstIsPickedOnTheBus()
        {
            Assert.Equal(new[] { "Kvaser LEAF 12345", "PCAN 0x51" }, vm.Adapters.Select(a => a.AdapterText));
            Assert.Same(vm.Adapters[0], vm.SelectedAdapter);
            Assert.True(vm.SelectedAdapter.Adapter.OnBus);
            // CANFox's driver is missing here: that is reported, the others still list theirs.
            WaitFor(() => ConsoleHas(vm, "CAN Adapter Error [INITIALIZATION]"));

            // Selecting another adapter takes the old one off the bus and puts the new one on.
            vm.SelectedAdapter = vm.Adapters[1];
            Assert.False(vm.Adapters[0].Adapter.OnBus);
            Assert.True(vm.Adapters[1].Adapter.OnBus);
            vm.SelectedAdapter = null;
        }

        [Fact]
        public void Baud_IsSaved_AndAppliedAtTheNextStart()
        {
            // SetBaud applies the rate to the selected adapter at once and saves it.
            vm.SetBaud("500k");
            Assert.Equal(J1939Helper.BaudRate.BAUD_500k, vm.SelectedAdapter.Adapter.BaudRate);

            vm.SelectedAdapter = null;
            // Clearing the cache makes the next Start read the saved file, as a fresh app would.
            ProgToolSettings.StoredAppSettings = null;
            ProgToolViewModel next = Start();

            Assert.Equal("500k", next.Baud);
            Assert.Equal(J1939Helper.BaudRate.BAUD_500k, next.SelectedAdapter.Adapter.BaudRate);
            // Back to 250k so the adapter is left at the rate the other tests' peers use.
            next.SetBaud("250k");
            next.SelectedAdapter = null;
        }

        [Fact]
        public async Task Search_ListsTheEcus_AndPicksOne()
        {
            Ecu(0x17, 123456);
            Ecu(0x2A, 654321, "0412");

            await vm.Search();

            Assert.Equal(new[] { "123456    0x17    1.00    031D    SW123456", "654321    0x2A    1.00    0412    SW654321" },
                vm.Devices.Select(d => d.DeviceText).OrderBy(t => t));
            Assert.Contains(vm.SelectedDevice, vm.Devices);
        }

        [Fact]
        public async Task S19File_InTheLockedDirectory_IsProgrammedIntoThePickedEcu()
        {
            var ecu = Ecu(0x17, 123456);
            // After locking, only files inside this directory are accepted, so the S19 written to
            // the system temp folder is moved in.
            vm.LockDirectory(directory);
            string path = DeviceTests.WriteS19("031D", out var image);
            string inside = Path.Combine(directory, "app.s19");
            File.Move(path, inside);
            await vm.Search();

            vm.HandleFileSelected(inside);
            // The HW ID comes from the file's S0 record.
            Assert.Equal("031D", vm.HwIdText);
            await vm.Program();

            Assert.All(image, b => Assert.Equal(b.Value, ecu.Flash[b.Key]));
            // Progress is polled, since it may reach 100 only after Program's task has completed.
            WaitFor(() => vm.Progress == 100);
            Assert.True(ConsoleHas(vm, "Programming 0x17 Successful"));
        }

        [Fact]
        public void File_OutsideTheLockedDirectory_IsRefused()
        {
            vm.LockDirectory(directory);
            // WriteS19 writes to the system temp folder, which is outside the locked directory.
            string outside = DeviceTests.WriteS19("031D", out _);

            vm.HandleFileSelected(outside);
            File.Delete(outside);

            Assert.Null(vm.ProgFile);
            Assert.True(ConsoleHas(vm, "File access is locked to " + directory));
        }

        [Fact]
        public async Task ProgramAll_ProgramsEveryEcuOfTheCsv()
        {
            var first = Ecu(0x17, 123456);
            var second = Ecu(0x2A, 654321, "0412");
            string firstFile = DeviceTests.WriteS19("031D", out var image);
            string secondFile = DeviceTests.WriteS19("0412", out _);
            string csv = Path.Combine(directory, "vehicle.csv");
            // The source address column is hex without a prefix ("17", "2A"). No directory is
            // locked in this test, so the files in the temp folder are accepted.
            File.WriteAllLines(csv, new[] { "controller,sourceAddress,filename,comment", $"123456,17,{firstFile},front", $"654321,2A,{secondFile},rear" });

            await vm.ProgramAll(csv);
            File.Delete(firstFile);
            File.Delete(secondFile);

            Assert.Equal(image.Count, first.Flash.Count);
            Assert.Equal(image.Count, second.Flash.Count);
            Assert.True(ConsoleHas(vm, "Programming 0x17 Successful"));
            Assert.True(ConsoleHas(vm, "Programming 0x2A Successful"));
        }

        [Fact]
        public void Recording_WritesTheLoggedFramesToAFile()
        {
            vm.LockDirectory(directory);
            // The first Record starts recording and the second stops it and writes the file; one
            // sent frame gives exactly one line.
            vm.Record();
            vm.SelectedAdapter.Adapter.Send(new J1939Msg { CANID = 0x18FF0017, isExtendedMsg = true, Payload = { 1, 2 } });
            vm.Record();

            Assert.StartsWith(directory, vm.RecordFilePath);
            string line = Assert.Single(File.ReadAllLines(vm.RecordFilePath));
            Assert.EndsWith("Tx 18FF0017 01 02", line);
        }

        [Fact]
        public async Task Message_AddedThroughTheDialog_IsSentOnceByKeyAndPeriodically()
        {
            var peer = new BusNode(null, 250000);
            peer.BusOn();
            // The Disposer makes the fixture's Dispose take the peer off the bus even when an
            // assertion fails.
            cleanup.Add(new Disposer(peer.BusOff));

            // EditMessage waits for the dialog, so it is awaited only after the dialog is
            // confirmed.
            Task adding = vm.EditMessage(null);
            var dialog = presenter.Last<AddCANDialogViewModel>();
            dialog.ReturnID = "18FEF117";
            dialog.SelectedLength = 2;
            dialog.DataBytes[0] = "AB";
            dialog.DataBytes[1] = "CD";
            dialog.SelectedFKeyPair = dialog.FKeyMap.First(k => k.FKey == "F3");
            await dialog.ConfirmAsync();
            await adding;

            TransmittingCANMessage message = Assert.Single(vm.TransmitMessages);
            Assert.True(vm.FKeyMap.First(k => k.FKey == "F3").IsMapped);
            // The mapped key sends the message once.
            vm.FunctionKeyPressed("F3");
            CanFrame frame = peer.Read(1000);
            Assert.Equal(0x18FEF117u, frame.Id);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, frame.Data);

            message.Period = 20;
            // With a period of 20 ms, the first SendMessage starts periodic sending and the second
            // stops it.
            vm.SendMessage(message);
            Assert.Equal("Stop", message.ButtonText);
            Assert.NotNull(peer.Read(1000));
            Assert.NotNull(peer.Read(1000));
            vm.SendMessage(message);
            Assert.False(message.SendingPeriodic);
            // The 100 ms pause lets frames already on their way arrive; they are drained, and
            // silence for 200 ms then shows that sending has stopped.
            Thread.Sleep(100);
            while (peer.Read(0) != null) { }
            Assert.Null(peer.Read(200));
        }

        /// <summary>
        /// Turns an Action into an IDisposable so it can go into the fixture's cleanup list.
        /// </summary>
        private class Disposer : IDisposable
        {
            private readonly Action action;
            public Disposer(Action action) { this.action = action; }
            public void Dispose() => action();
        }
    }
}

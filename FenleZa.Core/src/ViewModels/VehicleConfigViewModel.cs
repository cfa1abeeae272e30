/*
 * Keeps the list of ECU rows that ProgramAll consumes. The list is seeded from the devices the
 * last search found, then reordered, pruned and given files, or replaced by loading a TruckConfig.
 * Every file pick, read or save first passes FileAccessAllowed; a refused path leaves both the
 * list and the file untouched. Saving wraps EcuList in a TruckConfig and reports the writer's bool
 * result in the console.
 */
using System;
using System.Collections.ObjectModel;
using FenleZa.Core.Models.TruckConfig;
using Microsoft.Extensions.Logging;
using MvvmCross.Navigation;

namespace FenleZa.Core.ViewModels
{
    /// <summary>
    /// Edits the Program All list (one S19 file per controller and source address) and loads and
    /// saves it as CSV or XML within the locked folder.
    /// </summary>
    public class VehicleConfigViewModel : BaseViewModel
    {
        public VehicleConfigViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
            // One row for each device found on the bus; Program All reads sourceAddress as hex.
            foreach (var device in Globals.SharedCANDeviceManager.DeviceManager.Devices)
                EcuList.Add(new ecu
                {
                    controller = device.ModulePn.ToString("D"),
                    sourceAddress = device.SrcAddress.ToString("X")
                });
        }

        public ObservableCollection<ecu> EcuList { get; } = new ObservableCollection<ecu>();

        public void SelectedEcuUp(int index)
        {
            // Row 0 can't move up, and an index outside the list is ignored.
            if (index > 0 && index < EcuList.Count)
                EcuList.Move(index, index - 1);
        }

        public void SelectedEcuDown(int index)
        {
            // The last row can't move down, and a negative or too-large index is ignored.
            if (index >= 0 && index < EcuList.Count - 1)
                EcuList.Move(index, index + 1);
        }

        public void RemoveModule(ecu module)
        {
            EcuList.Remove(module);
        }

        public void EditFilePath(string path, int index)
        {
            if (!FileAccessAllowed(path))
            {
                return;
            }
            // Unlike the move methods, there is no range check here: an index outside EcuList
            // throws.
            ecu row = EcuList[index];
            row.filename = path;
            // Replacing the row makes the grid show the new file name.
            EcuList[index] = row;
        }

        public void ReadCSV(string path) => Read(path, TruckConfig.ReadCSV);

        public void ReadXML(string path) => Read(path, TruckConfig.ReadXML);

        public void SaveCSV(string path) => Save(path, TruckConfig.WriteCSV);

        public void SaveXML(string path) => Save(path, TruckConfig.WriteXML);

        private void Read(string path, Func<string, TruckConfig> read)
        {
            if (!FileAccessAllowed(path))
            {
                return;
            }
            ObservableCollection<ecu> rows;
            try
            {
                // Parsed into a local first, so a file that fails to parse keeps the current rows.
                rows = read(path).ecus;
            }
            catch (Exception e)
            {
                ConsoleWriteLine($"Could not read {path}: {e.Message}", "Red");
                return;
            }
            // The rows are cleared and refilled rather than the collection being replaced, because
            // EcuList is get-only and the view stays bound to the same instance.
            EcuList.Clear();
            foreach (var row in rows)
                EcuList.Add(row);
        }

        private void Save(string path, Func<TruckConfig, string, bool> write)
        {
            if (!FileAccessAllowed(path))
            {
                return;
            }
            if (write(new TruckConfig { ecus = EcuList }, path))
                ConsoleWriteLine("Save Success", "Green");
            else
                ConsoleWriteLine("Save Failure", "Red");
        }
    }
}

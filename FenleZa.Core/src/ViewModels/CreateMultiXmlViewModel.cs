using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FenleZa.Core.Models;
using FenleZa.Core.Models.XML;
using FenleZa.Core.Models.XmlConfig;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.Navigation;

namespace FenleZa.Core.ViewModels
{
    /// <summary>
    /// Builds a truck file from one ecu file per module, within the locked folder. Messages go to
    /// Log.
    /// </summary>
    public class CreateMultiXmlViewModel : BaseViewModel
    {
        public CreateMultiXmlViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
            // One row for each device found on the bus, as MultiXmlViewModel builds its ECUs.
            foreach (var device in Globals.SharedCANDeviceManager.DeviceManager.Devices)
                EcuList.Add(new EcuPath
                {
                    moduleNum = device.ModulePn.ToString("D"),
                    hwid = device.HwId,
                    sourceAddress = device.SrcAddress.ToString("X")
                });

            ClearCommand = new MvxCommand(() => EcuList.Clear());
        }

        public IMvxCommand ClearCommand { get; private set; }

        public ObservableCollection<EcuPath> EcuList { get; } = new ObservableCollection<EcuPath>();

        public ObservableCollection<string> Log { get; } = new ObservableCollection<string>();

        public void SelectedEcuUp(int index)
        {
            if (index > 0 && index < EcuList.Count)
                EcuList.Move(index, index - 1);
        }

        public void SelectedEcuDown(int index)
        {
            if (index >= 0 && index < EcuList.Count - 1)
                EcuList.Move(index, index + 1);
        }

        public void RemoveModule(EcuPath module)
        {
            EcuList.Remove(module);
        }

        /// <summary>
        /// Loads the ecu file at path into the row at index.
        /// </summary>
        public void EditFilePath(string path, int index)
        {
            if (!FileAccessAllowed(path, Log.Add))
            {
                return;
            }
            ecu readECU = null;
            try
            {
                readECU = MPTXMLReader.ReadOutputFile(path);
            }
            catch (Exception)
            {
            }
            if (readECU == null)
            {
                Log.Add($"XML Read Failed: {path}");
                return;
            }
            EcuPath row = EcuList[index];
            row.path = path;
            row.ecuRef = readECU;
            // Replacing the row makes the grid show the new path and XmlLoaded.
            EcuList[index] = row;
        }

        /// <summary>
        /// Logs each row without a loaded ecu and each source address given twice; false if any.
        /// </summary>
        public bool VerifyEcuList()
        {
            var ok = true;
            foreach (var row in EcuList.Where(r => r.ecuRef == null))
            {
                Log.Add($"Module {row.moduleNum} at 0x{row.sourceAddress} has no XML file loaded.");
                ok = false;
            }
            foreach (var address in EcuList.GroupBy(r => r.sourceAddress, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            {
                Log.Add($"Source address 0x{address.Key} is given more than once.");
                ok = false;
            }
            return ok;
        }

        public void SaveFile(string path)
        {
            if (!FileAccessAllowed(path, Log.Add))
            {
                return;
            }
            Log.Add(new MultiECUWriter { EcuList = EcuList }.WriteFile(path) ? "Save Success" : "Save Failure");
        }

        /// <summary>
        /// Replaces the list with the ECUs of a truck file; each row's path is the truck file.
        /// </summary>
        public void ReadMultiXML(string path)
        {
            if (!FileAccessAllowed(path, Log.Add))
            {
                return;
            }
            var rows = new List<EcuPath>();
            try
            {
                var newTruck = new truck();
                MPTXMLReader.ReadXML(ref newTruck, path);
                foreach (var ecu in newTruck.ECUs)
                {
                    // The truck file keeps the module number and HW ID as " <ModulePn> <HwId>".
                    var ids = ecu.hwid.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    rows.Add(new EcuPath { moduleNum = ids[0], hwid = ids[1], sourceAddress = ecu.CAN_address, path = path, ecuRef = ecu });
                }
            }
            catch (Exception)
            {
                Log.Add($"XML Read Failed: {path}");
                return;
            }
            EcuList.Clear();
            rows.ForEach(EcuList.Add);
        }
    }
}

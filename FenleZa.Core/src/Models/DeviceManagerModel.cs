/*
 * Mirrors the inherited CANDevices collection into Devices as CANDeviceModel copies. The
 * constructor subscribes to CANDevices.CollectionChanged, so each later change to that collection
 * reaches the handler.
 */
using SOLMEDEX.Devices;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace FenleZa.Core.Models
{
    public class DeviceManagerModel : CANDeviceManager
    {
        public ObservableCollection<CANDeviceModel> Devices = new ObservableCollection<CANDeviceModel>();
        public DeviceManagerModel()
        {
            this.CANDevices.CollectionChanged += new NotifyCollectionChangedEventHandler(CollectionChanged);
        }

        /// <summary>
        /// Each added device has its five fields copied at add time, so Devices holds snapshots
        /// that later edits to the source device do not reach. Reset clears Devices, and other
        /// actions such as Remove leave it unchanged.
        /// </summary>
        public void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (CANDevice can_device in e.NewItems)
                    {
                        Devices.Add(new CANDeviceModel()
                        {
                            ModulePn = can_device.ModulePn,
                            SrcAddress = can_device.SrcAddress,
                            SwRev = can_device.SwRev,
                            HwId = can_device.HwId,
                            SwPn = can_device.SwPn
                        });
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    Devices.Clear();
                    break;
                default:
                    break;
            }
        }
    }
}

using System;
using SOLMEDEX.CustomEventArg;
using SOLMEDEX.APILayers;
using System.Collections.ObjectModel;
using SOLMEDEX.Adapters;

namespace SOLMEDEX.Interfaces{
    /// <summary>
    /// Interface that all adapter managers must implement to be able to work with the comm. channel.
    /// </summary>
    public interface ICANAdapterManager<T> where T : class
    {
        /// <summary>
        /// Event that should be called when any device in the list is plugged in or inserted into the list.  This will call any events that are registed
        /// to the ICANAdapter sublcasses created by this class.
        /// </summary>
        event EventHandler DevicesChanged;
        /// <summary>
        /// The observable collection that will contain all possible device types that are plugged into the PC.
        /// </summary>
        ObservableCollection<T> Devices { get; set; }
        /// <summary>
        /// Called whenever should devices are checked to see if they have been added or dropped.  Normal practice is to use the normal enumeration
        /// techniques for the given device.
        /// </summary>
        void EnumerateChannels();
    }
}

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using SOLMEDEX.CustomEventArg;
using SOLMEDEX.APILayers;
using SOLMEDEX.Interfaces;
using SOLMEDEX.Adapters;
using System.Collections.ObjectModel;

namespace SOLMEDEX.AdapterManagers
{
    /// <summary>
    /// Base class that all adapter managers are derived from.  This class is used to enumerate and manage all the hardware 
    /// attached to the PC in order to ensure that the custom prog tool can communicate with the ECU.  If there is an error in enumerating
    /// the hardware or in a state that it should be, the adapter manager will call a function.  This function maps the fault message to a coresponding
    /// mapping in the program tool.
    /// </summary>
    public class CANAdapterManager<T> : ICANAdapterManager<T> where T : class
    {
        #region STU_COMMUNICATION_CHANNEL_ELEMENTS

        /// <summary>
        /// Event to be called whenever an error condition should be reported to the modular program tool and can report back to the user
        /// The event is invoked by calling the appropriate OnErrorFound function with the parameters needed to create the arguments
        /// </summary>
        public event EventHandler<AdapterErrorEventArgs> ErrorFound; 

        /// <summary>
        /// Event that should be called whenever the devices observable collection changes.  This is used by the Communication Channel in order
        /// to dynamically change when a new device is plugged in or a device is removed.
        /// </summary>
        public event EventHandler DevicesChanged;

        /// <summary>
        /// Observable Collection of every device that is plugged into the PC.  Will update whenever the EnumerateChannels function is called to reflect any changes made
        /// to the hardware.
        /// </summary>
        public virtual ObservableCollection<T> Devices { get; set; }
        #endregion

        #region STU_COMMUNICATION_CHANNEL_METHODS
        /// <summary>
        /// This function should find all the supported device types that are plugged into the PC.  Each device found/lost will modify the 
        /// Devices observable collection and will up date the event listeners through propigating their based on the bindings in the comm channel class
        /// and the OnDevicesChanged function in the adapter manager.
        /// 
        /// The function should assume that any and all device types can try to be enumerated. In order to prevent device types from being enumerated
        /// make their constructor throw some sort of exception that would prevent any interfacing with their programming interface.
        /// </summary>
        public virtual void EnumerateChannels() { }

        /// <summary>
        /// This function is used internally in the adapter manager in order to try to propigate the error to the program tool.  This fuction is the one
        /// actually used, by all the device adapters, when the adapter manager handles an error in the enumeration of hardware.  
        /// 
        /// In order to report a hardware error to the program tool use the HandleErrorFound/1 function otherwise you will not be able to map the adapter
        /// to the correct program tool error.
        /// </summary>
        /// <param name="error"></param>
        /// <param name="Source"></param>
        public void HandleErrorFound(AdapterError.Error error,ICANAdapter Source)
        {
            AdapterErrorEventArgs Args = new AdapterErrorEventArgs();
            Args.Source = Source;
            Args.TimeStamp = DateTime.Now;
            Args.Error = error;
            OnErrorFound(this,Args);
        }

        /// <summary>
        /// In order to report a hardware error to the program tool this function needs to be called.  This all this function does is call the HandleErrorFound/2
        /// method. The 2nd parameter is left as null because the error source is always the adapter manager in this case.
        /// </summary>
        /// <param name="error"></param>
        public void HandleErrorFound(AdapterError.Error error)
        {
            HandleErrorFound(error, null);
        }

        /// <summary>
        /// Invokes the error found event which is registered in the comm channel.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnErrorFound(object sender, AdapterErrorEventArgs e)
        {
            // The delegate is copied to a local first, so a listener that unsubscribes between the
            // null check and the call cannot cause a null reference.
            EventHandler<AdapterErrorEventArgs> handler = ErrorFound;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Invokes the DevicesVHasgned event in order to notify the comm channel to notify the changes in interface device availablity.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnDevicesChanged(object sender, EventArgs e)
        {
            EventHandler handler = DevicesChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion
    }

}

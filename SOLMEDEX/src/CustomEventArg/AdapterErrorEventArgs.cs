using System;
using System.Runtime.CompilerServices;
using SOLMEDEX.APILayers;
using static SOLMEDEX.APILayers.ProgramingError;
using SOLMEDEX.Interfaces;

namespace SOLMEDEX.CustomEventArg
{
    /// <summary>
    /// Event args that are created in the adapter managers when an error is found.  These are propigated up through the adapter managers and the comm channel and
    /// will be passed back to the program tool.  
    /// </summary>
    public partial class AdapterErrorEventArgs : ProgToolErrorArgs 
    {
        public ICANAdapter Source { get; set; }

        private AdapterError.Error _error;

        /// <summary>
        /// Hides the base Error. Setting it also sets the base Error to the mapped ProgramingError,
        /// so code holding these args as ProgToolErrorArgs reads the mapped value.
        /// </summary>
        public new AdapterError.Error Error
        {
            get { return _error; }
            set
            {
                _error = value;
                base.Error = AECHelper.GetProgramingErrorFromAEC(value);
            }
        }
    }
    /// <summary>
    /// Mapper function to map the internal adapter error to the prog tool error.
    /// </summary>
    public static class AECHelper
    {
        public static Error GetProgramingErrorFromAEC(AdapterError.Error error)
        {
            switch (error)
            {
                case (AdapterError.Error.DRIVER_ERROR): return Error.DEVICE_ERROR;
                case (AdapterError.Error.INITIALIZATION): return Error.DEVICE_ERROR;
                case (AdapterError.Error.DEINITIALIZATION): return Error.DEVICE_LOST;
                // SEND_FAILURE, FRAMING_ERROR and RX_ERROR all map to 0, which is DEVICE_LOST.
                default: return 0;
            }
        }
    }
}

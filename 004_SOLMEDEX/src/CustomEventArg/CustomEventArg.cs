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
    public class AdapterErrorEventArgs : EventArgs, ProgToolErrorArgs 
    {
        public ICANAdapter Source { get; set; }

        public AdapterError.Error Error { get; set; }

        public DateTime TimeStamp { get; set; }

        ProgramingError.Error ProgToolErrorArgs.Error
        {
            // The setter does nothing. This value is always derived from the adapter-level Error.
            get { return AECHelper.GetProgramingErrorFromAEC(Error); }
            set { }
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

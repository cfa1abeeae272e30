/*
 * Names the failure kinds that adapters and adapter managers report as errors.
 */
using SOLMEDEX.Interfaces;
namespace SOLMEDEX.APILayers
{
    public static class AdapterError
    {
        public enum Error
        {
            DRIVER_ERROR,INITIALIZATION,DEINITIALIZATION,SEND_FAILURE,FRAMING_ERROR, RX_ERROR
        }
    }
 
}

/*
 * Lists the program tool's error kinds, onto which AECHelper maps adapter errors.
 */
namespace SOLMEDEX.APILayers
{
    public static class ProgramingError
    {
        public enum Error
        {
            DEVICE_LOST, DEVICE_ERROR, EEPROM_DUMP_TIMEOUT, NO_RESPONSE_TO_PROGRAM_REQUEST, HWID_MISMATCH
        }
    }
}

/*
 * Pairs a transmitting CAN message with a flag saying whether it is valid.
 */
namespace FenleZa.Core.Models
{
    public class CANDialogResult
    {
        public TransmittingCANMessage TransmittingCANMessage;
        public bool isValid;
    }
}

/*
 * Adds one display line to a CAN device, with fields four spaces apart; SrcAddress 10 shows as
 * 0x0A.
 */
using SOLMEDEX.Devices;

namespace FenleZa.Core.Models
{
    public class CANDeviceModel : CANDevice
    {
        public string DeviceText => $"{ModulePn}    0x{SrcAddress:X2}    {SwRev}    {HwId}    {SwPn}";

    }
}

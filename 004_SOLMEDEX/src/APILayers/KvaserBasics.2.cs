using System;
using SOLMEDEX.Interfaces;
using Kvaser.CanLib;

namespace SOLMEDEX.APILayers
{
    public static class KvaserBasics
    {



        public static int ConvertSTDMessageTypeToKvaserMessageType(bool isExtendedCANID)
        {
            if (isExtendedCANID)
            { return Canlib.canMSG_EXT; }
            else
            { return Canlib.canMSG_STD; }
        }

        public static J1939Helper.BaudRate GetSTDBaudFromKvaserBaud(int canbaud)
        {
            switch (canbaud)
            {
                case Canlib.canBITRATE_1M:
                    {
                        return J1939Helper.BaudRate.BAUD_1M;
                    }
                case Canlib.canBITRATE_500K:
                    {
                        return J1939Helper.BaudRate.BAUD_500k;
                    }
                case Canlib.canBITRATE_250K:
                    {
                        return J1939Helper.BaudRate.BAUD_250k;
                    }
                default:
                    {
                        // Any bit rate constant other than these three throws.
                        throw new ArgumentOutOfRangeException();
                    }
            }

        }

        public static int GetKvaserBaudFromSTDBaud(J1939Helper.BaudRate baud)
        {
            switch (baud)
            {
                case J1939Helper.BaudRate.BAUD_1M:
                    {
                        return Canlib.canBITRATE_1M;
                    }
                case J1939Helper.BaudRate.BAUD_500k:
                    {
                        return Canlib.canBITRATE_500K;
                    }
                case J1939Helper.BaudRate.BAUD_250k:
                    {
                        return Canlib.canBITRATE_250K;
                    }
                default:
                    {
                        throw new ArgumentOutOfRangeException();
                    }
            }
        }

        public enum KvaserMessageFlag { STD = 2, EXT = 6 }

        public enum KvaserHWType
        {
            /// <summary>
            /// The values are not in order; each name's own number is what is compared against.
            /// </summary>
            VIRTUAL = 48,
            LAPCAN = 49,
            CANLIB = 50,
            LAPCAN2 = 59,
            LEAF = 51,
            SIMULATED = 55,
            WAVELOG = 64,
            MEMORATOR_PRO = 60,
            LEAF2 = 80

        }

    }
}

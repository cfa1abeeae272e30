using System;
using SOLMEDEX.Interfaces;
using Kvaser.CanLib;

namespace SOLMEDEX.APILayers
{
    /// <summary>
    /// The rest of KvaserBasics: the conversions and KvaserHWType, with the values the driver
    /// reports, are in KvaserBasics.cs.
    /// </summary>
    public static partial class KvaserBasics
    {
        public enum KvaserMessageFlag { STD = 2, EXT = 6 }
    }
}

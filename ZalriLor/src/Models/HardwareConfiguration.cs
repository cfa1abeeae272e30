using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ZalriLor.Models
{
  /// <summary>
  /// One module type: its identity, where its logic starts in EEPROM, how many lines it holds, and
  /// the source addresses and baud rates it takes.
  /// </summary>
  public class HardwareConfiguration
  {
    public string Name { get; set; }

    public uint HWID { get; set; }

    public uint? SWID { get; set; }

    public uint EEPROMStartAddress { get; set; }

    public uint NumMaxInstructions { get; set; }

    public uint SourceAddressMinimum { get; set; }

    public uint SourceAddressMaximum { get; set; }

    public List<BaudRate> SupportedBaudRates { get; set; } = new List<BaudRate>();

    /// <summary>
    /// A copy of the fields; the baud rate list is shared.
    /// </summary>
    public HardwareConfiguration Copy()
    {
      return (HardwareConfiguration)MemberwiseClone();
    }
  }

  /// <summary>
  /// The root of the hardware configuration file: one HardwareConfiguration element per module.
  /// </summary>
  [XmlRoot("HardwareConfigurations")]
  public class HardwareConfigurations
  {
    [XmlElement("HardwareConfiguration")]
    public List<HardwareConfiguration> AllHardwareConfigurations { get; set; } = new List<HardwareConfiguration>();

    public static HardwareConfigurations Load(string path)
    {
      using (StreamReader reader = new StreamReader(path))
      {
        return (HardwareConfigurations)new XmlSerializer(typeof(HardwareConfigurations)).Deserialize(reader);
      }
    }
  }
}

using System;
using System.Collections.ObjectModel;
using System.Linq;
using FenleZa.Core.Models.XML;

namespace ZalriLor.Models
{
  /// <summary>
  /// The module being configured and the ecu (OutputXML) it is saved as. In the ecu, from
  /// EEPROMStartAddress on: the source address (Byte), the baud rate (Word), then per line its
  /// operator, A variable, A index, B variable, B index (Bytes) and Value (Word), 7 bytes a line.
  /// </summary>
  public class IOController : IEquatable<IOController>
  {
    public HardwareConfiguration Configuration { get; set; }

    public ObservableCollection<LogicLine> Logic { get; set; }

    public byte SourceAddress { get; set; }

    /// <summary>
    /// The Value of one of the configuration's SupportedBaudRates.
    /// </summary>
    public ushort BaudRate { get; set; }

    public ecu OutputXML { get; set; }

    public IOController()
    {
      Configuration = new HardwareConfiguration();
      Logic = new ObservableCollection<LogicLine>();
      OutputXML = new ecu();
    }

    /// <summary>
    /// Copies the configuration and each line, so that Equals sees later edits of either
    /// controller. OutputXML is shared.
    /// </summary>
    public IOController(IOController source)
    {
      Configuration = source.Configuration.Copy();
      Logic = new ObservableCollection<LogicLine>(source.Logic.Select(l =>
        new LogicLine(l, source.Configuration) { UniqueIndex = l.UniqueIndex, LineNumber = l.LineNumber }));
      SourceAddress = source.SourceAddress;
      BaudRate = source.BaudRate;
      OutputXML = source.OutputXML;
    }

    /// <summary>
    /// True with at least one line and no more than the module holds.
    /// </summary>
    public bool ValidController
    {
      get { return Logic.Count > 0 && Logic.Count <= Configuration.NumMaxInstructions; }
    }

    /// <summary>
    /// Takes the configuration of that HW ID from Global.AllHWConfigs; throws where there is none.
    /// </summary>
    public void LoadHWConfigFromXML(uint hwid)
    {
      Configuration = Global.AllHWConfigs.AllHardwareConfigurations.FirstOrDefault(c => c.HWID == hwid)
        ?? throw new ArgumentException("No hardware configuration has HW ID " + hwid.ToString("X4"));
    }

    /// <summary>
    /// Builds a new OutputXML from the controller, in the layout above.
    /// </summary>
    public void UpdateOutputXML()
    {
      OutputXML = new ecu() { hwid = Configuration.HWID.ToString("X4"), swid = Configuration.SWID?.ToString("X4") };
      uint address = Configuration.EEPROMStartAddress;
      Add(new ByteLocation() { value = SourceAddress }, "Source Address", 1, ref address);
      Add(new WordLocation() { value = BaudRate }, "Baud Rate", 2, ref address);
      for (int i = 0; i < Logic.Count; i++)
      {
        string line = "Line " + (i + 1) + " ";
        Add(new ByteLocation() { value = (byte)Logic[i].Operator.Type }, line + "Operator", 1, ref address);
        Add(new ByteLocation() { value = Logic[i].AVariable }, line + "A Variable", 1, ref address);
        Add(new ByteLocation() { value = Logic[i].AIndex }, line + "A Index", 1, ref address);
        Add(new ByteLocation() { value = Logic[i].BVariable }, line + "B Variable", 1, ref address);
        Add(new ByteLocation() { value = Logic[i].BIndex }, line + "B Index", 1, ref address);
        Add(new WordLocation() { value = Logic[i].Value }, line + "Value", 2, ref address);
      }
    }

    void Add(LocationBase location, string label, uint size, ref uint address)
    {
      location.label = label;
      location.startAddress = address;
      location.endAddress = address + size - 1;
      OutputXML.location.Add(location);
      address += size;
    }

    /// <summary>
    /// The reverse of UpdateOutputXML: the configuration of the file's HW ID (throws where there is
    /// none) takes the file's SW ID and start address; the values are read in the order written.
    /// Each line gets a new UniqueIndex.
    /// </summary>
    public void LoadFromOutputXML()
    {
      LoadHWConfigFromXML(Convert.ToUInt32(OutputXML.hwid, 16));
      Configuration.SWID = string.IsNullOrEmpty(OutputXML.swid) ? null : Convert.ToUInt32(OutputXML.swid, 16);
      Configuration.EEPROMStartAddress = OutputXML.location[0].startAddress;
      object[] values = OutputXML.location.Select(l => l.GetValue()).ToArray();
      SourceAddress = (byte)values[0];
      BaudRate = (ushort)values[1];
      Logic.Clear();
      for (int i = 2; i + 5 < values.Length; i += 6)
      {
        Logic.Add(new LogicLine()
        {
          UniqueIndex = Global.UniqueID,
          Operator = LogicLine.Operators.First(o => o.Type == (OperatorType)(byte)values[i]),
          AVariable = (byte)values[i + 1],
          AIndex = (byte)values[i + 2],
          BVariable = (byte)values[i + 3],
          BIndex = (byte)values[i + 4],
          Value = (ushort)values[i + 5]
        });
      }
    }

    /// <summary>
    /// Compares what the file holds: HW ID, SW ID, start address, source address, baud rate and
    /// the lines in order. A null other is unequal.
    /// </summary>
    public bool Equals(IOController other)
    {
      return other != null && Configuration.HWID == other.Configuration.HWID
        && Configuration.SWID == other.Configuration.SWID
        && Configuration.EEPROMStartAddress == other.Configuration.EEPROMStartAddress
        && SourceAddress == other.SourceAddress && BaudRate == other.BaudRate
        && Logic.SequenceEqual(other.Logic);
    }
  }
}

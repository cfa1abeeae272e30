using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalriLor.Models
{
  /// <summary>
  /// One line of the controller's logic: its Operator applied to operand A (a variable and index)
  /// and, where the Operator uses B, to a variable and index or to Value, as the Operator's flags
  /// say. The line's result is kept under its line number.
  /// </summary>
  public class LogicLine : INotifyPropertyChanged, IEquatable<LogicLine>
  {
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The operators a line can take; a line's Operator is always one of these objects.
    /// </summary>
    public static List<Operator> Operators { get; } = new List<Operator>
    {
      new Operator { Type = OperatorType.Set, DescriptiveKey = "SET", VerboseDescription = "Result = Value", UsingB = true, SettingConst = true, UsingBValue = true },
      new Operator { Type = OperatorType.Not, DescriptiveKey = "NOT", VerboseDescription = "Result = NOT A" },
      new Operator { Type = OperatorType.And, DescriptiveKey = "AND", VerboseDescription = "Result = A AND B", UsingB = true, UsingBVarAndIndex = true },
      new Operator { Type = OperatorType.Or, DescriptiveKey = "OR", VerboseDescription = "Result = A OR B", UsingB = true, UsingBVarAndIndex = true },
      new Operator { Type = OperatorType.GreaterThan, DescriptiveKey = ">", VerboseDescription = "Result = A > Value", UsingB = true, UsingBValue = true },
      new Operator { Type = OperatorType.LessThan, DescriptiveKey = "<", VerboseDescription = "Result = A < Value", UsingB = true, UsingBValue = true }
    };

    int _lineNumber;
    Operator _operator = Operators[0];

    /// <summary>
    /// Ties the line to its row control.
    /// </summary>
    public int UniqueIndex { get; set; }

    public int LineNumber
    {
      get { return _lineNumber; }
      set { _lineNumber = value; OnPropertyChanged(); }
    }

    public Operator Operator
    {
      get { return _operator; }
      set { _operator = value; OnPropertyChanged(); }
    }

    public byte AVariable { get; set; }

    public byte AIndex { get; set; }

    public byte BVariable { get; set; }

    public byte BIndex { get; set; }

    public ushort Value { get; set; }

    public LogicLine() { }

    /// <summary>
    /// A copy of source's content, or a new line when source is null; UniqueIndex and LineNumber
    /// are left to the caller. No field of a line depends on the configuration.
    /// </summary>
    public LogicLine(LogicLine source, HardwareConfiguration configuration)
    {
      if (source == null) { return; }
      Operator = source.Operator;
      AVariable = source.AVariable;
      AIndex = source.AIndex;
      BVariable = source.BVariable;
      BIndex = source.BIndex;
      Value = source.Value;
    }

    /// <summary>
    /// Numbers the lines of Global.ActiveIOController.Logic from 1 in their order.
    /// </summary>
    public static void UpdateLineNumbers()
    {
      for (int i = 0; i < Global.ActiveIOController.Logic.Count; i++)
      {
        Global.ActiveIOController.Logic[i].LineNumber = i + 1;
      }
    }

    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Compares the content only: UniqueIndex and LineNumber are left out.
    /// </summary>
    public bool Equals(LogicLine other)
    {
      return other != null && Operator.Type == other.Operator.Type && AVariable == other.AVariable
        && AIndex == other.AIndex && BVariable == other.BVariable && BIndex == other.BIndex && Value == other.Value;
    }
  }
}

/*
 * Models one operation that a logic line can perform: its OperatorType, two text fields, and flags
 * for which operands it uses. Three of the flags have computed inverse properties that store
 * nothing and only negate the underlying flag, so either sense can be read or set. The copy
 * constructor and Equals both work field by field, so a new field must be handled in both.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalriLor.Models
{
  public class Operator : INotifyPropertyChanged, IEquatable<Operator>
  {
    /// <summary>
    /// Raised only through OnPropertyChanged, and none of the properties here call it, so setting
    /// them sends no notification.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    public OperatorType Type { get; set; }

    public string DescriptiveKey { get; set; }

    public string VerboseDescription { get; set; }

    public bool UsingB { get; set; }

    public bool SettingConst { get; set; }

    public bool NotSettingConst
    {
      get { return !SettingConst; }
      set { SettingConst = !value; }
    }

    public bool UsingBVarAndIndex { get; set; }

    public bool NotUsingBVarAndIndex
    {
      get { return !UsingBVarAndIndex; }
      set { UsingBVarAndIndex = !value; }
    }

    public bool UsingBValue { get; set; }

    public bool NotUsingBValue
    {
      get { return !UsingBValue; }
      set { UsingBValue = !value; }
    }

    public int UniqueID { get; set; }

    public Operator() { }

    /// <summary>
    /// Copies every property except UniqueID, which stays 0. The copy therefore equals its source
    /// under Equals only when the source's UniqueID is also 0.
    /// </summary>
    public Operator(Operator Op)
    {
      Type = Op.Type;
      DescriptiveKey = Op.DescriptiveKey;
      VerboseDescription = Op.VerboseDescription;
      UsingB = Op.UsingB;
      SettingConst = Op.SettingConst;
      UsingBVarAndIndex = Op.UsingBVarAndIndex;
      UsingBValue = Op.UsingBValue;
    }

    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Strings are compared by value with ==, and UniqueID also counts. Two operators with
    /// identical settings but different IDs are therefore unequal.
    /// </summary>
    public bool Equals(Operator other)
    {
      if (!(this.DescriptiveKey == other.DescriptiveKey))
      {
        return false;
      }
      if (this.Type != other.Type)
      {
        return false;
      }
      if (!(this.VerboseDescription == other.VerboseDescription))
      {
        return false;
      }
      if (this.UsingB != other.UsingB)
      {
        return false;
      }
      if (this.SettingConst != other.SettingConst)
      {
        return false;
      }
      if (this.UsingBVarAndIndex != other.UsingBVarAndIndex)
      {
        return false;
      }
      if (this.UsingBValue != other.UsingBValue)
      {
        return false;
      }
      if (this.UniqueID != other.UniqueID)
      {
        return false;
      }
      else
      {
        return true;
      }
    }
  }

  /// <summary>
  /// What a logic line does; the number is what the file stores.
  /// </summary>
  public enum OperatorType : byte
  {
    Set = 0,
    Not = 1,
    And = 2,
    Or = 3,
    GreaterThan = 4,
    LessThan = 5
  }
}

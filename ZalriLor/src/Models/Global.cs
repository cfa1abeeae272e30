using System;
using System.IO;

namespace ZalriLor.Models
{
  /// <summary>
  /// State shared by the view model and the row controls.
  /// </summary>
  public static class Global
  {
    static int _uniqueID;

    public static IOController ActiveIOController { get; set; }

    /// <summary>
    /// The controller as last opened or saved; unsaved changes are the differences from it.
    /// </summary>
    public static IOController LastSavedIOController { get; set; }

    /// <summary>
    /// Read once from HardwareConfigurations.xml beside the program.
    /// </summary>
    public static HardwareConfigurations AllHWConfigs { get; } =
      HardwareConfigurations.Load(Path.Combine(AppContext.BaseDirectory, "HardwareConfigurations.xml"));

    /// <summary>
    /// A new number at each read: 1, 2, 3...
    /// </summary>
    public static int UniqueID
    {
      get { return ++_uniqueID; }
    }
  }
}

namespace ZalriLor.Models
{
  /// <summary>
  /// A baud rate a module takes: the text shown, and the value saved, in kbit/s.
  /// </summary>
  public class BaudRate
  {
    public string DisplayName { get; set; }

    public ushort Value { get; set; }
  }
}

namespace FenleZa.Core.Models
{
    /// <summary>
    /// A function key and whether a transmit message is mapped to it.
    /// </summary>
    public class FKeyPair
    {
        public string FKey { get; set; }
        public bool IsMapped { get; set; }
    }
}

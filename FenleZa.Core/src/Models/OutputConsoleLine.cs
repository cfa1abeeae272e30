/*
 * Holds one line of console text and the color it is shown in, both as strings.
 */
namespace FenleZa.Core.Models
{
    public class OutputConsoleLine
    {
        public string Line { get; set; }
        public string Color { get; set; }
    }
}

/*
 * Describes one column by its letter and width, both stored as unparsed strings.
 */
using System.Xml.Serialization;

namespace FenleZa.Core.Models.XML
{
    public class column
    {
        [XmlElement]
        public string letter { get; set; }
        [XmlElement]
        public string width { get; set; }
    }
}

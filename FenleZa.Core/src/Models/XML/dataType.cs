/*
 * Wraps the location type name so that it is written as a nested type element.
 */
using System.Xml.Serialization;

namespace FenleZa.Core.Models.XML
{
    public class dataType
    {
        [XmlElement]
        public string type { get; set; }
    }
}
